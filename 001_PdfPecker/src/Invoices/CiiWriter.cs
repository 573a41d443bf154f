/*
 * Serializes an invoice and its precomputed totals into Cross Industry Invoice XML and returns the
 * UTF-8 bytes. Write opens one XmlWriter over a memory stream and writes the root and document
 * context directly. Line items, agreement, delivery and settlement are then written by section
 * helpers through the Writer struct, which appends to that same XmlWriter, so call order is
 * element order. Amounts and tax breakdowns come from InvoiceTotals and are only formatted here.
 * CheckProfile stands apart: Write does not call it, and gives every profile other than XRechnung
 * the EN 16931 guideline.
 */
using System.Globalization;
using System.Text;
using System.Xml;

namespace PdfPecker.Invoices;

/// <summary>UN/CEFACT Cross Industry Invoice writer (syntax D16B), used by Factur-X and XRechnung.</summary>
/// <remarks>
/// Only the EN 16931 and XRechnung profiles are written.
/// <list type="bullet">
/// <item><description>Element order follows the schema; we never reorder.</description></item>
/// <item><description>The VAT number carries the schemeID VA, the seller's tax number FC.</description></item>
/// <item><description>Line amounts, tax rates and the settlement totals are <em>written as
/// given</em>; nothing here recomputes them.</description></item>
/// </list>
/// </remarks>
internal static class CiiWriter
{
    /// <summary>
    /// Rsm is used for the root and its four direct children, Ram for every element written through
    /// Writer, Udt for dates and the charge indicator, and Qdt only for the preceding invoice's
    /// date.
    /// </summary>
    private const string Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private const string Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    private const string Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

    internal const string En16931Guideline = "urn:cen.eu:en16931:2017";
    internal const string XRechnungGuideline = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";
    internal const string PeppolBillingProcess = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";

    /// <summary>Rejects an unsupported profile rather than emitting a file no validator accepts.</summary>
    internal static EInvoiceProfile CheckProfile(EInvoiceProfile profile)
    {
        // Any other value, including an integer cast to the enum that names no member, throws. The
        // profile comes back unchanged so the call can be used inline.
        if (profile is not (EInvoiceProfile.En16931 or EInvoiceProfile.XRechnung))
            throw new ArgumentException($"PdfPecker writes the EN 16931 and XRechnung profiles, not {profile}.", nameof(profile));
        return profile;
    }

    internal static byte[] Write(InvoiceData invoice, InvoiceTotals totals, EInvoiceProfile profile)
    {
        // The inner using block disposes the XmlWriter, flushing it, before ToArray reads the
        // stream. The stream itself is disposed only when the method returns.
        using var stream = new MemoryStream();
        // UTF8Encoding(false) leaves out the byte order mark. Fixed indent and "\n" newlines give
        // the same bytes on every platform, whatever Environment.NewLine is.
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
        };

        using (var xml = XmlWriter.Create(stream, settings))
        {
            // Writer shares this XmlWriter, so ram elements from the helpers nest inside whatever
            // rsm element is open at the time.
            var w = new Writer(xml);
            xml.WriteStartDocument();
            xml.WriteStartElement("rsm", "CrossIndustryInvoice", Rsm);
            // With the prefixes declared once on the root, nested elements reuse them instead of
            // repeating xmlns attributes.
            xml.WriteAttributeString("xmlns", "qdt", null, Qdt);
            xml.WriteAttributeString("xmlns", "ram", null, Ram);
            xml.WriteAttributeString("xmlns", "udt", null, Udt);

            xml.WriteStartElement("rsm", "ExchangedDocumentContext", Rsm);
            // BT-23 defaults to the Peppol billing process only for XRechnung.
            var processType = invoice.BusinessProcess
                ?? (profile == EInvoiceProfile.XRechnung ? PeppolBillingProcess : null);
            // An explicit BusinessProcess always wins, even for EN 16931. A blank string is not
            // null, so the Peppol default is skipped and this check then writes no element at all.
            if (!string.IsNullOrWhiteSpace(processType))
            {
                w.Start("BusinessProcessSpecifiedDocumentContextParameter");
                w.Text("ID", processType);
                w.End();
            }
            w.Start("GuidelineSpecifiedDocumentContextParameter");
            w.Text("ID", profile == EInvoiceProfile.XRechnung ? XRechnungGuideline : En16931Guideline);
            w.End();
            xml.WriteEndElement();

            xml.WriteStartElement("rsm", "ExchangedDocument", Rsm);
            w.Text("ID", invoice.Number);
            // Writes the enum's underlying integer, so a member whose value is 380 produces "380".
            w.Text("TypeCode", ((int)invoice.Type).ToString(CultureInfo.InvariantCulture));
            w.Date("IssueDateTime", invoice.IssueDate);
            // Blank notes are dropped, and the remaining notes keep their order.
            foreach (var note in invoice.Notes)
            {
                if (string.IsNullOrWhiteSpace(note))
                    continue;
                w.Start("IncludedNote");
                w.Text("Content", note);
                w.End();
            }
            xml.WriteEndElement();

            xml.WriteStartElement("rsm", "SupplyChainTradeTransaction", Rsm);
            // Each line gets its zero-based position, which WriteLine uses when the line has no
            // Id.
            for (int i = 0; i < invoice.Lines.Count; i++)
                WriteLine(w, invoice.Lines[i], i);

            // Fixed, in this order: agreement, delivery, settlement.
            WriteAgreement(w, invoice);
            WriteDelivery(w, invoice);
            WriteSettlement(w, invoice, totals);

            // The first call closes SupplyChainTradeTransaction, the second the root.
            xml.WriteEndElement();
            xml.WriteEndElement();
            xml.WriteEndDocument();
        }

        return stream.ToArray();
    }

    #region Sections

    /// <summary>
    /// Writes one line item in schema order: document line, product, price, quantity, then tax,
    /// discount and line total.
    /// </summary>
    private static void WriteLine(Writer w, InvoiceLine line, int index)
    {
        w.Start("IncludedSupplyChainTradeLineItem");

        w.Start("AssociatedDocumentLineDocument");
        // A blank Id falls back to the 1-based position, so the third line (index 2) becomes "3".
        w.Text("LineID", string.IsNullOrWhiteSpace(line.Id) ? (index + 1).ToString(CultureInfo.InvariantCulture) : line.Id);
        if (!string.IsNullOrWhiteSpace(line.Note))
        {
            w.Start("IncludedNote");
            w.Text("Content", line.Note);
            w.End();
        }
        w.End();

        w.Start("SpecifiedTradeProduct");
        w.Optional("SellerAssignedID", line.SellerItemId);
        // Text trims its value, so Name must not be null.
        w.Text("Name", line.Name);          // BT-153, the mandatory one
        w.Optional("Description", line.Description);
        w.End();

        w.Start("SpecifiedLineTradeAgreement");
        w.Start("NetPriceProductTradePrice");
        w.Text("ChargeAmount", Number(line.NetPrice));
        // Both quantity elements carry line.UnitCode as an attribute, and Text trims it, so
        // UnitCode must be non-null whenever a line is written.
        if (line.PriceBaseQuantity is { } basis)
            w.Text("BasisQuantity", Number(basis), "unitCode", line.UnitCode);
        w.End();
        w.End();

        w.Start("SpecifiedLineTradeDelivery");
        w.Text("BilledQuantity", Number(line.Quantity), "unitCode", line.UnitCode);
        w.End();

        w.Start("SpecifiedLineTradeSettlement");
        // Categories without a rate of their own are written with 0: a ZeroRated line given 7
        // writes 0.00.
        WriteTax(w, line.VatCategory, line.VatRate);
        // A line discount is always an allowance and passes no header, so it has no
        // CategoryTradeTax. A zero discount writes nothing.
        if (line.Discount != 0m)
            WriteAllowanceCharge(w, charge: false, line.Discount, line.DiscountReason, reasonCode: null, header: null);
        w.Start("SpecifiedTradeSettlementLineMonetarySummation");
        // NetAmount is taken as given; it is not recomputed from quantity and price.
        w.Text("LineTotalAmount", Money(line.NetAmount));
        w.End();
        w.End();

        w.End();
    }

    private static void WriteAgreement(Writer w, InvoiceData invoice)
    {
        w.Start("ApplicableHeaderTradeAgreement");
        w.Optional("BuyerReference", invoice.BuyerReference);
        // The seller flag only controls whether the tax number (FC) is written.
        WriteParty(w, "SellerTradeParty", invoice.Seller, seller: true);
        WriteParty(w, "BuyerTradeParty", invoice.Buyer, seller: false);
        WriteReference(w, "BuyerOrderReferencedDocument", invoice.PurchaseOrderReference);
        WriteReference(w, "ContractReferencedDocument", invoice.ContractReference);
        w.End();
    }

    /// <summary>
    /// A blank reference leaves out the whole wrapper element, not just its ID.
    /// </summary>
    private static void WriteReference(Writer w, string element, string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;
        w.Start(element);
        w.Text("IssuerAssignedID", id);
        w.End();
    }

    private static void WriteParty(Writer w, string element, InvoiceParty party, bool seller)
    {
        w.Start(element);
        w.Optional("ID", party.Id);
        w.Text("Name", party.Name);

        // The legal organization block appears when either field is present. The schemeID
        // attribute is added only for a non-blank scheme and is trimmed.
        if (!string.IsNullOrWhiteSpace(party.LegalRegistrationId) || !string.IsNullOrWhiteSpace(party.TradingName))
        {
            w.Start("SpecifiedLegalOrganization");
            if (!string.IsNullOrWhiteSpace(party.LegalRegistrationId))
            {
                if (string.IsNullOrWhiteSpace(party.LegalRegistrationScheme))
                    w.Text("ID", party.LegalRegistrationId);
                else
                    w.Text("ID", party.LegalRegistrationId, "schemeID", party.LegalRegistrationScheme.Trim());
            }
            w.Optional("TradingBusinessName", party.TradingName);
            w.End();
        }

        // A contact whose name, phone and email are all blank writes nothing, not an empty
        // DefinedTradeContact.
        if (party.Contact is { } contact && (Has(contact.Name) || Has(contact.Phone) || Has(contact.Email)))
        {
            w.Start("DefinedTradeContact");
            w.Optional("PersonName", contact.Name);
            if (Has(contact.Phone))
            {
                w.Start("TelephoneUniversalCommunication");
                w.Text("CompleteNumber", contact.Phone);
                w.End();
            }
            if (Has(contact.Email))
            {
                w.Start("EmailURIUniversalCommunication");
                w.Text("URIID", contact.Email);
                w.End();
            }
            w.End();
        }

        WriteAddress(w, party.Address);

        // BT-34 / BT-49, the electronic address with its scheme.
        if (Has(party.ElectronicAddress))
        {
            w.Start("URIUniversalCommunication");
            // The scheme comes from InvoiceRules.SchemeOf and is trimmed like any attribute value.
            w.Text("URIID", party.ElectronicAddress!, "schemeID", InvoiceRules.SchemeOf(party));
            w.End();
        }

        // A seller with both numbers gets two SpecifiedTaxRegistration elements, VAT first.
        if (Has(party.VatId))
        {
            w.Start("SpecifiedTaxRegistration");
            w.Text("ID", party.VatId!, "schemeID", "VA");
            w.End();
        }

        // BT-32, the seller's tax registration number.
        if (seller && Has(party.TaxNumber))
        {
            w.Start("SpecifiedTaxRegistration");
            w.Text("ID", party.TaxNumber!, "schemeID", "FC");
            w.End();
        }

        w.End();
    }

    /// <summary>
    /// Only CountryID is mandatory here. The other fields are skipped when blank, and postcode
    /// comes first as the schema orders it.
    /// </summary>
    private static void WriteAddress(Writer w, InvoiceAddress address)
    {
        w.Start("PostalTradeAddress");
        w.Optional("PostcodeCode", address.PostalCode);
        w.Optional("LineOne", address.Line1);
        w.Optional("LineTwo", address.Line2);
        w.Optional("LineThree", address.Line3);
        w.Optional("CityName", address.City);
        w.Text("CountryID", address.CountryCode);
        w.Optional("CountrySubDivisionName", address.Region);
        w.End();
    }

    private static void WriteDelivery(Writer w, InvoiceData invoice)
    {
        w.Start("ApplicableHeaderTradeDelivery");

        // A name alone yields a ShipToTradeParty without an address, and an address alone yields
        // one without a name.
        if (Has(invoice.DeliverToName) || invoice.DeliverToAddress is not null)
        {
            w.Start("ShipToTradeParty");
            w.Optional("Name", invoice.DeliverToName);
            if (invoice.DeliverToAddress is { } address)
                WriteAddress(w, address);
            w.End();
        }

        // BT-72, written only when known.
        if (invoice.DeliveryDate is { } delivery)
        {
            w.Start("ActualDeliverySupplyChainEvent");
            w.Date("OccurrenceDateTime", delivery);
            w.End();
        }

        w.End();
    }

    private static void WriteSettlement(Writer w, InvoiceData invoice, InvoiceTotals totals)
    {
        w.Start("ApplicableHeaderTradeSettlement");
        // With no Payment, the null-conditional gives null and no reference is written.
        w.Optional("PaymentReference", invoice.Payment?.Reference);
        w.Text("InvoiceCurrencyCode", invoice.Currency);

        if (invoice.Payment is { } payment)
        {
            w.Start("SpecifiedTradeSettlementPaymentMeans");
            w.Text("TypeCode", payment.MeansCode.ToString(CultureInfo.InvariantCulture));
            // AccountName alone does not open the account block; an IBAN or an account number is
            // needed.
            if (Has(payment.Iban) || Has(payment.AccountNumber))
            {
                w.Start("PayeePartyCreditorFinancialAccount");
                if (Has(payment.Iban))
                    w.Text("IBANID", InvoiceRules.NormalizeIban(payment.Iban!));
                w.Optional("AccountName", payment.AccountName);
                if (Has(payment.AccountNumber))
                    w.Text("ProprietaryID", payment.AccountNumber!);
                w.End();
            }
            if (Has(payment.Bic))
            {
                w.Start("PayeeSpecifiedCreditorFinancialInstitution");
                // Spaces are removed and letters uppercased, so "abcd ef gh" becomes "ABCDEFGH".
                w.Text("BICID", payment.Bic!.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant());
                w.End();
            }
            w.End();
        }

        // One BG-23 per rate/category.
        foreach (var vat in totals.Vat)
        {
            w.Start("ApplicableTradeTax");
            w.Text("CalculatedAmount", Money(vat.VatAmount));
            w.Text("TypeCode", "VAT");
            w.Optional("ExemptionReason", vat.ExemptionReason);
            w.Text("BasisAmount", Money(vat.TaxableAmount));
            w.Text("CategoryCode", InvoiceCalculator.Code(vat.Category));
            w.Optional("ExemptionReasonCode", vat.ExemptionReasonCode);
            if (vat.Category != VatCategory.OutsideScope)
                w.Text("RateApplicablePercent", Rate(vat.Rate));
            w.End();
        }

        // The period is written when either end is known, and each date only if present.
        if (invoice.PeriodStart is not null || invoice.PeriodEnd is not null)
        {
            w.Start("BillingSpecifiedPeriod");
            if (invoice.PeriodStart is { } start)
                w.Date("StartDateTime", start);
            if (invoice.PeriodEnd is { } end)
                w.Date("EndDateTime", end);
            w.End();
        }

        // Document-level adjustments pass themselves as header, so each one names its VAT category
        // and rate.
        foreach (var adjustment in invoice.AllowancesAndCharges)
            WriteAllowanceCharge(w, adjustment.IsCharge, adjustment.Amount, adjustment.Reason,
                adjustment.ReasonCode, adjustment);

        if (Has(invoice.PaymentTerms) || invoice.DueDate is not null)
        {
            w.Start("SpecifiedTradePaymentTerms");
            w.Optional("Description", invoice.PaymentTerms);
            if (invoice.DueDate is { } due)
                w.Date("DueDateDateTime", due);
            w.End();
        }

        w.Start("SpecifiedTradeSettlementHeaderMonetarySummation");
        w.Text("LineTotalAmount", Money(totals.LineTotal));
        // These totals are written whenever at least one charge, or one allowance, exists, even if
        // its amount is zero.
        if (invoice.AllowancesAndCharges.Exists(a => a.IsCharge))
            w.Text("ChargeTotalAmount", Money(totals.ChargeTotal));
        if (invoice.AllowancesAndCharges.Exists(a => !a.IsCharge))
            w.Text("AllowanceTotalAmount", Money(totals.AllowanceTotal));
        w.Text("TaxBasisTotalAmount", Money(totals.NetTotal));
        // TaxTotalAmount is the only amount carrying a currencyID attribute.
        w.Text("TaxTotalAmount", Money(totals.VatTotal), "currencyID", invoice.Currency);
        w.Text("GrandTotalAmount", Money(totals.GrandTotal));
        // A prepaid amount of zero is left out.
        if (totals.PrepaidAmount != 0m)
            w.Text("TotalPrepaidAmount", Money(totals.PrepaidAmount));
        w.Text("DuePayableAmount", Money(totals.AmountDue));
        w.End();

        if (Has(invoice.PrecedingInvoiceNumber))
        {
            // BT-25 / BT-26, the preceding invoice and its issue date.
            w.Start("InvoiceReferencedDocument");
            // Text trims the number; Has above has already ruled out null and blank.
            w.Text("IssuerAssignedID", invoice.PrecedingInvoiceNumber);
            if (invoice.PrecedingInvoiceDate is { } issued)
            {
                w.Start("FormattedIssueDateTime");
                // This is the one place the qdt prefix is used for a date; every other date goes
                // through Date in udt.
                w.DateString(Qdt, issued);
                w.End();
            }
            w.End();
        }

        w.End();
    }

    /// <summary>BG-20 / BG-21 with the category whose TAX BREAKDOWN they belong to, so the
    /// document-level allowance lands in the right BG-23.</summary>
    private static void WriteAllowanceCharge(
        Writer w,
        bool charge,
        decimal amount,
        string? reason,
        string? reasonCode,
        InvoiceAllowanceCharge? header)
    {
        // The indicator is wrapped in a ram ChargeIndicator element and written as a udt Indicator
        // of "true" or "false".
        w.Start("SpecifiedTradeAllowanceCharge");
        w.Start("ChargeIndicator");
        w.Udt("Indicator", charge ? "true" : "false");
        w.End();
        w.Text("ActualAmount", Money(amount));
        w.Optional("ReasonCode", reasonCode);
        // A blank reason becomes "Discount" for an allowance and is left out for a charge.
        w.Optional("Reason", Has(reason) ? reason : charge ? null : "Discount");
        if (header is not null)
        {
            w.Start("CategoryTradeTax");
            w.Text("TypeCode", "VAT");
            w.Text("CategoryCode", InvoiceCalculator.Code(header.VatCategory));
            // The rate goes through RateOf, so an Exempt adjustment given 19 writes 0.00, matching
            // the group Calculate put it in.
            if (header.VatCategory != VatCategory.OutsideScope)
                w.Text("RateApplicablePercent", Rate(InvoiceCalculator.RateOf(header.VatCategory, header.VatRate)));
            w.End();
        }
        w.End();
    }

    /// <summary>
    /// The line-level tax element carries category and rate but no amounts; those exist only in the
    /// header breakdown.
    /// </summary>
    private static void WriteTax(Writer w, VatCategory category, decimal rate)
    {
        w.Start("ApplicableTradeTax");
        w.Text("TypeCode", "VAT");
        w.Text("CategoryCode", InvoiceCalculator.Code(category));
        if (category != VatCategory.OutsideScope)
            w.Text("RateApplicablePercent", Rate(InvoiceCalculator.RateOf(category, rate)));
        w.End();
    }

    #endregion

    #region Primitives

    private static bool Has(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Holds only the XmlWriter reference, so copies of the struct write to the same output. Every
    /// Start must be matched by an End, because only XmlWriter tracks nesting.
    /// </summary>
    private readonly struct Writer
    {
        private readonly XmlWriter xml;

        public Writer(XmlWriter xml) => this.xml = xml;

        internal void Start(string name) => xml.WriteStartElement("ram", name, Ram);
        internal void End() => xml.WriteEndElement();

        /// <summary>
        /// Leading and trailing whitespace is trimmed, so " 42 " is written as "42". A null value
        /// throws.
        /// </summary>
        internal void Text(string name, string value)
        {
            xml.WriteStartElement("ram", name, Ram);
            xml.WriteString(value.Trim());
            xml.WriteEndElement();
        }

        internal void Text(string name, string value, string attribute, string attributeValue)
        {
            xml.WriteStartElement("ram", name, Ram);
            // The attribute has no namespace prefix, and its value is trimmed as well.
            xml.WriteAttributeString(attribute, attributeValue.Trim());
            xml.WriteString(value.Trim());
            xml.WriteEndElement();
        }

        /// <summary>
        /// Whitespace-only values are skipped here; anything else reaches Text and is trimmed
        /// there.
        /// </summary>
        internal void Optional(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                Text(name, value);
        }

        /// <summary>
        /// Unlike Text, the value is not trimmed.
        /// </summary>
        internal void Udt(string name, string value) =>
            xml.WriteElementString("udt", name, CiiWriter.Udt, value);

        /// <summary>
        /// Produces a ram element wrapping a udt DateTimeString.
        /// </summary>
        internal void Date(string name, DateOnly date)
        {
            Start(name);
            DateString(CiiWriter.Udt, date);
            End();
        }

        internal void DateString(string ns, DateOnly date)
        {
            // Udt selects the udt prefix; any other namespace is written with the qdt prefix.
            xml.WriteStartElement(ns == CiiWriter.Udt ? "udt" : "qdt", "DateTimeString", ns);
            xml.WriteAttributeString("format", "102");
            // Format 102 means four-digit year, then two-digit month and day, with no separators.
            // The invariant culture keeps the digits and calendar Gregorian.
            xml.WriteString(date.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            xml.WriteEndElement();
        }
    }

    #endregion

    #region Formatting

    /// <summary>
    /// Always two decimals and no group separator: 5 becomes "5.00", 1234.5 becomes "1234.50" and
    /// -3.1 becomes "-3.10".
    /// </summary>
    private static string Money(decimal amount) => amount.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>Rates up to four decimals, so 21 renders as 21.00 and 12.5 as 12.50.</summary>
    private static string Rate(decimal rate) => rate.ToString("0.00##", CultureInfo.InvariantCulture);

    /// <summary>A quantity, without padding digits and without scientific notation.</summary>
    private static string Number(decimal value) => value.ToString("0.##########", CultureInfo.InvariantCulture);

    #endregion
}
