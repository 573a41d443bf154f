/*
 * Embeds long-term validation material into an already signed PDF. Existing certificate, OCSP and
 * CRL streams are first read into three deduplicating pools, caller-supplied revocation data is
 * added, and then each signature's signer and timestamp chains are walked, filling a per-signature
 * record of pool indexes and fetching OCSP (falling back to CRL) only for certificates nothing
 * supplied covers. WriteDss then turns the pools into stream objects, with index positions
 * preserved so the records map straight onto references, and appends the new /DSS and possibly the
 * catalog as one incremental update. When a timestamp URL is set, that output is reopened and a
 * document timestamp is appended as a second update.
 */
using System.Formats.Asn1;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfPecker.Pdf;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Signing;

/// <summary>
/// Adds long-term validation data to a signed PDF as an incremental update: certificates,
/// OCSP responses and CRLs go into deflated streams referenced from a /DSS dictionary
/// (with a /VRI dictionary per signature), the catalog replaced where needed. All
/// revocation data is gathered beforehand, so the update knows the complete set of
/// references up front. Optionally a document timestamp follows in a second update.
/// </summary>
internal static class LtvWriter
{
    // ──────────────────────────────────────────────────────────── pool

    private sealed class Pool
    {
        // Entries are deduplicated by the SHA-256 of their encoded value.
        private readonly Dictionary<string, int> _index =
            new(StringComparer.Ordinal);
        public readonly List<byte[]> Items = [];
        /// <summary>For an entry carried over from an existing DSS array this holds its
        /// original indirect reference; the new DSS then references that object again and
        /// the old stream stays in the untouched part of the file. Null only for data we
        /// generated ourselves.</summary>
        public readonly List<PdfObject?> ExistingRefs = [];

        /// <summary>
        /// Returns the index of the entry; a duplicate returns the earlier index and its
        /// existingRef argument is dropped, so a carried-over reference wins only if it was added
        /// first.
        /// </summary>
        public int Add(byte[] data, PdfObject? existingRef = null)
        {
            // Keying on a hex SHA-256 digest keeps the dictionary small and makes equal bytes from
            // different sources (old DSS, supplied, fetched) collapse into one entry.
            var key = Convert.ToHexString(SHA256.HashData(data));
            if (_index.TryGetValue(key, out var at))
            {
                return at;
            }
            _index[key] = Items.Count;
            Items.Add(data);
            ExistingRefs.Add(existingRef);
            return Items.Count - 1;
        }
    }

    /// <summary>
    /// Per-signature sets of indexes into the cert, OCSP and CRL pools; sorted sets keep the later
    /// /VRI arrays in ascending pool order and without repeats.
    /// </summary>
    private sealed class Vri
    {
        public readonly SortedSet<int> Certs = [];
        public readonly SortedSet<int> Ocsps = [];
        public readonly SortedSet<int> Crls = [];
    }

    /// <summary>
    /// Count of blank characters reserved for the /ByteRange numbers, which are patched in place
    /// once the update's final length is known; the four numbers must fit in this width.
    /// </summary>
    private const int ByteRangeWidth = 48;
    /// <summary>
    /// Decode budget in bytes, handed to each DecodeStoreStreams call for an existing store array.
    /// </summary>
    private const long MaxExistingStoreDecoded = 536_870_912L;

    // ──────────────────────────────────────────────────────────── main

    public static byte[] AddValidationData(
        byte[] pdf, PdfLtvOptions o, string? password, CancellationToken cancellationToken) =>
        AddValidationDataAsync(pdf, o, password, async: false, cancellationToken)
            .AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// When async is false, the synchronous wrapper above runs this same method and blocks on its
    /// result; cancellation is checked here and again before each timestamp request.
    /// </summary>
    public static async ValueTask<byte[]> AddValidationDataAsync(
        byte[] pdf, PdfLtvOptions o, string? password, bool async, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var file = Open(pdf, password);
        var sigs = SignatureScanner.Find(file);
        if (sigs.Count == 0)
        {
            throw new PdfSignatureException("The PDF has no signatures to add validation data for.");
        }

        // The existing DSS, if any: its streams are carried over into the new DSS,
        // its VRI dictionaries repeated and extended. Decoding its stores is bounded
        // by a fixed shared budget.
        var pool = new Pool();
        // Three separate pools, because each kind gets its own /DSS array and its own index space
        // in the VRI records.
        var ocspPool = new Pool();
        var crlPool = new Pool();
        var existingDss = file.GetDict(file.Catalog, "DSS");
        ReadExisting(file, existingDss, "Certs", pool);
        ReadExisting(file, existingDss, "OCSPs", ocspPool);
        ReadExisting(file, existingDss, "CRLs", crlPool);

        // Extra certificates offered to chain building: caller certificates plus every certificate
        // already stored in the DSS.
        var extra = new List<X509Certificate2>();
        if (o.Certificates != null)
        {
            extra.AddRange(o.Certificates);
        }
        foreach (var der in pool.Items)
        {
            // Entries that do not load as certificates are left out of chain building but stay in
            // the pool and are still written.
            var cert = CmsReader.LoadCertificate(der);
            if (cert != null)
            {
                extra.Add(cert);
            }
        }

        // Caller-supplied revocation material, used before any network: embedded in
        // the DSS (so the document can be verified offline), and preferred over
        // fetching when it covers a cert. Fetched revocation data still flows
        // through the same deduplicating pool afterwards.
        var suppliedOcsp = new List<(OcspInfo, int Ref)>();
        foreach (var r in o.OcspResponses ?? [])
        {
            // Invalid supplied data fails the whole call up front rather than being ignored later.
            var info = Revocation.ReadOcsp(r)
                ?? throw new ArgumentException("An OCSP response in PdfLtvOptions.OcspResponses is not a successful DER OCSP response.", nameof(o));
            suppliedOcsp.Add((info, ocspPool.Add(info.Encoded)));
            foreach (var cert in info.Certificates)
            {
                // Certificates carried inside an OCSP response are stored in /Certs, but are not
                // tied to any VRI entry here.
                pool.Add(cert);
            }
        }
        var suppliedCrl = new List<(byte[] Crl, int Ref, byte[] Issuer)>();
        foreach (var c in o.Crls ?? [])
        {
            // CRLs are matched later only by comparing this issuer name's raw bytes with a
            // certificate's issuer name.
            var issuer = Revocation.CrlIssuer(c)
                ?? throw new ArgumentException("A CRL in PdfLtvOptions.Crls is not a DER certificate revocation list.", nameof(o));
            suppliedCrl.Add((c, crlPool.Add(c), issuer));
        }

        var errors = new List<string>();
        var vris = new SortedDictionary<string, Vri>(StringComparer.Ordinal);
        // Repeat fetches for the same certificate across signatures are avoided.
        var fetched = new Dictionary<string, (int Ocsp, int Crl)>(StringComparer.Ordinal);

        using var fetcher = new RevocationFetcher(o.HttpClient, o.UrlFilter, async, cancellationToken);
        foreach (var sig in sigs)
        {
            // Signatures with no contents or an unparsable CMS get no new VRI entry; any old entry
            // for them is still carried over from the existing /VRI.
            if (sig.Contents is null)
            {
                continue;
            }
            CmsSignedData cms;
            try
            {
                cms = CmsReader.Parse(sig.Contents);
            }
            catch (CryptographicException) { continue; }
            catch (AsnContentException) { continue; }
            var vri = new Vri();
            var embedded = cms.Certificates.Select(CmsReader.LoadCertificate).OfType<X509Certificate2>().ToList();
            var candidates = new List<(X509Certificate2 Cert, List<X509Certificate2> Chain)>();
            // The signer must be found among the certificates embedded in the signature itself; if
            // not, only the timestamp chain (if any) is processed.
            var signer = CmsReader.FindSigner(cms.Signer, embedded);
            if (signer != null)
            {
                candidates.Add((signer, embedded));
            }
            // A signature timestamp's token carries its own signing certificate; its chain
            // needs revocation data too.
            var token = cms.Signer.UnsignedAttributes
                .FirstOrDefault(a => a.Item1 == CmsReader.IdTimestampToken).Item2;
            if (token != null)
            {
                try
                {
                    var inner = CmsReader.Parse(token);
                    var innerCerts = inner.Certificates.Select(CmsReader.LoadCertificate)
                        .OfType<X509Certificate2>().ToList();
                    var tsa = CmsReader.FindSigner(inner.Signer, innerCerts);
                    if (tsa != null)
                    {
                        candidates.Add((tsa, innerCerts));
                    }
                }
                catch (CryptographicException) { }
                catch (AsnContentException) { }
            }
            foreach (var (cert, signingChain) in candidates)
            {
                // The candidate's own certificate list is offered first, then the outer
                // signature's and then the extra ones; the pool may hold duplicates, which the
                // chain engine tolerates.
                var chain = Chain(cert,
                    signingChain.Concat(embedded).Concat(extra));
                for (var i = 0; i < chain.Count; i++)
                {
                    var c = chain[i];
                    vri.Certs.Add(pool.Add(c.RawData));
                    // Self-signed certificates (roots) are recorded in /Certs but need no
                    // revocation data.
                    if (IsSelfSigned(c))
                    {
                        continue;
                    }
                    // The issuer is the next chain element; for the last element of an incomplete
                    // chain it is null, which rules out OCSP and leaves only the CRL path.
                    var issuer = i + 1 < chain.Count ? chain[i + 1] : null;

                    var coveredBySupplied = false;
                    // Every supplied response that covers the certificate is referenced, not just
                    // the first.
                    foreach (var (supplied, ocspRef) in suppliedOcsp)
                    {
                        if (Revocation.Covers(supplied, c))
                        {
                            vri.Ocsps.Add(ocspRef);
                            coveredBySupplied = true;
                        }
                    }
                    foreach (var (crl, crlRef, issuerName) in suppliedCrl)
                    {
                        if (issuerName.AsSpan().SequenceEqual(c.IssuerName.RawData))
                        {
                            vri.Crls.Add(crlRef);
                            coveredBySupplied = true;
                        }
                    }
                    // Fetching is skipped when anything supplied matched or fetching is turned
                    // off; an uncovered certificate then simply gets no revocation entry.
                    if (coveredBySupplied || !o.FetchRevocationData)
                    {
                        continue;
                    }

                    if (!fetched.TryGetValue(c.Thumbprint, out var got))
                    {
                        got = (-1, -1);
                        var certErrors = new List<string>();
                        // OCSP is tried first and needs the issuer; the CRL is fetched only when
                        // OCSP yields nothing.
                        var ocsp = issuer != null
                            ? await Revocation.FetchOcspAsync(c, issuer, fetcher, certErrors).ConfigureAwait(false)
                            : null;
                        if (ocsp != null)
                        {
                            got.Ocsp = ocspPool.Add(ocsp.Encoded);
                            foreach (var newCert in ocsp.Certificates)
                            {
                                // Responder certificates from a fresh OCSP response are linked
                                // only to the signature whose lookup fetched them; later
                                // signatures reuse the cached index but not these certificates.
                                vri.Certs.Add(pool.Add(newCert));
                            }
                        }
                        else
                        {
                            var crl = await Revocation.FetchCrlAsync(c, fetcher, certErrors).ConfigureAwait(false);
                            if (crl != null)
                            {
                                got.Crl = crlPool.Add(crl);
                            }
                            else
                            {
                                // Errors are kept only when both OCSP and CRL failed; an OCSP
                                // error followed by a CRL success is dropped.
                                errors.AddRange(certErrors);
                            }
                        }
                        fetched[c.Thumbprint] = got;
                    }
                    if (got.Ocsp >= 0)
                    {
                        vri.Ocsps.Add(got.Ocsp);
                    }
                    if (got.Crl >= 0)
                    {
                        vri.Crls.Add(got.Crl);
                    }
                }
            }
            // A later signature with the same key replaces an earlier one's record.
            vris[VriKey(sig)] = vri;
        }
        // Any failure aborts before anything is written, so no partial DSS is produced; repeated
        // messages are joined once.
        if (errors.Count > 0)
        {
            throw new PdfSignatureException(
                "Revocation data could not be fetched: " + string.Join(" ", errors.Distinct()));
        }

        var output = WriteDss(file, pdf, existingDss, pool, ocspPool, crlPool, vris);
        if (!string.IsNullOrEmpty(o.TimestampUrl))
        {
            output = await AddDocumentTimestampAsync(output, o, password, async, cancellationToken)
                .ConfigureAwait(false);
        }
        return output;
    }

    /// <summary>
    /// Builds the /VRI key: the uppercase hex SHA-1 of the signature contents.
    /// </summary>
    private static string VriKey(FoundSignature sig)
    {
        var contents = sig.Contents!;
        if (sig.IsDocumentTimestamp)
        {
            // For a document timestamp the key is the SHA-1 of the DER-encoded token
            // alone, without the zero padding that follows it in /Contents.
            AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out var consumed);
            // consumed is the length of the outer DER element (tag, length and value), so trailing
            // zero bytes are cut off.
            contents = contents[..consumed];
        }
        return Convert.ToHexString(SHA1.HashData(contents));
    }

    /// <summary>
    /// Returns the leaf first, followed by the chain elements the platform builder found, excluding
    /// the leaf, so index i+1 is the issuer of index i.
    /// </summary>
    private static List<X509Certificate2> Chain(X509Certificate2 leaf, IEnumerable<X509Certificate2> pool)
    {
        var list = new List<X509Certificate2> { leaf };
        using var chain = new X509Chain();
        // Revocation is not checked and nothing is downloaded: only path finding over the given
        // certificates and the system stores is wanted.
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.DisableCertificateDownloads = true;
        // With every verification flag set, time-validity and trust errors do not stop the
        // elements from being reported; Build's boolean result is ignored for the same reason.
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
        foreach (var c in pool)
        {
            chain.ChainPolicy.ExtraStore.Add(c);
        }
        try
        {
            chain.Build(leaf);
            foreach (var element in chain.ChainElements)
            {
                // The leaf is compared by raw bytes because it was already put at the head of the
                // list.
                if (!element.Certificate.RawData.AsSpan().SequenceEqual(leaf.RawData))
                {
                    list.Add(element.Certificate);
                }
            }
        }
        catch (CryptographicException)
        {
            // No path: embed what we have; the verifier may still complete it from its own store.
        }
        return list;
    }

    /// <summary>
    /// Judged only by equal subject and issuer name bytes; the signature itself is not checked.
    /// </summary>
    private static bool IsSelfSigned(X509Certificate2 c) =>
        c.SubjectName.RawData.AsSpan().SequenceEqual(c.IssuerName.RawData);

    // ──────────────────────────────────────────────────────────── open + existing DSS

    internal static PdfFile Open(byte[] pdf, string? password)
    {
        try
        {
            // A format error and a missing catalog both come out as InvalidDataException; the one
            // thrown inside the try is not caught by the PdfFormatException handler.
            var f = PdfFile.Open(pdf, password);
            if (f.Catalog is null)
            {
                throw new InvalidDataException("The PDF is not readable: it has no catalog.");
            }
            return f;
        }
        catch (PdfFormatException ex)
        {
            throw new InvalidDataException("The PDF is not readable: " + ex.Message, ex);
        }
    }

    private static void ReadExisting(PdfFile file, PdfDict? dss, string key, Pool pool)
    {
        // A missing DSS or missing key yields null here, so a file without a DSS just leaves the
        // pool empty.
        var array = file.GetArray(dss, key);
        if (array is null)
        {
            return;
        }
        // At most 10,000 entries per array are decoded; each decoded entry keeps its original
        // array item so RefsOf can point back to it.
        foreach (var (data, entry) in DecodeStoreStreams(file, array, 10_000, MaxExistingStoreDecoded))
        {
            pool.Add(data, entry);
        }
    }

    /// <summary>
    /// Decodes the stream entries of a DSS certificate/revocation store array, charging every
    /// decoded byte against one shared budget, so that many entries each referencing an
    /// individually legal decompression bomb cannot add up. A stream referenced more than
    /// once is decoded once.
    /// </summary>
    internal static List<(byte[] Data, PdfObject Ref)> DecodeStoreStreams(
        PdfFile file, PdfArray array, int maxItems, long budget)
    {
        var result = new List<(byte[], PdfObject)>();
        // Reference equality catches the same stream object reached through several array items,
        // so it is decoded and pooled only once.
        var seen = new HashSet<PdfStream>(ReferenceEqualityComparer.Instance);
        using var scope = PdfFile.BeginRender(CancellationToken.None, budget);
        foreach (var item in array.Items.Take(maxItems))
        {
            // Items that do not resolve to streams are skipped silently.
            if (file.Resolve(item) is PdfStream entry && seen.Add(entry))
            {
                try
                {
                    result.Add((file.DecodeStream(entry), item));
                }
                catch (InvalidDataException) when (PdfFile.DecodeLimit == 0)
                {
                    // common budget spent: the remaining entries are dropped too
                    break;
                }
                catch (Exception ex) when (ex is PdfFormatException or InvalidDataException
                    or NotSupportedException)
                {
                    // an unreadable or over-limit prior store is simply not carried over
                }
            }
        }
        return result;
    }

    // ──────────────────────────────────────────────────────────── dss writing

    private static byte[] WriteDss(
        PdfFile file, byte[] pdf, PdfDict? existingDss,
        Pool certs, Pool ocsps, Pool crls,
        SortedDictionary<string, Vri> vris)
    {
        var trailer = file.Trailer;
        var rootRef = trailer["Root"] as PdfRef
            ?? throw new PdfSignatureException("The PDF has no document catalog reference.");
        var catalog = file.Catalog;
        // New object numbers start past both the trailer's /Size and the highest number seen, so
        // they cannot collide with an existing object.
        var next = Math.Max(file.GetInt(trailer, "Size"), file.MaxObjectNumber + 1);
        var crypt = file.Decryptor; // newly added streams are encrypted like everything else
        // Output capacity is the raw size of all pooled data plus 4096; deflated content is
        // normally smaller, so this is an estimate, not a limit.
        var update = new PdfUpdateWriter(file, pdf, new[] { certs, ocsps, crls }.Sum(p => p.Items.Sum(i => i.Length)) + 4096);

        // Writes one data item as a new Flate stream object and returns its object number;
        // encryption uses that object number with generation 0.
        int Write(byte[] data)
        {
            var num = next++;
            var content = Deflate(data);
            if (crypt != null)
            {
                content = crypt.EncryptStream(content, num, 0);
            }
            update.Begin(num, 0).Ascii(
                $"<< /Length {content.Length} /Filter /FlateDecode >>\nstream\n")
                .Bytes(content)
                .Ascii("\nendstream\nendobj\n");
            return num;
        }

        // Walks the pool in index order so position i of the result is the reference for pool
        // entry i, which the VRI index sets rely on; carried-over entries reuse their old
        // reference, everything else is written anew.
        List<PdfObject> RefsOf(Pool pool)
        {
            var refs = new List<PdfObject>();
            for (var i = 0; i < pool.Items.Count; i++)
            {
                if (pool.ExistingRefs[i] is PdfRef reference)
                {
                    refs.Add(reference);
                }
                else
                {
                    refs.Add(new PdfRef(Write(pool.Items[i]), 0));
                }
            }
            return refs;
        }
        var certRefs = RefsOf(certs);
        var ocspRefs = RefsOf(ocsps);
        var crlRefs = RefsOf(crls);

        // Copying the old DSS keeps keys this code does not manage; Type and any non-empty store
        // arrays are then overwritten.
        var newDss = existingDss != null ? Copy(existingDss) : new PdfDict();
        newDss.Entries["Type"] = PdfName.Get("DSS");
        if (certRefs.Count > 0)
        {
            newDss.Entries["Certs"] = new PdfArray(certRefs);
        }
        if (ocspRefs.Count > 0)
        {
            newDss.Entries["OCSPs"] = new PdfArray(ocspRefs);
        }
        if (crlRefs.Count > 0)
        {
            newDss.Entries["CRLs"] = new PdfArray(crlRefs);
        }

        // VRI: one entry per signature, keyed by its hash, in sorted order. Existing
        // entries we do not recompute are carried over unchanged.
        var vriDict = Copy(file.GetDict(existingDss, "VRI"));
        // One timestamp is taken once and shared by every VRI entry written in this update.
        var stamp = PdfDate(DateTimeOffset.Now);
        foreach (var (key, vri) in vris)
        {
            var entry = new PdfDict();
            entry.Entries["Type"] = PdfName.Get("VRI");
            if (vri.Certs.Count > 0)
            {
                // VRI indexes are pool positions, so they index the reference lists built above
                // directly.
                entry.Entries["Cert"] = new PdfArray(vri.Certs.Select(i => certRefs[i]).ToList());
            }
            if (vri.Ocsps.Count > 0)
            {
                entry.Entries["OCSP"] = new PdfArray(vri.Ocsps.Select(i => ocspRefs[i]).ToList());
            }
            if (vri.Crls.Count > 0)
            {
                entry.Entries["CRL"] = new PdfArray(vri.Crls.Select(i => crlRefs[i]).ToList());
            }
            entry.Entries["TU"] = new PdfString(Encoding.Latin1.GetBytes(stamp));
            vriDict.Entries[key] = entry;
        }
        newDss.Entries["VRI"] = vriDict;

        // The DSS may itself be an indirect object: then replace it, leaving the
        // catalog as it is.
        var dssRef = catalog["DSS"] as PdfRef ?? new PdfRef(next++, 0);
        update.WriteObject(dssRef.Num, dssRef.Gen, newDss);
        var extensions = file.GetDict(catalog, "Extensions");
        // A file that is not PDF 2.0 gets the ESIC extension declared, unless it
        // already has one.
        var addEsic = file.GetDict(extensions, "ESIC") == null && !IsPdf2(file, catalog);
        // The catalog is rewritten only when it must point to a new DSS object or gain the
        // extension entry; otherwise it stays untouched.
        if (catalog["DSS"] is not PdfRef || addEsic)
        {
            var newCatalog = Copy(catalog);
            newCatalog.Entries["DSS"] = dssRef;
            if (addEsic)
            {
                // Existing extension entries are copied so that only ESIC is added to them.
                var exts = Copy(extensions);
                var esic = new PdfDict();
                esic.Entries["BaseVersion"] = PdfName.Get("1.7");
                esic.Entries["ExtensionLevel"] = PdfNumber.Int(5);
                exts.Entries["ESIC"] = esic;
                newCatalog.Entries["Extensions"] = exts;
            }
            update.WriteObject(rootRef.Num, rootRef.Gen, newCatalog);
        }

        // next is passed so the new trailer's /Size covers every number allocated above.
        update.Finish(rootRef, next);
        return update.Output.Span.ToArray();
    }

    /// <summary>ISO 32000-2 PDF 2.0: either the header or the on-disk catalog entry.</summary>
    private static bool IsPdf2(PdfFile file, PdfDict? catalog)
    {
        // The catalog /Version name takes priority; any name starting with '2' counts.
        var version = file.GetName(catalog, "Version");
        if (version != null && version.StartsWith('2'))
        {
            return true;
        }
        var data = file.Data;
        // In a header such as "%PDF-2.0" the major version digit sits at offset 5.
        return data.Length > 8 && data[0] == '%' && data[5] == '2';
    }

    // ──────────────────────────────────────────────────────────── /DocTimeStamp

    private static async ValueTask<byte[]> AddDocumentTimestampAsync(
        byte[] pdf, PdfLtvOptions o, string? password, bool async, CancellationToken cancellationToken)
    {
        // The returned value is discarded; only the call itself is made here, before the file is
        // opened.
        Cms.HashOid(o.TimestampHashAlgorithm);
        // Reparse the LTV output: the DSS must be part of the covered file.
        var file = Open(pdf, password);
        // The first attempt reserves 16384 bytes of token; a larger token triggers one rebuild
        // with room for its length plus 2048, e.g. a 20000-byte token gives a 22048-byte reserve,
        // and a token that overflows the second attempt fails.
        int reserve = 16384;
        int attempt = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A rebuild is needed because the reserve changes the layout, and so the byte range
            // and the imprint sent to the server.
            var prepared = BuildDocumentTimestamp(file, pdf, o, reserve);
            var token = await TimestampClient
                .GetTokenForImprintAsync(o.TimestampUrl!, o.TimestampHttpClient, prepared.Imprint, o.TimestampHashAlgorithm,
                    async, cancellationToken).ConfigureAwait(false);
            if (token.Length <= reserve)
            {
                return prepared.Fill(token);
            }
            if (attempt > 0)
            {
                throw new PdfSignatureException("The document timestamp does not fit its reserved space.");
            }
            reserve = token.Length + 2048;
            attempt++;
        }
    }

    /// <summary>
    /// Builds the full second incremental update (form field, widget, empty appearance, timestamp
    /// dictionary with zero-filled /Contents), patches /ByteRange and returns the digest of every
    /// byte except the /Contents hex string.
    /// </summary>
    private static PreparedTimestamp BuildDocumentTimestamp(PdfFile file, byte[] pdf, PdfLtvOptions o, int reserve)
    {
        var trailer = file.Trailer;
        var rootRef = trailer["Root"] as PdfRef
            ?? throw new PdfSignatureException("The PDF has no document catalog reference.");
        var catalog = file.Catalog;
        var page = FirstPage(file, catalog["Pages"], 0)
            ?? throw new PdfSignatureException("The PDF has no pages.");
        var acroFormObj = catalog["AcroForm"];
        // A copy is edited, so a missing /AcroForm becomes a new empty dictionary.
        var acroForm = Copy(file.Resolve(acroFormObj) as PdfDict);
        var names = new HashSet<string>(StringComparer.Ordinal);
        var fields = new List<PdfObject>();
        if (file.GetArray(acroForm, "Fields") is { } existingFields)
        {
            fields.AddRange(existingFields.Items);
            foreach (var field in existingFields.Items)
            {
                if (file.Resolve(field) is PdfDict d && file.Resolve(d["T"]) is PdfString t)
                {
                    names.Add(t.Text);
                }
            }
        }
        // Picks the first free name of the form SignatureN, counting from 1; only top-level field
        // names are checked.
        var name = "";
        for (int i = 1; ; i++)
        {
            if (!names.Contains(name = "Signature" + i.ToString(CultureInfo.InvariantCulture)))
            {
                break;
            }
        }

        var next = Math.Max(file.GetInt(trailer, "Size"), file.MaxObjectNumber + 1);
        // Three consecutive fresh numbers: the field and widget, its appearance stream and the
        // timestamp dictionary.
        var annotNum = next++;
        var appNum = next++;
        var sigNum = next++;
        fields.Add(new PdfRef(annotNum, 0));
        acroForm.Entries["Fields"] = new PdfArray(fields);
        // Value 3 sets SignaturesExist and AppendOnly.
        acroForm.Entries["SigFlags"] = PdfNumber.Int(3);

        // Capacity covers the hex /Contents (two characters per reserved byte) plus 8 KiB for the
        // other objects.
        var update = new PdfUpdateWriter(file, pdf, reserve * 2 + 8 * 1024);
        var output = update.Output;
        // An indirect /AcroForm is replaced in place; a direct one is only reachable by rewriting
        // the catalog.
        if (acroFormObj is PdfRef acroRef)
        {
            update.WriteObject(acroRef.Num, acroRef.Gen, acroForm);
        }
        else
        {
            var newCatalog = Copy(catalog);
            newCatalog.Entries["AcroForm"] = acroForm;
            update.WriteObject(rootRef.Num, rootRef.Gen, newCatalog);
        }
        var (pageRef, pageDict) = page;
        var annots = pageDict["Annots"];
        var annotsList = new List<PdfObject>();
        if (file.Resolve(annots) is PdfArray existingAnnots)
        {
            annotsList.AddRange(existingAnnots.Items);
        }
        annotsList.Add(new PdfRef(annotNum, 0));
        // The widget is appended after existing annotations, either by replacing an indirect
        // /Annots array or by rewriting the page dictionary.
        if (annots is PdfRef annotsRef)
        {
            update.WriteObject(annotsRef.Num, annotsRef.Gen, new PdfArray(annotsList));
        }
        else
        {
            var newPage = Copy(pageDict);
            newPage.Entries["Annots"] = new PdfArray(annotsList);
            update.WriteObject(pageRef.Num, pageRef.Gen, newPage);
        }

        var annot = new PdfDict();
        annot.Entries["Type"] = PdfName.Get("Annot");
        annot.Entries["Subtype"] = PdfName.Get("Widget");
        annot.Entries["FT"] = PdfName.Get("Sig");
        annot.Entries["T"] = SignatureWriter.Text(name);
        annot.Entries["V"] = new PdfRef(sigNum, 0);
        var zero = PdfNumber.Int(0);
        // A zero rectangle and an empty appearance make the field invisible.
        annot.Entries["Rect"] = new PdfArray(new List<PdfObject> { zero, zero, zero, zero });
        annot.Entries["P"] = pageRef;
        annot.Entries["F"] = PdfNumber.Int(132); // Print | Locked
        var ap = new PdfDict();
        ap.Entries["N"] = new PdfRef(appNum, 0);
        annot.Entries["AP"] = ap;
        update.WriteObject(annotNum, 0, annot);

        update.Begin(appNum, 0).Ascii("<< /Type /XObject /Subtype /Form /BBox [0 0 0 0] /Resources << >> /Length 0 >>\nstream\n\nendstream\nendobj\n");

        update.Begin(sigNum, 0).Ascii("<< /Type /DocTimeStamp /Filter /Adobe.PPKLite /SubFilter /ETSI.RFC3161 /ByteRange [");
        // Positions are offsets into the whole output buffer, which starts with the original file,
        // so the byte range starts at 0.
        var byteRangeAt = output.Length;
        output.Ascii(new string(' ', ByteRangeWidth)).Ascii("] /Contents ");
        // contentsStart points at '<' and contentsEnd just past '>', so the excluded gap is the
        // complete hex string including its delimiters.
        var contentsStart = output.Length;
        output.Byte((byte)'<');
        for (var i = 0; i < reserve * 2; i++)
        {
            output.Byte((byte)'0');
        }
        output.Byte((byte)'>');
        var contentsEnd = output.Length;
        output.Ascii(" >>\nendobj\n");

        update.Finish(rootRef, next);

        var buffer = output.RawBuffer;
        var end = output.Length;
        // For example contentsStart 1000, reserve 16384 and 30 trailing bytes give contentsEnd
        // 1000 + 32770 = 33770 and "0 1000 33770 30"; unused spaces stay as padding.
        var byteRange = string.Create(CultureInfo.InvariantCulture,
            $"0 {contentsStart} {contentsEnd} {end - contentsEnd}");
        // The range is patched into the raw buffer after Finish, since its last number depends on
        // the final length.
        for (var i = 0; i < byteRange.Length; i++)
        {
            buffer[byteRangeAt + i] = (byte)byteRange[i];
        }
        using var incremental = IncrementalHash.CreateHash(o.TimestampHashAlgorithm);
        // The digest skips exactly the gap that Fill later writes into, so filling leaves the
        // imprint valid.
        incremental.AppendData(buffer, 0, contentsStart);
        incremental.AppendData(buffer, contentsEnd, end - contentsEnd);
        return new PreparedTimestamp(output, contentsStart, incremental.GetHashAndReset());
    }

    private sealed class PreparedTimestamp(ByteBuffer output, int contentsStart, byte[] imprint)
    {
        public byte[] Imprint { get; } = imprint;

        /// <summary>
        /// Writes uppercase hex right after the '&lt;'; a short token leaves its tail of '0'
        /// characters as padding, e.g. byte 0x3A becomes "3A".
        /// </summary>
        public byte[] Fill(byte[] token)
        {
            var buffer = output.RawBuffer;
            const string hex = "0123456789ABCDEF";
            for (var i = 0; i < token.Length; i++)
            {
                buffer[contentsStart + 1 + (2 * i)] = (byte)hex[token[i] >> 4];
                buffer[contentsStart + 2 + (2 * i)] = (byte)hex[token[i] & 0xF];
            }
            return output.Span.ToArray();
        }
    }

    /// <summary>
    /// Depth-first search for the first page. A node counts as a page when it has no /Kids array or
    /// is typed /Page, and the page reference is returned for /P and for rewriting the page; depth
    /// is capped at 64 levels.
    /// </summary>
    private static (PdfRef, PdfDict)? FirstPage(PdfFile file, PdfObject? node, int depth)
    {
        // Only indirect nodes are accepted, because the result must have a reference that the
        // update can overwrite.
        if (depth > 64 || node is not PdfRef nodeRef || file.Resolve(nodeRef) is not PdfDict dict)
        {
            return null;
        }
        if (file.GetArray(dict, "Kids") is not { } kids || file.GetName(dict, "Type") == "Page")
        {
            return (nodeRef, dict);
        }
        foreach (var kid in kids.Items)
        {
            if (FirstPage(file, kid, depth + 1) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        // ZLibStream writes the zlib header and checksum that /FlateDecode expects; disposing it
        // before ToArray flushes the final block.
        using (var z = new ZLibStream(output, CompressionLevel.Optimal, leaveOpen: true))
        {
            z.Write(data);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Shallow copy: entries can be changed without touching the parsed file, but the values are
    /// shared; null gives an empty dictionary.
    /// </summary>
    private static PdfDict Copy(PdfDict? dict) => dict != null
        ? new PdfDict(new Dictionary<string, PdfObject>(dict.Entries, StringComparer.Ordinal))
        : new PdfDict();

    /// <summary>
    /// Formats a PDF date string with a "+HH'mm'" style offset; the absolute offset is used so,
    /// say, -05:30 becomes "-05'30'" rather than negative digits.
    /// </summary>
    private static string PdfDate(DateTimeOffset t)
    {
        TimeSpan offset = t.Offset, magnitude = offset < TimeSpan.Zero ? -offset : offset;
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        return "D:" + t.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) +
            sign + magnitude.Hours.ToString("D2", CultureInfo.InvariantCulture) + "'" +
            magnitude.Minutes.ToString("D2", CultureInfo.InvariantCulture) + "'";
    }
}
