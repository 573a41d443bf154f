/*
 * Turns an invoice or credit note and its precomputed totals into UBL XML bytes, writing each
 * element by hand in schema order. Write opens the root, then emits the header fields, the
 * references, both parties, delivery, payment, header allowances and charges, the tax total with
 * one subtotal per VAT bucket, the monetary totals and one element per line. Every element goes
 * through the Writer struct, which binds the cac and cbc prefixes and stamps the document currency
 * on amounts. No amount is recomputed here: header totals come straight from InvoiceTotals and
 * line amounts from each line, so they must already agree.
 */
namespace PdfPecker.Invoices;

/// <summary>
/// Writes an <see cref="InvoiceData"/> as a UBL 2.1 Invoice or CreditNote (EN 16931 and
/// XRechnung flavours). Hand-rolled XML with exact element order and attribute
/// plumbing rather than object serialisation: the UBL schema is full of subtle
/// ordering and a generic serialiser would fight us at every turn.
/// </summary>
internal static class UblWriter
{
    /// <summary>
    /// Aggregate elements opened by Writer.Start use this namespace; leaf values written by
    /// Writer.Text use the basic-components one below.
    /// </summary>
    private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>The Peppol BIS Billing 3.0 customization identifier.</summary>
    internal const string PeppolCustomization = "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0";

    /// <summary>
    /// The stream is read only after the using block has disposed the XmlWriter, which flushes its
    /// buffered output into it. Reading it inside the block could return truncated XML.
    /// </summary>
    internal static byte[] Write(InvoiceData invoice, InvoiceTotals totals, UblFormat format)
    {
        // This flag picks the root name and namespace, the type-code element, where the due date
        // goes, and the line and quantity element names.
        var credit = invoice.Type == InvoiceType.CreditNote;
        var root = credit ? "CreditNote" : "Invoice";
        var stream = new MemoryStream();
        // UTF8Encoding(false) leaves out the byte-order mark. Two-space indents and "\n" newlines
        // give the same bytes on every platform.
        var settings = new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true, IndentChars = "  ", NewLineChars = "\n" };
        using (var raw = System.Xml.XmlWriter.Create(stream, settings))
        {
            var xml = new Writer(raw, invoice.Currency);
            raw.WriteStartDocument();
            raw.WriteStartElement(root, credit ? "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2"
                : "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2");
            // Declaring both prefixes once on the root lets every nested cac and cbc element reuse
            // them instead of repeating xmlns attributes.
            raw.WriteAttributeString("xmlns", "cac", null, Cac);
            raw.WriteAttributeString("xmlns", "cbc", null, Cbc);

            // XRechnung gets its own customization string; every other format value falls back to
            // the Peppol one.
            xml.Text("CustomizationID", format == UblFormat.XRechnung
                ? "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0"
                : PeppolCustomization);
            xml.Text("ProfileID", string.IsNullOrWhiteSpace(invoice.BusinessProcess)
                ? "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0" : invoice.BusinessProcess);
            xml.Text("ID", invoice.Number);
            xml.Date("IssueDate", invoice.IssueDate);
            // An invoice carries its due date here. A credit note writes it as PaymentDueDate
            // inside PaymentMeans instead, so a credit note without Payment data writes no due
            // date at all.
            if (!credit && invoice.DueDate is { } due)
                xml.Date("DueDate", due);
            // The enum's integer value is written as the code, so a member whose value is 380
            // yields "380".
            xml.Text(credit ? "CreditNoteTypeCode" : "InvoiceTypeCode", ((int)invoice.Type).ToString(System.Globalization.CultureInfo.InvariantCulture));
            // Optional skips blank notes, so only non-blank notes become Note elements, in list
            // order.
            foreach (var note in invoice.Notes)
                xml.Optional("Note", note);
            xml.Text("DocumentCurrencyCode", invoice.Currency);
            xml.Optional("BuyerReference", invoice.BuyerReference);
            // The period is written when at least one bound exists, and either bound may appear
            // alone.
            if (invoice.PeriodStart is not null || invoice.PeriodEnd is not null)
            {
                xml.Start("InvoicePeriod");
                if (invoice.PeriodStart is { } ps) xml.Date("StartDate", ps);
                if (invoice.PeriodEnd is { } pe) xml.Date("EndDate", pe);
                xml.End();
            }
            // WriteReference writes nothing for a blank id, so absent references leave no empty
            // elements.
            WriteReference(xml, "OrderReference", invoice.PurchaseOrderReference);
            // InvoiceDocumentReference sits inside BillingReference, so the two End calls close
            // the inner element and then the outer one.
            if (Has(invoice.PrecedingInvoiceNumber))
            {
                xml.Start("BillingReference");
                xml.Start("InvoiceDocumentReference");
                xml.Text("ID", invoice.PrecedingInvoiceNumber);
                if (invoice.PrecedingInvoiceDate is { } precedingDate)
                    xml.Date("IssueDate", precedingDate);
                xml.End();
                xml.End();
            }
            WriteReference(xml, "ContractDocumentReference", invoice.ContractReference);

            xml.Start("AccountingSupplierParty");
            // Passing true lets WriteParty add the seller's TAX registration, which the buyer
            // never gets.
            WriteParty(xml, invoice.Seller, true);
            xml.End();
            xml.Start("AccountingCustomerParty");
            WriteParty(xml, invoice.Buyer, false);
            xml.End();

            WriteDelivery(xml, invoice);
            WritePayment(xml, invoice, credit);

            // Each header adjustment passes itself as the last argument so its VAT category is
            // written; line discounts pass null and get none.
            foreach (var adjustment in invoice.AllowancesAndCharges)
                WriteAllowanceCharge(xml, adjustment.IsCharge, adjustment.Amount, adjustment.Reason, adjustment.ReasonCode, adjustment);

            xml.Start("TaxTotal");
            xml.Amount("TaxAmount", totals.VatTotal);
            // Each bucket becomes one TaxSubtotal, and their order follows totals.Vat.
            foreach (var bucket in totals.Vat)
            {
                xml.Start("TaxSubtotal");
                xml.Amount("TaxableAmount", bucket.TaxableAmount);
                xml.Amount("TaxAmount", bucket.VatAmount);
                xml.Start("TaxCategory");
                xml.Text("ID", InvoiceCalculator.Code(bucket.Category));
                // Out-of-scope buckets carry no Percent. Other rates go through Rate, so 19
                // becomes "19.00" and 7.5 becomes "7.50".
                if (bucket.Category != VatCategory.OutsideScope)
                    xml.Text("Percent", Rate(bucket.Rate));
                xml.Optional("TaxExemptionReasonCode", bucket.ExemptionReasonCode);
                xml.Optional("TaxExemptionReason", bucket.ExemptionReason);
                WriteTaxScheme(xml);
                xml.End();
                xml.End();
            }
            xml.End();

            xml.Start("LegalMonetaryTotal");
            xml.Amount("LineExtensionAmount", totals.LineTotal);
            xml.Amount("TaxExclusiveAmount", totals.NetTotal);
            xml.Amount("TaxInclusiveAmount", totals.GrandTotal);
            // This total appears only when at least one allowance exists. An allowance of zero
            // still produces "0.00", while an invoice with no allowances omits the element.
            if (invoice.AllowancesAndCharges.Exists(a => !a.IsCharge))
                xml.Amount("AllowanceTotalAmount", totals.AllowanceTotal);
            if (invoice.AllowancesAndCharges.Exists(a => a.IsCharge))
                xml.Amount("ChargeTotalAmount", totals.ChargeTotal);
            // A prepaid amount that is exactly zero is left out, not written as "0.00".
            if (totals.PrepaidAmount != 0m)
                xml.Amount("PrepaidAmount", totals.PrepaidAmount);
            xml.Amount("PayableAmount", totals.AmountDue);
            xml.End();

            // The index is passed so that a line without an Id is numbered from 1 by its position.
            for (var i = 0; i < invoice.Lines.Count; i++)
                WriteLine(xml, invoice.Lines[i], i, credit);

            raw.WriteEndElement();
            raw.WriteEndDocument();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// The struct is copied by value into every helper, but each copy holds the same XmlWriter
    /// reference, so all writes land in one document. Each Start leaves an element open until a
    /// matching End, so nesting follows the order of calls.
    /// </summary>
    private readonly struct Writer(System.Xml.XmlWriter xml, string currency)
    {
        internal void Start(string name) => xml.WriteStartElement("cac", name, Cac);
        internal void End() => xml.WriteEndElement();

        /// <summary>
        /// The value is trimmed before writing, and a null value throws NullReferenceException.
        /// Callers therefore guard optional fields with Has or Optional.
        /// </summary>
        internal void Text(string name, string value)
        {
            xml.WriteStartElement("cbc", name, Cbc);
            xml.WriteString(value.Trim());
            xml.WriteEndElement();
        }

        /// <summary>
        /// The attribute is written without a prefix or namespace, and its value is trimmed the
        /// same way as the text.
        /// </summary>
        internal void Text(string name, string value, string attribute, string attributeValue)
        {
            xml.WriteStartElement("cbc", name, Cbc);
            xml.WriteAttributeString(attribute, attributeValue.Trim());
            xml.WriteString(value.Trim());
            xml.WriteEndElement();
        }

        /// <summary>
        /// Null, empty and whitespace-only values produce no element at all.
        /// </summary>
        internal void Optional(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                Text(name, value);
        }

        /// <summary>
        /// Amounts always have exactly two decimals and no grouping, so 1234.5 becomes "1234.50".
        /// </summary>
        internal void Amount(string name, decimal amount)
            => Text(name, amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), "currencyID", currency);

        /// <summary>
        /// This takes text that is already formatted, so unit prices keep the longer precision from
        /// Number instead of Amount's two decimals.
        /// </summary>
        internal void Price(string name, string text) => Text(name, text, "currencyID", currency);

        /// <summary>
        /// Dates are written as four-digit year, two-digit month and two-digit day, joined by
        /// hyphens, whatever the machine's culture.
        /// </summary>
        internal void Date(string name, System.DateOnly date)
            => Text(name, date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
    }

    private static void WriteReference(Writer w, string element, string? id)
    {
        if (!Has(id)) return;
        w.Start(element);
        w.Text("ID", id!);
        w.End();
    }

    /// <summary>
    /// Children are written in a fixed order: endpoint, identification, name, address, tax schemes,
    /// legal entity and then contact. Only the address and the legal entity are always present.
    /// </summary>
    private static void WriteParty(Writer w, InvoiceParty party, bool seller)
    {
        w.Start("Party");
        // The schemeID attribute comes from InvoiceRules.SchemeOf for the same party.
        if (Has(party.ElectronicAddress))
            w.Text("EndpointID", party.ElectronicAddress!, "schemeID", InvoiceRules.SchemeOf(party));
        if (Has(party.Id))
        {
            w.Start("PartyIdentification");
            w.Text("ID", party.Id!);
            w.End();
        }
        // Commercial name first, then the legal name below, falling back to the
        // legal name alone when no trading name is carried.
        if (Has(party.TradingName))
        {
            w.Start("PartyName");
            w.Text("Name", party.TradingName!);
            w.End();
        }
        // The address is written unconditionally, so every party needs a non-null Address with a
        // country code.
        WriteAddress(w, "PostalAddress", party.Address);
        if (Has(party.VatId)) WritePartyTax(w, party.VatId!, "VAT");
        // A VAT id and a seller's tax number each get their own PartyTaxScheme, with the scheme
        // ids "VAT" and "TAX".
        if (seller && Has(party.TaxNumber)) WritePartyTax(w, party.TaxNumber!, "TAX");
        // RegistrationName is mandatory and always comes from party.Name. CompanyID gets a
        // schemeID only when a scheme is given.
        w.Start("PartyLegalEntity");
        w.Text("RegistrationName", party.Name);
        if (Has(party.LegalRegistrationId))
        {
            if (Has(party.LegalRegistrationScheme))
                w.Text("CompanyID", party.LegalRegistrationId!, "schemeID", party.LegalRegistrationScheme!);
            else
                w.Text("CompanyID", party.LegalRegistrationId!);
        }
        w.End();
        // Contact is written only when at least one of its three fields is non-blank, so no empty
        // Contact element appears.
        if (party.Contact is { } contact && (Has(contact.Name) || Has(contact.Phone) || Has(contact.Email)))
        {
            w.Start("Contact");
            w.Optional("Name", contact.Name);
            w.Optional("Telephone", contact.Phone);
            w.Optional("ElectronicMail", contact.Email);
            w.End();
        }
        w.End();
    }

    private static void WritePartyTax(Writer w, string id, string scheme)
    {
        w.Start("PartyTaxScheme");
        w.Text("CompanyID", id);
        w.Start("TaxScheme");
        w.Text("ID", scheme);
        w.End();
        w.End();
    }

    /// <summary>
    /// Line3 goes into a separate AddressLine after the region, not into a third street element.
    /// The country code is written through Text, so it must not be null.
    /// </summary>
    private static void WriteAddress(Writer w, string element, InvoiceAddress address)
    {
        w.Start(element);
        w.Optional("StreetName", address.Line1);
        w.Optional("AdditionalStreetName", address.Line2);
        w.Optional("CityName", address.City);
        w.Optional("PostalZone", address.PostalCode);
        w.Optional("CountrySubentity", address.Region);
        if (Has(address.Line3))
        {
            w.Start("AddressLine");
            w.Text("Line", address.Line3!);
            w.End();
        }
        w.Start("Country");
        w.Text("IdentificationCode", address.CountryCode);
        w.End();
        w.End();
    }

    private static void WriteDelivery(Writer w, InvoiceData invoice)
    {
        // Delivery is skipped only when the date, the address and the name are all absent.
        if (invoice.DeliveryDate is null && invoice.DeliverToAddress is null && !Has(invoice.DeliverToName))
            return;
        w.Start("Delivery");
        if (invoice.DeliveryDate is { } date)
            w.Date("ActualDeliveryDate", date);
        if (invoice.DeliverToAddress is { } address)
        {
            w.Start("DeliveryLocation");
            WriteAddress(w, "Address", address);
            w.End();
        }
        if (Has(invoice.DeliverToName))
        {
            w.Start("DeliveryParty");
            w.Start("PartyName");
            w.Text("Name", invoice.DeliverToName!);
            w.End();
            w.End();
        }
        w.End();
    }

    private static void WritePayment(Writer w, InvoiceData invoice, bool credit)
    {
        // PaymentMeans depends on Payment, while PaymentTerms is written independently whenever
        // its text is non-blank.
        var payment = invoice.Payment;
        if (payment is not null)
        {
            w.Start("PaymentMeans");
            w.Text("PaymentMeansCode", payment.MeansCode.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (credit && invoice.DueDate is { } dueDate)
                w.Date("PaymentDueDate", dueDate);
            w.Optional("PaymentID", payment.Reference);
            if (Has(payment.Iban) || Has(payment.AccountNumber))
            {
                w.Start("PayeeFinancialAccount");
                // An IBAN wins over an account number when both exist. The IBAN is normalised by
                // InvoiceRules.NormalizeIban, and the account number is written as given.
                w.Text("ID", Has(payment.Iban) ? InvoiceRules.NormalizeIban(payment.Iban!) : payment.AccountNumber!);
                w.Optional("Name", payment.AccountName);
                if (Has(payment.Bic))
                {
                    w.Start("FinancialInstitutionBranch");
                    // Spaces are removed and letters uppercased, so "abcd ef gh" becomes
                    // "ABCDEFGH".
                    w.Text("ID", payment.Bic!.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant());
                    w.End();
                }
                w.End();
            }
            w.End();
        }
        if (Has(invoice.PaymentTerms))
        {
            w.Start("PaymentTerms");
            w.Text("Note", invoice.PaymentTerms!);
            w.End();
        }
    }

    /// <summary>
    /// Header-level allowance or charge. The VAT category is carried on the
    /// AllowanceCharge itself per UBL, not on a separate tax total.
    /// </summary>
    private static void WriteAllowanceCharge(
        Writer w, bool charge, decimal amount, string? reason, string? reasonCode, InvoiceAllowanceCharge? header)
    {
        w.Start("AllowanceCharge");
        w.Text("ChargeIndicator", charge ? "true" : "false");
        w.Optional("AllowanceChargeReasonCode", reasonCode);
        // An allowance without a reason is labelled "Discount", while a charge without a reason
        // gets no reason element.
        w.Optional("AllowanceChargeReason", Has(reason) ? reason : (charge ? null : "Discount"));
        w.Amount("Amount", amount);
        // Line-level discounts pass null here, so their AllowanceCharge carries no TaxCategory.
        if (header is not null)
        {
            w.Start("TaxCategory");
            w.Text("ID", InvoiceCalculator.Code(header.VatCategory));
            if (header.VatCategory != VatCategory.OutsideScope)
                w.Text("Percent", Rate(InvoiceCalculator.RateOf(header.VatCategory, header.VatRate)));
            WriteTaxScheme(w);
            w.End();
        }
        w.End();
    }

    private static void WriteLine(Writer w, InvoiceLine line, int index, bool credit)
    {
        w.Start(credit ? "CreditNoteLine" : "InvoiceLine");
        // A blank line Id falls back to the position plus one, so the third line without an id
        // gets "3".
        w.Text("ID", Has(line.Id) ? line.Id! : (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
        w.Optional("Note", line.Note);
        // The quantity goes through Number, so 2.5 stays "2.5" and 3 becomes "3", and the unit
        // code is attached as an attribute.
        w.Text(credit ? "CreditedQuantity" : "InvoicedQuantity", Number(line.Quantity), "unitCode", line.UnitCode);
        w.Amount("LineExtensionAmount", line.NetAmount);
        // A discount is written only when it is non-zero, as an allowance with no reason code.
        if (line.Discount != 0m)
            WriteAllowanceCharge(w, false, line.Discount, line.DiscountReason, null, null);
        w.Start("Item");
        w.Optional("Description", line.Description);
        w.Text("Name", line.Name);
        if (Has(line.SellerItemId))
        {
            w.Start("SellersItemIdentification");
            w.Text("ID", line.SellerItemId!);
            w.End();
        }
        w.Start("ClassifiedTaxCategory");
        w.Text("ID", InvoiceCalculator.Code(line.VatCategory));
        if (line.VatCategory != VatCategory.OutsideScope)
            w.Text("Percent", Rate(InvoiceCalculator.RateOf(line.VatCategory, line.VatRate)));
        WriteTaxScheme(w);
        w.End();
        w.End();
        w.Start("Price");
        w.Price("PriceAmount", Number(line.NetPrice));
        // BaseQuantity is optional and reuses the line's unit code.
        if (line.PriceBaseQuantity is { } baseQuantity)
            w.Text("BaseQuantity", Number(baseQuantity), "unitCode", line.UnitCode);
        w.End();
        w.End();
    }

    /// <summary>
    /// Every tax category, whether on a subtotal, an adjustment or a line item, ends with this same
    /// VAT scheme element.
    /// </summary>
    private static void WriteTaxScheme(Writer w)
    {
        w.Start("TaxScheme");
        w.Text("ID", "VAT");
        w.End();
    }

    /// <summary>
    /// Whitespace-only strings count as absent, just like null and empty ones.
    /// </summary>
    private static bool Has(string? value) => !string.IsNullOrWhiteSpace(value);

    // XML decimals take a dot and no grouping, so invariant formatting matters
    // regardless of the machine's culture. Up to four decimals keep rates such
    // as 7.5 exact.
    private static string Rate(decimal rate) => rate.ToString("0.00##", System.Globalization.CultureInfo.InvariantCulture);

    // Up to ten decimals preserve unit prices such as 0.0744 EUR/kWh.
    private static string Number(decimal value)
        => value.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
}
