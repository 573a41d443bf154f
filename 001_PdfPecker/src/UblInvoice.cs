namespace PdfPecker;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

/// <summary>
/// Attaching a PDF to a <b>UBL Invoice</b> or <b>CreditNote</b>: a human-readable PDF of
/// the invoice travels in the same document, embedded as <c>cac:AdditionalDocumentReference</c>
/// carrying <c>cbc:EmbeddedDocumentBinaryObject</c>.
/// <para>
/// <c>cac:AdditionalDocumentReference</c> appears in both the Invoice-2 and CreditNote-2
/// schemas, so the embedding code is document-type agnostic apart from the insertion
/// position, where the two content models diverge.
/// </para>
/// </summary>
public static class UblInvoice
{
    /// <summary>
    /// Both the root namespace and its local name are matched against these constants, so a
    /// document is identified by both.
    /// </summary>
    internal const string InvoiceNamespace = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    internal const string CreditNoteNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
    internal const string CacNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    internal const string CbcNamespace = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    // The direct cac children that follow AdditionalDocumentReference in each schema.
    private static readonly HashSet<string> AfterInInvoice = new()
    {
        "ProjectReference", "Signature", "AccountingSupplierParty", "AccountingCustomerParty",
        "PayeeParty", "BuyerCustomerParty", "SellerSupplierParty", "TaxRepresentativeParty",
        "Delivery", "DeliveryTerms", "PaymentMeans", "PaymentTerms", "PrepaidPayment",
        "AllowanceCharge", "TaxExchangeRate", "PricingExchangeRate", "PaymentExchangeRate",
        "PaymentAlternativeExchangeRate", "TaxTotal", "WithholdingTaxTotal", "LegalMonetaryTotal",
        "InvoiceLine"
    };

    /// <summary>
    /// This set differs from the Invoice one in members and order because the two schemas differ.
    /// Only membership is used, to find the first sibling that must follow the new reference.
    /// </summary>
    private static readonly HashSet<string> AfterInCreditNote = new()
    {
        "StatementDocumentReference", "OriginatorDocumentReference", "Signature",
        "AccountingSupplierParty", "AccountingCustomerParty", "PayeeParty", "BuyerCustomerParty",
        "SellerSupplierParty", "TaxRepresentativeParty", "Delivery", "DeliveryTerms",
        "PaymentMeans", "PaymentTerms", "TaxExchangeRate", "PricingExchangeRate",
        "PaymentExchangeRate", "PaymentAlternativeExchangeRate", "AllowanceCharge", "TaxTotal",
        "LegalMonetaryTotal", "CreditNoteLine"
    };

    /// <summary>
    /// Embeds <paramref name="pdf"/> into the UBL Invoice or CreditNote
    /// <paramref name="ublXml"/> as a new <c>cac:AdditionalDocumentReference</c>, placed
    /// after any existing ones, and returns the updated XML. The reference's ID is
    /// <paramref name="id"/>, or <paramref name="fileName"/> when none is given. OIOUBL 2.0
    /// documents carry the description as <c>cbc:DocumentType</c> (defaulting to
    /// <c>PDF</c>); others as an optional <c>cbc:DocumentDescription</c>.
    /// </summary>
    public static byte[] AttachPdf(byte[] ublXml, byte[] pdf, string fileName, string? id = null,
        string? description = null)
    {
        ArgumentNullException.ThrowIfNull(ublXml);
        ArgumentNullException.ThrowIfNull(pdf);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // A null id falls back to the file name; an empty or blank id is an error rather than a
        // fallback.
        if (id != null && string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("The attachment ID must not be empty.", nameof(id));
        // The bytes must begin with the PDF header "%PDF-". Anything shorter or different is
        // refused before the XML is parsed.
        if (pdf.Length < 5 || pdf[0] != '%' || pdf[1] != 'P' || pdf[2] != 'D' || pdf[3] != 'F'
            || pdf[4] != '-')
            throw new ArgumentException("The attachment is not a PDF file.", nameof(pdf));

        var doc = Load(ublXml);
        var root = doc.DocumentElement!;
        // A matching namespace alone is not enough; the root's local name must agree with it too.
        var after = root.NamespaceURI switch
        {
            InvoiceNamespace when root.LocalName == "Invoice" => AfterInInvoice,
            CreditNoteNamespace when root.LocalName == "CreditNote" => AfterInCreditNote,
            _ => throw new ArgumentException("The XML is not a UBL Invoice or CreditNote.", nameof(ublXml))
        };

        // One pass over the children: is this OIOUBL 2.0, the last existing embed to
        // insert after, and the first cac child that must follow the new one.
        XmlElement? lastExisting = null, firstAfter = null;
        bool v20 = false;
        foreach (var child in root.ChildNodes.OfType<XmlElement>())
        {
            // Either a UBLVersionID of exactly 2.0 or a CustomizationID starting with OIOUBL-2.0
            // switches to the OIOUBL 2.0 layout.
            if (child.NamespaceURI == CbcNamespace && (
                child.LocalName == "UBLVersionID" && child.InnerText.Trim() == "2.0"
                || child.LocalName == "CustomizationID" && child.InnerText.Trim()
                    .StartsWith("OIOUBL-2.0", StringComparison.Ordinal)))
                v20 = true;
            if (child.NamespaceURI != CacNamespace)
                continue;
            // The last existing reference is kept, so a new one goes after all of them. For the
            // following sibling, only the first match counts.
            if (child.LocalName == "AdditionalDocumentReference")
                lastExisting = child;
            else if (firstAfter == null && after.Contains(child.LocalName))
                firstAfter = child;
        }

        // Borrow the whitespace before the host's first child element; repeating its last
        // line once more gives the indentation of the new element's own children, so the
        // inserted element lines up with its siblings.
        var childIndent = (root.ChildNodes.OfType<XmlElement>().FirstOrDefault()?.PreviousSibling as XmlWhitespace)?.Value ?? "";
        // Take the text after the last newline. For example, "\n    " gives lastLine = "    " and
        // closeIndent = "\n        ". Without a newline the whole value is taken.
        var lastLine = childIndent[(childIndent.LastIndexOf('\n') + 1)..];
        // With no indentation the output stays on one line, and no whitespace nodes are added at
        // all.
        var closeIndent = lastLine.Length == 0 ? "" : childIndent + lastLine;

        // The host's existing prefixes are reused. If a namespace has no prefix, or only the
        // default one, "cac" or "cbc" is used, and the writer declares it.
        var cacPrefix = root.GetPrefixOfNamespace(CacNamespace);
        var cac = cacPrefix is { Length: > 0 } ? cacPrefix : "cac";
        var cbcPrefix = root.GetPrefixOfNamespace(CbcNamespace);
        var cbc = cbcPrefix is { Length: > 0 } ? cbcPrefix : "cbc";

        XmlElement Cac(string name) => doc.CreateElement(cac, name, CacNamespace);
        XmlElement Cbc(string name, string text)
        {
            var e = doc.CreateElement(cbc, name, CbcNamespace);
            e.InnerText = text;
            return e;
        }
        void Add(XmlElement parent, XmlNode child, string childIndent)
        {
            if (childIndent.Length > 0)
                parent.AppendChild(doc.CreateWhitespace(childIndent));
            parent.AppendChild(child);
        }

        var reference = Cac("AdditionalDocumentReference");
        // ID comes first inside the reference, ahead of the description and the attachment.
        Add(reference, Cbc("ID", id ?? fileName), closeIndent);
        // OIOUBL 2.0 carries the description as DocumentType, defaulting to PDF; other
        // documents get an optional DocumentDescription.
        if (v20)
            Add(reference, Cbc("DocumentType",
                string.IsNullOrWhiteSpace(description) ? "PDF" : description), closeIndent);
        else if (!string.IsNullOrWhiteSpace(description))
            Add(reference, Cbc("DocumentDescription", description), closeIndent);

        var attachment = Cac("Attachment");
        var binary = Cbc("EmbeddedDocumentBinaryObject", Convert.ToBase64String(pdf));
        binary.SetAttribute("mimeCode", "application/pdf");
        binary.SetAttribute("filename", fileName);
        // The binary sits one level deeper than the attachment's other children, so it gets an
        // extra lastLine of indentation.
        Add(attachment, binary, closeIndent + lastLine);
        if (closeIndent.Length > 0)
            attachment.AppendChild(doc.CreateWhitespace(closeIndent));

        Add(reference, attachment, closeIndent);
        if (childIndent.Length > 0)
            reference.AppendChild(doc.CreateWhitespace(childIndent));

        if (lastExisting != null)
        {
            // Both nodes are inserted directly after lastExisting, with the whitespace inserted
            // second. This puts the whitespace before the reference: existing, whitespace, new
            // reference.
            root.InsertAfter(reference, lastExisting);
            if (childIndent.Length > 0)
                root.InsertAfter(doc.CreateWhitespace(childIndent), lastExisting);
        }
        else if (firstAfter != null)
        {
            // The reference is inserted before firstAfter, then the whitespace, giving reference,
            // whitespace, firstAfter. The original whitespace now sits before the reference.
            root.InsertBefore(reference, firstAfter);
            if (childIndent.Length > 0)
                root.InsertBefore(doc.CreateWhitespace(childIndent), firstAfter);
        }
        else
        {
            // The new element goes in before the root's trailing whitespace, so the closing tag
            // keeps its indentation. When there is no trailing whitespace, InsertBefore with null
            // appends.
            var trailing = root.LastChild is XmlWhitespace ws ? ws : null;
            if (childIndent.Length > 0)
                root.InsertBefore(doc.CreateWhitespace(childIndent), trailing);
            root.InsertBefore(reference, trailing);
        }

        return Save(doc, ublXml);
    }

    private static XmlDocument Load(byte[] xml)
    {
        // Secure reader: no external entities, DTD processing refused.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        };
        // PreserveWhitespace: the inter-element whitespace must survive a load/save
        // round trip so the input's formatting is untouched.
        var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
        try
        {
            // XmlReader.Create honours the document's own encoding declaration, so
            // non-UTF-8 documents keep their encoding.
            using var reader = XmlReader.Create(new MemoryStream(xml, writable: false), settings);
            // A reader with DTDs prohibited throws XmlException if the input contains a DTD. That
            // exception is reported below as malformed XML.
            doc.Load(reader);
        }
        catch (XmlException e)
        {
            throw new ArgumentException("The UBL XML is not well-formed: " + e.Message, nameof(xml), e);
        }
        // A document that loads without a root element is refused here, so callers can rely on
        // DocumentElement being set.
        return doc.DocumentElement == null
            ? throw new ArgumentException("The UBL XML has no root element.", nameof(xml))
            : doc;
    }

    // The document's original bytes are passed in so that its XML declaration and
    // byte-order mark are kept exactly as read.
    private static byte[] Save(XmlDocument doc, byte[] original)
    {
        // Re-emit the declaration and encoding exactly as read (none at all for
        // documents that had none); preceding bytes (a byte-order mark) are kept.
        var decl = doc.FirstChild as XmlDeclaration;
        // Without an encoding in the declaration, XML defaults to UTF-8.
        var encoding = string.IsNullOrEmpty(decl?.Encoding) ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(decl!.Encoding!);
        int declEnd = 0;
        if (decl != null)
        {
            var nl = encoding.GetBytes("?>");
            // The declaration's end is found in the original bytes. Everything up to and including
            // "?>", including any byte-order mark, is copied verbatim.
            declEnd = original.AsSpan().IndexOf(nl) + nl.Length;
            // The declaration node is removed because its bytes have already been copied; the
            // writer must not emit it a second time.
            doc.RemoveChild(decl);
        }
        else if (original.AsSpan().StartsWith(System.Text.Encoding.UTF8.Preamble))
            declEnd = System.Text.Encoding.UTF8.Preamble.Length;

        // Extra capacity is reserved for the embedded Base64, which is larger than the PDF itself.
        var stream = new MemoryStream(original.Length + 1024);
        stream.Write(original, 0, declEnd);
        var settings = new XmlWriterSettings
        {
            // Nothing copied means no byte-order mark was read, so none is written.
            Encoding = declEnd == 0 ? new System.Text.UTF8Encoding(false) : encoding,
            OmitXmlDeclaration = true,
            NewLineHandling = NewLineHandling.None,
            ConformanceLevel = ConformanceLevel.Document
        };
        using (var writer = XmlWriter.Create(stream, settings))
            doc.Save(writer);
        return stream.ToArray();
    }
}
