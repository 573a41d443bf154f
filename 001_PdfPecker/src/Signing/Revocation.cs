/*
 * Parses OCSP responses, CRL issuers and the revocation addresses in a certificate with AsnReader,
 * and builds OCSP requests. FetchOcspAsync and FetchCrlAsync try a certificate's addresses in
 * order through a RevocationFetcher. Before each address and each redirect hop is sent, the
 * fetcher checks its scheme, a shared deadline, caps on addresses and requests, and an optional
 * filter. A fetched OCSP answer is kept only when one of its single responses matches the
 * certificate's serial and issuer-name hash. A CRL is kept only when its issuer bytes equal the
 * certificate's issuer. Network, status, size and parse failures are added to a caller-supplied
 * error list instead of being thrown, and malformed ASN.1 gives null or an empty list.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfPecker.Pdf;

namespace PdfPecker.Signing;

/// <summary>
/// Holds what ReadOcsp extracted: the bytes to store (a full OCSPResponse, wrapped if needed), the
/// issuer-name hash and serial of each single response read, and the raw encoded certificates the
/// responder attached.
/// </summary>
internal sealed class OcspInfo
{
    public byte[] Encoded = [];
    public List<(byte[] NameHash, BigInteger Serial)> Covers = [];
    public List<byte[]> Certificates = [];
}

internal static class Revocation
{
    const string IdOcspBasic = "1.3.6.1.5.5.7.48.1.1";
    const string IdAdOcsp = "1.3.6.1.5.5.7.48.1";
    const string IdSha1 = "1.3.14.3.2.26";
    /// <summary>
    /// Size caps passed to the fetcher: 1 &lt;&lt; 20 allows 1 MiB for an OCSP answer and 32
    /// &lt;&lt; 20 allows 32 MiB for a CRL.
    /// </summary>
    const int MaxOcspSize = 1 << 20;
    const int MaxCrlSize = 32 << 20;

    /// <summary>A <c>BasicOCSPResponse</c>, with or without the <c>OCSPResponse</c> that carries it.</summary>
    public static OcspInfo? ReadOcsp(byte[] data)
    {
        // An AsnContentException from a malformed or truncated structure makes the whole read
        // return null instead of a partial OcspInfo.
        try
        {
            AsnReader outer = new AsnReader(data, AsnEncodingRules.BER).ReadSequence();
            byte[] basic;
            byte[] stored;
            // If the first element has universal tag 10 (ENUMERATED), data is a full OCSPResponse
            // that starts with its status; otherwise data is read as a bare BasicOCSPResponse.
            if (outer.PeekTag() is { TagValue: 10, TagClass: TagClass.Universal })
            {
                ReadOnlySpan<byte> status = outer.ReadEnumeratedBytes().Span;
                // Only a one-byte status of 0 (successful) is accepted; any other status gives
                // null.
                if (status.Length != 1 || status[0] != 0) return null;
                // responseBytes is an explicit [0] around a SEQUENCE of response type and OCTET
                // STRING; only the basic response type is understood.
                AsnReader outcome = outer.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
                if (outcome.ReadObjectIdentifier() != IdOcspBasic) return null;
                basic = outcome.ReadOctetString();
                // Measures the outer element so that trailing bytes are dropped from the stored
                // copy: for 1030 bytes of data whose OCSPResponse ends at 1024, stored holds the
                // first 1024 bytes, and data itself is reused when nothing trails.
                AsnDecoder.ReadEncodedValue(data, AsnEncodingRules.BER, out _, out _, out int end);
                stored = end == data.Length ? data : data[..end];
            }
            else
            {
                basic = data;
                stored = WrapBasic(data);
            }
            OcspInfo info = new OcspInfo { Encoded = stored };
            AsnReader basicResponse = new AsnReader(basic, AsnEncodingRules.BER).ReadSequence();
            AsnReader responseData = basicResponse.ReadSequence();
            // Skips the optional explicit [0] version so that the responder ID is always the next
            // element.
            if (responseData.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0))) responseData.ReadEncodedValue();
            responseData.ReadEncodedValue();            // responder
            responseData.ReadGeneralizedTime();         // production time
            AsnReader responses = responseData.ReadSequence();
            // Stops after 1000 entries. Each entry is a SingleResponse whose first element is the
            // CertID read below.
            while (responses.HasData && info.Covers.Count < 1000)
            {
                AsnReader single = responses.ReadSequence().ReadSequence();
                single.ReadSequence();            // hash algorithm
                byte[] nameHash = single.ReadOctetString();
                single.ReadOctetString();         // key hash
                // Keeps only the issuer-name hash and the serial; the key hash was read past.
                info.Covers.Add((nameHash, single.ReadInteger()));
            }
            // The signature algorithm and signature bits are read past to reach the optional
            // certificates.
            basicResponse.ReadSequence();                   // signature algorithm
            basicResponse.ReadBitString(out _);
            // The certificates sit in an optional explicit [0] around a SEQUENCE; at most 16 are
            // copied, each as its complete encoding.
            if (basicResponse.HasData && basicResponse.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
            {
                AsnReader certs = basicResponse.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
                while (certs.HasData && info.Certificates.Count < 16) info.Certificates.Add(certs.ReadEncodedValue().ToArray());
            }
            return info;
        }
        catch (AsnContentException) { return null; }
    }

    // A bare BasicOCSPResponse is wrapped in a successful OCSPResponse before it is stored.
    static byte[] WrapBasic(byte[] basic)
    {
        // Writes status ENUMERATED 0 as raw bytes 10, 1, 0 (tag, length, value), then an explicit
        // [0] responseBytes holding the basic type identifier and the given bytes as an OCTET
        // STRING.
        AsnWriter w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteEncodedValue([10, 1, 0]);
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            using (w.PushSequence())
            {
                w.WriteObjectIdentifier(IdOcspBasic);
                w.WriteOctetString(basic);
            }
        }
        return w.Encode();
    }

    /// <summary>
    /// The serial is decoded as signed big-endian, the same reading ReadInteger gives the
    /// response's serial, so both sides compare as equal numbers; the name hash is SHA-1 over the
    /// issuer name's encoded bytes.
    /// </summary>
    public static bool Covers(OcspInfo ocsp, X509Certificate2 cert)
    {
        BigInteger serial = new BigInteger(cert.SerialNumberBytes.Span, isUnsigned: false, isBigEndian: true);
        byte[] nameHash = SHA1.HashData(cert.IssuerName.RawData);
        return ocsp.Covers.Any(c => c.Serial == serial && c.NameHash.SequenceEqual(nameHash));
    }

    /// <summary>The issuer that a CRL says signed it.</summary>
    public static byte[]? CrlIssuer(byte[] crl)
    {
        // Returns the issuer Name still encoded, so that it can be compared byte for byte with a
        // certificate's IssuerName.RawData; null when the CRL cannot be parsed.
        try
        {
            AsnReader tbs = new AsnReader(crl, AsnEncodingRules.BER).ReadSequence().ReadSequence();
            // The version INTEGER is optional in TBSCertList, so it is skipped only when present;
            // the SEQUENCE that follows is the signature algorithm, and the issuer comes after it.
            if (tbs.PeekTag().TagValue == (int) UniversalTagNumber.Integer) tbs.ReadInteger();
            tbs.ReadSequence();
            return tbs.ReadEncodedValue().ToArray();
        }
        catch (AsnContentException) { return null; }
    }

    // The URLs of a certificate's OCSP responders and CRL distribution points, in the order the certificate names them.

    public static List<string> OcspUrls(X509Certificate2 cert)
    {
        List<string> urls = [];
        // Each entry in this extension is a SEQUENCE of an access-method identifier and a
        // GeneralName location.
        X509Extension? extension = cert.Extensions["1.3.6.1.5.5.7.1.1"];
        if (extension is null) return urls;
        try
        {
            AsnReader seq = new AsnReader(extension.RawData, AsnEncodingRules.BER).ReadSequence();
            while (seq.HasData)
            {
                AsnReader a = seq.ReadSequence();
                // Entries with another access method are skipped whole, because reading the inner
                // sequence already moved seq past them.
                if (a.ReadObjectIdentifier() != IdAdOcsp) continue;
                if (ReadUri(a) is { } u) urls.Add(u);
            }
        }
        catch (AsnContentException) { }
        // A parse error stops the scan but keeps the URLs found before it.
        return urls;
    }

    public static List<string> CrlUrls(X509Certificate2 cert)
    {
        List<string> urls = [];
        // Each distribution point is a SEQUENCE whose name is optional.
        X509Extension? extension = cert.Extensions["2.5.29.31"];
        if (extension is null) return urls;
        try
        {
            AsnReader seq = new AsnReader(extension.RawData, AsnEncodingRules.BER).ReadSequence();
            while (seq.HasData)
            {
                AsnReader point = seq.ReadSequence();
                // Only a point whose [0] name in turn holds a [0] fullName list of GeneralNames is
                // used; points without a name, or with a name in another form, are skipped.
                if (!point.HasData || !point.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0))) continue;
                AsnReader name = point.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
                if (!name.HasData || !name.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0))) continue;
                AsnReader fullName = name.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0));
                // Every http or https URI in the fullName is taken, so one point can add several
                // URLs.
                while (fullName.HasData)
                    if (ReadUri(fullName) is { } u) urls.Add(u);
            }
        }
        catch (AsnContentException) { }
        return urls;
    }

    static string? ReadUri(AsnReader r)
    {
        if (!r.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 6)))
        {
            r.ReadEncodedValue();
            return null;
        }
        string url = r.ReadCharacterString(UniversalTagNumber.IA5String, new Asn1Tag(TagClass.ContextSpecific, 6));
        return url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url : null;
    }

    public static byte[] OcspRequest(X509Certificate2 cert, X509Certificate2 issuer)
    {
        // Hashes the issuer's subject name and public key bits with SHA-1. This name hash equals
        // what Covers computes from the certificate's issuer name when both names are encoded
        // alike.
        byte[] nameHash = SHA1.HashData(issuer.SubjectName.RawData);
        byte[] keyHash = SHA1.HashData(issuer.PublicKey.EncodedKeyValue.RawData);
        // The request holds one CertID and nothing more: no version, requestor name, extensions or
        // signature.
        AsnWriter w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())            // OCSPRequest
        using (w.PushSequence())            // TBSRequest
        using (w.PushSequence())            // request list
        using (w.PushSequence())            // Request
        using (w.PushSequence())            // CertID
        {
            Cms.WriteAlgorithm(w, IdSha1, true);
            w.WriteOctetString(nameHash);
            w.WriteOctetString(keyHash);
            w.WriteInteger(cert.SerialNumberBytes.Span);
        }
        return w.Encode();
    }

    /// <summary>
    /// Tries each OCSP address in the certificate's order and returns the first answer that parses
    /// and covers the certificate. An unusable answer or a fetch error adds a message and moves on
    /// to the next address; null means no address worked.
    /// </summary>
    public static async ValueTask<OcspInfo?> FetchOcspAsync(X509Certificate2 cert, X509Certificate2 issuer, RevocationFetcher fetcher, List<string> errors)
    {
        foreach (string url in OcspUrls(cert))
        {
            try
            {
                // The factory builds a new message and body for every call, because SendAsync
                // creates a new request on each redirect hop.
                byte[]? response = await fetcher.SendAsync(url, () => new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new ByteArrayContent(OcspRequest(cert, issuer))
                    {
                        Headers = { ContentType = new("application/ocsp-request") }
                    }
                }, MaxOcspSize, errors).ConfigureAwait(false);
                // Moves to the next address without a message of its own; SendAsync adds a reason
                // where it has one.
                if (response is null) continue;
                OcspInfo? info = ReadOcsp(response);
                if (info is not null && Covers(info, cert)) return info;
                errors.Add($"The OCSP responder {url} sent no usable answer for {cert.Subject}.");
            }
            catch (PdfSignatureException ex) { errors.Add("OCSP " + url + ": " + ex.Message); }
        }
        return null;
    }

    /// <summary>
    /// Walks the CRL addresses in the same way through the fetcher's cache and returns the first
    /// list whose issuer Name bytes equal the certificate's issuer bytes.
    /// </summary>
    public static async ValueTask<byte[]?> FetchCrlAsync(X509Certificate2 cert, RevocationFetcher fetcher, List<string> errors)
    {
        foreach (string url in CrlUrls(cert))
        {
            try
            {
                byte[]? crl = await fetcher.GetCrlAsync(url, MaxCrlSize, errors).ConfigureAwait(false);
                if (crl is null) continue;
                // A distribution point that serves another issuer's list is not accepted for the certificate.
                if (CrlIssuer(crl) is { } issuerName && issuerName.AsSpan().SequenceEqual(cert.IssuerName.RawData))
                    return crl;
                // Reached both when the CRL cannot be parsed and when its issuer differs.
                errors.Add($"The CRL at {url} is not a CRL from {cert.Issuer}.");
            }
            catch (PdfSignatureException ex) { errors.Add("CRL " + url + ": " + ex.Message); }
        }
        return null;
    }
}

/// <summary>
/// Fetches revocation data under a shared cap and with a per-request deadline and address filter.
/// CRLs are cached by address.
/// </summary>
internal sealed class RevocationFetcher : IDisposable
{
    /// <summary>
    /// MaxUrls caps the number of distinct addresses, MaxRequests caps all requests including
    /// repeats and redirect hops, and MaxRedirects caps the 302 hops within one SendAsync call.
    /// </summary>
    public const int MaxUrls = 32;
    const int MaxRequests = 64;
    const int MaxRedirects = 3;

    /// <summary>
    /// PerRequest is applied only as the shared client's Timeout. Total starts counting when the
    /// fetcher is constructed, through _deadline.
    /// </summary>
    static readonly TimeSpan PerRequest = TimeSpan.FromSeconds(30);
    static readonly TimeSpan Total = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Automatic redirects are off, so every hop comes back to SendAsync and passes through Allowed
    /// again.
    /// </summary>
    static readonly Lazy<HttpClient> Shared = new(() => new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = PerRequest
    });

    readonly HttpClient _client;
    readonly Func<Uri, bool>? _filter;
    readonly bool _async;
    readonly CancellationToken _cancellation;
    readonly HashSet<string> _urls = new(StringComparer.Ordinal);        // every address contacted
    /// <summary>
    /// Stores CRL bodies under their exact URL string; only successful fetches are stored.
    /// </summary>
    readonly Dictionary<string, byte[]> _crls = new(StringComparer.Ordinal);
    readonly CancellationTokenSource _deadline = new(Total);
    /// <summary>
    /// Counts every request that Allowed passed, across all calls on this fetcher.
    /// </summary>
    int _requests;
    /// <summary>
    /// Ensures the limit message is added at most once per fetcher.
    /// </summary>
    bool _limitReported;

    public RevocationFetcher(HttpClient? client, Func<Uri, bool>? filter, bool async, CancellationToken cancellationToken)
    {
        // With no client given, the lazily created shared client is used. Dispose releases only
        // the deadline source.
        _client = client ?? Shared.Value;
        _filter = filter;
        _async = async;
        _cancellation = cancellationToken;
    }

    public void Dispose() => _deadline.Dispose();

    static string TimeLimitMessage => $"Fetching revocation data took longer than the limit of {Total.TotalMinutes:0} minutes.";

    bool Allowed(Uri uri, List<string> errors)
    {
        // Runs its checks in this order: scheme, total deadline, caps, filter. Only a URL that
        // passes all of them is recorded and counted, so a filter rejection uses up neither cap.
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return false;
        if (_deadline.IsCancellationRequested) { Limit(errors, TimeLimitMessage); return false; }
        string url = uri.AbsoluteUri;
        // A new address is refused once 32 are known, while a known address still passes until 64
        // requests in total: the 33rd distinct URL fails even if only 40 requests were made.
        if (!_urls.Contains(url) && _urls.Count >= MaxUrls || _requests >= MaxRequests)
        {
            Limit(errors, $"The certificates name more OCSP and CRL addresses than the limit of {MaxUrls} per call; the rest were not contacted.");
            return false;
        }
        // A filter rejection adds no error.
        if (_filter is not null && !_filter(uri)) return false;
        _urls.Add(url);
        _requests++;
        return true;
    }

    /// <summary>
    /// Returns null so that callers can write return Limit(...).
    /// </summary>
    byte[]? Limit(List<string> errors, string message)
    {
        if (!_limitReported) errors.Add(message);
        _limitReported = true;
        return null;
    }

    /// <summary>The (cached) bytes at a CRL's address, or null with the reason added to the errors.</summary>
    public async ValueTask<byte[]?> GetCrlAsync(string url, int maxSize, List<string> errors)
    {
        // A cached body is returned without a request and without checking the limits.
        if (_crls.TryGetValue(url, out byte[]? crl)) return crl;
        byte[]? response = await SendAsync(url, () => new HttpRequestMessage(HttpMethod.Get, url), maxSize, errors).ConfigureAwait(false);
        // Failures are not cached, so a later call for the same URL tries again, within the
        // limits.
        if (response is not null) _crls[url] = response;
        return response;
    }

    /// <summary>The body of a 200, or null; every failure adds the reason it gave to the errors.</summary>
    public async ValueTask<byte[]?> SendAsync(string url, Func<HttpRequestMessage?> create, int maxSize, List<string> errors)
    {
        // An address that is not a valid absolute URI returns null without adding an error.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? current)) return null;
        for (int redirects = 0; ; redirects++)
        {
            // Every hop, including redirect targets, goes through Allowed, so it counts toward the
            // caps and is checked by the filter.
            if (!Allowed(current, errors)) return null;
            using HttpRequestMessage? request = create();
            // A factory that returns null stops the call without an error.
            if (request is null) return null;
            request.RequestUri = current;
            using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(_deadline.Token, _cancellation);
            CancellationToken token = attempt.Token;
            try
            {
                using HttpResponseMessage response = _async
                    ? await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)
                    : _client.Send(request, HttpCompletionOption.ResponseHeadersRead, token);
                // Only 302 Found is followed, at most three times, and a relative Location is
                // resolved against the current address. A fourth 302 falls through and is reported
                // as an unexpected status code.
                if (response.StatusCode == System.Net.HttpStatusCode.Redirect && redirects < MaxRedirects && response.Headers.Location is { } location)
                {
                    current = new Uri(current, location);
                    continue;
                }
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    errors.Add($"The revocation address {current} answered status code {(int) response.StatusCode}.");
                    return null;
                }
                // A declared Content-Length above the cap is refused before reading; a body
                // without a declared length is checked while it is read.
                if (response.Content.Headers.ContentLength is { } n && n > maxSize)
                {
                    errors.Add($"The revocation address {current} asked to send {n} bytes; the limit is {maxSize}.");
                    return null;
                }
                using Stream stream = _async
                    ? await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false)
                    : response.Content.ReadAsStream(token);
                // Disposing the stream on cancellation also stops a synchronous read, which takes no token.
                using CancellationTokenRegistration registration = token.Register(static s => ((IDisposable) s!).Dispose(), stream);
                using MemoryStream body = new();
                byte[] buffer = new byte[81920];
                while (true)
                {
                    int read = _async
                        ? await stream.ReadAsync(buffer, token).ConfigureAwait(false)
                        : stream.Read(buffer, 0, buffer.Length);
                    // End of stream returns the whole body collected so far.
                    if (read == 0) return body.ToArray();
                    // With maxSize 1048576, after 1,000,000 bytes a further full read of 81920
                    // would reach 1,081,920, so the fetch fails at that point.
                    if (body.Length + read > maxSize)
                    {
                        errors.Add($"The revocation address {current} sent more than the limit of {maxSize} bytes.");
                        return null;
                    }
                    body.Write(buffer, 0, read);
                }
            }
            catch (Exception ex) when (!_cancellation.IsCancellationRequested
                && (ex is OperationCanceledException || token.IsCancellationRequested && ex is IOException or ObjectDisposedException))
            {
                // If the caller's own token is cancelled, the exception filter lets the exception
                // propagate. Otherwise a cancellation, or an IO or disposed error caused by the
                // registration closing the stream, counts as a timeout. It is reported once as the
                // total limit if the deadline has passed, and as a per-request timeout otherwise.
                if (_deadline.IsCancellationRequested) return Limit(errors, TimeLimitMessage);
                errors.Add($"Fetching revocation data from {current} took longer than the limit of {PerRequest.TotalSeconds:0} seconds.");
                return null;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException) { errors.Add($"{current}: {ex.Message}"); return null; }
        }
    }
}
