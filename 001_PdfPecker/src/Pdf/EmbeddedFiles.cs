using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using PdfPecker.Rendering.Parsing;
using PdfPecker.Signing;

namespace PdfPecker.Pdf;

/// <summary>
/// The PDF structure behind attaching files and writing e-invoices. A PDF has <i>embedded files</i> in two ways,
/// and a viewer may show only one of them: the document <b><c>Names</c>/<c>EmbeddedFiles</c></b> name tree
/// (the Acrobat "Attachments" panel), and the <b>associated files</b> (PDF 2.0 <c>AF</c>, the Factur-X and
/// ZUGFeRD convention, with each stream's <c>AFRelationship</c> naming its role: <c>Source</c>, <c>Data</c>,
/// <c>Alternative</c>, <c>Supplement</c> or <c>Unspecified</c>). The two arrive as a pair from
/// <see cref="PdfAttachment"/> and <see cref="PdfEInvoice"/>, and both are reachable for attachments: a file
/// named only by the name tree is still found and listed.
/// </summary>
/// <remarks>
/// Writing appends one incremental update to the original bytes, which are copied verbatim: the new embedded
/// files, their filespecs, the name tree, the <c>Names</c> dictionary and the catalog.
/// </remarks>
internal static class EmbeddedFiles
{
    /// <summary>The requested attachments and, when present, the e-invoice, in one ordinal name order, unique names.</summary>
    public static List<PdfAttachment> Prepare(IEnumerable<PdfAttachment> attachments, PdfEInvoice? invoice)
    {
        var result = new List<PdfAttachment>();
        if (attachments != null)
            foreach (var a in attachments)
                result.Add(a ?? throw new ArgumentException("The attachment list holds a null entry.", nameof(attachments)));
        if (invoice != null)
            result.Add(new PdfAttachment(invoice.FileName, invoice.Xml)
            {
                MimeType = "text/xml",
                Description = invoice.Profile == EInvoiceProfile.XRechnung ? "XRechnung invoice" : "Factur-X invoice",
                Relationship = invoice.RelationshipOrDefault switch
                {
                    EInvoiceRelationship.Data => PdfAttachmentRelationship.Data,
                    EInvoiceRelationship.Source => PdfAttachmentRelationship.Source,
                    _ => PdfAttachmentRelationship.Alternative,
                },
                OmitChecksum = true,
            });

        // Duplicates are checked after the invoice is added, so a clash with the invoice's name
        // gets its own message. The comparison is ordinal, so names differing only in case are
        // both accepted.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var a in result)
            if (!names.Add(a.FileName))
                throw new ArgumentException(invoice != null && a.FileName == invoice.FileName
                    ? $"An attachment is named \"{a.FileName}\", the e-invoice's file name: rename it."
                    : $"Two attachments are named \"{a.FileName}\": attachment file names must be unique.", nameof(attachments));

        // Name trees are keyed and sorted by their bytes; the same bytes are written for both conventions below.
        result.Sort((x, y) => KeyBytes(x.FileName).AsSpan().SequenceCompareTo(KeyBytes(y.FileName)));
        return result;
    }

    /// <summary>The bytes a text string is or will be: definite ASCII as written, anything else the PDF encoding a decoder yields (UTF-16BE with a BOM).</summary>
    public static byte[] KeyBytes(string s)
    {
        // Keys made only of characters up to '~' are written as single bytes. Anything else
        // becomes FE FF followed by big-endian UTF-16 code units, so "é" becomes FE FF 00 E9 and
        // "ab" becomes 61 62. A surrogate pair yields four bytes after the BOM.
        if (s.All(ch => ch <= '~')) return Encoding.Latin1.GetBytes(s);
        var bytes = new byte[2 + s.Length * 2];
        bytes[0] = 0xfe;
        bytes[1] = 0xff;
        for (var i = 0; i < s.Length; i++)
        {
            bytes[2 + i * 2] = (byte)(s[i] >> 8);
            bytes[3 + i * 2] = (byte)s[i];
        }
        return bytes;
    }

    /// <summary>A UTC time as a PDF date string, to the second.</summary>
    public static string PdfDate(DateTime utc)
        => "D:" + utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z";

    public static string PdfDate(DateTimeOffset date)
        => PdfDate(date.UtcDateTime);

    /// <summary>A PDF date string (<c>D:</c>-prefixed or bare) as a point in time; the offset is preserved, and omitted parts default as the specification states. Null when unparseable.</summary>
    public static DateTimeOffset? ParseDate(string? s)
    {
        if (s == null)
            return null;
        s = s.Trim();
        if (s.StartsWith("D:", StringComparison.Ordinal))
            s = s[2..];
        var m = Regex.Match(s, @"^(\d{4})(\d{2})?(\d{2})?(\d{2})?(\d{2})?(\d{2})?(?:([Zz+\-])(?:(\d{2})'?(?:(\d{2})'?)?)?)?");
        // Omitted month and day default to 1, and omitted time parts default to 0. The function is
        // declared before the success check, but it only runs after that check.
        int Part(int i, int fallback) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) : fallback;
        if (!m.Success)
            return null;
        try
        {
            var offset = TimeSpan.Zero;
            // Z, z or no sign means UTC. "+05'30" gives an offset of 5:30, and "-05" gives an
            // offset of -5:00.
            if (m.Groups[7].Success && m.Groups[7].Value is "+" or "-")
            {
                offset = new TimeSpan(Part(8, 0), Part(9, 0), 0);
                if (m.Groups[7].Value == "-")
                    offset = -offset;
            }
            return new DateTimeOffset(Part(1, 1), Part(2, 1), Part(3, 1), Part(4, 0), Part(5, 0), Part(6, 0), offset);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>A MIME type guessed from a file name; <c>application/octet-stream</c> when unknown.</summary>
    public static string GuessMimeType(string fileName)
    {
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".xml" => "text/xml",
            ".txt" => "text/plain",
            ".csv" => "text/csv",
            ".htm" or ".html" => "text/html",
            ".md" => "text/markdown",
            ".json" => "application/json",
            ".pdf" => "application/pdf",
            ".zip" => "application/zip",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".svg" => "image/svg+xml",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ".odt" => "application/vnd.oasis.opendocument.text",
            ".ods" => "application/vnd.oasis.opendocument.spreadsheet",
            _ => "application/octet-stream",
        };
    }

    /// <summary>The decoded bytes of an embedded file stream, under the file's own render budget when reading outside one.</summary>
    public static byte[] Decode(PdfFile file, PdfStream stream)
    {
        if (PdfFile.InRenderScope)
            return file.DecodeStream(stream);
        // 512L << 20 is 512 MiB, which caps the stored bytes of a stream decoded outside an
        // existing render scope.
        using (PdfFile.BeginRender(default, 512L << 20))
            return file.DecodeStream(stream);
    }

    /// <summary>
    /// The embedded files of a document: the entries of the <c>Names</c> tree, then the associated files that the
    /// name tree did not already list.
    /// </summary>
    public static List<Found> Read(PdfFile file)
    {
        var result = new List<Found>();
        // Filespecs are compared by reference, so one listed in both the name tree and AF is
        // reported once, under its name-tree position.
        var seen = new HashSet<PdfDict>(ReferenceEqualityComparer.Instance);
        void Collect(PdfObject value, string? key)
        {
            if (file.Resolve(value) is not PdfDict spec || !seen.Add(spec))
                return;
            var streams = file.GetDict(spec, "EF");
            var stream = file.GetStream(streams, "UF") ?? file.GetStream(streams, "F");
            if (stream == null)
                return;
            var name = (file.Resolve(spec.Entries.GetValueOrDefault("UF")) as PdfString)?.Text
                       ?? (file.Resolve(spec.Entries.GetValueOrDefault("F")) as PdfString)?.Text
                       ?? key ?? "";
            result.Add(new Found(CleanName(name), spec, stream));
        }
        var catalog = file.Catalog;
        foreach (var (key, value) in NameTree(file, catalog))
            Collect(value, key.Text);
        var af = file.GetArray(catalog, "AF");
        if (af != null)
            foreach (var item in af.Items)
                Collect(item, null);
        return result;
    }

    // A file name is one component: strip any path the creator embedded and control characters; an empty name becomes "attachment".
    private static string CleanName(string name)
    {
        if (name != null)
        {
            var slash = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
            // Everything up to the last '/' or '\' is dropped, along with characters below space,
            // so "a/b\c.txt" becomes "c.txt".
            name = new string(name[(slash + 1)..].Where(ch => ch >= ' ').ToArray());
        }
        return string.IsNullOrEmpty(name) ? "attachment" : name;
    }

    /// <summary>Every leaf of a document <c>Names</c> tree, in tree order, reading <c>Kids</c> with a cycle guard.</summary>
    public static List<(PdfString Key, PdfObject Value)> NameTree(PdfFile file, PdfDict? catalog)
    {
        var pairs = new List<(PdfString, PdfObject)>();
        var visited = new HashSet<PdfDict>(ReferenceEqualityComparer.Instance);
        void Walk(PdfDict? node, int depth)
        {
            // Depth over 32, a node already visited, or more than 100,000 collected pairs stops
            // the walk, which bounds deep, cyclic or oversized trees.
            if (node == null || depth > 32 || !visited.Add(node) || pairs.Count > 100_000)
                return;
            var names = file.GetArray(node, "Names");
            if (names != null)
                for (var i = 0; i + 1 < names.Count; i += 2)
                    if (file.Resolve(names[i]) is PdfString key)
                        pairs.Add((key, names[i + 1]));
            var kids = file.GetArray(node, "Kids");
            if (kids != null)
                foreach (var kid in kids.Items)
                    Walk(file.Resolve(kid) as PdfDict, depth + 1);
        }
        Walk(file.GetDict(file.GetDict(catalog, "Names"), "EmbeddedFiles"), 0);
        return pairs;
    }

    /// <summary>
    /// The part number declared by a PDF's XMP metadata stream (zero when none is declared). A part 4 document with
    /// conformance level F (<c>pdfaid:conformance="F"</c>) is reported as part 3, since like PDF/A-3 it allows
    /// embedded files.
    /// </summary>
    public static int PdfAPart(PdfFile file)
    {
        var xmp = Xmp(file);
        if (xmp == null)
            return 0;
        var m = Regex.Match(xmp, @"pdfaid:part\s*(?:>|=\s*[""'])\s*(\d)", RegexOptions.NonBacktracking);
        if (!m.Success)
            return 0;
        // Only the first digit after part is captured, so the result is always between 0 and 9.
        var part = m.Groups[1].Value[0] - '0';
        // A part-4 document with conformance F is treated as part 3, because that level allows
        // embedded files; every other part-4 document is still refused by Append.
        return part == 4 && Regex.IsMatch(xmp, @"pdfaid:conformance\s*(?:>|=\s*[""'])\s*[Ff]", RegexOptions.NonBacktracking) ? 3 : part;
    }

    /// <summary>The document XMP metadata, decoded; null when there is none.</summary>
    public static string? Xmp(PdfFile file)
    {
        var metadata = file.GetStream(file.Catalog, "Metadata");
        if (metadata == null)
            return null;
        try
        {
            return Encoding.UTF8.GetString(Decode(file, metadata));
        }
        catch (Exception ex) when (ex is PdfFormatException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>An XMP property value by its local name (any prefix, element or attribute form); null when absent.</summary>
    public static string? XmpProperty(string xmp, string name)
    {
        // The value ends at the first quote or '<', and an empty value counts as absent.
        var m = Regex.Match(xmp, @"\w+:" + Regex.Escape(name) + @"\s*(?:>|=\s*[""'])\s*([^<""']*?)\s*[<""']", RegexOptions.NonBacktracking);
        return m.Success && m.Groups[1].Length > 0 ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Produces the new bytes of the document: <paramref name="pdf"/>'s own bytes copied verbatim, then one
    /// incremental update that adds each attachment and rebuilds the catalog's <c>Names</c> dictionary, carrying
    /// the existing tree over entry for entry.
    /// </summary>
    /// <remarks>
    /// Name collisions are refused rather than overwritten. A PDF/A-1, PDF/A-2 or PDF/A-4 document (other than
    /// PDF/A-4f) is refused; for PDF/A-3 and PDF/A-4f the new files are also listed in the catalog's <c>AF</c> array.
    /// </remarks>
    public static byte[] Append(PdfFile file, byte[] pdf, List<PdfAttachment> attachments)
    {
        var trailer = file.Trailer;
        var rootRef = trailer["Root"] as PdfRef ?? throw new InvalidDataException("The PDF has no document catalog reference.");
        var catalog = file.Resolve(rootRef) as PdfDict ?? throw new InvalidDataException("The PDF has no document catalog.");
        var pdfAPart = PdfAPart(file);
        // Parts 1, 2 and 4 are refused before anything is written. Part 0, meaning no PDF/A claim,
        // passes.
        if (pdfAPart is 1 or 2 or 4)
            throw new ArgumentException(
                $"The PDF is PDF/A-{pdfAPart}, which allows attaching only PDF/A files; PdfPecker attaches files to PDF/A-3, PDF/A-4f and other PDFs.", nameof(pdf));

        var tree = NameTree(file, catalog);
        var existing = tree.Select(p => p.Key.Text).ToHashSet(StringComparer.Ordinal);
        foreach (var a in attachments)
            if (existing.Contains(a.FileName))
                throw new ArgumentException($"The PDF already has an attachment named \"{a.FileName}\".", nameof(attachments));

        // Object numbers come from whichever is larger, the trailer's Size or the highest number
        // actually present, so new objects never reuse a number the file already has even when
        // Size understates it.
        var size = Math.Max(file.GetInt(trailer, "Size", 0), file.MaxObjectNumber + 1);
        // The buffer is sized as the raw payload total plus 4096 for object overhead; this is a
        // starting capacity only.
        var writer = new PdfUpdateWriter(file, pdf, attachments.Sum(a => a.Data.Length) + 4096);
        var created = ReproducibleDate.Resolve() ?? ReproducibleDate.TruncateToSeconds(DateTime.UtcNow);

        // Existing keys keep the exact bytes they were read with, so old and new entries are
        // ordered by one byte rule in the merged tree.
        var pairs = tree.Select(p => (Key: p.Key.Bytes, p.Value)).ToList();
        var afRefs = new List<PdfObject>();
        foreach (var a in attachments)
        {
            // Each attachment takes two consecutive numbers, the filespec first and its stream
            // second; the tree takes the next one after the loop.
            var specNum = size++;
            var streamNum = size++;
            // A Flate-compressed stream when the compression makes it smaller.
            var data = a.Data;
            var compressed = false;
            // Payloads of 64 bytes or fewer are always stored raw. Larger ones are kept compressed
            // only when the zlib output is strictly shorter.
            if (data.Length > 64)
            {
                using var compressedStream = new MemoryStream();
                using (var zlib = new ZLibStream(compressedStream, CompressionLevel.Optimal, leaveOpen: true))
                    zlib.Write(data);
                if (compressedStream.Length < data.Length)
                {
                    data = compressedStream.ToArray();
                    compressed = true;
                }
            }
            var parameters = new PdfDict();
            // Size records the uncompressed length, not the stored length, so it stays correct
            // whether or not Flate was applied.
            parameters.Entries["Size"] = PdfNumber.Int(a.Data.Length);
            if (a.CreationDate != null)
                parameters.Entries["CreationDate"] = new PdfString(Encoding.ASCII.GetBytes(PdfDate(a.CreationDate.Value)), false);
            // Without a ModDate of its own, the attachment gets the update's creation time, which
            // is the reproducible date when one is set; this keeps repeated runs byte-identical.
            parameters.Entries["ModDate"] = new PdfString(Encoding.ASCII.GetBytes(a.ModDate != null ? PdfDate(a.ModDate.Value) : PdfDate(created)), false);
            // The MD5 digest of the uncompressed contents, as the file's integrity check; an attachment that omits it is written without.
            if (!a.OmitChecksum)
                parameters.Entries["CheckSum"] = new PdfString(MD5.HashData(a.Data), true);
            var stream = new Dictionary<string, PdfObject>(StringComparer.Ordinal)
            {
                ["Type"] = PdfName.Get("EmbeddedFile"),
                ["Subtype"] = PdfName.Get(a.MimeTypeOrGuess),
                ["Params"] = parameters,
                ["Length"] = PdfNull.Instance,
            };
            if (compressed)
                stream["Filter"] = PdfName.Get("FlateDecode");
            writer.WriteStream(streamNum, 0, stream, data);

            var spec = new PdfDict();
            spec.Entries["Type"] = PdfName.Get("Filespec");
            spec.Entries["F"] = SignatureWriter.Text(a.FileName);
            spec.Entries["UF"] = SignatureWriter.Text(a.FileName);
            spec.Entries["Desc"] = SignatureWriter.Text(string.IsNullOrEmpty(a.Description) ? a.FileName : a.Description);
            spec.Entries["AFRelationship"] = PdfName.Get(a.Relationship.ToString());
            var streams = new PdfDict();
            // F and UF both reference the same stream, so readers that look up either key find
            // identical contents.
            streams.Entries["F"] = new PdfRef(streamNum, 0);
            streams.Entries["UF"] = new PdfRef(streamNum, 0);
            spec.Entries["EF"] = streams;
            writer.WriteObject(specNum, 0, spec);
            pairs.Add((KeyBytes(a.FileName), new PdfRef(specNum, 0)));
            afRefs.Add(new PdfRef(specNum, 0));
        }

        // A fresh name tree holds every entry, sorted by the key bytes as name trees must be.
        pairs.Sort((x, y) => x.Key.AsSpan().SequenceCompareTo(y.Key));
        var treeNum = size++;
        var newTree = new PdfDict();
        newTree.Entries["Names"] = new PdfArray(pairs.SelectMany(e => new PdfObject[] { new PdfString(e.Key, false), e.Value }).ToList());
        writer.WriteObject(treeNum, 0, newTree);

        // The catalog and Names dictionaries are copied before they are edited, so the parsed
        // objects of the original file stay unchanged. The copy also carries other name trees in
        // Names over untouched.
        var newCatalog = Copy(catalog);
        var names = Copy(file.GetDict(catalog, "Names"));
        names.Entries["EmbeddedFiles"] = new PdfRef(treeNum, 0);
        newCatalog.Entries["Names"] = names;
        // PdfAPart reports PDF/A-4f as 3, so this branch covers both levels that take an AF array.
        // Existing AF entries are kept ahead of the new ones.
        if (pdfAPart == 3)
        {
            var all = new List<PdfObject>();
            var existingAf = file.GetArray(catalog, "AF");
            if (existingAf != null)
                all.AddRange(existingAf.Items);
            all.AddRange(afRefs);
            newCatalog.Entries["AF"] = new PdfArray(all);
        }
        // The catalog is rewritten under its original number and generation, so the incremental
        // update replaces it and the trailer Root stays valid.
        writer.WriteObject(rootRef.Num, rootRef.Gen, newCatalog);
        writer.Finish(rootRef, size);
        return writer.Output.Span.ToArray();
    }

    private static PdfDict Copy(PdfDict? d)
        => d != null ? new PdfDict(new Dictionary<string, PdfObject>(d.Entries, StringComparer.Ordinal)) : new PdfDict();

    /// <summary>An embedded file found in a document, with its decoded contents on demand.</summary>
    public sealed record Found(string FileName, PdfDict Spec, PdfStream Stream)
    {
        public PdfAttachment ToAttachment(PdfFile file)
        {
            var attachment = new PdfAttachment(FileName, Decode(file, Stream))
            {
                MimeType = file.GetName(Stream, "Subtype"),
                Description = (file.Resolve(Spec["Desc"]) as PdfString)?.Text,
            };
            var relationship = file.GetName(Spec, "AFRelationship");
            // IsDefined rejects numeric strings such as "7" that TryParse would turn into an
            // undefined enum value.
            if (relationship != null && Enum.TryParse(relationship, out PdfAttachmentRelationship parsed) && Enum.IsDefined(parsed))
                attachment.Relationship = parsed;
            var parameters = file.GetDict(Stream, "Params");
            attachment.CreationDate = ParseDate((file.Resolve(parameters?["CreationDate"]) as PdfString)?.Text);
            attachment.ModDate = ParseDate((file.Resolve(parameters?["ModDate"]) as PdfString)?.Text);
            return attachment;
        }
    }
}
