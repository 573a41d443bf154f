using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfPecker.Pdf;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker.Signing;

/// <summary>Appends a signed incremental update to a PDF.</summary>
internal static class SignatureWriter
{
    /// <summary>The width of the <c>/ByteRange</c> placeholder.</summary>
    private const int ByteRangeWidth = 48;

    /// <summary>Signs <c>pdf</c> synchronously.</summary>
    public static byte[] Sign(byte[] pdf, PdfSignatureOptions o, string? password, CancellationToken cancellationToken)
        => SignAsync(pdf, o, password, async: false, cancellationToken).GetAwaiter().GetResult();

    public static async ValueTask<byte[]> SignAsync(byte[] pdf, PdfSignatureOptions o, string? password,
        bool async, CancellationToken cancellationToken)
    {
        // The key is checked before the document is parsed.
        var external = o.ExternalSigner;
        // An external signer's algorithm has to match the certificate's key type. A local
        // signature needs the private key instead.
        if (external is not null) Cms.CheckKeyType(o.Certificate, external.Algorithm);
        else if (!o.Certificate.HasPrivateKey)
            throw new ArgumentException(
                "The signing certificate has no private key. Load it from a .pfx file or a certificate store entry that " +
                "includes the key, or sign with a PdfExternalSigner.", nameof(o));
        Cms.HashOid(o.HashAlgorithm);   // Rejects a bad hash algorithm up front, not after writing the whole file.

        var file = LtvWriter.Open(pdf, password);
        DocMdp.CheckCanSign(file, o.Certification);
        var certs = Cms.CertificateChain(o.Certificate, o.ExtraCertificates);
        var time = o.SigningTime ?? System.DateTimeOffset.Now;

        // PDF dates have one-second resolution. The CMS attributes and the signature dictionary state the same
        // instant, so the fraction of a second is cut once, here, for both.
        time = time.AddTicks(-(time.Ticks % TimeSpan.TicksPerSecond));

        bool pades = o.Format == PdfSignatureFormat.PAdES;
        // Estimate of the CMS size: 2048 bytes of fixed overhead, plus every certificate embedded
        // in full, plus 12288 bytes when a timestamp token is requested.
        int reserve = 2048 + certs.Sum(c => c.RawData.Length) + (string.IsNullOrEmpty(o.TimestampUrl) ? 0 : 12288);

        for (int attempt = 0; ; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var prepared = Build(file, pdf, o, time, reserve);
            byte[] signedAttrs  = Cms.SignedAttributes(prepared.Digest, o.Certificate, o.HashAlgorithm, pades, time);
            byte[] signature;
            PdfSignatureAlgorithm algorithm;

            if (external is null)
            {
                (signature, algorithm) = Cms.SignWithPrivateKey(o.Certificate, signedAttrs, o.HashAlgorithm);
            }
            else
            {
                // The external signer is handed the attributes and *their* digest; the bytes it returns are
                // checked against the certificate before anything is made of them.
                algorithm = external.Algorithm;
                var request = new PdfSignatureRequest(
                    o.Certificate, algorithm, o.HashAlgorithm, signedAttrs, Cms.HashData(o.HashAlgorithm, signedAttrs));
                byte[] raw = await external.SignAsync(request, async, cancellationToken).ConfigureAwait(false);
                signature = Cms.CheckExternalSignature(o.Certificate, algorithm, signedAttrs, o.HashAlgorithm, raw);
            }

            // The timestamp imprints the signature's own octets, so it is requested after.
            byte[]? stamp = string.IsNullOrEmpty(o.TimestampUrl) ? null
                          : await TimestampClient.GetTokenAsync(
                                o.TimestampUrl!, o.TimestampHttpClient, signature, o.HashAlgorithm, async, cancellationToken)
                                .ConfigureAwait(false);
            byte[] signerInfo = Cms.Assemble(signedAttrs, signature, algorithm, stamp, o.Certificate, certs, o.HashAlgorithm);

            // The digest was taken over a layout sized for reserve; a larger CMS structure would
            // not fit, so the whole document is rebuilt, hashed and signed again with the new
            // size.
            if (signerInfo.Length <= reserve) return prepared.Fill(signerInfo);

            // A timestamp or an RSASSA-PSS signature can come out larger than the estimate; the space is resized
            // once.
            if (attempt > 0)
                throw new PdfSignatureException("The signature does not fit its reserved space.");
            // The new reserve is the actual size plus 2048 bytes of slack, so a second timestamp
            // or signature that comes out slightly larger still fits. A third attempt is never
            // made.
            reserve = signerInfo.Length + 2048;
        }
    }

    // ----------------------------------------------------------------------------------------------- layout

    private static Prepared Build(PdfFile file, byte[] pdf, PdfSignatureOptions o, System.DateTimeOffset time, int reserve)
    {
        var trailer = file.Trailer;
        var root = trailer["Root"] as PdfRef ?? throw new PdfSignatureException("The PDF has no document catalog reference.");
        if (file.Resolve(root) is not PdfDict catalog) throw new PdfSignatureException("The PDF has no document catalog.");
        var decryptor = file.Decryptor;

        // ----- the page, and for an existing field the widget, that carry the signature ---------------------
        var pages = new List<(PdfRef? Ref, PdfDict Dict, double[] Media)>();
        // US Letter is the fallback MediaBox when no node in the tree provides one.
        CollectPages(catalog["Pages"], [0, 0, 612, 792], 0, file, pages);
        if (pages.Count == 0) throw new PdfSignatureException("The PDF has no pages.");

        // Checked before anything is written.
        PdfSignatureAppearance? ap = o.Appearance;
        int pageIndex = 0;
        if (ap is not null)
        {
            // A negative page counts from the end (-1 is the last page), and a positive one is
            // 1-based, so 0 is always out of range.
            pageIndex = ap.Page < 0 ? pages.Count + ap.Page : ap.Page - 1;
            if (pageIndex < 0 || pageIndex >= pages.Count)
                throw new ArgumentOutOfRangeException(nameof(o), $"The signature box is on page {ap.Page}, but the PDF has {pages.Count} page(s).");
            if (ap.Width <= 0f || ap.Height <= 0f)
                throw new ArgumentOutOfRangeException(nameof(o), "The signature box needs a positive width and height.");
        }
        var (pageRef, page, media) = pages[pageIndex];

        // ----- the AcroForm, if there already is one ---------------------------------------------------------
        var acroFormObject = catalog["AcroForm"];
        var acroForm = CopyDict(file.Resolve(acroFormObject) as PdfDict);

        var topNames = new HashSet<string>(System.StringComparer.Ordinal);
        var existing = FindField(file, file.GetArray(acroForm, "Fields"), o.FieldName, topNames);
        if (existing is not null)
        {
            if (FieldType(file, existing.Field) != "Sig")
                throw new PdfSignatureException($"The field \"{o.FieldName}\" is not a signature field.");
            if (file.Resolve(existing.Field["V"]) is { IsNull: false })
                throw new PdfSignatureException($"The signature field \"{o.FieldName}\" is already signed.");
        }

        // A new visible signature box on a certified document would break the certification, so it is refused.
        if (existing is null && ap is not null && DocMdp.Certification(file) is not null)
            throw new PdfSignatureException(
                "The PDF is certified, so a new visible signature box would break the certification. Sign invisibly, " +
                "or into an empty signature field the document had when it was certified.");

        // ----- object numbers: this is a new revision, so nothing it allocates may reuse an old number --------
        int nextNum   = System.Math.Max(file.GetInt(trailer, "Size", 0), file.MaxObjectNumber + 1);
        // An existing field's widget keeps its own number and is rewritten in place; only a new
        // field allocates one.
        var widgetRef = existing?.WidgetRef ?? new PdfRef(nextNum++, 0);
        int appN      = nextNum++;
        int sigNum    = nextNum++;

        // ----- the field tree: the new widget is added to /Fields ----------------------------------------
        if (existing is null)
        {
            var fields = new List<PdfObject>();
            var existingFields = file.GetArray(acroForm, "Fields");
            if (existingFields is not null) fields.AddRange(existingFields.Items);
            fields.Add(widgetRef);
            acroForm.Entries["Fields"] = new PdfArray(fields);
        }
        // 3 sets both SignaturesExist and AppendOnly.
        acroForm.Entries["SigFlags"] = PdfNumber.Int(3);       // signatures exist, and they are *append*-only.

        string fieldName = o.FieldName ?? "";
        if (fieldName.Length == 0)
        {
            int n = 1;
            while (topNames.Contains(fieldName = "Signature" + n.ToString(CultureInfo.InvariantCulture))) n++;
        }

        // ----- the update itself ----------------------------------------------------------------------------
        var updates = new PdfUpdateWriter(file, pdf, reserve * 2 + 8192);
        var output = updates.Output;
        bool certifying = o.Certification != PdfCertificationLevel.None;

        // An indirect form is rewritten in place; otherwise the form goes into a new copy of the catalog, which
        // also takes /Perms when certifying.
        if (acroFormObject is PdfRef acroFormRef) updates.WriteObject(acroFormRef.Num, acroFormRef.Gen, acroForm);
        if (acroFormObject is not PdfRef || certifying)
        {
            var newCatalog = CopyDict(catalog);
            if (acroFormObject is not PdfRef) newCatalog.Entries["AcroForm"] = acroForm;
            if (certifying)
            {
                var perms = CopyDict(file.GetDict(catalog, "Perms"));
                // /Perms /DocMDP must point at the certifying signature dictionary, which is
                // object sigNum in this update.
                perms.Entries["DocMDP"] = new PdfRef(sigNum, 0);
                newCatalog.Entries["Perms"] = perms;
            }
            updates.WriteObject(root.Num, root.Gen, newCatalog);
        }

        float rx = 0, ry = 0, w = 0, h = 0;
        PdfDict widget;
        if (existing is null)
        {
            // ----- the page's Annots --------------------------------------------------------------------
            var annotsObject = page["Annots"];
            var annots = new List<PdfObject>();
            if (file.Resolve(annotsObject) is PdfArray existingAnnots) annots.AddRange(existingAnnots.Items);
            annots.Add(widgetRef);
            // Annots held as an indirect array are rewritten as that object; an inline array can
            // only change by writing a new copy of the page.
            if (annotsObject is PdfRef annotsRef)
            {
                updates.WriteObject(annotsRef.Num, annotsRef.Gen, new PdfArray(annots));
            }
            else
            {
                var newPage = CopyDict(page);
                newPage.Entries["Annots"] = new PdfArray(annots);
                // pageRef is never null here, because CollectPages only adds pages reached through
                // a reference.
                updates.WriteObject(pageRef!.Num, pageRef!.Gen, newPage);
            }

            // ----- the appearance rectangle (PDF coordinates: the box is positioned from the page's lower-left
            // corner, and the `Rect` array is always `[llx lly urx ury]`) -----
            if (ap is not null)
            {
                w = ap.Width;
                h = ap.Height;
                // ap.Y is the bottom edge, measured up from the bottom of the MediaBox. For example, with
                // MediaBox [0 0 612 792] and Y 50, the lower-left y is 0 + 50 = 50.
                rx = (float)media[0] + ap.X;
                ry = (float)media[1] + ap.Y;
            }

            // ----- the widget --------------------------------------------------------------------------
            widget = new PdfDict();
            widget.Entries["Type"]    = PdfName.Get("Annot");
            widget.Entries["Subtype"] = PdfName.Get("Widget");
            widget.Entries["FT"]      = PdfName.Get("Sig");
            widget.Entries["T"]       = Text(fieldName);
            widget.Entries["V"]       = new PdfRef(sigNum, 0);
            widget.Entries["Rect"]    = new PdfArray([Real(rx), Real(ry), Real(rx + w), Real(ry + h)]);
            widget.Entries["P"]       = pageRef!;
            widget.Entries["F"]       = PdfNumber.Int(4 | 128);   // Print | Locked (ISO 32000-1 table 165)
        }
        else
        {
            // Filling in an existing (usually invisible) field: its widget is updated in place, the name the
            // document already uses is left alone, and no geometry is invented for it.
            widget = CopyDict(existing.Widget);
            var rect = file.GetNumbers(widget, "Rect");
            if (rect is not null && rect.Length == 4)
            {
                w = (float)System.Math.Abs(rect[2] - rect[0]);
                h = (float)System.Math.Abs(rect[3] - rect[1]);
            }
            widget.Entries["F"] = PdfNumber.Int(file.GetInt(widget, "F", 0) | (4 | 128));
            // When field and widget are one merged dictionary, /V goes onto the widget copy
            // written below; otherwise the parent field is written separately so that the widget
            // and field stay distinct objects.
            if (ReferenceEquals(existing.Field, existing.Widget))
                widget.Entries["V"] = new PdfRef(sigNum, 0);
            else
            {
                var field = CopyDict(existing.Field);
                field.Entries["V"] = new PdfRef(sigNum, 0);
                updates.WriteObject(existing.FieldRef.Num, existing.FieldRef.Gen, field);
            }
            // An invisible call into a field that has a size still gets an appearance of that
            // size, using the default text.
            if (ap is null && w > 0 && h > 0) ap = new PdfSignatureAppearance();   // Show the field's own size.
        }

        var ap2 = new PdfDict();
        ap2.Entries["N"] = new PdfRef(appN, 0);
        widget.Entries["AP"] = ap2;
        updates.WriteObject(widgetRef.Num, widgetRef.Gen, widget);

        // ----- the appearance form -----------------------------------------------------------------------
        string signerName = o.SignerName ?? SignerName(o.Certificate);
        byte[] content  = ap is null ? [] : SignatureAppearanceBuilder.Content(w, h, Lines(ap, o, signerName, time), ap.Border);
        // Very short content is left uncompressed, since deflating it would save little or
        // nothing.
        bool   deflate  = content.Length > 64;
        if (deflate)
        {
            using var mem = new MemoryStream();
            using (var zlib = new ZLibStream(mem, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(content);
            content = mem.ToArray();
        }
        if (decryptor is not null)
        {
            // In an encrypted file the appearance stream is compressed first and then encrypted
            // with its own object number, in the same order a reader undoes it.
            content = decryptor.EncryptStream(content, appN, 0);
        }

        updates.Begin(appN, 0).Ascii("<< /Type /XObject /Subtype /Form /BBox [0 0 ").Num(w).Sp().Num(h)
              .Ascii("] /Resources << >> /Length ").Int(content.Length);
        if (deflate) output.Ascii(" /Filter /FlateDecode");
        output.Ascii(" >>\nstream\n").Bytes(content).Ascii("\nendstream\nendobj\n");

        // ----- the signature dictionary ------------------------------------------------------------------
        updates.Begin(sigNum, 0).Ascii("<< /Type /Sig /Filter /Adobe.PPKLite /SubFilter /")
               .Ascii(o.Format == PdfSignatureFormat.PAdES ? "ETSI.CAdES.detached" : "adbe.pkcs7.detached").Ascii(" /ByteRange [");
        int byteRangeNumbers = output.Length;
        output.Ascii(new string(' ', ByteRangeWidth)).Ascii("] /Contents ");
        int contentsStart = output.Length;
        output.Byte((byte)'<');
        // Each byte of the CMS structure takes two hex digits, so reserve bytes need reserve * 2
        // zeros. The unused tail stays as zeros, which is why the signed output may be shorter
        // than its space.
        for (int i = 0; i < reserve * 2; i++) output.Byte((byte)'0');
        output.Byte((byte)'>');
        int contentsEnd = output.Length;

        var objects = updates.Objects;
        output.Ascii(" /M ");        objects.WriteString(output, Latin(PdfDate(time)));
        output.Ascii(" /Name ");     objects.WriteString(output, Text(signerName).Bytes);
        if (!string.IsNullOrEmpty(o.Reason))      { output.Ascii(" /Reason ");      objects.WriteString(output, Text(o.Reason!).Bytes); }
        if (!string.IsNullOrEmpty(o.Location))    { output.Ascii(" /Location ");    objects.WriteString(output, Text(o.Location!).Bytes); }
        if (!string.IsNullOrEmpty(o.ContactInfo)) { output.Ascii(" /ContactInfo "); objects.WriteString(output, Text(o.ContactInfo!).Bytes); }
        if (certifying)
            output.Ascii(" /Reference [<< /Type /SigRef /TransformMethod /DocMDP /TransformParams " +
                         "<< /Type /TransformParams /P ").Int((int)o.Certification).Ascii(" /V /1.2 >> >>]");
        output.Ascii(" /Prop_Build << /App << /Name /PdfPecker >> >> >>\nendobj\n");

        updates.Finish(root, nextNum);

        // ----- the hash of everything that is not /Contents ------------------------------------------------
        var buffer = output.RawBuffer;
        int len = output.Length;
        // The two ranges are everything before the "<" of /Contents and everything after its ">".
        // For example, with contentsStart 1000, contentsEnd 9194 and a 9500-byte file, this gives
        // "0 1000 9194 306".
        string byteRange = string.Create(CultureInfo.InvariantCulture,
            $"0 {contentsStart} {contentsEnd} {len - contentsEnd}");
        // The ByteRange text overwrites the 48 spaces reserved after "/ByteRange [", and any
        // unused spaces stay as padding; the four numbers must fit in that width, and the hash
        // below is taken only after they are patched in, since they lie inside the hashed ranges.
        for (int i = 0; i < byteRange.Length; i++) buffer[byteRangeNumbers + i] = (byte)byteRange[i];

        using var hash = IncrementalHash.CreateHash(o.HashAlgorithm);
        hash.AppendData(buffer, 0, contentsStart);
        hash.AppendData(buffer, contentsEnd, len - contentsEnd);
        return new Prepared(output, contentsStart, hash.GetHashAndReset());
    }

    /// <summary>The prepared document and its digest; <see cref="Fill"/> writes the CMS structure into its reserved space.</summary>
    private sealed class Prepared(ByteBuffer output, int contentsStart, byte[] digest)
    {
        public byte[] Digest { get; } = digest;
        public byte[] Fill(byte[] cms)
        {
            var buffer = output.RawBuffer;
            const string digits = "0123456789ABCDEF";
            for (int i = 0; i < cms.Length; i++)
            {
                // The hex digits begin one byte past contentsStart, just after the "<", so the
                // delimiters and the hashed ranges are never touched. Fill changes only bytes
                // outside the digest.
                buffer[contentsStart + 1 + 2 * i] = (byte)digits[cms[i] >> 4];
                buffer[contentsStart + 2 + 2 * i] = (byte)digits[cms[i] & 0xF];
            }
            return output.Span.ToArray();
        }
    }

    // ----------------------------------------------------------------------------------------- field discovery

    private sealed record ExistingField(PdfRef FieldRef, PdfDict Field, PdfRef WidgetRef, PdfDict Widget);

    private static ExistingField? FindField(PdfFile file, PdfArray? fields, string? name, HashSet<string> topNames)
    {
        if (fields is null) return null;
        ExistingField? found = null;
        var seen = new HashSet<int>();

        void Walk(PdfArray kids, string prefix, int depth)
        {
            if (depth > 32) return;
            foreach (var kid in kids.Items)
            {
                // Object numbers already seen are skipped, which stops reference cycles; together
                // with the 100000-entry cap and the depth limit, this bounds the walk on malformed
                // forms.
                if (kid is not PdfRef r || seen.Count >= 100_000 || !seen.Add(r.Num)) continue;
                if (file.Resolve(r) is not PdfDict d) continue;
                if (file.Resolve(d["T"]) is not PdfString s) continue;
                // Only top-level names are collected, because the generated default name is a new
                // top-level field and must not clash with one of them.
                if (depth == 0) topNames.Add(s.Text);
                string full = prefix.Length == 0 ? s.Text : prefix + "." + s.Text;
                // Fully qualified names are joined with dots, so "a.b" matches the child "b" of
                // "a". A match is not descended into further.
                if (found is null && full == name) found = WithWidget(file, r, d, full);
                else if (file.GetArray(d, "Kids") is { } children) Walk(children, full, depth + 1);
            }
        }

        Walk(fields, "", 0);
        return found;
    }

    /// <summary>Makes sure there is a widget to put the signature's appearance on.</summary>
    private static ExistingField WithWidget(PdfFile file, PdfRef fieldRef, PdfDict field, string name)
    {
        if (file.GetName(field, "Subtype") == "Widget") return new ExistingField(fieldRef, field, fieldRef, field);
        if (file.GetArray(field, "Kids") is { } kids)
            foreach (var kid in kids.Items)
            {
                if (kid is not PdfRef r) continue;
                // Only a kid without /T is a widget of this field; a kid with /T is a child field.
                if (file.Resolve(r) is PdfDict d && d["T"] is null && file.GetName(d, "Subtype") == "Widget")
                    return new ExistingField(fieldRef, field, r, d);
            }
        throw new PdfSignatureException($"The signature field \"{name}\" has no widget annotation to sign.");
    }

    /// <summary><c>/FT</c> is an attribute: it may be on the field or on any ancestor.</summary>
    private static string? FieldType(PdfFile file, PdfDict field)
    {
        var d = field;
        // /FT is searched upward through at most 32 /Parent links, which bounds the loop on cyclic
        // parent chains.
        for (int depth = 0; d is not null && depth < 32; depth++, d = file.GetDict(d, "Parent"))
            if (file.GetName(d, "FT") is { } ft) return ft;
        return null;
    }

    // ---------------------------------------------------------------------------------------------- appearance

    private static string[] Lines(PdfSignatureAppearance ap, PdfSignatureOptions o, string signer, System.DateTimeOffset time)
    {
        string when = time.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        string text = ap.Text ?? ("Digitally signed by {name}\nDate: {date}"
                    + (string.IsNullOrEmpty(o.Reason) ? "" : "\nReason: {reason}")
                    + (string.IsNullOrEmpty(o.Location) ? "" : "\nLocation: {location}"));
        return text.Replace("{name}", signer)
                   .Replace("{date}", when)
                   .Replace("{reason}", o.Reason ?? "")
                   .Replace("{location}", o.Location ?? "")
                   .Replace("\r\n", "\n").Split('\n');
    }

    private static string SignerName(X509Certificate2 cert)
    {
        string simple = cert.GetNameInfo(X509NameType.SimpleName, false);
        // The full subject DN is used when the certificate has no simple name.
        return string.IsNullOrEmpty(simple) ? cert.Subject : simple;
    }

    private static string PdfDate(System.DateTimeOffset t)
    {
        var offset = t.Offset;
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        offset = offset.Duration();
        // The offset is written as +HH'mm', e.g. +02'00'; a negative offset is made positive
        // first, and its sign is written separately.
        return "D:" + t.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
             + sign + offset.Hours.ToString("D2", CultureInfo.InvariantCulture)
             + "'" + offset.Minutes.ToString("D2", CultureInfo.InvariantCulture) + "'";
    }

    /// <summary>The Latin-1 bytes of <c>s</c>.</summary>
    private static byte[] Latin(string s) => Encoding.Latin1.GetBytes(s);

    /// <summary>
    /// The <c>/Name</c> and <c>/Reason</c>/<c>/Location</c>/<c>/ContactInfo</c> of the signature dictionary,
    /// ISO 32000-1 §7.9.2: printable ASCII as it is, anything else as UTF-16BE with a byte order mark.
    /// </summary>
    internal static PdfString Text(string s)
    {
        // Printable ASCII goes out as single bytes; any other character makes the whole string
        // UTF-16BE, one code unit at a time, so surrogate pairs are kept as two units.
        if (s.All(ch => ch >= ' ' && ch < 127)) return new PdfString(Latin(s), false);
        var bytes = new byte[2 + 2 * s.Length];
        bytes[0] = 0xFE; bytes[1] = 0xFF;
        for (int i = 0; i < s.Length; i++) { bytes[2 + 2 * i] = (byte)(s[i] >> 8); bytes[3 + 2 * i] = (byte)s[i]; }
        return new PdfString(bytes, false);
    }

    private static PdfNumber Real(float v) => PdfNumber.Real(System.Math.Round(v, 3));

    /// <summary>A shallow copy: the caller's <see cref="PdfDict"/> instances are shared across objects and must not be mutated in place.</summary>
    private static PdfDict CopyDict(PdfDict? d) => d is null
        ? new PdfDict()
        : new PdfDict(new Dictionary<string, PdfObject>(d.Entries, StringComparer.Ordinal));

    /// <summary>
    /// The page tree, with <c>/MediaBox</c> inherited on the way down. A node with no <c>/MediaBox</c> of its own
    /// gets the nearest ancestor's.
    /// </summary>
    private static void CollectPages(PdfObject? node, double[] media, int depth, PdfFile file,
                                     List<(PdfRef? Ref, PdfDict Dict, double[] Media)> pages)
    {
        if (depth > 64) return;
        if (node is not PdfRef r || file.Resolve(r) is not PdfDict d) return;
        double[] mine = file.GetNumbers(d, "MediaBox") is { Length: 4 } m ? m : media;
        // A node with /Kids is treated as an interior node unless its /Type is Page, so a page
        // that carries a stray /Kids is still taken as a page.
        if (file.GetArray(d, "Kids") is { } kids && file.GetName(d, "Type") != "Page")
        {
            foreach (var kid in kids.Items) CollectPages(kid, mine, depth + 1, file, pages);
        }
        else
        {
            pages.Add((r, d, mine));
        }
    }
}
