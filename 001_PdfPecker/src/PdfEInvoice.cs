using PdfPecker.Pdf;
using PdfPecker.Rendering.Parsing;

namespace PdfPecker;

/// <summary>
/// A Factur-X / ZUGFeRD / XRechnung invoice embedded in a PDF/A-3 read back out: the machine-readable XML
/// (PDF 2.0 §7.11.4.2), its guideline profile, and the relationship it was embedded with — everything an
/// archive, preflight, or viewer reads off a compliant e-invoice.
/// </summary>
public sealed class PdfEInvoice
{
    internal const string CiiNamespace = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private const string RamNamespace = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    /// <summary>
    /// This cap bounds decoding of the XMP and of each attachment tried, so a huge or hostile
    /// stream stops reading instead of exhausting memory.
    /// </summary>
    private const long MaxDecodeBytes = 512L * 1024 * 1024;

    /// <summary>Pairs an XML with an explicit profile. The XML must still be a Cross Industry Invoice.</summary>
    public PdfEInvoice(byte[] xml, EInvoiceProfile profile)
    {
        ArgumentNullException.ThrowIfNull(xml);

        // Only the CII root check matters here; the explicit profile wins over whatever guideline
        // the XML names.
        ReadGuideline(xml); // throws on ill-formed XML, or name != CrossIndustryInvoice
        Xml = xml;
        Profile = profile;
    }

    /// <summary>The XML with the profile its guideline names — <see cref="EInvoiceProfile.XRechnung"/> for
    /// an XRechnung CII, the Factur-X set otherwise.</summary>
    /// <exception cref="ArgumentException">the XML is not a Cross Industry Invoice, has no guideline, or one
    /// naming no Factur-X profile.</exception>
    public PdfEInvoice(byte[] xml)
    {
        ArgumentNullException.ThrowIfNull(xml);

        string? id = ReadGuideline(xml);
        Xml = xml;
        // A guideline that names no known profile, or no guideline at all, fails here; the
        // two-argument constructor accepts such XML.
        Profile = ProfileFromGuideline(id) ?? throw new ArgumentException(
            $"The invoice's guideline \"{id}\" names no Factur-X / ZUGFeRD profile; pass the profile explicitly.", nameof(xml));
    }

    private PdfEInvoice(byte[] xml, EInvoiceProfile profile, EInvoiceRelationship? relationship)
    {
        Xml = xml;
        Profile = profile;
        Relationship = relationship;
    }

    /// <summary>
    /// The invoice embedded in <paramref name="pdf"/>: the file the XMP's <c>DocumentFileName</c> names,
    /// else the well-known Factur-X / ZUGFeRD / XRechnung names, else the first XML attachment that is a
    /// Cross Industry Invoice. <see langword="null"/> when nothing carries one.
    /// </summary>
    /// <param name="password">Document password when the PDF is encrypted.</param>
    /// <exception cref="System.IO.InvalidDataException">the PDF itself cannot be parsed.</exception>
    public static PdfEInvoice? Read(byte[] pdf, string? password = null)
    {
        return ReadCore(pdf, password);
    }

    /// <inheritdoc cref="Read(byte[], string?)"/>
    public static PdfEInvoice? Read(Stream pdf, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(pdf);
        return ReadCore(PdfMerger.ReadAll(pdf), password);
    }

    private static PdfEInvoice? ReadCore(byte[] pdf, string? password)
    {
        var file = PdfAttachments.Open(pdf, password);
        // One budget spans the XMP and every candidate attachment decoded in the loop below.
        using var scope = PdfFile.BeginRender(default, MaxDecodeBytes);
        try
        {
            string? xmp = EmbeddedFiles.Xmp(file);
            string? named = xmp == null ? null : EmbeddedFiles.XmpProperty(xmp, "DocumentFileName");
            // OrderBy is stable, so attachments of equal rank keep their order in the file and the
            // first match wins. Rank -1 means the file is not XML and is skipped.
            var ordered = EmbeddedFiles.Read(file)
                .Select(f => (Found: f, Rank: Rank(f.FileName, named)))
                .Where(c => c.Rank >= 0)
                .OrderBy(c => c.Rank);
            foreach ((EmbeddedFiles.Found found, int _) in ordered)
            {
                byte[] xml;
                string? id;
                try
                {
                    xml = EmbeddedFiles.Decode(file, found.Stream);
                    id = ReadGuideline(xml);
                }
                catch (Exception ex) when (ex is ArgumentException or PdfFormatException or InvalidDataException)
                {
                    // A candidate that fails to decode or is not CII moves the search on to the
                    // next attachment instead of failing the whole read.
                    continue; // not an invoice after all
                }

                // The XML's own guideline wins over the XMP's ConformanceLevel; with neither
                // usable the profile defaults to EN 16931.
                EInvoiceProfile profile = ProfileFromGuideline(id)
                    ?? ProfileFromConformanceLevel(xmp == null ? null : EmbeddedFiles.XmpProperty(xmp, "ConformanceLevel"))
                    ?? EInvoiceProfile.En16931;

                // An unknown or absent AFRelationship stays null, so the caller can tell
                // "unstated" from an explicit value.
                return new PdfEInvoice(xml, profile, file.GetName(found.Spec, "AFRelationship") switch
                {
                    "Alternative" => EInvoiceRelationship.Alternative,
                    "Data" => EInvoiceRelationship.Data,
                    "Source" => EInvoiceRelationship.Source,
                    _ => null
                });
            }

            return null;
        }
        catch (PdfFormatException ex)
        {
            throw new InvalidDataException($"The PDF is not readable: {ex.Message}", ex);
        }
    }

    /// <summary>The invoice's own bytes — CII XML, exactly as embedded.</summary>
    public byte[] Xml { get; }

    /// <summary>The conformance level: the one the XML's guideline names, else the embedding metadata's.</summary>
    public EInvoiceProfile Profile { get; set; }

    /// <summary>How the embedded attachment relates to the PDF; <see langword="null"/> when not stated.</summary>
    /// <remarks>
    /// Unset, MINIMUM and BASIC WL default to <see cref="EInvoiceRelationship.Data"/>, every other profile to
    /// <see cref="EInvoiceRelationship.Alternative"/>.
    /// </remarks>
    public EInvoiceRelationship? Relationship { get; set; }

    /// <summary>The name the invoice bears inside the PDF — the one its embedding profile's binding looks for.</summary>
    public string FileName => Profile == EInvoiceProfile.XRechnung ? "xrechnung.xml" : "factur-x.xml";

    /// <summary>
    /// This relies on the enum order: every profile up to BasicWL counts as data-only, the rest as
    /// alternatives.
    /// </summary>
    internal EInvoiceRelationship RelationshipOrDefault => Relationship ?? (Profile <= EInvoiceProfile.BasicWL ? EInvoiceRelationship.Data : EInvoiceRelationship.Alternative);

    /// <summary>The <c>fx:ConformanceLevel</c> value the Factur-X schema expects for the profile.</summary>
    internal string ConformanceLevel => Profile switch
    {
        EInvoiceProfile.Minimum => "MINIMUM",
        EInvoiceProfile.BasicWL => "BASIC WL",
        EInvoiceProfile.Basic => "BASIC",
        EInvoiceProfile.En16931 => "EN 16931",
        EInvoiceProfile.Extended => "EXTENDED",
        EInvoiceProfile.XRechnung => "XRECHNUNG",
        _ => throw new ArgumentOutOfRangeException(nameof(Profile), Profile, "Unknown e-invoice profile.")
    };

    /// <summary>
    /// The profile a guideline ID names, or <see langword="null"/> for a guideline that is not a
    /// Factur-X / ZUGFeRD one.
    /// </summary>
    internal static EInvoiceProfile? ProfileFromGuideline(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return null;
        // Case is folded so that the suffix tests below match guideline IDs of any case.
        id = id.Trim().ToLowerInvariant();

        // XRechnung IDs also begin with the EN 16931 URN, so this test must come before the
        // En16931 prefix check.
        if (id.Contains("xrechnung"))
            return EInvoiceProfile.XRechnung;
        // Extended is matched both as a suffix and as ":extended-" inside the ID, since its IDs
        // may carry a trailing qualifier.
        if (id.EndsWith(":extended", StringComparison.Ordinal) || id.Contains(":extended-", StringComparison.Ordinal))
            return EInvoiceProfile.Extended;
        if (id.EndsWith(":basicwl", StringComparison.Ordinal))
            return EInvoiceProfile.BasicWL;
        // ":basicwl" is tested first; since it does not end with ":basic", the order here only
        // guards against a future reordering.
        if (id.EndsWith(":basic", StringComparison.Ordinal))
            return EInvoiceProfile.Basic;
        if (id.EndsWith(":minimum", StringComparison.Ordinal))
            return EInvoiceProfile.Minimum;
        if (id.StartsWith("urn:cen.eu:en16931:2017", StringComparison.Ordinal))
            return EInvoiceProfile.En16931;

        return null;
    }

    /// <summary>The profile a <c>fx:ConformanceLevel</c> token names — exactly the Factur-X / ZUGFeRD
    /// schema's constrained set, case-insensitive; <see langword="null"/> for any other string.</summary>
    internal static EInvoiceProfile? ProfileFromConformanceLevel(string? level) => level?.Trim().ToUpperInvariant() switch
    {
        "MINIMUM" => EInvoiceProfile.Minimum,
        "BASIC WL" => EInvoiceProfile.BasicWL,
        "BASIC" => EInvoiceProfile.Basic,
        "COMFORT" or "EN 16931" => EInvoiceProfile.En16931,
        "EXTENDED" => EInvoiceProfile.Extended,
        "XRECHNUNG" => EInvoiceProfile.XRechnung,
        _ => null
    };

    /// <summary>The guideline ID of a Cross Industry Invoice; <see langword="null"/> when the document has none.</summary>
    /// <exception cref="ArgumentException"><paramref name="xml"/> is not a CII document.</exception>
    private static string? ReadGuideline(byte[] xml)
    {
        var settings = new System.Xml.XmlReaderSettings
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true
        };
        try
        {
            using var reader = System.Xml.XmlReader.Create(new MemoryStream(xml, writable: false), settings);
            reader.MoveToContent();
            // MoveToContent skips the declaration and whitespace, so this checks the root element
            // by name and namespace; a UBL invoice fails here.
            if (reader.LocalName != "CrossIndustryInvoice" || reader.NamespaceURI != CiiNamespace)
                throw new ArgumentException("The e-invoice XML is not a UN/CEFACT Cross Industry Invoice (Factur-X / ZUGFeRD need CII, not UBL).", nameof(xml));

            // Only the first guideline parameter counts; its subtree returns either the ID or
            // null, and later parameters are never read.
            while (reader.Read()) // the first guideline parameter's own ID
                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.LocalName == "GuidelineSpecifiedDocumentContextParameter")
                    using (var sub = reader.ReadSubtree())
                    {
                        while (sub.Read())
                            if (sub.NodeType == System.Xml.XmlNodeType.Element && sub.LocalName == "ID" && sub.NamespaceURI == RamNamespace)
                                return sub.ReadElementContentAsString();
                        return null;
                    }
        }
        catch (System.Xml.XmlException ex)
        {
            throw new ArgumentException($"The e-invoice XML is not well-formed: {ex.Message}", nameof(xml), ex);
        }

        return null;
    }

    /// <summary>How likely an attachment is the invoice: <c>0</c> for the file the XMP names, <c>1</c> for a
    /// well-known invoice name, <c>2</c> for any other XML file, <c>-1</c> for anything else.</summary>
    internal static int Rank(string fileName, string? named)
    {
        // The XMP-named file outranks the well-known names, compared without regard to case as are
        // the names below.
        if (named != null && string.Equals(fileName, named, StringComparison.OrdinalIgnoreCase))
            return 0;
        string lower = fileName.ToLowerInvariant();
        if (lower is "factur-x.xml" or "zugferd-invoice.xml" or "xrechnung.xml")
            return 1;
        return fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? 2 : -1;
    }
}
