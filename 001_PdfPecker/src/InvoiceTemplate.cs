/*
 * Turns one InvoiceData into a self-contained HTML invoice and, through ToPdf, into a PDF. ToPdf
 * prepares a PdfOptions copy with the e-invoice and a default title, then passes the string from
 * ToHtml to HtmlToPdf.Convert. ToHtml computes the totals once and then appends the sections in
 * page order to a single StringBuilder: header, parties, notes, line table, totals with payment,
 * and the seller footer. Text from the invoice goes through Encode, and values placed inside the
 * stylesheet go through SafeColor or CssString. The Formatter struct applies the labels'
 * separators and date format to every amount and date. The helpers keep no state between calls.
 */
using System.Globalization;
using System.Net;
using System.Text;
using PdfPecker.Invoices;

namespace PdfPecker;

/// <summary>
/// Settings for <see cref="InvoiceTemplate"/>.
/// </summary>
public sealed class InvoiceTemplateOptions
{
    /// <summary>Embedded logo image (PNG, JPEG, GIF, WebP, BMP or SVG); takes precedence over <see
    /// cref="LogoUri"/>.</summary>
    public byte[]? Logo { get; set; }

    /// <summary>Logo URI (path, <c>file://…</c> or <c>data:</c>) that <see cref="HtmlToPdf.Convert"/> can load.</summary>
    public string? LogoUri { get; set; }

    /// <summary>Accent colour of the headings and table header – any CSS colour; sanitised against
    /// being abused as a stylesheet injection vector. Default <c>#1f4e79</c>.</summary>
    public string AccentColor { get; set; } = "#1f4e79";

    /// <summary>Extra CSS appended after the default stylesheet (typically the last word about a
    /// layout). <c>&lt;/style</c> sequences cannot break out of the stylesheet – they are
    /// neutralised.</summary>
    public string? Css { get; set; }

    /// <summary>Labels of the generated template. Default: <see cref="InvoiceLabels.English"/>.</summary>
    public InvoiceLabels Labels { get; set; } = InvoiceLabels.English;

    /// <summary>
    /// PDF settings passed to <see cref="HtmlToPdf.Convert"/> (page size, margins, compression…).
    /// The embedded e-invoice is set on the clone; the title only when it is empty.
    /// </summary>
    public PdfOptions? PdfOptions { get; set; }

    /// <summary>
    /// EPC QR code of the payment block ("scan to pay"), for SEPA credit transfer (codes 30/58)
    /// with an IBAN, in EUR, a positive due amount and a non-credit-note type. Default:
    /// <see langword="true"/>.
    /// </summary>
    public bool PaymentQrCode { get; set; } = true;

    /// <summary>
    /// Embed the invoice as a CII e-invoice of this profile into the PDF.
    /// Default: <see cref="EInvoiceProfile.En16931"/>.
    /// Pass <see langword="null"/> to skip e-invoice embedding.
    /// </summary>
    public EInvoiceProfile? EInvoice { get; set; } = EInvoiceProfile.En16931;
}

/// <summary>
/// A clean, professional invoice template (EN 16931): one <see cref="InvoiceData"/> in, one
/// attachable PDF out. The HTML is produced by <see cref="ToHtml"/> and rendered by
/// <see cref="HtmlToPdf.Convert"/>; the invoice can be embedded as CII e-invoice.
/// </summary>
public static class InvoiceTemplate
{
    private const string Css =
        "@page { size: A4; margin: 18mm 16mm 20mm 16mm;\n" +
        "  @bottom-right { content: {page} \" \" counter(page) \" \" {of} \" \" counter(pages); font: 8pt sans-serif; color: #888; } }\n" +
        "* { box-sizing: border-box; }\n" +
        "body { font-family: sans-serif; font-size: 9.5pt; color: #222; line-height: 1.35; margin: 0; }\n" +
        ".top { display: flex; justify-content: space-between; align-items: flex-start; gap: 24px; margin-bottom: 28px; }\n" +
        ".logo { display: block; max-width: 180px; max-height: 64px; margin-bottom: 10px; }\n" +
        ".seller-name { font-weight: bold; font-size: 11pt; margin-bottom: 2px; }\n" +
        ".title { text-align: right; }\n" +
        "h1 { font-size: 22pt; font-weight: bold; letter-spacing: 1px; color: {accent}; margin: 0 0 8px 0; text-transform: uppercase; }\n" +
        "table.facts { border-collapse: collapse; margin-left: auto; }\n" +
        ".title table.facts th { text-align: right; }\n" +
        "table.facts th { font-weight: normal; color: #666; text-align: left; padding: 1px 10px 1px 0; white-space: nowrap; vertical-align: top; }\n" +
        "table.facts td { text-align: left; padding: 1px 0; }\n" +
        ".parties { display: flex; gap: 32px; margin-bottom: 22px; }\n" +
        ".party { flex: 1; }\n" +
        ".parties .party:last-child table.facts { margin-left: 0; }\n" +
        ".label { font-size: 8pt; text-transform: uppercase; letter-spacing: 0.5px; color: {accent}; font-weight: bold; margin-bottom: 4px; }\n" +
        ".party-name { font-weight: bold; }\n" +
        ".note { margin: 0 0 12px 0; }\n" +
        "table.lines { width: 100%; border-collapse: collapse; margin-bottom: 14px; }\n" +
        "table.lines thead tr { background: {accent}; }\n" +
        "table.lines th { color: #fff; font-weight: bold; font-size: 8.5pt; padding: 6px 8px; text-align: left; }\n" +
        "table.lines td { padding: 6px 8px; border-bottom: 0.75pt solid #ddd; vertical-align: top; }\n" +
        "table.lines tr { break-inside: avoid; }\n" +
        "table.lines .num { text-align: right; white-space: nowrap; }\n" +
        ".item { font-weight: bold; }\n" +
        ".sub { color: #666; font-size: 8.5pt; }\n" +
        ".end { break-inside: avoid; }\n" +
        "table.totals { margin-left: auto; border-collapse: collapse; min-width: 50%; }\n" +
        "table.totals th { font-weight: normal; text-align: left; padding: 3px 16px 3px 0; color: #444; }\n" +
        "table.totals td { text-align: right; padding: 3px 0; white-space: nowrap; }\n" +
        "table.totals tr.grand th, table.totals tr.grand td { font-weight: bold; font-size: 11pt; color: #000; border-top: 1.5pt solid {accent}; padding-top: 6px; }\n" +
        ".payment { display: flex; justify-content: space-between; gap: 24px; margin-top: 22px; padding: 12px 14px; background: #f4f6f8; border-radius: 4px; }\n" +
        ".payment .facts { margin-left: 0; }\n" +
        ".qr { text-align: center; }\n" +
        ".qr svg { display: block; margin: 0 auto 2px auto; }\n" +
        ".legal { margin-top: 28px; padding-top: 8px; border-top: 0.75pt solid #ddd; font-size: 8pt; color: #666; }";

    /// <summary>
    /// Renders the invoice into a PDF, embedding its CII e-invoice unless
    /// <see cref="InvoiceTemplateOptions.EInvoice"/> is <see langword="null"/>.
    /// </summary>
    public static byte[] ToPdf(InvoiceData invoice, InvoiceTemplateOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        options ??= new InvoiceTemplateOptions();

        // The clone lets the EInvoice and Title assignments below change the copy without touching
        // the caller's PdfOptions. Without PdfOptions a fresh default instance is used.
        var pdf = options.PdfOptions?.Clone() ?? new PdfOptions();
        // With a profile, the generated e-invoice replaces whatever the PdfOptions already
        // carried. With EInvoice null, the value in the cloned PdfOptions is kept, so null means
        // "add none" rather than "remove any".
        pdf.EInvoice = options.EInvoice is { } profile ? invoice.ToEInvoice(profile) : pdf.EInvoice;
        if (string.IsNullOrEmpty(pdf.Title))
        {
            // Builds the same text that ToHtml writes into the title element. Title falls back to
            // English labels when options.Labels is null.
            pdf.Title = Title(invoice, options.Labels) + " " + invoice.Number;
        }

        // ToHtml gets the same options, so the logo, accent colour and extra CSS in the PDF match
        // the HTML.
        return HtmlToPdf.Convert(ToHtml(invoice, options), pdf);
    }

    /// <summary>
    /// Renders the invoice into an HTML document (embedded logo as data URI, QR code inline).
    /// </summary>
    public static string ToHtml(InvoiceData invoice, InvoiceTemplateOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        options ??= new InvoiceTemplateOptions();
        // Labels has a public setter and can be null; this falls back to English, as Title does.
        var labels = options.Labels ?? InvoiceLabels.English;
        // Totals are computed once and shared by the totals table and, through AppendPayment, the
        // QR code amount.
        var totals = invoice.CalculateTotals();
        var f = new Formatter(labels);
        var html = new StringBuilder(8192);
        // HTML encoding is applied to lang and title, but it does not protect CSS text. For that
        // reason the accent goes through SafeColor and the page labels through CssString before
        // entering the style element.
        html.Append("<!DOCTYPE html><html lang=\"").Append(Encode(labels.Language)).Append("\"><head><meta charset=\"utf-8\"><title>")
            .Append(Encode(Title(invoice, labels) + " " + invoice.Number)).Append("</title><style>")
            .Append(Css.Replace("{accent}", SafeColor(options.AccentColor), StringComparison.Ordinal)
                .Replace("{page}", CssString(labels.Page), StringComparison.Ordinal)
                .Replace("{of}", CssString(labels.Of), StringComparison.Ordinal));
        if (!string.IsNullOrWhiteSpace(options.Css))
        {
            // Blank or whitespace-only CSS is skipped. Because this CSS comes after the default
            // rules, it wins at equal specificity. Rewriting every "</" as "<\/" means the text
            // can no longer contain the sequence that closes the style element.
            html.Append(options.Css.Replace("</", "<\\/", StringComparison.Ordinal)); // neutralise </style>
        }

        html.Append("</style></head><body>");

        // ---- header: seller brand, document title and the metadata grid ----
        html.Append("<header class=\"top\"><div class=\"seller\">");
        // LogoSource prefers embedded bytes over LogoUri. The alt text is the seller's legal name,
        // even when a trading name is displayed.
        if (LogoSource(options) is { } logo)
        {
            html.Append("<img class=\"logo\" src=\"").Append(Encode(logo)).Append("\" alt=\"").Append(Encode(invoice.Seller.Name)).Append("\">");
        }

        // The trading name is shown when present; the footer always uses the legal Name.
        html.Append("<div class=\"seller-name\">").Append(Encode(invoice.Seller.TradingName ?? invoice.Seller.Name)).Append("</div>");
        AppendAddress(html, invoice.Seller.Address);

        html.Append("</div><div class=\"title\"><h1>").Append(Encode(Title(invoice, labels))).Append("</h1><table class=\"facts\">");
        Fact(html, labels.Number, invoice.Number);
        Fact(html, labels.IssueDate, f.Date(invoice.IssueDate));
        // Optional dates add a row only when set, so the facts table has between two and five
        // rows.
        if (invoice.DueDate is { } dueDate)
        {
            Fact(html, labels.DueDate, f.Date(dueDate));
        }

        if (invoice.DeliveryDate is { } deliveryDate)
        {
            Fact(html, labels.DeliveryDate, f.Date(deliveryDate));
        }

        // A period appears when either end is set. For example, with only PeriodStart the value is
        // the formatted start date followed by " – " and nothing after it.
        if (invoice.PeriodStart is not null || invoice.PeriodEnd is not null)
        {
            Fact(html, labels.Period, (invoice.PeriodStart is { } from ? f.Date(from) : "") + " – " +
                (invoice.PeriodEnd is { } to ? f.Date(to) : ""));
        }

        html.Append("</table></div></header>");

        // ---- parties ----
        html.Append("<section class=\"parties\"><div class=\"party\"><div class=\"label\">").Append(Encode(labels.BillTo)).Append("</div>")
            .Append("<div class=\"party-name\">").Append(Encode(invoice.Buyer.Name)).Append("</div>");
        AppendAddress(html, invoice.Buyer.Address);
        if (Has(invoice.Buyer.VatId))
        {
            html.Append("<div>").Append(Encode(labels.VatId)).Append(' ').Append(Encode(invoice.Buyer.VatId)).Append("</div>");
        }

        // Has returns false when Contact is null, so the null-forgiving access on the next line is
        // reached only with a contact that has a nonblank name.
        if (Has(invoice.Buyer.Contact?.Name))
        {
            html.Append("<div>").Append(Encode(invoice.Buyer.Contact!.Name!)).Append("</div>");
        }

        html.Append("</div>");

        // The delivery column appears when either a name or an address is given, and each part is
        // written only if present.
        if (Has(invoice.DeliverToName) || invoice.DeliverToAddress is not null)
        {
            html.Append("<div class=\"party\"><div class=\"label\">").Append(Encode(labels.DeliverTo)).Append("</div>");
            if (Has(invoice.DeliverToName))
            {
                html.Append("<div class=\"party-name\">").Append(Encode(invoice.DeliverToName)).Append("</div>");
            }

            if (invoice.DeliverToAddress is { } deliverTo)
            {
                AppendAddress(html, deliverTo);
            }

            html.Append("</div>");
        }

        // References are collected first so that the third column and its table are emitted only
        // when at least one exists. They keep this order: customer number, buyer reference, order,
        // contract, preceding invoice.
        var buyerDetails = new List<(string Key, string Value)>();
        if (Has(invoice.Buyer.Id))
        {
            buyerDetails.Add((labels.CustomerNumber, invoice.Buyer.Id!));
        }

        if (Has(invoice.BuyerReference))
        {
            buyerDetails.Add((labels.BuyerReference, invoice.BuyerReference!));
        }

        if (Has(invoice.PurchaseOrderReference))
        {
            buyerDetails.Add((labels.OrderReference, invoice.PurchaseOrderReference!));
        }

        if (Has(invoice.ContractReference))
        {
            buyerDetails.Add((labels.ContractReference, invoice.ContractReference!));
        }

        if (Has(invoice.PrecedingInvoiceNumber))
        {
            // The preceding invoice date, when set, is appended in parentheses after the number.
            buyerDetails.Add((labels.PrecedingInvoice,
                invoice.PrecedingInvoiceNumber! + (invoice.PrecedingInvoiceDate is { } pd ? " (" + f.Date(pd) + ")" : "")));
        }

        if (buyerDetails.Count > 0)
        {
            html.Append("<div class=\"party\"><table class=\"facts\">");
            foreach (var (key, value) in buyerDetails)
            {
                Fact(html, key, value);
            }

            html.Append("</table></div>");
        }

        html.Append("</section>");
        // Notes are written in list order, and blank notes produce no paragraph.
        foreach (var note in invoice.Notes)
        {
            if (Has(note))
            {
                html.Append("<p class=\"note\">").Append(Encode(note)).Append("</p>");
            }
        }

        // ---- line table ----
        var multipleVatRates = invoice.Lines.Select(l => (l.VatCategory, InvoiceCalculator.RateOf(l.VatCategory, l.VatRate))).Distinct().Count() > 1;
        // The VAT column is shown only when the lines use more than one distinct pair of category
        // and effective rate, as resolved by InvoiceCalculator.RateOf. With no lines, or with all
        // lines alike, the column is left out and the single rate appears only in the totals.
        html.Append("<table class=\"lines\"><thead><tr><th class=\"desc\">").Append(Encode(labels.Description)).Append("</th>")
            .Append("<th class=\"num\">").Append(Encode(labels.Quantity)).Append("</th>")
            .Append("<th class=\"num\">").Append(Encode(labels.UnitPrice)).Append("</th>");
        if (multipleVatRates)
        {
            html.Append("<th class=\"num\">").Append(Encode(labels.Vat)).Append("</th>");
        }

        html.Append("<th class=\"num\">").Append(Encode(labels.Amount)).Append("</th></tr></thead><tbody>");
        foreach (var line in invoice.Lines)
        {
            // Name is the bold first row of the description cell; description, item number, note
            // and discount follow as grey sub-rows, each only when present.
            html.Append("<tr><td class=\"desc\"><div class=\"item\">").Append(Encode(line.Name)).Append("</div>");
            if (Has(line.Description))
            {
                html.Append("<div class=\"sub\">").Append(Encode(line.Description!)).Append("</div>");
            }

            if (Has(line.SellerItemId))
            {
                html.Append("<div class=\"sub\">").Append(Encode(labels.ItemNumber)).Append(' ').Append(Encode(line.SellerItemId!)).Append("</div>");
            }

            if (Has(line.Note))
            {
                html.Append("<div class=\"sub\">").Append(Encode(line.Note!)).Append("</div>");
            }

            // The discount is written with a literal minus sign (U+2212) ahead of f.Money. It is
            // labelled with its own reason, or with the generic Discount label when the reason is
            // blank.
            if (line.Discount != 0m)
            {
                html.Append("<div class=\"sub\">").Append(Encode(Has(line.DiscountReason) ? line.DiscountReason! : labels.Discount)).Append(" −")
                    .Append(Encode(f.Money(line.Discount))).Append("</div>");
            }

            // The quantity is formatted by Number, so 3 prints as "3" and 2.5 as "2.5", followed
            // by the unit text that labels.Unit gives for the unit code.
            html.Append("</td><td class=\"num\">").Append(Encode(f.Number(line.Quantity))).Append(' ').Append(Encode(labels.Unit(line.UnitCode))).Append("</td>")
                .Append("<td class=\"num\">").Append(Encode(f.Price(line.NetPrice)));
            // A base quantity other than 1 turns the price into a per-base price. For example,
            // NetPrice 12.5 with base 100 prints "12.50 / 100" plus the unit text.
            if (line.PriceBaseQuantity is { } baseQ && baseQ != 1m)
            {
                html.Append(" / ").Append(Encode(f.Number(baseQ))).Append(' ').Append(Encode(labels.Unit(line.UnitCode)));
            }

            html.Append("</td>");
            // The same flag guards the header cell and this cell, so every row has as many columns
            // as the header.
            if (multipleVatRates)
            {
                html.Append("<td class=\"num\">").Append(Encode(f.VatRate(line.VatCategory, line.VatRate))).Append("</td>");
            }

            // NetAmount is printed as the line provides it; no arithmetic happens in the template.
            html.Append("<td class=\"num\">").Append(Encode(f.Money(line.NetAmount))).Append("</td></tr>");
        }

        html.Append("</tbody></table>");

        // ---- totals + payment information; one block kept together at page end ----
        html.Append("<section class=\"end\"><table class=\"totals\">");
        // Subtotal and allowance or charge rows appear only when at least one document-level
        // allowance or charge exists. Allowances get a minus prefix, charges none, and a blank
        // reason falls back to the Charge or Discount label.
        if (invoice.AllowancesAndCharges.Count > 0)
        {
            TotalRow(html, labels.Subtotal, f.Money(totals.LineTotal));
            foreach (var ac in invoice.AllowancesAndCharges)
            {
                TotalRow(html, Has(ac.Reason) ? ac.Reason! : ac.IsCharge ? labels.Charge : labels.Discount, (ac.IsCharge ? "" : "−") + f.Money(ac.Amount));
            }
        }

        TotalRow(html, labels.NetTotal, f.Money(totals.NetTotal));
        foreach (var vat in totals.Vat)
        {
            // Rated and zero-rated categories read as label, rate, "%", Of label, taxable amount.
            // For example, rate 19 on a taxable 1000 gives labels.Vat + " 19 % " + labels.Of + "
            // 1" + GroupSeparator + "000" + DecimalSeparator + "00". Other categories show the
            // taxable amount followed by the exemption reason.
            var caption = InvoiceCalculator.HasRate(vat.Category) || vat.Category == VatCategory.ZeroRated
                ? labels.Vat + " " + f.Number(vat.Rate) + " % " + labels.Of + " " + f.Money(vat.TaxableAmount)
                : labels.Vat + " " + f.Money(vat.TaxableAmount) + ": " + vat.ExemptionReason;
            TotalRow(html, caption, f.Money(vat.VatAmount));
        }

        // The "grand" class makes the row bold with an accent top border. When a prepaid amount is
        // nonzero, a second grand row shows the amount still due.
        TotalRow(html, labels.Total + " " + invoice.Currency, f.Money(totals.GrandTotal), "grand");
        if (totals.PrepaidAmount != 0m)
        {
            TotalRow(html, labels.Prepaid, "−" + f.Money(totals.PrepaidAmount));
            TotalRow(html, labels.AmountDue + " " + invoice.Currency, f.Money(totals.AmountDue), "grand");
        }

        html.Append("</table>");

        // The payment block sits inside the .end section, which has break-inside: avoid, so it
        // stays on the same page as the totals.
        AppendPayment(html, invoice, totals, labels, f, options);
        html.Append("</section>");

        AppendSellerFooter(html, invoice.Seller, labels);
        html.Append("</body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Writes the payment panel with bank details and terms, plus an EPC QR code when every
    /// condition is met. Nothing is written when there is neither a Payment object nor payment
    /// terms.
    /// </summary>
    private static void AppendPayment(StringBuilder html, InvoiceData invoice, InvoiceTotals totals, InvoiceLabels labels, Formatter f, InvoiceTemplateOptions options)
    {
        var payment = invoice.Payment;
        if (payment is null && !Has(invoice.PaymentTerms))
        {
            return;
        }

        html.Append("<div class=\"payment\"><div class=\"payment-text\"><div class=\"label\">").Append(Encode(labels.Payment)).Append("</div><table class=\"facts\">");
        if (payment is not null)
        {
            if (Has(payment.Iban))
            {
                // The IBAN is normalised by InvoiceRules first, then shown in groups of four for
                // reading. The QR code below receives the IBAN as given.
                Fact(html, "IBAN", GroupIban(InvoiceRules.NormalizeIban(payment.Iban!)));
            }

            if (Has(payment.AccountNumber))
            {
                Fact(html, labels.AccountNumber, payment.AccountNumber!);
            }

            if (Has(payment.Bic))
            {
                Fact(html, "BIC", payment.Bic!);
            }

            if (Has(payment.AccountName))
            {
                Fact(html, labels.AccountName, payment.AccountName!);
            }

            // When payment data exists, a payment reference is always shown, falling back to the
            // invoice number. The QR text uses the same fallback.
            Fact(html, labels.PaymentReference, Has(payment.Reference) ? payment.Reference! : invoice.Number);
        }

        // The due date is repeated here even though the header already shows it.
        if (invoice.DueDate is { } due)
        {
            Fact(html, labels.DueDate, f.Date(due));
        }

        if (Has(invoice.PaymentTerms))
        {
            Fact(html, labels.PaymentTerms, invoice.PaymentTerms!);
        }

        html.Append("</table></div>");

        // EPC QR code (“scan to pay“) – only for SEPA credit transfers in EUR.
        if (options.PaymentQrCode
            && payment is { MeansCode: 58 or 30 }
            && Has(payment.Iban)
            && invoice.Currency == "EUR"
            && totals.AmountDue is >= 0.01m and <= 999_999_999.99m
            && invoice.Type != InvoiceType.CreditNote)
        {
            // The amount range on the QR condition above is 0.01 to 999,999,999.99. The name is
            // cut to 70 characters and the text to 140, and both use the same fallbacks as the
            // table rows.
            var epc = new EpcPayment
            {
                Name = Truncate(Has(payment.AccountName) ? payment.AccountName! : invoice.Seller.Name, 70),
                Iban = payment.Iban!,
                Bic = payment.Bic,
                Amount = totals.AmountDue,
                Text = Truncate(Has(payment.Reference) ? payment.Reference! : invoice.Number, 140),
            };
            // The barcode result is appended as raw markup without Encode, unlike every other
            // value. ModuleSize 2.2 sets the size of one QR module.
            html.Append("<div class=\"qr\">").Append(Barcode.EpcQrCode(epc, new BarcodeOptions { ModuleSize = 2.2f })).Append("<div class=\"sub\">")
                .Append(Encode(labels.ScanToPay)).Append("</div></div>");
        }

        html.Append("</div>");
    }

    /// <summary>
    /// Writes a small legal footer with two lines. The first is the seller's legal name and the
    /// address on one comma-separated line. The second is the tax identifiers and contact details
    /// joined with " · ". The second div is emitted even when it would be empty.
    /// </summary>
    private static void AppendSellerFooter(StringBuilder html, InvoiceParty seller, InvoiceLabels labels)
    {
        html.Append("<footer class=\"legal\"><div><strong>").Append(Encode(seller.Name)).Append("</strong>");
        if (seller.Address is { } address)
        {
            // Blank parts are dropped by Has. Postal code and city are joined with a space, so an
            // address with only a city contributes just the city.
            var parts = new[] { address.Line1, address.Line2, address.Line3, Join(" ", address.PostalCode, address.City), address.Region, address.CountryCode }
                .Where(Has);
            html.Append(" · ").Append(Encode(string.Join(", ", parts)));
        }

        html.Append("</div><div>");
        var extra = new List<string>();
        if (Has(seller.VatId))
        {
            extra.Add(labels.VatId + " " + seller.VatId);
        }

        if (Has(seller.TaxNumber))
        {
            extra.Add(labels.TaxNumber + " " + seller.TaxNumber);
        }

        if (Has(seller.LegalRegistrationId))
        {
            extra.Add(labels.RegistrationNumber + " " + seller.LegalRegistrationId);
        }

        var contact = seller.Contact;
        if (contact is not null)
        {
            if (Has(contact.Name))
            {
                extra.Add(contact.Name!);
            }

            if (Has(contact.Phone))
            {
                extra.Add(contact.Phone!);
            }

            if (Has(contact.Email))
            {
                extra.Add(contact.Email!);
            }
        }

        // The joined string is encoded once, covering labels, identifiers and contact values
        // together.
        html.Append(Encode(string.Join(" · ", extra))).Append("</div></footer>");
    }

    /// <summary>
    /// Writes each nonblank address part in its own div, with postal code and city on one line. A
    /// null address writes nothing. CountryCode is printed as the code itself.
    /// </summary>
    private static void AppendAddress(StringBuilder html, InvoiceAddress? address)
    {
        if (address is null)
        {
            return;
        }

        foreach (var line in new[] { address.Line1, address.Line2, address.Line3 })
        {
            if (Has(line))
            {
                html.Append("<div>").Append(Encode(line!)).Append("</div>");
            }
        }

        var cityLine = Join(" ", address.PostalCode, address.City);
        if (Has(cityLine))
        {
            html.Append("<div>").Append(Encode(cityLine)).Append("</div>");
        }

        if (Has(address.Region))
        {
            html.Append("<div>").Append(Encode(address.Region!)).Append("</div>");
        }

        if (Has(address.CountryCode))
        {
            html.Append("<div>").Append(Encode(address.CountryCode)).Append("</div>");
        }
    }

    /// <summary>
    /// Both label and value are encoded here, so callers pass raw text.
    /// </summary>
    private static void Fact(StringBuilder html, string label, string value)
        => html.Append("<tr><th>").Append(Encode(label)).Append("</th><td>").Append(Encode(value)).Append("</td></tr>");

    /// <summary>
    /// cssClass is inserted without encoding; the only value passed in this class is the literal
    /// "grand".
    /// </summary>
    private static void TotalRow(StringBuilder html, string label, string value, string? cssClass = null)
        => html.Append(cssClass is null ? "<tr>" : "<tr class=\"" + cssClass + "\">")
            .Append("<th>").Append(Encode(label)).Append("</th><td>").Append(Encode(value)).Append("</td></tr>");

    /// <summary>
    /// Maps the invoice type to its heading label, with any other type falling back to
    /// labels.Invoice. Null labels fall back to English, because ToPdf passes options.Labels
    /// without a fallback.
    /// </summary>
    internal static string Title(InvoiceData invoice, InvoiceLabels? labels)
    {
        labels ??= InvoiceLabels.English;
        return invoice.Type switch
        {
            InvoiceType.CreditNote => labels.CreditNote,
            InvoiceType.Corrected => labels.CorrectedInvoice,
            InvoiceType.Prepayment => labels.PrepaymentInvoice,
            InvoiceType.SelfBilled => labels.SelfBilledInvoice,
            _ => labels.Invoice,
        };
    }

    /// <summary>
    /// Non-empty Logo bytes win. Their leading bytes are matched against fixed signatures, each
    /// mapped to the MIME type shown, and then the SVG text check is tried. Unmatched bytes throw
    /// ArgumentException naming options, so a bad logo fails ToHtml and ToPdf. An empty array
    /// counts as absent, and LogoUri is then used trimmed, or null when blank.
    /// </summary>
    private static string? LogoSource(InvoiceTemplateOptions options)
    {
        if (options.Logo is { Length: > 0 } bytes)
        {
            var mime = bytes switch
            {
                [0xFF, 0xD8, ..] => "image/jpeg",
                [0x89, 0x50, 0x4E, 0x47, ..] => "image/png",
                [0x47, 0x49, 0x46, ..] => "image/gif",
                [0x52, 0x49, 0x46, 0x46, _, _, _, _, 0x57, 0x45, 0x42, 0x50, ..] => "image/webp",
                [0x42, 0x4D, ..] => "image/bmp",
                _ when LooksLikeSvg(bytes) => "image/svg+xml",
                _ => throw new ArgumentException("The logo is not a PNG, JPEG, GIF, WebP, BMP or SVG image.", nameof(options)),
            };
            // The whole image is inlined as base64, so the HTML grows by about four thirds of the
            // logo's byte size.
            return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
        }

        return string.IsNullOrWhiteSpace(options.LogoUri) ? null : options.LogoUri!.Trim();
    }

    /// <summary>
    /// Decodes at most the first 1024 bytes as UTF-8 and searches for "&lt;svg" with a
    /// case-sensitive ordinal comparison.
    /// </summary>
    private static bool LooksLikeSvg(byte[] bytes)
        => Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 1024)).Contains("<svg", StringComparison.Ordinal);

    // The colour lands in the stylesheet – only accept simple colour tokens (no
    // url()/expression()/}-breakout).
    private static string SafeColor(string color)
    {
        // Returns the default accent when the colour is blank, longer than 40 characters (counted
        // before trimming), or contains any character other than ASCII letters or digits, space,
        // '#', '(', ')', ',', '.' or '%'. For example, "rgb(10, 20, 30)" passes, while "red;}"
        // falls back on the ';'.
        if (string.IsNullOrWhiteSpace(color) || color.Length > 40)
        {
            return "#1f4e79";
        }

        foreach (var ch in color)
        {
            if (!(char.IsAsciiLetterOrDigit(ch) || ch is ' ' or '#' or '(' or ')' or ',' or '.' or '%'))
            {
                return "#1f4e79";
            }
        }

        return color.Trim();
    }

    /// <summary>
    /// Wraps text in double quotes for the CSS content property. Quotes and backslashes are
    /// escaped, and control characters become spaces. For example, Page "1" becomes "Page \"1\"".
    /// </summary>
    private static string CssString(string text)
    {
        var sb = new StringBuilder(text.Length + 2).Append('"');
        foreach (var c in text)
        {
            if (c is '"' or '\\')
            {
                sb.Append('\\').Append(c);
            }
            else if (char.IsControl(c))
            {
                sb.Append(' ');
            }
            else
            {
                sb.Append(c);
            }
        }

        return sb.Append('"').ToString();
    }

    private static string GroupIban(string iban)
    {
        // Inserts a space before every fourth character after the first, so a 22-character IBAN
        // becomes five groups of four and one group of two.
        var sb = new StringBuilder(iban.Length + iban.Length / 4);
        for (var i = 0; i < iban.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
            {
                sb.Append(' ');
            }

            sb.Append(iban[i]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Cuts to at most max characters and then trims, so the result can be shorter than max. Short
    /// text is trimmed too.
    /// </summary>
    private static string Truncate(string text, int max) => text.Length <= max ? text.Trim() : text[..max].Trim();

    /// <summary>
    /// Blank parts are skipped, so Join(" ", null, "City") gives "City" and all-blank input gives
    /// an empty string.
    /// </summary>
    private static string Join(string separator, params string?[] parts)
        => string.Join(separator, parts.Where(Has));

    private static bool Has(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// WebUtility.HtmlEncode escapes &amp;, &lt;, &gt; and quote characters, so the text cannot
    /// form tags or end an attribute value.
    /// </summary>
    private static string Encode(string? text) => WebUtility.HtmlEncode(text);

    /// <summary>Number and date formatting with the separators and date format of the labels.</summary>
    private readonly struct Formatter(InvoiceLabels labels)
    {
        /// <summary>
        /// Always two decimals, for example 1234.5 becomes "1234.50" before grouping.
        /// </summary>
        internal string Money(decimal amount) => Group(amount.ToString("0.00", CultureInfo.InvariantCulture));

        /// <summary>
        /// Prices keep at least two and up to ten decimals: 0.125 becomes "0.125", and 5 becomes
        /// "5.00".
        /// </summary>
        internal string Price(decimal price) => Group(price.ToString("0.00########", CultureInfo.InvariantCulture));

        /// <summary>
        /// Drops trailing zeros, keeping up to ten decimals, so 19 prints as "19" and 7.5 as "7.5".
        /// </summary>
        internal string Number(decimal value) => Group(value.ToString("0.##########", CultureInfo.InvariantCulture));

        /// <summary>
        /// Rated and zero-rated categories print their rate with " %"; other categories print their
        /// category code from InvoiceCalculator.Code.
        /// </summary>
        internal string VatRate(VatCategory category, decimal rate)
            => InvoiceCalculator.HasRate(category) || category == VatCategory.ZeroRated
                ? Number(rate) + " %" : InvoiceCalculator.Code(category);

        /// <summary>
        /// The invariant culture is combined with the labels' DateFormat, so only that format
        /// string decides the layout of the date.
        /// </summary>
        internal string Date(DateOnly date) => date.ToString(labels.DateFormat, CultureInfo.InvariantCulture);

        // Invariant “1234.56” → grouped with the label separators (“-” → “−”).
        private string Group(string invariant)
        {
            // Splits the invariant string at '.', groups the integer digits by threes from the
            // right, and re-attaches the fraction after the labels' decimal separator. For
            // example, with "." grouping and "," decimals, "-1234567.89" becomes "−1.234.567,89".
            var dot = invariant.IndexOf('.', StringComparison.Ordinal);
            var integer = dot < 0 ? invariant : invariant[..dot];
            var sb = new StringBuilder(invariant.Length + 8);
            var start = 0;
            // A leading '-' is written as the minus sign U+2212 and skipped by the grouping loop,
            // so no separator lands between the sign and the first digit.
            if (integer.StartsWith('-'))
            {
                sb.Append('−');
                start = 1;
            }

            for (var i = start; i < integer.Length; i++)
            {
                // A separator goes before a digit only when that digit is not the first, and when
                // the number of digits from it to the end is a multiple of three.
                if (i > start && (integer.Length - i) % 3 == 0)
                {
                    sb.Append(labels.GroupSeparator);
                }

                sb.Append(integer[i]);
            }

            if (dot >= 0)
            {
                // The fractional digits are copied unchanged; a string without '.', such as
                // Number(3), gets no decimal separator at all.
                sb.Append(labels.DecimalSeparator).Append(invariant.AsSpan(dot + 1));
            }

            return sb.ToString();
        }
    }
}
