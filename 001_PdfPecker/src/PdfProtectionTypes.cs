using PdfPecker.Pdf;
using Sec = System.Security.Cryptography;
using Cert = System.Security.Cryptography.X509Certificates;

namespace PdfPecker;

/// <summary>
/// The passwords and permissions for encrypting a PDF. An empty user password
/// lets anyone open the file - still permission-restricted.
/// </summary>
public sealed class PdfSecurity
{
	/// <summary>May be empty: anyone can open the document.</summary>
	public string? UserPassword { get; set; }

	/// <summary>May be empty.</summary>
	public string? OwnerPassword { get; set; }

	/// <summary>What the reader may do. Defaults to print and accessibility.</summary>
	public PdfPermissions Permissions { get; set; } = PdfPermissions.Print | PdfPermissions.ExtractForAccessibility | PdfPermissions.PrintHighQuality;
}

/// <summary>What a signer is asked to sign: the certificate, the signed attributes, and their digest.</summary>
public sealed class PdfSignatureRequest
{
	/// <summary>
	/// Data and Digest are taken as they are passed in and are exposed read-only.
	/// </summary>
	internal PdfSignatureRequest(Cert.X509Certificate2 certificate, PdfSignatureAlgorithm algorithm,
		Sec.HashAlgorithmName hashAlgorithm, byte[] data, byte[] digest)
	{
		Certificate = certificate;
		Algorithm = algorithm;
		HashAlgorithm = hashAlgorithm;
		Data = data;
		Digest = digest;
	}

	/// <summary>The signing certificate.</summary>
	public Cert.X509Certificate2 Certificate { get; }

	/// <summary>Which algorithm the signer must use.</summary>
	public PdfSignatureAlgorithm Algorithm { get; }

	/// <summary>The digest <see cref="Digest" /> was made with.</summary>
	public Sec.HashAlgorithmName HashAlgorithm { get; }

	/// <summary>The data a signature covers, hashed with <see cref="HashAlgorithm" />.</summary>
	public ReadOnlyMemory<byte> Data { get; }

	/// <summary>The digest of <see cref="Data" />.</summary>
	public ReadOnlyMemory<byte> Digest { get; }
}

/// <summary>
/// Signs with a callback instead of a private key in this process - a hardware
/// token, a key vault, a KMS. The callback receives the signed attributes and
/// their digest and returns the signature.
/// </summary>
public sealed class PdfExternalSigner
{
	private readonly Func<PdfSignatureRequest, byte[]>? _sign;
	private readonly Func<PdfSignatureRequest, CancellationToken, ValueTask<byte[]>>? _signAsync;

	/// <summary>A synchronous <paramref name="sign" />.</summary>
	public PdfExternalSigner(PdfSignatureAlgorithm algorithm, Func<PdfSignatureRequest, byte[]> sign)
	{
		Algorithm = algorithm;
		_sign = sign ?? throw new ArgumentNullException(nameof(sign));
	}

	/// <summary>An asynchronous <paramref name="signAsync" /> - for signers that cross a process or network boundary.</summary>
	public PdfExternalSigner(PdfSignatureAlgorithm algorithm, Func<PdfSignatureRequest, CancellationToken, ValueTask<byte[]>> signAsync)
	{
		Algorithm = algorithm;
		_signAsync = signAsync ?? throw new ArgumentNullException(nameof(signAsync));
	}

	/// <summary>How the signature is made.</summary>
	public PdfSignatureAlgorithm Algorithm { get; }

	/// <summary>
	/// The single seam the sync and async paths share - when <paramref name="async" />
	/// is false, a pending asynchronous callback is waited for.
	/// </summary>
	internal ValueTask<byte[]> SignAsync(PdfSignatureRequest request, bool async, CancellationToken cancellationToken)
	{
		if (_sign != null)
		{
			return new ValueTask<byte[]>(_sign(request));
		}
		// Exactly one of the two delegates is set, depending on which constructor ran.
		var task = _signAsync!(request, cancellationToken);
		// On the synchronous path an unfinished task is blocked on; an already completed one is
		// returned as it is.
		if (!async && !task.IsCompleted)
		{
			return new ValueTask<byte[]>(task.AsTask().GetAwaiter().GetResult());
		}
		return task;
	}
}
