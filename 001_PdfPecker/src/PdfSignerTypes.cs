using PdfPecker.Pdf;
using Cert = System.Security.Cryptography.X509Certificates;
using Sec = System.Security.Cryptography;

namespace PdfPecker;

/// <summary>
/// How and what to sign: the signing certificate and chain, the signature's
/// metadata fields, an optional visible appearance, the certification level,
/// and timestamps.
/// </summary>
public sealed class PdfSignatureOptions
{
	/// <summary>The signing certificate - its private key is used.</summary>
	public PdfSignatureOptions(Cert.X509Certificate2 certificate) =>
		Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));

	/// <summary>
	/// Sign with a callback instead of a key in this process - a non-exportable
	/// key, a hardware token, a key vault. <paramref name="certificate" />
	/// identifies the signer: the callback must sign with its key.
	/// </summary>
	public PdfSignatureOptions(Cert.X509Certificate2 certificate, PdfExternalSigner externalSigner) : this(certificate)
	{
		ExternalSigner = externalSigner ?? throw new ArgumentNullException(nameof(externalSigner));
	}

	/// <summary>The signing certificate - its private key signs, unless <see cref="ExternalSigner" /> takes over.</summary>
	public Cert.X509Certificate2 Certificate { get; }

	/// <summary>A callback that makes the signature instead of this process's key.</summary>
	public PdfExternalSigner? ExternalSigner { get; }

	/// <summary>Certificates to carry in the signature beyond the signer's (the chain, usually).</summary>
	public IList<Cert.X509Certificate2>? ExtraCertificates { get; set; }

	/// <summary>The reason for signing.</summary>
	public string? Reason { get; set; }

	/// <summary>Where the signing happened.</summary>
	public string? Location { get; set; }

	/// <summary>A person or department to reach about the signature.</summary>
	public string? ContactInfo { get; set; }

	/// <summary>The signer's name shown by viewers.</summary>
	public string? SignerName { get; set; }

	/// <summary>The signature field to sign into.</summary>
	public string? FieldName { get; set; }

	/// <summary>Draw a visible signature on a page instead of signing invisibly.</summary>
	public PdfSignatureAppearance? Appearance { get; set; }

	/// <summary>The certification level.</summary>
	public PdfCertificationLevel Certification { get; set; }

	/// <summary>The signature format.</summary>
	public PdfSignatureFormat Format { get; set; }

	/// <summary>The signing time.</summary>
	public DateTimeOffset? SigningTime { get; set; }

	/// <summary>The address of an RFC 3161 timestamp server.</summary>
	public string? TimestampUrl { get; set; }

	/// <summary>The client for the timestamp request.</summary>
	public HttpClient? TimestampHttpClient { get; set; }

	/// <summary>The digest the signature uses - <see cref="Sec.HashAlgorithmName.SHA256" /> by default.</summary>
	public Sec.HashAlgorithmName HashAlgorithm { get; set; } = Sec.HashAlgorithmName.SHA256;
}

/// <summary>
/// The placement, size, text and border of a visible signature. Coordinates
/// are PDF points from the page's lower-left corner.
/// </summary>
public sealed class PdfSignatureAppearance
{
	/// <summary>The 1-based page the signature is drawn on.</summary>
	public int Page { get; set; } = 1;

	/// <summary>Left edge of the signature, in PDF points from the page's lower-left corner.</summary>
	public float X { get; set; } = 36;

	/// <summary>Bottom edge.</summary>
	public float Y { get; set; } = 36;

	/// <summary>In PDF points.</summary>
	public float Width { get; set; } = 200;

	/// <summary>In PDF points.</summary>
	public float Height { get; set; } = 60;

	/// <summary>The text drawn in the appearance.</summary>
	public string? Text { get; set; }

	/// <summary>Draw the appearance's rectangle; on by default.</summary>
	public bool Border { get; set; } = true;
}
