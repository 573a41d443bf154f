using System;
using System.Collections.Generic;
using PdfPecker.Invoices;

namespace PdfPecker;

/// <summary>
/// A commercial invoice or credit note with the data needed for a standard e-invoice.
/// </summary>
/// <remarks>
/// Build one of these, check it with <see cref="Validate(EInvoiceProfile)"/>, then turn it into a
/// machine-readable invoice with <see cref="ToUbl"/>, <see cref="ToCii"/> or <see cref="ToEInvoice"/>.
/// </remarks>
public sealed class InvoiceData
{
    /// <summary>The invoice identifier assigned by the seller.</summary>
    public string Number { get; set; } = "";

    /// <summary>Whether this document is an invoice or a credit note.</summary>
    public InvoiceType Type { get; set; } = InvoiceType.Commercial;

    /// <summary>The currency of the document, three letters such as "EUR".</summary>
    public string Currency { get; set; } = "EUR";

    /// <summary>The calendar date the document was issued.</summary>
    public DateOnly IssueDate { get; set; }

    /// <summary>The payment due date, when there is one.</summary>
    public DateOnly? DueDate { get; set; }

    /// <summary>A short free-text description of the payment terms.</summary>
    public string? PaymentTerms { get; set; }

    /// <summary>A reference assigned by the buyer.</summary>
    public string? BuyerReference { get; set; }

    /// <summary>The buyer's purchase order number, when there is one.</summary>
    public string? PurchaseOrderReference { get; set; }

    /// <summary>The contract the invoice refers to, when there is one.</summary>
    public string? ContractReference { get; set; }

    /// <summary>
    /// The number of an earlier invoice that this one refers to.
    /// </summary>
    public string? PrecedingInvoiceNumber { get; set; }

    /// <summary>The issue date of the invoice named by <see cref="PrecedingInvoiceNumber"/>.</summary>
    public DateOnly? PrecedingInvoiceDate { get; set; }

    /// <summary>An identifier of the business process, for instance "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0".</summary>
    public string? BusinessProcess { get; set; }

    /// <summary>The date the goods or services were delivered.</summary>
    public DateOnly? DeliveryDate { get; set; }

    /// <summary>The start of the period the invoice covers.</summary>
    public DateOnly? PeriodStart { get; set; }

    /// <summary>The end of the period the invoice covers.</summary>
    public DateOnly? PeriodEnd { get; set; }

    /// <summary>The name of the place the goods were delivered to, when that is not the buyer.</summary>
    public string? DeliverToName { get; set; }

    /// <summary>The address the goods were delivered to, when that is not the buyer's address.</summary>
    public InvoiceAddress? DeliverToAddress { get; set; }

    /// <summary>Free-text notes of the document.</summary>
    public List<string> Notes { get; } = new();

    /// <summary>The party that issues the invoice.</summary>
    public InvoiceParty Seller { get; set; } = new();

    /// <summary>The party that the invoice is addressed to.</summary>
    public InvoiceParty Buyer { get; set; } = new();

    /// <summary>How the invoice is meant to be paid.</summary>
    public InvoicePayment? Payment { get; set; }

    /// <summary>The lines describing what is being charged for.</summary>
    public List<InvoiceLine> Lines { get; } = new();

    /// <summary>Document level discounts and charges that are not tied to a single line.</summary>
    public List<InvoiceAllowanceCharge> AllowancesAndCharges { get; } = new();

    /// <summary>An amount already paid, which is deducted from what the invoice asks for.</summary>
    public decimal PrepaidAmount { get; set; }

    /// <summary>The per-category explanations to use when a category is stated with a zero rate.</summary>
    public Dictionary<VatCategory, string> VatExemptionReasons { get; } = new();

    /// <summary>Calculates the document totals and the VAT breakdown.</summary>
    /// <exception cref="ArgumentException">The invoice cannot be calculated as it stands.</exception>
    public InvoiceTotals CalculateTotals()
    {
        // Passing a null target applies only the rules needed to calculate, not those of any
        // e-invoice standard.
        ThrowIfInvalid(InvoiceRules.Check(this, null));
        // Totals are recalculated on each call from the current lines, so they are never stale
        // after edits.
        return InvoiceCalculator.Calculate(this);
    }

    /// <summary>Checks the invoice against the rules of the given standard and returns anything that fails.</summary>
    /// <remarks>
    /// An empty list means the checks passed, not that the result would be accepted everywhere.
    /// </remarks>
    public IReadOnlyList<string> Validate(EInvoiceProfile profile = EInvoiceProfile.En16931) =>
        InvoiceRules.Check(this, InvoiceRules.TargetOf(profile));

    /// <summary>Checks the invoice against the rules of the given UBL form. See <see cref="Validate(EInvoiceProfile)"/>.</summary>
    public IReadOnlyList<string> Validate(UblFormat format) =>
        InvoiceRules.Check(this, InvoiceRules.TargetOf(format));

    /// <summary>
    /// Renders the invoice as a UN/CEFACT Cross Industry Invoice document, the XML that goes inside
    /// ZUGFeRD and Factur-X.
    /// </summary>
    /// <returns>A complete XML document as UTF-8.</returns>
    /// <exception cref="ArgumentException">The invoice does not satisfy the rules of the profile.</exception>
    public byte[] ToCii(EInvoiceProfile profile = EInvoiceProfile.En16931)
    {
        // The rules are checked before the totals, so the calculation only ever sees an invoice
        // that passed.
        ThrowIfInvalid(InvoiceRules.Check(this, InvoiceRules.TargetOf(profile)));
        // Totals are computed fresh here rather than taken from an earlier CalculateTotals call.
        return CiiWriter.Write(this, InvoiceCalculator.Calculate(this), profile);
    }

    /// <summary>
    /// Renders the invoice as a structured UBL document.
    /// </summary>
    /// <returns>A complete XML document as UTF-8.</returns>
    /// <exception cref="ArgumentException">The invoice does not satisfy the rules of the chosen form.</exception>
    public byte[] ToUbl(UblFormat format = UblFormat.PeppolBis3)
    {
        // Validation uses the chosen UBL form's own rules, which can differ from the CII profile
        // rules.
        ThrowIfInvalid(InvoiceRules.Check(this, InvoiceRules.TargetOf(format)));
        return UblWriter.Write(this, InvoiceCalculator.Calculate(this), format);
    }

    /// <summary>Packages the invoice as an e-invoice with the structured Cross Industry Invoice data.</summary>
    public PdfEInvoice ToEInvoice(EInvoiceProfile profile = EInvoiceProfile.En16931) =>
        new(ToCii(profile), profile);

    /// <summary>
    /// All problems are joined into one message so a caller sees every failure at once instead of
    /// fixing them one by one.
    /// </summary>
    private static void ThrowIfInvalid(List<string> problems)
    {
        if (problems.Count > 0)
            throw new ArgumentException("The invoice is not valid: " + string.Join(" ", problems));
    }
}

/// <summary>Who issues or receives an invoice.</summary>
public sealed class InvoiceParty
{
    /// <summary>The legal name of the party.</summary>
    public string Name { get; set; } = "";

    /// <summary>A trading name, when it differs from the legal <see cref="Name"/>.</summary>
    public string? TradingName { get; set; }

    /// <summary>The party's address.</summary>
    public InvoiceAddress Address { get; set; } = new();

    /// <summary>An identifier of the party.</summary>
    public string? Id { get; set; }

    /// <summary>A legal registration number, for instance a company register number.</summary>
    public string? LegalRegistrationId { get; set; }

    /// <summary>The scheme of <see cref="LegalRegistrationId"/>, for instance "0088" for EAN.</summary>
    public string? LegalRegistrationScheme { get; set; }

    /// <summary>
    /// The party's VAT identifier, including the country prefix such as "DE" or "FI", when the
    /// party is registered for VAT.
    /// </summary>
    public string? VatId { get; set; }

    /// <summary>The national tax number, when VAT applies under it instead.</summary>
    public string? TaxNumber { get; set; }

    /// <summary>The person to contact about the invoice.</summary>
    public InvoiceContact? Contact { get; set; }

    /// <summary>
    /// An electronic address of the party, typically where invoices are delivered.
    /// </summary>
    public string? ElectronicAddress { get; set; }

    /// <summary>The identification scheme of <see cref="ElectronicAddress"/>, for instance "EM" for email.</summary>
    public string? ElectronicAddressScheme { get; set; }
}

/// <summary>A postal address.</summary>
public sealed class InvoiceAddress
{
    /// <summary>The first line of the street address.</summary>
    public string? Line1 { get; set; }

    /// <summary>A second line of the street address.</summary>
    public string? Line2 { get; set; }

    /// <summary>A third line of the street address.</summary>
    public string? Line3 { get; set; }

    /// <summary>The city or town.</summary>
    public string? City { get; set; }

    /// <summary>The postal code.</summary>
    public string? PostalCode { get; set; }

    /// <summary>A country subdivision such as a county or state.</summary>
    public string? Region { get; set; }

    /// <summary>
    /// The country as a two letter ISO 3166-1 code such as "FI" or "DE".
    /// </summary>
    public string CountryCode { get; set; } = "";
}

/// <summary>A named person to contact.</summary>
public sealed class InvoiceContact
{
    /// <summary>The person's name.</summary>
    public string? Name { get; set; }

    /// <summary>The phone number.</summary>
    public string? Phone { get; set; }

    /// <summary>The email address.</summary>
    public string? Email { get; set; }
}

/// <summary>How an invoice is meant to be paid.</summary>
public sealed class InvoicePayment
{
    /// <summary>
    /// A payment means identifier from UN/CEFACT code list 4461, such as 58 for a SEPA credit
    /// transfer or 30 for a credit transfer.
    /// </summary>
    public int MeansCode { get; set; } = 58;

    /// <summary>The IBAN the buyer is asked to pay into.</summary>
    public string? Iban { get; set; }

    /// <summary>A non-IBAN account identifier, when the account has no IBAN.</summary>
    public string? AccountNumber { get; set; }

    /// <summary>The holder of the account.</summary>
    public string? AccountName { get; set; }

    /// <summary>The BIC of the receiving bank.</summary>
    public string? Bic { get; set; }

    /// <summary>The reference to give with the payment.</summary>
    public string? Reference { get; set; }
}

/// <summary>
/// One line of an invoice: a quantity of something at a net unit price, with the VAT category
/// that applies to it.
/// </summary>
public sealed class InvoiceLine
{
    /// <summary>The line identifier used by the seller.</summary>
    public string? Id { get; set; }

    /// <summary>The description of what is being charged for.</summary>
    public string Name { get; set; } = "";

    /// <summary>A longer description of the item, when there is one.</summary>
    public string? Description { get; set; }

    /// <summary>The seller's identifier of the item, when there is one.</summary>
    public string? SellerItemId { get; set; }

    /// <summary>A free-text note on the line.</summary>
    public string? Note { get; set; }

    /// <summary>The number of units.</summary>
    public decimal Quantity { get; set; } = 1m;

    /// <summary>
    /// The unit of measure as a code from UN/ECE recommendation 20, such as "C62" for one,
    /// "HUR" for hour or "MTR" for metre.
    /// </summary>
    public string UnitCode { get; set; } = "C62";

    /// <summary>
    /// The net unit price.
    /// </summary>
    public decimal NetPrice { get; set; }

    /// <summary>
    /// The quantity the price refers to when it is not one item. Sometimes a price is quoted per
    /// ten, hundred or thousand units. Leave it empty for the usual one-unit price.
    /// </summary>
    public decimal? PriceBaseQuantity { get; set; }

    /// <summary>A discount off the line, as an amount.</summary>
    public decimal Discount { get; set; }

    /// <summary>Why the line is discounted.</summary>
    public string? DiscountReason { get; set; }

    /// <summary>The net amount of the line: the quantity times the price per item, rounded, less the discount.</summary>
    public decimal NetAmount => InvoiceCalculator.Round(Quantity * NetPrice / (PriceBaseQuantity is > 0m ? PriceBaseQuantity.Value : 1m)) - Discount;

    /// <summary>The VAT category of the line.</summary>
    public VatCategory VatCategory { get; set; }

    /// <summary>
    /// The VAT rate as a percentage.
    /// </summary>
    public decimal VatRate { get; set; }
}

/// <summary>A document level discount or charge.</summary>
public sealed class InvoiceAllowanceCharge
{
    /// <summary>True for a charge, false for an allowance (discount).</summary>
    public bool IsCharge { get; set; }

    /// <summary>The amount to deduct or add.</summary>
    public decimal Amount { get; set; }

    /// <summary>Why it applies.</summary>
    public string? Reason { get; set; }

    /// <summary>The reason code from UN/CEFACT code list 5189 or 7161.</summary>
    public string? ReasonCode { get; set; }

    /// <summary>The VAT category the allowance or charge is taxed under.</summary>
    public VatCategory VatCategory { get; set; }

    /// <summary>The VAT rate it is taxed under.</summary>
    public decimal VatRate { get; set; }
}

/// <summary>The totals of a calculated invoice.</summary>
public sealed class InvoiceTotals
{
    /// <summary>
    /// Internal so totals are only produced by the calculator and stay consistent with the invoice
    /// they came from.
    /// </summary>
    internal InvoiceTotals(decimal lineTotal, decimal allowanceTotal, decimal chargeTotal, decimal vatTotal, decimal prepaid, IReadOnlyList<InvoiceVatTotal> vat)
    { LineTotal = lineTotal; AllowanceTotal = allowanceTotal; ChargeTotal = chargeTotal; VatTotal = vatTotal; PrepaidAmount = prepaid; Vat = vat; }

    /// <summary>The total of the line amounts, before allowances, charges and VAT.</summary>
    public decimal LineTotal { get; }

    /// <summary>The total of the document level allowances.</summary>
    public decimal AllowanceTotal { get; }

    /// <summary>The total of the document level charges.</summary>
    public decimal ChargeTotal { get; }

    /// <summary>The amount the VAT is calculated on: the line total, less allowances, plus charges.</summary>
    public decimal NetTotal => LineTotal - AllowanceTotal + ChargeTotal;

    /// <summary>The total VAT amount.</summary>
    public decimal VatTotal { get; }

    /// <summary>The total to be paid, VAT included.</summary>
    public decimal GrandTotal => NetTotal + VatTotal;

    /// <summary>The amount already paid.</summary>
    public decimal PrepaidAmount { get; }

    /// <summary>What is still to be paid: the grand total less the prepaid amount.</summary>
    public decimal AmountDue => GrandTotal - PrepaidAmount;

    /// <summary>The VAT breakdown by category and rate.</summary>
    public IReadOnlyList<InvoiceVatTotal> Vat { get; }
}

/// <summary>VAT for one category and rate within an invoice.</summary>
public sealed class InvoiceVatTotal
{
    /// <summary>
    /// Internal for the same reason: each breakdown row is produced only during calculation.
    /// </summary>
    internal InvoiceVatTotal(VatCategory category, decimal rate, decimal taxableAmount, decimal vatAmount, string? exemptionReason, string? exemptionReasonCode)
    { Category = category; Rate = rate; TaxableAmount = taxableAmount; VatAmount = vatAmount; ExemptionReason = exemptionReason; ExemptionReasonCode = exemptionReasonCode; }

    /// <summary>The VAT category.</summary>
    public VatCategory Category { get; }

    /// <summary>The rate, as a percentage.</summary>
    public decimal Rate { get; }

    /// <summary>The amount the VAT is calculated on.</summary>
    public decimal TaxableAmount { get; }

    /// <summary>The VAT amount itself.</summary>
    public decimal VatAmount { get; }

    /// <summary>
    /// The reason the category is exempt or stated with a zero rate, when there is one.
    /// </summary>
    public string? ExemptionReason { get; }

    /// <summary>A code for <see cref="ExemptionReason"/>.</summary>
    public string? ExemptionReasonCode { get; }
}
