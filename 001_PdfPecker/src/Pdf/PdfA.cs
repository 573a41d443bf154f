using System.Globalization;
using System.Security;
using System.Text;

namespace PdfPecker.Pdf;

/// <summary>
/// What a PDF/A file declares of itself: the identification of its part and level, the XMP metadata
/// packet that carries it (ISO 19005-2 6.6, ISO 19005-4 6.7), and the sRGB output intent profile its
/// device colours are defined by.
/// </summary>
internal static class PdfA
{
    /// <summary>The name the sRGB profile is embedded under.</summary>
    private const string SrgbResource = "PdfPecker.Pdf.sRGB.icc";

    /// <summary>The namespace of the Factur-X / ZUGFeRD extension schema.</summary>
    private const string FacturX = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";

    private static readonly Lazy<byte[]> Srgb = new(() =>
    {
        using var stream = typeof(PdfA).Assembly.GetManifestResourceStream(SrgbResource)
            ?? throw new InvalidOperationException($"The resource {SrgbResource} is missing.");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    });

    /// <summary>An sRGB IEC61966-2.1 ICC profile, the output intent of every PDF/A file written.</summary>
    public static byte[] SrgbProfile => Srgb.Value;

    /// <summary>Whether a level is part 4, which is based on PDF 2.0.</summary>
    public static bool IsPdf20(PdfConformance conformance) => conformance is PdfConformance.PdfA4 or PdfConformance.PdfA4f;

    /// <summary>The <c>pdfaid:part</c>, <c>pdfaid:conformance</c> and <c>pdfaid:rev</c> a level declares; part 0
    /// for none. Part 4 names its revision year, and level F only where files are attached.</summary>
    public static (int Part, string Conformance, int Revision) Identification(PdfConformance conformance) => conformance switch
    {
        PdfConformance.PdfA2b => (2, "B", 0),
        PdfConformance.PdfA2u => (2, "U", 0),
        PdfConformance.PdfA3b => (3, "B", 0),
        PdfConformance.PdfA3u => (3, "U", 0),
        PdfConformance.PdfA4 => (4, "", 2020),
        PdfConformance.PdfA4f => (4, "F", 2020),
        _ => (0, "", 0),
    };

    /// <summary>
    /// The XMP packet of a document: its properties as Dublin Core, XMP basic and Adobe PDF properties, the custom
    /// properties in the <c>pdfx</c> schema, the PDF/A and PDF/UA identification where one is declared, and an
    /// e-invoice's Factur-X properties. Every property outside the schemas PDF/A predefines is described by an
    /// extension schema (ISO 19005-2 6.6.2.3).
    /// </summary>
    /// <param name="pdfaPart">The PDF/A part, or 0 for none.</param>
    /// <param name="pdfaConformance">The PDF/A level letter; empty or null for none.</param>
    /// <param name="props">The document properties, as written to the Info dictionary.</param>
    /// <param name="now">The creation and modification date, UTC.</param>
    /// <param name="invoice">An embedded e-invoice, or null.</param>
    /// <param name="uaPart">The PDF/UA part, or 0 for none.</param>
    /// <param name="pdfaRevision">The PDF/A revision year (part 4), or 0 for none.</param>
    public static byte[] Xmp(int pdfaPart, string? pdfaConformance, DocumentProperties props, DateTime now,
                             PdfEInvoice? invoice, int uaPart, int pdfaRevision = 0)
    {
        string date = now.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        var custom = props.Custom.Where(kv => !string.IsNullOrEmpty(kv.Value) && IsXmlName(kv.Key)).ToList();
        var x = new StringBuilder(2048);
        x.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n")
         .Append("<x:xmpmeta xmlns:x=\"adobe:ns:meta/\">\n")
         .Append("<rdf:RDF xmlns:rdf=\"").Append(XmpReader.Rdf).Append("\">\n");

        x.Append("<rdf:Description rdf:about=\"\" xmlns:dc=\"").Append(XmpReader.DublinCore).Append("\">\n")
         .Append("<dc:format>application/pdf</dc:format>\n");
        if (!string.IsNullOrEmpty(props.Title))
            x.Append("<dc:title><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(Escape(props.Title)).Append("</rdf:li></rdf:Alt></dc:title>\n");
        if (!string.IsNullOrEmpty(props.Author))
            x.Append("<dc:creator><rdf:Seq><rdf:li>").Append(Escape(props.Author)).Append("</rdf:li></rdf:Seq></dc:creator>\n");
        if (!string.IsNullOrEmpty(props.Subject))
            x.Append("<dc:description><rdf:Alt><rdf:li xml:lang=\"x-default\">").Append(Escape(props.Subject)).Append("</rdf:li></rdf:Alt></dc:description>\n");
        x.Append("</rdf:Description>\n");

        x.Append("<rdf:Description rdf:about=\"\" xmlns:xmp=\"").Append(XmpReader.Basic).Append("\">\n")
         .Append("<xmp:CreateDate>").Append(date).Append("</xmp:CreateDate>\n")
         .Append("<xmp:ModifyDate>").Append(date).Append("</xmp:ModifyDate>\n")
         .Append("<xmp:MetadataDate>").Append(date).Append("</xmp:MetadataDate>\n");
        if (!string.IsNullOrEmpty(props.Creator))
            x.Append("<xmp:CreatorTool>").Append(Escape(props.Creator)).Append("</xmp:CreatorTool>\n");
        x.Append("</rdf:Description>\n");

        x.Append("<rdf:Description rdf:about=\"\" xmlns:pdf=\"").Append(XmpReader.Pdf).Append("\">\n")
         .Append("<pdf:Producer>").Append(Escape(props.ProducerOrDefault)).Append("</pdf:Producer>\n");
        if (!string.IsNullOrEmpty(props.Keywords))
            x.Append("<pdf:Keywords>").Append(Escape(props.Keywords)).Append("</pdf:Keywords>\n");
        x.Append("</rdf:Description>\n");

        if (custom.Count > 0)
        {
            x.Append("<rdf:Description rdf:about=\"\" xmlns:pdfx=\"").Append(XmpReader.Pdfx).Append("\">\n");
            foreach (var (key, value) in custom)
                x.Append("<pdfx:").Append(key).Append('>').Append(Escape(value)).Append("</pdfx:").Append(key).Append(">\n");
            x.Append("</rdf:Description>\n");
        }

        if (pdfaPart > 0)
        {
            x.Append("<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"").Append(XmpReader.PdfA).Append("\">\n")
             .Append("<pdfaid:part>").Append(pdfaPart.ToString(CultureInfo.InvariantCulture)).Append("</pdfaid:part>\n");
            if (!string.IsNullOrEmpty(pdfaConformance))
                x.Append("<pdfaid:conformance>").Append(pdfaConformance).Append("</pdfaid:conformance>\n");
            if (pdfaRevision > 0)
                x.Append("<pdfaid:rev>").Append(pdfaRevision.ToString(CultureInfo.InvariantCulture)).Append("</pdfaid:rev>\n");
            x.Append("</rdf:Description>\n");
        }

        if (uaPart > 0)
        {
            x.Append("<rdf:Description rdf:about=\"\" xmlns:pdfuaid=\"").Append(XmpReader.PdfUA).Append("\">\n")
             .Append("<pdfuaid:part>").Append(uaPart.ToString(CultureInfo.InvariantCulture)).Append("</pdfuaid:part>\n");
            // PDF/UA-2 names the revision of its standard too.
            if (uaPart >= 2)
                x.Append("<pdfuaid:rev>2024</pdfuaid:rev>\n");
            x.Append("</rdf:Description>\n");
        }

        if (invoice != null)
        {
            x.Append("<rdf:Description rdf:about=\"\" xmlns:fx=\"").Append(FacturX).Append("\">\n")
             .Append("<fx:DocumentType>INVOICE</fx:DocumentType>\n")
             .Append("<fx:DocumentFileName>").Append(Escape(invoice.FileName)).Append("</fx:DocumentFileName>\n")
             .Append("<fx:Version>1.0</fx:Version>\n")
             .Append("<fx:ConformanceLevel>").Append(Escape(invoice.ConformanceLevel)).Append("</fx:ConformanceLevel>\n")
             .Append("</rdf:Description>\n");
        }

        // PDF/A-4 no longer asks for extension schemas; PDF/UA-1's own identification schema is not predefined by
        // PDF/A-2 and PDF/A-3, so it is described along with the others.
        bool pdfUaSchema = uaPart > 0 && pdfaPart is 2 or 3;
        if (pdfaPart is 2 or 3 && (invoice != null || custom.Count > 0 || pdfUaSchema))
        {
            x.Append("<rdf:Description rdf:about=\"\" xmlns:pdfaExtension=\"http://www.aiim.org/pdfa/ns/extension/\"")
             .Append(" xmlns:pdfaSchema=\"http://www.aiim.org/pdfa/ns/schema#\" xmlns:pdfaProperty=\"http://www.aiim.org/pdfa/ns/property#\">\n")
             .Append("<pdfaExtension:schemas><rdf:Bag>\n");
            if (invoice != null)
                Schema(x, "Factur-X PDFA Extension Schema", FacturX, "fx", [
                    ("DocumentFileName", "The name of the embedded XML invoice file"),
                    ("DocumentType", "The type of the hybrid document: INVOICE"),
                    ("Version", "The version of the Factur-X XML schema"),
                    ("ConformanceLevel", "The conformance level of the embedded invoice"),
                ]);
            if (custom.Count > 0)
                Schema(x, "Custom document properties", XmpReader.Pdfx, "pdfx",
                    custom.Select(kv => (kv.Key, "A custom document property")).ToArray());
            if (pdfUaSchema)
                Schema(x, "PDF/UA identification schema", XmpReader.PdfUA, "pdfuaid", [
                    ("part", "The part of PDF/UA the document conforms to"),
                ]);
            x.Append("</rdf:Bag></pdfaExtension:schemas>\n</rdf:Description>\n");
        }

        x.Append("</rdf:RDF>\n</x:xmpmeta>\n<?xpacket end=\"w\"?>");
        return Encoding.UTF8.GetBytes(x.ToString());
    }

    /// <summary>One <c>pdfaSchema</c> entry: a namespace with its prefix and its text properties.</summary>
    private static void Schema(StringBuilder x, string name, string ns, string prefix, (string Name, string Description)[] properties)
    {
        x.Append("<rdf:li rdf:parseType=\"Resource\">\n")
         .Append("<pdfaSchema:schema>").Append(Escape(name)).Append("</pdfaSchema:schema>\n")
         .Append("<pdfaSchema:namespaceURI>").Append(Escape(ns)).Append("</pdfaSchema:namespaceURI>\n")
         .Append("<pdfaSchema:prefix>").Append(prefix).Append("</pdfaSchema:prefix>\n")
         .Append("<pdfaSchema:property><rdf:Seq>\n");
        foreach (var (property, description) in properties)
            x.Append("<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>").Append(property)
             .Append("</pdfaProperty:name><pdfaProperty:valueType>Text</pdfaProperty:valueType>")
             .Append("<pdfaProperty:category>external</pdfaProperty:category><pdfaProperty:description>")
             .Append(Escape(description)).Append("</pdfaProperty:description></rdf:li>\n");
        x.Append("</rdf:Seq></pdfaSchema:property>\n</rdf:li>\n");
    }

    /// <summary>Whether a custom key can stand as an XML element name; one that cannot stays in the Info dictionary only.</summary>
    private static bool IsXmlName(string key)
    {
        try
        {
            return System.Xml.XmlConvert.VerifyNCName(key) == key;
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }

    /// <summary>Text as XML character data, without the characters XML 1.0 cannot hold.</summary>
    private static string Escape(string s)
        => SecurityElement.Escape(new string(s.Where(c => c is '\t' or '\n' or '\r' || c >= 0x20 && c != 0xFFFE && c != 0xFFFF).ToArray()))!;
}
