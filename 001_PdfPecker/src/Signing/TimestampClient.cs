/*
 * Builds an RFC 3161 TimeStampReq in DER over a hash imprint with a random 8-byte nonce, posts it
 * to a timestamp server, and returns the token only after checking it. The request goes out
 * through SendAsync or the blocking Send, depending on the async flag. The reply body is read in
 * chunks under a size cap. ReadResponse rejects refused statuses, and CheckToken confirms that the
 * token's TSTInfo echoes both the imprint and the nonce. Failures surface as
 * PdfSignatureException, and malformed ASN.1 is wrapped in one as well.
 */
using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;

namespace PdfPecker.Signing;

/// <summary>Fetches an RFC 3161 timestamp token (PAdES <c>id_aa_signatureTimeStampToken</c>) over HTTP.</summary>
internal static class TimestampClient
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes. The cap is applied both to the declared Content-Length and
    /// to the bytes actually read.
    /// </summary>
    private const int MaxResponseSize = 1 << 20;

    /// <summary>
    /// Created on first use and only used when the caller passes no client; its timeout is 30
    /// seconds.
    /// </summary>
    private static readonly Lazy<HttpClient> Shared = new(
        () => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

    /// <summary>Returns a DER timestamp token for <paramref name="data"/>, hashed with <paramref name="hash"/>.</summary>
    public static ValueTask<byte[]> GetTokenAsync(
        string url, HttpClient? client, byte[] data, HashAlgorithmName hash, bool async, CancellationToken cancellationToken)
        => GetTokenForImprintAsync(url, client, Cms.HashData(hash, data), hash, async, cancellationToken);

    /// <summary>Returns a DER timestamp token over a precomputed imprint (PAdES-LTV document timestamps).</summary>
    public static async ValueTask<byte[]> GetTokenForImprintAsync(
        string url, HttpClient? client, byte[] imprint, HashAlgorithmName hash, bool async, CancellationToken cancellationToken)
    {
        // These bytes are turned into an unsigned integer twice, once for the request and once
        // when the reply is checked, so both values are equal.
        var nonce = RandomNumberGenerator.GetBytes(8);
        var query = new AsnWriter(AsnEncodingRules.DER);
        query.PushSequence(); // TimeStampReq
        // TimeStampReq version 1.
        query.WriteInteger(1);
        query.PushSequence(); // MessageImprint
        query.PushSequence(); // hashAlgorithm
        query.WriteObjectIdentifier(CryptoConfig.MapNameToOID(hash.Name!)!);
        // The AlgorithmIdentifier carries NULL parameters after the hash OID.
        query.WriteNull();
        query.PopSequence();
        query.WriteOctetString(imprint);
        query.PopSequence();
        // Reading the bytes as unsigned keeps the nonce non-negative, even when the most
        // significant byte has its top bit set.
        query.WriteInteger(new BigInteger(nonce, isUnsigned: true));
        query.WriteBoolean(true); // certReq: include the signing certificate in the token
        query.PopSequence();

        using var http = new HttpRequestMessage(HttpMethod.Post, url);
        http.Content = new ByteArrayContent(query.Encode());
        http.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");
        var httpClient = client ?? Shared.Value;
        HttpResponseMessage response;
        if (async)
        {
            response = await httpClient.SendAsync(
                http, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Send is given CancellationToken.None, so cancelling the caller's token reaches the
            // request only through this registration, which disposes the request message.
            using var cancellation = cancellationToken.Register(static r => ((IDisposable)r!).Dispose(), http);
            // ResponseHeadersRead leaves the body unbuffered, so the cap below sees the bytes as
            // they stream in.
            response = httpClient.Send(http, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None);
        }
        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new PdfSignatureException(
                    $"The timestamp server {url} returned {(int)response.StatusCode} {response.ReasonPhrase}.");
            }

            // Refuse bodies past the cap, whether declared up front or only found while reading.
            if (response.Content.Headers.ContentLength is > MaxResponseSize)
            {
                throw new PdfSignatureException($"The timestamp server {url} sent more than {MaxResponseSize} bytes.");
            }
            using var stream = async
                ? await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
                : response.Content.ReadAsStream(cancellationToken);
            // The buffer is pre-sized from Content-Length only when that length is between 1 and
            // the cap; otherwise it starts empty and grows.
            using var body = new MemoryStream(
                response.Content.Headers.ContentLength is > 0 and <= MaxResponseSize
                ? (int)response.Content.Headers.ContentLength.Value : 0);
            var buffer = new byte[81920];
            int length;
            while ((length = async
                ? await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)
                : stream.Read(buffer)) > 0)
            {
                // The check runs before the write, so the body never exceeds the cap. For example,
                // with 1,040,000 bytes held and 10,000 more read, the total of 1,050,000 exceeds
                // 1,048,576 and the call throws.
                if (body.Length + length > MaxResponseSize)
                {
                    throw new PdfSignatureException($"The timestamp server {url} sent more than {MaxResponseSize} bytes.");
                }
                body.Write(buffer, 0, length);
            }
            return ReadResponse(body.ToArray(), imprint, new BigInteger(nonce, isUnsigned: true));
        }
    }

    /// <summary>Reads the granted TimeStampToken and checks it against the request.</summary>
    private static byte[] ReadResponse(byte[] body, byte[] imprint, BigInteger nonce)
    {
        try
        {
            // A TimeStampResp is read as a PKIStatusInfo followed by an optional token. BER is
            // accepted for it.
            var outer = new AsnReader(body, AsnEncodingRules.BER).ReadSequence();
            var status = outer.ReadSequence();
            var code = (int)status.ReadInteger();
            if (code > 1) // 0 granted, 1 granted with modifications; anything else carries no token
            {
                // The optional status text is read only when a SEQUENCE of UTF8Strings follows the
                // status code; otherwise Trim drops the trailing space from the message.
                var detail = status.HasData && status.PeekTag().TagValue == (int)UniversalTagNumber.Sequence
                    ? string.Join(" ", ReadStrings(status.ReadSequence()))
                    : "";
                throw new PdfSignatureException($"The timestamp server refused the request (status {code}). {detail}".Trim());
            }
            if (!outer.HasData)
            {
                throw new PdfSignatureException("The timestamp server sent no token.");
            }
            // ReadEncodedValue keeps the token's full encoding, including its own tag and length.
            var token = outer.ReadEncodedValue().ToArray();
            CheckToken(token, imprint, nonce);
            return token;
        }
        catch (AsnContentException exception)
        {
            throw new PdfSignatureException("The timestamp server's answer is not a valid RFC 3161 response.", exception);
        }
    }

    private static IEnumerable<string> ReadStrings(AsnReader seq)
    {
        while (seq.HasData)
        {
            // Any element that is not a UTF8String throws AsnContentException, which the caller's
            // catch wraps.
            yield return seq.ReadCharacterString(UniversalTagNumber.UTF8String);
        }
    }

    /// <summary>Checks the token is CMS signed data whose TSTInfo carries the imprint and the request's nonce.</summary>
    private static void CheckToken(byte[] token, byte[] imprint, BigInteger nonce)
    {
        var contentInfo = new AsnReader(token, AsnEncodingRules.BER).ReadSequence();
        // A ContentInfo holds a contentType OID followed by the content in an explicit [0]
        // wrapper.
        if (contentInfo.ReadObjectIdentifier() != Cms.IdSignedData)
        {
            throw new PdfSignatureException("The timestamp token is not CMS signed data.");
        }
        var signedData = contentInfo.ReadSequence(
            new Asn1Tag(TagClass.ContextSpecific, 0)).ReadSequence();
        signedData.ReadInteger(); // version
        // Only the fields up to the encapsulated content are read; the certificates, CRLs and
        // signer infos after it are not examined.
        signedData.ReadSetOf();   // digestAlgorithms
        var eContent = signedData.ReadSequence(); // the EncapsulatedContentInfo
        eContent.ReadObjectIdentifier(); // eContentType
        // The [0] octet string inside eContent holds the encoded TSTInfo, so it is parsed with a
        // fresh reader.
        var tstInfo = new AsnReader(
            eContent.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0)).ReadOctetString(),
            AsnEncodingRules.BER).ReadSequence();
        tstInfo.ReadInteger(); // version
        tstInfo.ReadObjectIdentifier(); // policy
        var messageImprint = tstInfo.ReadSequence();
        messageImprint.ReadSequence(); // hashAlgorithm (ours, echoed)
        // Only the digest bytes are compared; the hash algorithm echoed by the server is not
        // checked.
        if (!messageImprint.ReadOctetString().AsSpan().SequenceEqual(imprint))
        {
            throw new PdfSignatureException("The timestamp token is for different data.");
        }
        tstInfo.ReadInteger(); // serialNumber
        tstInfo.ReadGeneralizedTime(); // genTime
        // After genTime, TSTInfo may hold accuracy (SEQUENCE), ordering (BOOLEAN), nonce
        // (INTEGER), and tagged fields. The loop skips elements until it reaches the first
        // universal INTEGER, which is the nonce.
        while (tstInfo.HasData)
        {
            var tag = tstInfo.PeekTag();
            if (tag.TagClass == TagClass.Universal && tag.TagValue == (int)UniversalTagNumber.Integer)
            {
                if (tstInfo.ReadInteger() != nonce)
                {
                    throw new PdfSignatureException("The timestamp token's nonce does not match the request.");
                }
                return;
            }
            tstInfo.ReadEncodedValue();
        }
        // Every request sends a nonce, so a token without one is rejected.
        throw new PdfSignatureException("The timestamp token does not carry the request's nonce.");
    }
}
