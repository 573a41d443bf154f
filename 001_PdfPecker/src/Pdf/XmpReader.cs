using System.Globalization;
using System.Text;
using System.Xml;

namespace PdfPecker.Pdf;

/// <summary>Reads an XMP packet's properties. The XMP Specification, Part 1 prescribes the RDF serialisation every
/// consumer reads (XMP 7.2.1): an <c>rdf:Description</c> attribute form is a simple property whose value is the
/// attribute, and an element form is a simple property, an unordered or alternative array, or a structure.</summary>
internal static class XmpReader
{
    public const string Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    public const string DublinCore = "http://purl.org/dc/elements/1.1/";
    public const string Basic = "http://ns.adobe.com/xap/1.0/";
    public const string Pdf = "http://ns.adobe.com/pdf/1.3/";
    public const string PdfA = "http://www.aiim.org/pdfa/ns/id/";
    public const string PdfUA = "http://www.aiim.org/pdfua/ns/id/";
    public const string Pdfx = "http://ns.adobe.com/pdfx/1.3/";
    private const string XmlNamespace = "http://www.w3.org/XML/1998/namespace";
    private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 characters; a larger packet throws an XmlException, and the
    /// properties read before that point are still returned.
    /// </summary>
    private const int MaxCharacters = 16 * 1024 * 1024;

    private static readonly string[] DateFormats =
    {
        "yyyy", "yyyy-MM", "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mmK", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK",
    };

    /// <summary>Every simple property, keyed by namespace URI and local name. The bag and sequence values of an array
    /// are returned joined by "; ", in document order; an alternative array is answered by its default alternative
    /// (the <c>x-default</c> language, where one exists). A property named more than once keeps its first value.</summary>
    public static Dictionary<string, string> Properties(string xmp)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // With DTDs prohibited and no resolver, no entity is expanded and nothing outside the
        // packet is fetched.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true, IgnoreProcessingInstructions = true, MaxCharactersInDocument = MaxCharacters };
        try
        {
            using var reader = XmlReader.Create(new StringReader(xmp), settings);
            while (reader.Read())
                if (reader.NodeType == XmlNodeType.Element && IsRdf(reader, "Description"))
                    ReadDescription(reader, result);
        }
        catch (XmlException) {}
        return result;
    }

    /// <summary>The text of one property, or null where the packet has none.</summary>
    public static string? Get(Dictionary<string, string> properties, string ns, string name)
        => properties.TryGetValue(ns + name, out var value) && value.Length > 0 ? value : null;

    /// <summary>One date property, parsed across the ISO 8601 forms XMP writes them in.</summary>
    public static DateTimeOffset? Date(Dictionary<string, string> properties, string ns, string name)
        => Get(properties, ns, name) is { } text && DateTimeOffset.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date : null;

    private static bool IsRdf(XmlReader reader, string localName)
        => reader.NamespaceURI == Rdf && reader.LocalName == localName;

    /// <summary>Whether a name in this namespace is a property: it has a namespace, and that is neither RDF's own nor
    /// the xml or xmlns namespace.</summary>
    private static bool IsProperty(string ns)
        => ns.Length > 0 && ns != Rdf && ns != XmlNamespace && ns != XmlnsNamespace;

    private static void ReadDescription(XmlReader reader, Dictionary<string, string> result)
    {
        if (reader.MoveToFirstAttribute())
        {
            do
                if (IsProperty(reader.NamespaceURI))
                    result.TryAdd(reader.NamespaceURI + reader.LocalName, reader.Value);
            while (reader.MoveToNextAttribute());
            // The reader is moved back to the element, or IsEmptyElement and Depth below would
            // describe an attribute.
            reader.MoveToElement();
        }
        if (reader.IsEmptyElement)
            return;

        var depth = reader.Depth;
        // Only direct children are properties; deeper elements are read through the child's
        // subtree reader.
        while (reader.Read() && reader.Depth > depth)
            if (reader.NodeType == XmlNodeType.Element && reader.Depth == depth + 1)
            {
                var key = reader.NamespaceURI + reader.LocalName;
                var property = IsProperty(reader.NamespaceURI);
                // Disposing the subtree reader leaves the outer reader at the end of that
                // property, so the loop continues with its next sibling.
                using var child = reader.ReadSubtree();
                if (property && ReadValue(child) is { } value)
                    result.TryAdd(key, value);
            }
    }

    /// <summary>An element form is a simple property, an array or a structure (XMP Specification, Part 1 7.2.1).
    /// <c>null</c> marks an empty simple property, which answers as none.</summary>
    private static string? ReadValue(XmlReader property)
    {
        // The first Read positions the reader on the property element, with depth 0 inside the
        // subtree.
        property.Read();
        var resource = property.GetAttribute("resource", Rdf);
        if (property.IsEmptyElement)
            return resource;
        var text = new StringBuilder();
        List<string>? items = null;
        string? fallback = null;
        var alternatesTraversed = false;
        while (property.Read())
        {
            // Depth 1 is the property's own text; the items of an array are at depth 2, inside
            // rdf:Bag, rdf:Seq or rdf:Alt.
            if (property.Depth == 1 && IsText(property.NodeType))
                text.Append(property.Value);
            else if (property.NodeType == XmlNodeType.Element && property.Depth == 1 && IsRdf(property, "Alt"))
                alternatesTraversed = true;
            else if (property.NodeType == XmlNodeType.Element && property.Depth == 2 && IsRdf(property, "li"))
            {
                var language = property.GetAttribute("lang", XmlNamespace);
                var value = property.IsEmptyElement ? "" : DirectText(property);
                // The first x-default entry is used; if there is none, the first alternative
                // answers.
                if (alternatesTraversed && language == "x-default" && fallback is null)
                    fallback = value;
                (items ??= new List<string>()).Add(value);
            }
        }
        if (items is { Count: > 0 })
            return alternatesTraversed ? fallback ?? items[0] : string.Join("; ", items);
        // Text is preferred over rdf:resource, and a blank value with no resource returns null.
        return text.ToString().Trim() is { Length: > 0 } prose ? prose : resource;
    }

    /// <summary>The character data of an element's immediate children. Nested structure in a list item is not text the
    /// list's own value is made of, so it is read shallow.</summary>
    private static string DirectText(XmlReader reader)
    {
        var depth = reader.Depth;
        var text = new StringBuilder();
        while (reader.Read() && reader.Depth > depth)
            if (reader.Depth == depth + 1 && IsText(reader.NodeType))
                text.Append(reader.Value);
        return text.ToString().Trim();
    }

    private static bool IsText(XmlNodeType type) => type is XmlNodeType.Text or XmlNodeType.CDATA or XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace;
}
