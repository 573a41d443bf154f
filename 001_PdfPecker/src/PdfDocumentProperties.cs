using System.Text;
using PdfPecker.Pdf;
using PdfPecker.Rendering;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker;

/// <summary>
/// A document's metadata, page geometry, and claimed conformance, read from its Info dictionary, page
/// tree, XMP packet, and catalog — everything a PDF viewer's document properties dialog shows.
/// </summary>
public sealed class PdfDocumentProperties
{
    // The whole packet is held in memory, so it must be capped like any other metadata stream.
    private const long MaxXmpBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Throws on invalid bytes instead of substituting, so NameText can tell a key that really was
    /// UTF-8 from one that only looks Latin-1.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Private so that instances come only from Read, which fills every init-only property in one
    /// pass.
    /// </summary>
    private PdfDocumentProperties() { }

    /// <summary>The document title, from the Info dictionary's <c>Title</c> or the XMP packet, whichever is the newer record.</summary>
    public string? Title { get; private init; }
    /// <summary>The author.</summary>
    public string? Author { get; private init; }
    /// <summary>The subject.</summary>
    public string? Subject { get; private init; }
    /// <summary>The keywords, as the document wrote them (one string, not a list).</summary>
    public string? Keywords { get; private init; }
    /// <summary>The application that created the document from its source.</summary>
    public string? Creator { get; private init; }
    /// <summary>The application that converted it to PDF.</summary>
    public string? Producer { get; private init; }
    /// <summary>The creation date, with its UTC offset; <see langword="null"/> when absent or unparseable.</summary>
    public DateTimeOffset? CreationDate { get; private init; }
    /// <summary>The last modification date, with its UTC offset.</summary>
    public DateTimeOffset? ModificationDate { get; private init; }
    /// <summary>The document's natural language (a BCP 47 tag), from the catalog's <c>Lang</c> entry.</summary>
    public string? Language { get; private init; }
    /// <summary>
    /// The PDF version: the later of the header's and the catalog's <c>Version</c>.
    /// </summary>
    public string? Version { get; private init; }
    /// <summary>The number of pages.</summary>
    public int PageCount => Pages.Count;
    /// <summary>Each page's size, rotation, and label.</summary>
    public IReadOnlyList<PdfPageInfo> Pages { get; private init; } = Array.Empty<PdfPageInfo>();
    /// <summary><see langword="true"/> when the file is encrypted — the permissions are then the encryption handler's.</summary>
    public bool IsEncrypted { get; private init; }
    /// <summary>
    /// The PDF/A conformance the XMP packet claims, as viewers show it ("PDF/A-1b"), or
    /// <see langword="null"/> when it claims none. The claim is all a reader can check; verifying the
    /// file against the standard needs a validator, not a parser.
    /// </summary>
    public string? PdfAConformance { get; private init; }
    /// <summary>The PDF/UA conformance the XMP packet claims (See <see cref="PdfAConformance"/>)</summary>
    public string? PdfUAConformance { get; private init; }
    /// <summary><see langword="true"/> when the catalog carries a structure tree — a tagged PDF.</summary>
    public bool IsTagged { get; private init; }
    /// <summary>
    /// <see langword="true"/> when the file is fast-web-view linearized; see <see cref="PdfFile.IsLinearized"/>.
    /// </summary>
    public bool IsLinearized { get; private init; }
    /// <summary>Every custom Info entry, by key; empty when there are none.</summary>
    public IReadOnlyDictionary<string, string> CustomProperties { get; private init; } = new Dictionary<string, string>();
    /// <summary>What the file's own permission bits allow — all allowed when the file is not encrypted.</summary>
    public PdfPermissions Permissions { get; private init; } = PdfPermissions.All;
    /// <summary>The raw XMP packet; <see langword="null"/> when there is none.</summary>
    public string? XmpMetadata { get; private init; }

    /// <summary>
    /// Reads <paramref name="pdf"/>'s properties.
    /// </summary>
    /// <param name="password">
    /// The password, if the file is encrypted: <see langword="null"/> decrypts with the empty user
    /// password.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="pdf"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException"><paramref name="pdf"/> is not a readable PDF.</exception>
    public static PdfDocumentProperties Read(byte[] pdf, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        RenderDocument doc;
        try
        {
            // Opening the document is where a bad password or broken structure surfaces; the
            // parser's own exception is turned into the documented InvalidDataException.
            doc = new RenderDocument(pdf, password);
        }
        catch (PdfFormatException ex)
        {
            throw new InvalidDataException("The PDF is not readable: " + ex.Message, ex);
        }

        try
        {
            // Reading the properties resolves objects lazily, so format errors can still arrive
            // after opening and need the same translation.
            return Read(doc);
        }
        catch (PdfFormatException ex)
        {
            throw new InvalidDataException("The PDF is not readable: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Reads the properties of the PDF read from <paramref name="pdf"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="pdf"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException">See <see cref="Read(byte[], string)"/>.</exception>
    public static PdfDocumentProperties Read(Stream pdf, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        // The whole stream is buffered first; the byte-array overload does all the parsing.
        return Read(PdfMerger.ReadAll(pdf), password);
    }

    /// <summary>
    /// Reads the properties of the PDF at <paramref name="path"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="path"/> is <see langword="null"/>.</exception>
    /// <exception cref="InvalidDataException">See <see cref="Read(byte[], string)"/>.</exception>
    /// <exception cref="IOException">the file could not be read.</exception>
    public static PdfDocumentProperties ReadFile(string path, string? password = null) =>
        Read(File.ReadAllBytes(path ?? throw new ArgumentNullException(nameof(path))), password);

    /// <summary>A one-line summary: the title and the page count.</summary>
    public override string ToString() =>
        (Title ?? "(untitled)") + ", " + PageCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " page(s)";

    private static PdfDocumentProperties Read(RenderDocument doc)
    {
        var file = doc.File;
        var catalog = file.Catalog;
        PdfDict? info = file.GetDict(file.Trailer, "Info");
        string? xmpText = Xmp(file);
        // With no packet an empty map stands in, so every XMP lookup below yields null and the
        // Info dictionary decides alone.
        var xmp = xmpText == null ? new Dictionary<string, string>() : XmpReader.Properties(xmpText);

        // The XMP wins when the file's own time tells it: the Info dictionary is the older record,
        // and a tool that rewrote only one of the two stamps the XMP's metadata date later.
        DateTimeOffset? infoModified = EmbeddedFiles.ParseDate(Text(file, info, "ModDate"));
        DateTimeOffset? xmpModified = XmpReader.Date(xmp, "http://ns.adobe.com/xap/1.0/", "MetadataDate");
        // Both dates must parse for the XMP to win; with either missing, xmpFresher stays false
        // and Info keeps precedence. Equal stamps also leave Info first, for example both at 10:00
        // +01:00.
        bool xmpFresher = infoModified is { } im && xmpModified is { } xm && xm > im;

        // Whichever source loses the comparison still fills a gap, so a value present in only one
        // record is never dropped.
        string? Pick(string key, string ns, string name) =>
            xmpFresher ? XmpReader.Get(xmp, ns, name) ?? Text(file, info, key) : Text(file, info, key) ?? XmpReader.Get(xmp, ns, name);

        // Dates follow the same precedence as the text fields, so a title and its dates never come
        // from different records when both hold them.
        DateTimeOffset? Date(string key, string name) =>
            xmpFresher ? XmpReader.Date(xmp, "http://ns.adobe.com/xap/1.0/", name) ?? EmbeddedFiles.ParseDate(Text(file, info, key)) : EmbeddedFiles.ParseDate(Text(file, info, key)) ?? XmpReader.Date(xmp, "http://ns.adobe.com/xap/1.0/", name);

        var pages = new PdfPageInfo[doc.Pages.Count];
        for (int i = 0; i < pages.Length; i++)
        {
            (double width, double height) = doc.PageSize(i);
            // Page numbers here are 1-based, while the document's page list is indexed from 0.
            pages[i] = new PdfPageInfo(i + 1, width, height, doc.Pages[i].Rotate);
        }

        var custom = Custom(file, info, xmp);
        string? puaPart = XmpReader.Get(xmp, "http://www.aiim.org/pdfua/ns/id/", "part");

        var result = new PdfDocumentProperties
        {
            Title = Pick("Title", "http://purl.org/dc/elements/1.1/", "title"),
            Author = Pick("Author", "http://purl.org/dc/elements/1.1/", "creator"),
            Subject = Pick("Subject", "http://purl.org/dc/elements/1.1/", "description"),
            Keywords = Pick("Keywords", "http://ns.adobe.com/pdf/1.3/", "Keywords"),
            Creator = Pick("Creator", "http://ns.adobe.com/xap/1.0/", "CreatorTool"),
            Producer = Pick("Producer", "http://ns.adobe.com/pdf/1.3/", "Producer"),
            CreationDate = Date("CreationDate", "CreateDate"),
            ModificationDate = Date("ModDate", "ModifyDate"),
            CustomProperties = custom,
            Language = Text(file, catalog, "Lang"),
            Version = LaterVersion(file.HeaderVersion, file.GetName(catalog, "Version")),
            Pages = pages,
            IsEncrypted = file.Decryptor != null,
            Permissions = file.Decryptor != null ? ReadPermissions(file) : PdfPermissions.All,
            PdfAConformance = PdfA(xmp),
            PdfUAConformance = puaPart != null && IsPart(puaPart) ? "PDF/UA-" + puaPart.Trim() : null,
            IsTagged = file.GetDict(catalog, "StructTreeRoot") != null,
            IsLinearized = file.IsLinearized,
            XmpMetadata = xmpText
        };
        return result;
    }

    /// <summary>One Info entry's text, or <see langword="null"/> when the key is absent or empty. Names
    /// and strings alike — some producers write either.</summary>
    private static string? Text(PdfFile file, PdfDict? dict, string key)
    {
        // Strings are trimmed of trailing NULs, which some writers pad with; a value that trims to
        // nothing is reported as absent.
        string? text = file.Resolve(dict?[key]) switch
        {
            PdfString s => s.Text.TrimEnd('\0'),
            PdfName n => n.Value,
            _ => null
        };
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// The XMP packet, decoded up to the metadata cap; <see langword="null"/> when there is none or it
    /// is unreadable.
    /// </summary>
    private static string? Xmp(PdfFile file)
    {
        using PdfFile.RenderScope scope = PdfFile.BeginRender(default, MaxXmpBytes);
        // The render scope caps decoding at MaxXmpBytes for this read only and is disposed on
        // every exit path.
        try
        {
            string? text = EmbeddedFiles.Xmp(file);
            // A non-positive remaining decode budget after the read means the packet hit the cap,
            // and a truncated packet is dropped rather than returned partial.
            return PdfFile.DecodeLimit > 0 ? text : null;
        }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>
    /// The Info dictionary's non-standard entries, under their own names, values as text. Falls back to the
    /// <c>pdfx:</c> schema of the XMP packet when the Info dictionary itself carries none.
    /// </summary>
    private static Dictionary<string, string> Custom(PdfFile file, PdfDict? info, Dictionary<string, string> xmp)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (info != null)
        {
            foreach (string key in info.Entries.Keys)
            {
                // Standard keys such as Title already have their own properties, so only the rest
                // count as custom.
                if (!DocumentProperties.StandardKeys.Contains(key))
                {
                    string? text = Text(file, info, key);
                    if (text != null)
                        result[NameText(key)] = text;
                }
            }
        }

        // The pdfx: schema is a fallback only: once the Info dictionary gives even one custom
        // entry, no XMP entry is merged in.
        if (result.Count == 0)
        {
            foreach ((string name, string value) in xmp)
                if (name.StartsWith("http://ns.adobe.com/pdfx/1.3/", StringComparison.Ordinal) && value.Length > 0)
                    result[name["http://ns.adobe.com/pdfx/1.3/".Length..]] = value;
        }

        return result;
    }

    /// <summary>
    /// A non-ASCII key re-read as UTF-8: some writers type such a key in PDFDocEncoding, some in UTF-8.
    /// One the strict decode rejects was never UTF-8, so it keeps its Latin-1 reading.
    /// </summary>
    private static string NameText(string name)
    {
        if (Ascii.IsValid(name))
            return name;
        try
        {
            // Latin-1 maps each char back to the one byte it came from, so the strict decoder sees
            // the original key bytes.
            return StrictUtf8.GetString(Encoding.Latin1.GetBytes(name));
        }
        catch (DecoderFallbackException)
        {
            return name;
        }
    }

    /// <summary>The later of the file header's <c>"#.#"</c> and the catalog's <c>Version</c> name — the
    /// catalog may declare an extension the structure already uses; <see langword="null"/> means neither
    /// is readable.</summary>
    private static string? LaterVersion(string header, string? catalog)
    {
        (int Major, int Minor)? h = ParseVersion(header), c = ParseVersion(catalog);
        // With an unreadable header the catalog's value is used if it parses, else the version is
        // unknown.
        if (h is null) return c is not null ? catalog : null;
        // Ties keep the header's text. For example header "1.4" and catalog "1.7" give "1.7";
        // header "1.7" and catalog "1.4" give "1.7".
        return c is null || c.Value.CompareTo(h.Value) <= 0 ? header : catalog;
    }

    /// <summary>A <c>"#.#"</c> version as its major and minor digits; <see langword="null"/> for anything else.</summary>
    internal static (int Major, int Minor)? ParseVersion(string? v)
    {
        // Only a single-digit major and minor are accepted, so "1.10" or "2.0.1" count as
        // unreadable.
        if (v == null || v.Length != 3 || v[1] != '.' || !char.IsAsciiDigit(v[0]) || !char.IsAsciiDigit(v[2]))
            return null;
        return (v[0] - '0', v[2] - '0');
    }

    /// <summary>The file's own permission bits, normalized to a standard R3+ reading: an R2 reader's
    /// Print is print at any quality, its Modify covers Assemble, its Copy covers extraction for
    /// accessibility, its Annotate covers form filling.</summary>
    private static PdfPermissions ReadPermissions(PdfFile file)
    {
        var encrypt = file.Resolve(file.Trailer["Encrypt"]) as PdfDict;
        // P is a signed 32-bit value in the file; going through long to uint keeps its bit
        // pattern, and the mask drops the reserved bits.
        var p = (PdfPermissions)((uint)(long)file.Num(encrypt?["P"], 0d) & (uint)PdfPermissions.All);
        // Revision 3 and later already define each bit separately, so those files are read as
        // written. A missing R is taken as 2.
        if (file.GetInt(encrypt, "R", 2) >= 3)
            return p;
        // An R2 file sets bits 9 to 12 to 1 whatever it allows; only the four R2 bits count.
        p &= PdfPermissions.Print | PdfPermissions.Modify | PdfPermissions.Copy | PdfPermissions.Annotate;
        if (p.HasFlag(PdfPermissions.Print)) p |= PdfPermissions.PrintHighQuality;
        if (p.HasFlag(PdfPermissions.Modify)) p |= PdfPermissions.Assemble;
        if (p.HasFlag(PdfPermissions.Copy)) p |= PdfPermissions.ExtractForAccessibility;
        if (p.HasFlag(PdfPermissions.Annotate)) p |= PdfPermissions.FillForms;
        // The ORs above only add bits already inside All; the final mask keeps the result limited
        // to the defined flags.
        return p & PdfPermissions.All;
    }

    /// <summary><c>"1"</c> through <c>"9"</c> — the part must be a single digit.</summary>
    private static bool IsPart(string s)
    {
        string t = s.Trim();
        return t.Length == 1 && t[0] is >= '1' and <= '9';
    }

    /// <summary>"PDF/A-" + part + conformance level — only when the packet names a part, and the part
    /// is a single digit; the level is added only when it is a single letter.</summary>
    private static string? PdfA(Dictionary<string, string> xmp)
    {
        string? part = XmpReader.Get(xmp, "http://www.aiim.org/pdfa/ns/id/", "part");
        if (part == null || !IsPart(part))
            return null;
        string? level = XmpReader.Get(xmp, "http://www.aiim.org/pdfa/ns/id/", "conformance")?.Trim();
        // The level is lower-cased, so a claimed "B" shows as "PDF/A-1b"; a level that is not one
        // letter is left out, not rejected.
        return "PDF/A-" + part.Trim() + (level is { Length: 1 } && char.IsAsciiLetter(level[0]) ? level.ToLowerInvariant() : "");
    }
}
