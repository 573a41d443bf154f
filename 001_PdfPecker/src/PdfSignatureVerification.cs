using System.Security.Cryptography.X509Certificates;

namespace PdfPecker;

/// <summary>
/// These options hold the trust inputs for verifying signatures; a null collection means none are
/// given.
/// </summary>
public sealed class PdfSignatureVerificationOptions
{
	/// <summary>
	/// Trusted roots for the certificate chain. Pass the CA certificate(s) your
	/// signers chain to.
	/// </summary>
	public X509Certificate2Collection? TrustedRoots { get; set; }

	/// <summary>Intermediate certificates for chains the signatures do not carry themselves.</summary>
	public X509Certificate2Collection? ExtraCertificates { get; set; }

	/// <summary>Whether the chain is checked for revocation, and how.</summary>
	public X509RevocationMode RevocationMode { get; set; }

	/// <summary>The moment validity is judged against.</summary>
	public DateTimeOffset? VerificationTime { get; set; }
}

/// <summary>
/// The outcome of verifying one signature. <see cref="SignatureValid" /> (the
/// CMS signature checks) and <see cref="DigestMatches" /> (the signed CMS
/// carries the digest of exactly the signed file bytes) are the integrity
/// core; <see cref="ChainTrusted" /> is whether the signing certificate chains
/// to a trusted root.
/// </summary>
public sealed class PdfSignatureVerification
{
	/// <summary>
	/// The constructor is internal, so results come only from the library's own verification.
	/// </summary>
	internal PdfSignatureVerification() {}

	/// <summary>The signature field's name.</summary>
	public string FieldName { get; internal set; } = "";

	/// <summary>The certificates the CMS carries.</summary>
	public IReadOnlyList<X509Certificate2> Certificates { get; internal set; } = Array.Empty<X509Certificate2>();

	/// <summary>The signed ranges, as (offset, length) pairs.</summary>
	public IReadOnlyList<long> ByteRange { get; internal set; } = Array.Empty<long>();

	/// <summary>The signature's <c>/SubFilter</c>.</summary>
	public string? SubFilter { get; internal set; }

	/// <summary>Whether this is a document timestamp rather than a signature.</summary>
	public bool IsDocumentTimestamp { get; internal set; }

	/// <summary>The chain building's complaints - empty when the chain built.</summary>
	public IReadOnlyList<string> ChainErrors { get; internal set; } = Array.Empty<string>();

	/// <summary>The signing certificate.</summary>
	public X509Certificate2? SignerCertificate { get; internal set; }

	/// <summary>The signer's name.</summary>
	public string? SignerName { get; internal set; }

	/// <summary>The signing time.</summary>
	public DateTimeOffset? SigningTime { get; internal set; }

	/// <summary>An embedded RFC 3161 timestamp's time.</summary>
	public DateTimeOffset? TimestampTime { get; internal set; }

	/// <summary>The signature dictionary's <c>/Reason</c>.</summary>
	public string? Reason { get; internal set; }

	/// <summary>The signature dictionary's <c>/Location</c>.</summary>
	public string? Location { get; internal set; }

	/// <summary>The CMS's digest algorithm's name.</summary>
	public string? HashAlgorithm { get; internal set; }

	/// <summary>The signature's byte range checks out.</summary>
	public bool ByteRangeValid { get; internal set; }

	/// <summary>The signed ranges cover the whole document.</summary>
	public bool CoversWholeDocument { get; internal set; }

	/// <summary>Number of updates made after this signature.</summary>
	public int UpdatesAfterSigning { get; internal set; }

	/// <summary>The signed range digests to the CMS messageDigest - the bytes after signing are exactly the bytes signed.</summary>
	public bool DigestMatches { get; internal set; }

	/// <summary>The CMS signature and signed attributes validate against the embedded certificate.</summary>
	public bool SignatureValid { get; internal set; }

	/// <summary>Whether an RFC 3161 timestamp was embedded.</summary>
	public bool HasTimestamp { get; internal set; }

	/// <summary>The RFC 3161 timestamp's validity - null when no timestamp is embedded.</summary>
	public bool? TimestampValid { get; internal set; }

	/// <summary>Whether the timestamp is trusted; null when there is no timestamp at all.</summary>
	public bool? TimestampTrusted { get; internal set; }

	/// <summary>The signing certificate chains to a trusted root.</summary>
	public bool ChainTrusted { get; internal set; }

	/// <summary>The changes made after signing that are not allowed.</summary>
	public IReadOnlyList<string> DisallowedChanges { get; internal set; } = Array.Empty<string>();

	/// <summary>Problems found with the signature.</summary>
	public IReadOnlyList<string> Problems { get; internal set; } = Array.Empty<string>();

	/// <summary>The certification level.</summary>
	public PdfCertificationLevel CertificationLevel { get; internal set; }

	/// <summary>
	/// Cryptographically intact: the byte range, the digest and the signature
	/// check out, and an embedded timestamp, if any, is not invalid.
	/// </summary>
	public bool IsIntact => ByteRangeValid && DigestMatches && SignatureValid
		&& TimestampValid is not false;

	/// <summary>The whole verdict: <see cref="IsIntact" />, a trusted chain, and no disallowed changes.</summary>
	public bool Valid => IsIntact && ChainTrusted && DisallowedChanges.Count == 0;
}
