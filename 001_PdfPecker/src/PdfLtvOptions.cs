using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PdfPecker;

/// <summary>
/// Options of PAdES long-term validation (1.10): the certificates and revocation info
/// embedded for offline validation, and the document timestamp.
/// </summary>
public sealed class PdfLtvOptions
{
    /// <summary>Extra certificates to embed.</summary>
    public IList<X509Certificate2>? Certificates { get; set; }

    /// <summary>DER-encoded OCSP responses to embed.</summary>
    public IList<byte[]>? OcspResponses { get; set; }

    /// <summary>DER-encoded CRLs to embed.</summary>
    public IList<byte[]>? Crls { get; set; }

    /// <summary>Whether revocation data is fetched over the network.</summary>
    public bool FetchRevocationData { get; set; }

    /// <summary>The HTTP client used to fetch revocation data.</summary>
    public HttpClient? HttpClient { get; set; }

    /// <summary>Decides which URLs may be fetched.</summary>
    public Func<Uri, bool>? UrlFilter { get; set; }

    /// <summary>The timestamp authority's URL.</summary>
    public string? TimestampUrl { get; set; }

    /// <summary>The HTTP client used to reach the timestamp authority.</summary>
    public HttpClient? TimestampHttpClient { get; set; }

    /// <summary>The hash algorithm of the timestamp request (default SHA-256).</summary>
    public HashAlgorithmName TimestampHashAlgorithm { get; set; } = HashAlgorithmName.SHA256;
}
