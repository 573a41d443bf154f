/*
 * Verifies the digital signatures in a PDF. Verify opens the file, finds every signature
 * dictionary and loads the document security store's certificates once, then passes each signature
 * in turn to VerifyOne. VerifyOne shares one RangeHashes cache across all signatures and records
 * most failures as problem strings on the result rather than throwing. It checks the CMS digest
 * and signature, then a document timestamp or an embedded timestamp token, then the signer's chain
 * at the chosen time, and finally any changes made after a certification. The store certificates
 * are disposed only after every signature has been checked.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using PdfPecker.Rendering.Parsing;
using PdfPecker.Signing;

namespace PdfPecker;

/// <summary>Checks the digital signatures of a PDF.</summary>
public static partial class PdfSignatureVerifier
{
    private const string KeyUsageOid = "2.5.29.15";
    private const string ExtendedKeyUsageOid = "2.5.29.37";
    private const string IdKpTimeStamping = "1.3.6.1.5.5.7.3.8";
    /// <summary>
    /// 64 MiB, given to DecodeStoreStreams as the decoded-byte limit when reading the store's
    /// certificate streams.
    /// </summary>
    private const long MaxStoreDecoded = 64L * 1024 * 1024;

    /// <summary>Checks every signature in <paramref name="pdf"/>.</summary>
    public static IReadOnlyList<PdfSignatureVerification> Verify(
        byte[] pdf, PdfSignatureVerificationOptions? options = null, string? password = null)
    {
        return Verify(pdf, options, password, CancellationToken.None);
    }

    /// <inheritdoc cref="Verify(byte[], PdfSignatureVerificationOptions?, string?)"/>
    public static IReadOnlyList<PdfSignatureVerification> Verify(
        byte[] pdf, PdfSignatureVerificationOptions? options, string? password,
        CancellationToken cancellationToken)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        // A call that is already cancelled stops here, before any parsing.
        cancellationToken.ThrowIfCancellationRequested();
        options ??= new PdfSignatureVerificationOptions();
        PdfFile file;
        List<FoundSignature> found;
        // Only parser format errors are turned into InvalidDataException; any other exception from
        // opening or scanning passes through unchanged.
        try
        {
            file = PdfFile.Open(pdf, password);
            if (file.Catalog == null)
                throw new InvalidDataException("The PDF is not readable: it has no catalog.");
            found = SignatureScanner.Find(file);
        }
        catch (PdfFormatException e)
        {
            throw new InvalidDataException("The PDF is not readable: " + e.Message, e);
        }
        // Loaded once and passed to every VerifyOne call; the finally below disposes them even
        // when a verification throws.
        List<X509Certificate2> dss = DssCertificates(file);
        try
        {
            // One cache per call, so signatures with the same range and algorithm are hashed once
            // and the 4 GiB budget covers all signatures in this document together.
            var hashes = new RangeHashes(file.Data);
            var results = new List<PdfSignatureVerification>(found.Count);
            foreach (FoundSignature signature in found)
            {
                // Cancellation is checked between signatures, not while one is being verified.
                cancellationToken.ThrowIfCancellationRequested();
                results.Add(VerifyOne(file, signature, options, dss, hashes, password));
            }
            return results;
        }
        finally
        {
            foreach (X509Certificate2 cert in dss)
                cert.Dispose();
        }
    }

    /// <summary>Checks every signature in the PDF file at <paramref name="path"/>.</summary>
    public static IReadOnlyList<PdfSignatureVerification> VerifyFile(
        string path, PdfSignatureVerificationOptions? options = null, string? password = null)
    {
        return Verify(File.ReadAllBytes(path), options, password);
    }

    /// <inheritdoc cref="VerifyFile(string, PdfSignatureVerificationOptions?, string?)"/>
    public static IReadOnlyList<PdfSignatureVerification> VerifyFile(
        string path, PdfSignatureVerificationOptions? options, string? password,
        CancellationToken cancellationToken)
    {
        return Verify(File.ReadAllBytes(path), options, password, cancellationToken);
    }

    /// <summary>Checks every signature in the PDF read from <paramref name="pdf"/>.</summary>
    public static IReadOnlyList<PdfSignatureVerification> Verify(
        Stream pdf, PdfSignatureVerificationOptions? options = null, string? password = null,
        CancellationToken cancellationToken = default)
    {
        if (pdf == null) throw new ArgumentNullException(nameof(pdf));
        // The stream is read to the end into one array and then verified like a byte array.
        return Verify(PdfMerger.ReadAll(pdf), options, password, cancellationToken);
    }

    /// <summary>
    /// Verifies one signature: its byte range, the CMS digest and signature, an embedded or
    /// document timestamp, the signer's chain, and for a certified document the changes made
    /// after the certification.
    /// </summary>
    private static PdfSignatureVerification VerifyOne(
        PdfFile file, FoundSignature signature, PdfSignatureVerificationOptions options,
        List<X509Certificate2> dss, RangeHashes hashes, string? password)
    {
        var result = new PdfSignatureVerification
        {
            FieldName = signature.FieldName,
            ByteRange = signature.ByteRange,
            SubFilter = signature.SubFilter,
            IsDocumentTimestamp = signature.IsDocumentTimestamp,
            ByteRangeValid = signature.ByteRangeValid,
            Reason = (file.Resolve(signature.Dict["Reason"]) as PdfString)?.Text,
            Location = (file.Resolve(signature.Dict["Location"]) as PdfString)?.Text,
        };
        var problems = new List<string>();
        if (!signature.ByteRangeValid)
            problems.Add("The byte range does not span the file around the signature's contents.");
        // The end of the signed bytes is the second range's offset plus its length: for [0, 1000,
        // 9000, 500] it is 9500. It is 0 when the array does not hold four numbers.
        long signedEnd = signature.ByteRange.Length == 4 ? signature.ByteRange[2] + signature.ByteRange[3] : 0;
        if (signature.ByteRange.Length == 4)
        {
            // Trailing whitespace after the signed revision changes nothing a reader sees.
            result.CoversWholeDocument = signature.ByteRangeValid && OnlyWhiteSpaceAfter(file.Data, signedEnd);
            // Compared with zero further down to decide whether changes made after a certification
            // are examined.
            result.UpdatesAfterSigning = SignatureScanner.UpdatesAfter(file.Data, signedEnd);
        }
        // Returning here skips the CMS checks and the certification level, so those result fields
        // keep their defaults.
        if (signature.Contents == null)
        {
            problems.Add("The signature's contents cannot be read.");
            result.Problems = problems;
            return result;
        }

        try
        {
            CmsSignedData cms = CmsReader.Parse(signature.Contents);
            // Certificates that LoadCertificate cannot load come back as null, and OfType drops
            // them.
            List<X509Certificate2> certs = cms.Certificates.Select(CmsReader.LoadCertificate).OfType<X509Certificate2>().ToList();
            result.Certificates = certs;
            X509Certificate2? signer = CmsReader.FindSigner(cms.Signer, certs);
            result.SignerCertificate = signer;
            result.SignerName = signer?.GetNameInfo(X509NameType.SimpleName, false);
            if (signer == null)
                problems.Add("The signing certificate is not among the certificates the signature carries.");
            // An unknown digest throws, and the catch below turns it into a problem for this
            // signature.
            HashAlgorithmName digest = CmsReader.HashFromOid(cms.Signer.DigestOid)
                ?? throw new CryptographicException("Unsupported digest algorithm " + cms.Signer.DigestOid + ".");
            result.HashAlgorithm = digest.Name;

            if (signature.IsDocumentTimestamp)
            {
                // A document timestamp signs a TSTInfo whose imprint is the hash of the signed bytes.
                if (cms.ContentType != CmsReader.IdTstInfo || cms.Content == null)
                    throw new CryptographicException("The document timestamp holds no TSTInfo.");
                (HashAlgorithmName imprintAlgorithm, byte[] imprint, DateTimeOffset genTime) = CmsReader.ReadTstInfo(cms.Content);
                (bool tokenDigest, bool tokenSignature) = CmsReader.Verify(cms.Signer, CmsReader.Hash(digest, cms.Content), signer);
                // This needs three things at once: the token's own digest over its TSTInfo, a
                // valid byte range, and an imprint equal to the hash of the signed bytes. That
                // hash uses the imprint's algorithm, not the CMS digest. An invalid range hashes
                // to an empty array, which cannot match a non-empty imprint.
                result.DigestMatches = tokenDigest && signature.ByteRangeValid
                    && ((ReadOnlySpan<byte>)imprint).SequenceEqual(hashes.Hash(signature.ByteRange, imprintAlgorithm));
                result.SignatureValid = tokenSignature;
                // A document timestamp has no other time, so genTime is used as both the signing
                // time and the timestamp time.
                result.SigningTime = result.TimestampTime = genTime;
                result.HasTimestamp = true;
                result.TimestampValid = result.DigestMatches && tokenSignature;
            }
            else
            {
                (bool digestOk, bool signatureOk) = signature.ByteRangeValid
                    ? CmsReader.Verify(cms.Signer, hashes.Hash(signature.ByteRange, digest), signer)
                    : (false, false);
                result.DigestMatches = digestOk;
                result.SignatureValid = signatureOk;
                // The signingTime signed attribute is used first, and the dictionary's /M date
                // only when that attribute is absent or unreadable.
                result.SigningTime = CmsReader.ReadTime(cms.Signer.SignedAttribute(CmsReader.IdSigningTime))
                    ?? ParsePdfDate((file.Resolve(signature.Dict["M"]) as PdfString)?.Text);

                // Only the first unsigned attribute with the timestamp-token OID is checked.
                byte[]? token = cms.Signer.UnsignedAttributes.FirstOrDefault(a => a.Oid == CmsReader.IdTimestampToken).Der;
                if (token != null)
                {
                    result.HasTimestamp = true;
                    // The token must stamp this signature's value, so its imprint is compared with
                    // the hash of cms.Signer.Signature.
                    bool tokenOk = CheckTimestamp(token, cms.Signer.Signature, out DateTimeOffset? time,
                        out X509Certificate2? tsa, out List<X509Certificate2> tsCerts, out string? tokenProblem);
                    result.TimestampValid = tokenOk;
                    result.TimestampTime = time;
                    if (tokenProblem != null)
                        problems.Add(tokenProblem);
                    bool tsaTrusted = false;
                    // The authority's chain is built only when the token verified and its signer
                    // was found, and it is judged at the token's own time.
                    if (tokenOk && tsa != null && time != null)
                    {
                        List<string> tsaProblems = BuildChain(tsa, tsCerts, dss, options, time.Value, out tsaTrusted);
                        // A certificate that chains correctly still fails here unless its extended
                        // key usage includes timestamping.
                        if (!HasTimestampingUsage(tsa))
                        {
                            tsaTrusted = false;
                            tsaProblems.Add("The timestamp authority's certificate is not for timestamping.");
                        }
                        // The prefix keeps the authority's chain problems apart from the signer's
                        // in the same list.
                        problems.AddRange(tsaProblems.Select(p => "Timestamp: " + p));
                    }
                    result.TimestampTrusted = tsaTrusted;
                    // The token's certificates are not kept on the result, so they are disposed
                    // here.
                    foreach (X509Certificate2 cert in tsCerts)
                        cert.Dispose();
                }
            }
            if (!result.DigestMatches)
                problems.Add("The signed bytes do not match the digest the signature carries: the document was changed after signing.");
            // When no signer was found, its own problem has already been added, so this one is not
            // repeated.
            if (!result.SignatureValid && signer != null)
                problems.Add("The signature does not verify with the signing certificate.");

            if (signer != null)
            {
                // A valid timestamp proves the signature existed then, so the chain is judged at that time.
                DateTimeOffset at = options.VerificationTime
                    ?? (result.TimestampValid == true ? result.TimestampTime : null)
                    ?? DateTimeOffset.UtcNow;
                List<string> chainErrors = BuildChain(signer, certs, dss, options, at, out bool trusted);
                result.ChainErrors = chainErrors;
                result.ChainTrusted = trusted;
                // A document timestamp is trusted only when its chain is trusted and its signer is
                // allowed to timestamp.
                if (signature.IsDocumentTimestamp)
                    result.TimestampTrusted = trusted && HasTimestampingUsage(signer);
            }
        }
        catch (Exception e) when (e is CryptographicException or AsnContentException or ArgumentException
            or NotSupportedException or OverflowException)
        {
            problems.Add("The signature could not be read: " + e.Message);
        }

        // This runs even when the CMS could not be read, so the certification level is reported
        // either way.
        int level = DocMdp.Level(file, signature.Dict);
        result.CertificationLevel = (PdfCertificationLevel)level;
        // Changes made after a certification are checked against what its level allows.
        if (level > 0 && signature.ByteRangeValid && result.UpdatesAfterSigning > 0)
            result.DisallowedChanges = DocMdpChanges.Find(file, signedEnd, level, password);
        result.Problems = problems;
        return result;
    }

    /// <summary>
    /// Checks that a timestamp token is for <paramref name="signatureValue"/> and that the
    /// token's own signature verifies.
    /// </summary>
    private static bool CheckTimestamp(
        byte[] token, byte[] signatureValue, out DateTimeOffset? time, out X509Certificate2? tsa,
        out List<X509Certificate2> tsCerts, out string? problem)
    {
        // Every out parameter is set first, so each return path leaves defined values and the
        // caller always receives a list it can dispose.
        time = null;
        tsa = null;
        tsCerts = new List<X509Certificate2>();
        problem = null;
        try
        {
            CmsSignedData cms = CmsReader.Parse(token);
            if (cms.ContentType != CmsReader.IdTstInfo || cms.Content == null)
            {
                problem = "The timestamp token holds no TSTInfo.";
                return false;
            }
            (HashAlgorithmName imprintAlgorithm, byte[] imprint, DateTimeOffset genTime) = CmsReader.ReadTstInfo(cms.Content);
            // The time is set as soon as the TSTInfo is read, so the caller receives it even when
            // the imprint or signature check below fails.
            time = genTime;
            if (!((ReadOnlySpan<byte>)imprint).SequenceEqual(CmsReader.Hash(imprintAlgorithm, signatureValue)))
            {
                problem = "The timestamp token is for a different signature.";
                return false;
            }
            // The certificates are loaded only after the imprint matches; the earlier returns
            // leave the list empty.
            tsCerts = cms.Certificates.Select(CmsReader.LoadCertificate).OfType<X509Certificate2>().ToList();
            tsa = CmsReader.FindSigner(cms.Signer, tsCerts);
            HashAlgorithmName digest = CmsReader.HashFromOid(cms.Signer.DigestOid)
                ?? throw new CryptographicException("Unsupported timestamp digest.");
            (bool digestOk, bool signatureOk) = CmsReader.Verify(cms.Signer, CmsReader.Hash(digest, cms.Content), tsa);
            if (!digestOk || !signatureOk)
                problem = "The timestamp token's own signature does not verify.";
            return digestOk && signatureOk;
        }
        catch (Exception e) when (e is CryptographicException or AsnContentException or ArgumentException
            or NotSupportedException or OverflowException)
        {
            problem = "The timestamp token could not be read: " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds the signer's certificate chain as of <paramref name="time"/> and returns what is
    /// wrong with it.
    /// </summary>
    private static List<string> BuildChain(
        X509Certificate2 signer, List<X509Certificate2> embedded, List<X509Certificate2> dss,
        PdfSignatureVerificationOptions options, DateTimeOffset time, out bool trusted)
    {
        using var chain = new X509Chain();
        X509ChainPolicy policy = chain.ChainPolicy;
        policy.RevocationMode = options.RevocationMode;
        // Revocation is checked for every certificate in the chain except the root.
        policy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        // Missing issuer certificates may be downloaded only in online revocation mode.
        policy.DisableCertificateDownloads = options.RevocationMode != X509RevocationMode.Online;
        policy.VerificationTime = time.UtcDateTime;
        policy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
        // Embedded, store and caller-supplied certificates help to build the path but are not
        // trusted as roots.
        foreach (X509Certificate2 cert in embedded)
            policy.ExtraStore.Add(cert);
        foreach (X509Certificate2 cert in dss)
            policy.ExtraStore.Add(cert);
        if (options.ExtraCertificates != null)
            policy.ExtraStore.AddRange(options.ExtraCertificates);
        if (options.TrustedRoots != null)
        {
            // When TrustedRoots is given, it replaces the system trust store.
            policy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            policy.CustomTrustStore.AddRange(options.TrustedRoots);
        }
        trusted = chain.Build(signer);
        var problems = new List<string>();
        foreach (X509ChainStatus status in chain.ChainStatus)
        {
            // Each failing status becomes one message: its information text when there is one,
            // otherwise the flag's name.
            if (status.Status != X509ChainStatusFlags.NoError)
                problems.Add(string.IsNullOrWhiteSpace(status.StatusInformation)
                    ? status.Status.ToString()
                    : status.StatusInformation.Trim());
        }
        // Ensures that a chain which failed to build always reports at least one reason.
        if (!trusted && problems.Count == 0)
            problems.Add("The certificate chain could not be built.");
        // A certificate without a key usage extension passes this check. One that has the
        // extension needs either DigitalSignature or NonRepudiation. The timestamp authority's
        // chain goes through this check too.
        if (signer.Extensions[KeyUsageOid] is X509KeyUsageExtension usage
            && (usage.KeyUsages & (X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature)) == 0)
        {
            trusted = false;
            problems.Add("The certificate's key usage does not allow digital signatures.");
        }
        return problems;
    }

    /// <summary>Whether the certificate's extended key usage allows timestamping.</summary>
    private static bool HasTimestampingUsage(X509Certificate2 cert)
    {
        // A certificate without an extended key usage extension is not accepted for timestamping.
        if (cert.Extensions[ExtendedKeyUsageOid] is not X509EnhancedKeyUsageExtension eku)
            return false;
        foreach (Oid oid in eku.EnhancedKeyUsages)
        {
            if (oid.Value == IdKpTimeStamping)
                return true;
        }
        return false;
    }

    /// <summary>The certificates in the document security store, if it has any.</summary>
    private static List<X509Certificate2> DssCertificates(PdfFile file)
    {
        var certs = new List<X509Certificate2>();
        try
        {
            // Missing /DSS or /Certs entries give an empty list.
            PdfArray? store = file.GetArray(file.GetDict(file.Catalog, "DSS"), "Certs");
            if (store == null)
                return certs;
            // At most 1000 streams are read, within the MaxStoreDecoded byte limit.
            foreach (var (bytes, _) in LtvWriter.DecodeStoreStreams(file, store, 1000, MaxStoreDecoded))
            {
                X509Certificate2? cert = CmsReader.LoadCertificate(bytes);
                if (cert != null)
                    certs.Add(cert);
            }
        }
        catch (Exception e) when (e is PdfFormatException or InvalidDataException or NotSupportedException)
        {
            // An unreadable store adds no further certificates.
        }
        return certs;
    }

    /// <summary>Whether nothing but whitespace follows <paramref name="offset"/>.</summary>
    private static bool OnlyWhiteSpaceAfter(byte[] data, long offset)
    {
        // An offset at or past the end of the data gives true.
        for (long i = offset; i < data.Length; i++)
        {
            // Accepts NUL, tab, line feed, carriage return and space.
            if (data[i] is not (0 or 9 or 10 or 13 or 32))
                return false;
        }
        return true;
    }

    /// <summary>Reads a PDF date such as <c>D:20240131120000+01'00'</c>.</summary>
    internal static DateTimeOffset? ParsePdfDate(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return null;
        if (s.StartsWith("D:", StringComparison.Ordinal))
            s = s.Substring(2);
        // The year is the only field that is required; a string without four leading digits gives
        // null.
        int year = Field(0, 4, -1);
        if (year < 1)
            return null;
        try
        {
            TimeSpan offset = TimeSpan.Zero;
            // After the "D:" prefix the sign of the offset sits at index 14, its hours at 15–16
            // and its minutes at 18–19, after the apostrophe. "-05'30'" gives −5:30. A 'Z' or
            // anything else there leaves the offset at zero.
            if (s.Length > 14 && (s[14] == '+' || s[14] == '-'))
            {
                offset = new TimeSpan(Field(15, 2, 0), s.Length >= 20 ? Field(18, 2, 0) : 0, 0);
                if (s[14] == '-')
                    offset = -offset;
            }
            // A missing month or day defaults to 1, and missing time parts default to 0. An
            // out-of-range field or offset makes the constructor throw an ArgumentException, which
            // gives null.
            return new DateTimeOffset(year, Field(4, 2, 1), Field(6, 2, 1),
                Field(8, 2, 0), Field(10, 2, 0), Field(12, 2, 0), offset);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // NumberStyles.None rejects signs and spaces, so "+1" in a field gives the fallback.
        int Field(int start, int length, int fallback)
        {
            if (s!.Length < start + length
                || !int.TryParse(s.AsSpan(start, length), NumberStyles.None, CultureInfo.InvariantCulture, out int value))
                return fallback;
            return value;
        }
    }

    /// <summary>
    /// Hashes signed byte ranges once each, so signatures covering the same bytes share the work.
    /// </summary>
    private sealed class RangeHashes
    {
        /// <summary>
        /// 4 GiB of bytes hashed in total per instance; cached results do not count toward it.
        /// </summary>
        private const long MaxHashedBytes = 4L * 1024 * 1024 * 1024;
        private readonly byte[] _data;
        /// <summary>
        /// The algorithm name is part of the key because one range may be hashed with different
        /// algorithms, such as a timestamp imprint's and a signature's.
        /// </summary>
        private readonly Dictionary<(long, long, long, long, string), byte[]> _done;
        private long _hashed;

        public RangeHashes(byte[] data)
        {
            _data = data;
            _done = new Dictionary<(long, long, long, long, string), byte[]>();
        }

        public byte[] Hash(long[] range, HashAlgorithmName algorithm)
        {
            // A malformed range gives an empty hash that is neither cached nor counted. The second
            // segment must not start before the first ends, and it must end inside the data.
            if (range.Length != 4 || range[0] + range[1] > range[2] || range[2] + range[3] > _data.Length)
                return Array.Empty<byte>();
            var key = (range[0], range[1], range[2], range[3], algorithm.Name ?? "");
            if (_done.TryGetValue(key, out byte[]? hash))
                return hash;
            // Counted before hashing. With two distinct 3 GiB ranges, the second raises the total
            // to 6 GiB and throws; the total stays over the limit, so every later new range throws
            // as well.
            _hashed += range[1] + range[3];
            if (_hashed > MaxHashedBytes)
                throw new CryptographicException("The signatures together cover more than 4 GB, so the rest are not checked.");
            hash = SignatureScanner.HashRanges(_data, range, algorithm);
            _done[key] = hash;
            return hash;
        }
    }
}
