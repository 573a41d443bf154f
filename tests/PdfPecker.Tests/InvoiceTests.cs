/*
 * Builds one sample invoice and checks it through each output. These are the calculated totals,
 * the HTML and PDF templates, the embedded CII XML read back with PdfEInvoice, and UBL XML with an
 * attached PDF. Further tests check that validation failures name their rule. Each test calls
 * NewInvoice for a fresh object, so changes such as clearing the due date stay within that test.
 * XML is queried with XPath through namespace managers built on the constants below.
 */
using System.Xml;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class InvoiceTests
{
    /// <summary>
    /// Namespace URIs for the XPath prefixes: ram in CII output, cac and cbc in UBL output.
    /// </summary>
    private const string Cii = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    // Two lines at two rates: 3 x 100.00 at 19 % (VAT 57.00) and 1 x 7.50 at 7 % (VAT 0.525, which
    // rounds half away from zero to 0.53; banker's rounding would give 0.52).
    private static InvoiceData NewInvoice()
    {
        var invoice = new InvoiceData
        {
            Number = "RE-2026-017",
            IssueDate = new DateOnly(2026, 3, 2),
            DueDate = new DateOnly(2026, 4, 1),
            BuyerReference = "04011000-12345-34",
            Seller = new InvoiceParty
            {
                Name = "Muster Werkstatt GmbH",
                VatId = "DE123456789",
                ElectronicAddress = "rechnung@muster.example",
                Contact = new InvoiceContact { Name = "Max Muster", Phone = "+49 30 123456", Email = "max@muster.example" },
                Address = new InvoiceAddress { Line1 = "Hauptstr. 1", City = "Berlin", PostalCode = "10115", CountryCode = "DE" },
            },
            Buyer = new InvoiceParty
            {
                Name = "Kunde AG",
                ElectronicAddress = "ap@kunde.example",
                Address = new InvoiceAddress { Line1 = "Ring 2", City = "Hamburg", PostalCode = "20095", CountryCode = "DE" },
            },
            Payment = new InvoicePayment { Iban = "DE89 3704 0044 0532 0130 00" },
        };
        // A line's taxable amount is quantity times net price, less any Discount: here 3 x 100.00
        // = 300.00.
        invoice.Lines.Add(new InvoiceLine { Name = "Repair hours", Quantity = 3m, NetPrice = 100.00m, VatCategory = VatCategory.Standard, VatRate = 19m });
        invoice.Lines.Add(new InvoiceLine { Name = "Manual", Quantity = 1m, NetPrice = 7.50m, VatCategory = VatCategory.Standard, VatRate = 7m });
        return invoice;
    }

    /// <summary>
    /// Joins every page's text with newlines, so Contains checks do not depend on which page a
    /// value lands on.
    /// </summary>
    private static string Text(byte[] pdf) =>
        string.Join("\n", PdfTextExtractor.Extract(pdf).Select(page => page.Text));

    [Fact]
    public void ToHtml_TwoLinesAtTwoRates_ShowsTheCalculatedTotals()
    {
        var invoice = NewInvoice();

        var totals = invoice.CalculateTotals();
        string html = InvoiceTemplate.ToHtml(invoice);

        // Net total is 300.00 + 7.50 = 307.50, VAT is 57.00 + 0.53 = 57.53, and the grand total is
        // 365.03. With nothing prepaid, the amount due equals the grand total.
        Assert.Equal((307.50m, 57.53m, 365.03m, 365.03m), (totals.NetTotal, totals.VatTotal, totals.GrandTotal, totals.AmountDue));
        // One breakdown entry per rate, each carrying its taxable base and its VAT rounded to
        // cents.
        Assert.Equal(new[] { (19m, 300.00m, 57.00m), (7m, 7.50m, 0.53m) },
            totals.Vat.Select(vat => (vat.Rate, vat.TaxableAmount, vat.VatAmount)));
        Assert.Contains("RE-2026-017", html);
        Assert.Contains("Repair hours", html);
        Assert.Contains("Manual", html);
        // The rounded per-rate amount 0.53, not the raw 0.525, must appear in the HTML.
        Assert.Contains("57.00", html);
        Assert.Contains("0.53", html);
        Assert.Contains("365.03", html);
        // The EPC payment code for the amount due is drawn inline.
        Assert.Contains("<svg", html);
    }

    [Fact]
    public void CalculateTotals_ChargesAllowancesExemptLinesAndPrepaid()
    {
        var invoice = NewInvoice();
        // Discount is an amount taken off the line, not a percentage.
        invoice.Lines[0].Discount = 5m; // 300.00 - 5.00
        // Quantity is left unset, and the expected line total 295.00 + 7.50 + 50.00 = 352.50
        // counts this line once at 50.
        invoice.Lines.Add(new InvoiceLine { Name = "Insurance", NetPrice = 50m, VatCategory = VatCategory.Exempt, VatRate = 0m });
        invoice.VatExemptionReasons[VatCategory.Exempt] = "Art. 135 VAT Directive";
        // Charges add to the net total and allowances subtract from it. Each also changes the
        // taxable base of its own category and rate, here 19 %.
        invoice.AllowancesAndCharges.Add(new InvoiceAllowanceCharge { IsCharge = true, Amount = 4.90m, Reason = "Shipping", VatCategory = VatCategory.Standard, VatRate = 19m });
        invoice.AllowancesAndCharges.Add(new InvoiceAllowanceCharge { Amount = 2m, Reason = "Rebate", VatCategory = VatCategory.Standard, VatRate = 19m });
        invoice.PrepaidAmount = 10m;

        // Net total is 352.50 - 2.00 + 4.90 = 355.40.
        var totals = invoice.CalculateTotals();

        // 19 %: 295.00 + 4.90 - 2.00 = 297.90, VAT 56.601 -> 56.60.
        Assert.Equal((352.50m, 2m, 4.90m, 355.40m), (totals.LineTotal, totals.AllowanceTotal, totals.ChargeTotal, totals.NetTotal));
        // The exemption reason is keyed by category, so only the Exempt entry carries it; the
        // standard-rate entries have null.
        Assert.Equal(new[] { (VatCategory.Standard, 19m, 297.90m, 56.60m, (string?)null), (VatCategory.Standard, 7m, 7.50m, 0.53m, null),
                             (VatCategory.Exempt, 0m, 50m, 0m, "Art. 135 VAT Directive") },
            totals.Vat.Select(vat => (vat.Category, vat.Rate, vat.TaxableAmount, vat.VatAmount, vat.ExemptionReason)));
        // VAT is 56.60 + 0.53 + 0 = 57.13, the grand total is 355.40 + 57.13 = 412.53, and the
        // 10.00 prepaid leaves 402.53 due.
        Assert.Equal((57.13m, 412.53m, 402.53m), (totals.VatTotal, totals.GrandTotal, totals.AmountDue));
        // Charges, allowances, an exempt line with its reason and a prepaid amount together raise
        // no validation problem.
        Assert.Empty(invoice.Validate());
    }

    [Fact]
    public void ToPdf_EmbedsAFacturXInvoiceThatReadsBack()
    {
        // With default options, ToPdf makes a PDF/A-3b document titled after the invoice number.
        // It embeds the CII XML as factur-x.xml under the EN 16931 profile with relationship
        // Alternative.
        byte[] pdf = InvoiceTemplate.ToPdf(NewInvoice());

        string text = Text(pdf);
        Assert.Contains("RE-2026-017", text);
        Assert.Contains("365.03", text);
        var properties = PdfDocumentProperties.Read(pdf);
        Assert.Equal("Invoice RE-2026-017", properties.Title);
        Assert.Equal("PDF/A-3b", properties.PdfAConformance);

        PdfEInvoice? read = PdfEInvoice.Read(pdf);
        Assert.NotNull(read);
        Assert.Equal(EInvoiceProfile.En16931, read.Profile);
        Assert.Equal("factur-x.xml", read.FileName);
        Assert.Equal(EInvoiceRelationship.Alternative, read.Relationship);
        var xml = new XmlDocument();
        xml.Load(new MemoryStream(read.Xml));
        Assert.Equal(Cii, xml.DocumentElement!.NamespaceURI);
        var ns = new XmlNamespaceManager(xml.NameTable);
        ns.AddNamespace("ram", Ram);
        // ExchangedDocument is matched by local name because its namespace has no prefix
        // registered here; its ram:ID child holds the invoice number.
        Assert.Equal("RE-2026-017", xml.SelectSingleNode("//*[local-name()='ExchangedDocument']/ram:ID", ns)?.InnerText);
        // Amounts are written as plain decimals with two places, 365.03 and 57.53, matching the
        // calculated totals.
        Assert.Equal("365.03", xml.SelectSingleNode("//ram:GrandTotalAmount", ns)?.InnerText);
        Assert.Equal("57.53", xml.SelectSingleNode("//ram:TaxTotalAmount", ns)?.InnerText);
    }

    [Fact]
    public void PdfOptionsEInvoice_IsEmbeddedWithItsProfileAndRelationship()
    {
        var invoice = NewInvoice();
        // ToEInvoice makes the embeddable XML for a profile. Its Relationship may be changed
        // before conversion and is written as set.
        var eInvoice = invoice.ToEInvoice(EInvoiceProfile.XRechnung);
        eInvoice.Relationship = EInvoiceRelationship.Source;

        // A plain HTML conversion embeds PdfOptions.EInvoice, with the file name following the
        // profile: xrechnung.xml for XRechnung.
        byte[] pdf = HtmlToPdf.Convert("<p>Invoice RE-2026-017</p>", new PdfOptions { EInvoice = eInvoice });

        PdfEInvoice? read = PdfEInvoice.Read(pdf);
        Assert.NotNull(read);
        Assert.Equal(EInvoiceProfile.XRechnung, read.Profile);
        Assert.Equal("xrechnung.xml", read.FileName);
        Assert.Equal(EInvoiceRelationship.Source, read.Relationship);
        // The embedded XML bytes come back unchanged.
        Assert.Equal(eInvoice.Xml, read.Xml);
        // A PDF without an invoice reads back as none.
        Assert.Null(PdfEInvoice.Read(HtmlToPdf.Convert("<p>No invoice</p>")));
    }

    [Fact]
    public void ToUbl_AttachPdf_EmbedsThePdfBeforeTheParties()
    {
        var invoice = NewInvoice();
        byte[] ubl = invoice.ToUbl(UblFormat.XRechnung);
        // EInvoice = null keeps CII XML out of this PDF, so the attached PDF adds no second copy
        // of the invoice data.
        byte[] pdf = InvoiceTemplate.ToPdf(invoice, new InvoiceTemplateOptions { EInvoice = null });

        // AttachPdf adds an AdditionalDocumentReference with the file name as ID and the
        // description. Inside it, the PDF is stored in base64 with mime code application/pdf.
        byte[] withPdf = UblInvoice.AttachPdf(ubl, pdf, "RE-2026-017.pdf", description: "Invoice as PDF");

        var xml = new XmlDocument();
        xml.Load(new MemoryStream(withPdf));
        var ns = new XmlNamespaceManager(xml.NameTable);
        ns.AddNamespace("cac", Cac);
        ns.AddNamespace("cbc", Cbc);
        Assert.Equal("365.03", xml.SelectSingleNode("/*/cac:LegalMonetaryTotal/cbc:PayableAmount", ns)?.InnerText);
        Assert.Equal("57.53", xml.SelectSingleNode("/*/cac:TaxTotal/cbc:TaxAmount", ns)?.InnerText);
        var reference = (XmlElement)xml.SelectSingleNode("/*/cac:AdditionalDocumentReference", ns)!;
        Assert.Equal("RE-2026-017.pdf", reference.SelectSingleNode("cbc:ID", ns)?.InnerText);
        Assert.Equal("Invoice as PDF", reference.SelectSingleNode("cbc:DocumentDescription", ns)?.InnerText);
        var binary = (XmlElement)reference.SelectSingleNode("cac:Attachment/cbc:EmbeddedDocumentBinaryObject", ns)!;
        Assert.Equal("application/pdf", binary.GetAttribute("mimeCode"));
        Assert.Equal(pdf, Convert.FromBase64String(binary.InnerText));
        // The schema's order: the reference comes before the seller party.
        var next = reference.NextSibling;
        while (next is not XmlElement) next = next!.NextSibling;
        // The loop above skips whitespace and other non-element nodes, so this compares the first
        // element after the reference.
        Assert.Equal("AccountingSupplierParty", next.LocalName);

        // Bytes that are not a PDF are refused, and ParamName names the pdf argument.
        var error = Assert.Throws<ArgumentException>(() => UblInvoice.AttachPdf(ubl, "not a pdf"u8.ToArray(), "x.pdf"));
        Assert.Equal("pdf", error.ParamName);
    }

    [Fact]
    public void ToUbl_NotSubjectToVat_HasNoRateInTheVatBreakdown()
    {
        var invoice = NewInvoice();
        // With no VAT ID and every line outside the scope of VAT, the UBL breakdown uses category
        // code O.
        invoice.Seller.VatId = null;
        foreach (var line in invoice.Lines)
            (line.VatCategory, line.VatRate) = (VatCategory.OutsideScope, 0m);

        var xml = new XmlDocument();
        xml.Load(new MemoryStream(invoice.ToUbl(UblFormat.XRechnung)));
        var ns = new XmlNamespaceManager(xml.NameTable);
        ns.AddNamespace("cac", Cac);
        ns.AddNamespace("cbc", Cbc);
        var category = xml.SelectSingleNode("/*/cac:TaxTotal/cac:TaxSubtotal/cac:TaxCategory", ns)!;
        Assert.Equal("O", category.SelectSingleNode("cbc:ID", ns)?.InnerText);
        // BR-48 asks for a rate in the breakdown except when not subject to VAT.
        Assert.Null(category.SelectSingleNode("cbc:Percent", ns));
    }

    /// <summary>
    /// Each row pairs a fault, which the switch below applies to a fresh invoice, with text the
    /// error message must contain. That text is a rule code, except for the IBAN case, which is a
    /// phrase.
    /// </summary>
    public static TheoryData<string, string> Refusals => new()
    {
        { "negative price", "BR-27" },
        { "standard rate of zero", "BR-S-05" },
        { "three decimals", "BR-DEC" },
        { "no due date or terms", "BR-CO-25" },
        { "seller without VAT ID", "BR-S-02" },
        { "bad IBAN", "is not a valid IBAN" },
        { "XRechnung without buyer reference", "BR-DE-15" },
        { "Peppol with email addresses", "PEPPOL-EN16931-CL008" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void InvalidInvoice_IsRefusedNamingTheRule(string fault, string rule)
    {
        var invoice = NewInvoice();
        // ToCii is the default writer. Some cases swap in CalculateTotals, ToHtml or ToUbl to show
        // the rule is enforced there as well.
        Action write = () => invoice.ToCii();
        switch (fault)
        {
            case "negative price": invoice.Lines[1].NetPrice = -7.50m; write = () => invoice.CalculateTotals(); break;
            case "standard rate of zero": invoice.Lines[0].VatRate = 0m; write = () => InvoiceTemplate.ToHtml(invoice); break;
            // A discount with three decimals, 1.005, is refused under BR-DEC.
            case "three decimals": invoice.Lines[0].Discount = 1.005m; break;
            case "no due date or terms": invoice.DueDate = null; break;
            case "seller without VAT ID": invoice.Seller.VatId = null; break;
            // One digit is changed, so the IBAN no longer passes its check digits.
            case "bad IBAN": invoice.Payment!.Iban = "DE89 3704 0044 0532 0130 01"; break;
            case "XRechnung without buyer reference": invoice.BuyerReference = null; write = () => invoice.ToUbl(UblFormat.XRechnung); break;
            // Nothing is changed here: the sample's electronic addresses are email addresses,
            // which the PeppolBis3 format refuses.
            case "Peppol with email addresses": write = () => invoice.ToUbl(UblFormat.PeppolBis3); break;
        }

        var error = Assert.Throws<ArgumentException>(write);
        Assert.Contains(rule, error.Message);
        // Validate lists the same problem without throwing.
        var problems = fault.StartsWith("Peppol") ? invoice.Validate(UblFormat.PeppolBis3) : invoice.Validate(EInvoiceProfile.XRechnung);
        Assert.Contains(problems, problem => problem.Contains(rule));
    }
}
