namespace PdfPecker;

/// <summary>
/// The words, number separators and date format of an invoice made by the invoice template, in one
/// language. Start from <see cref="English"/> and change what differs:
/// <c>InvoiceLabels.English with { ... }</c>.
/// </summary>
public sealed record InvoiceLabels
{
    /// <summary>The English labels.</summary>
    public static InvoiceLabels English { get; } = new();

    /// <summary>The language of the document, a BCP 47 tag.</summary>
    public string Language { get; init; } = "en";

    /// <summary>The date format, a .NET custom format read with the invariant culture.</summary>
    public string DateFormat { get; init; } = "d MMMM yyyy";

    /// <summary>The decimal separator of amounts and quantities.</summary>
    public string DecimalSeparator { get; init; } = ".";

    /// <summary>The separator between groups of three digits.</summary>
    public string GroupSeparator { get; init; } = ",";

    public string Invoice { get; init; } = "Invoice";
    public string CreditNote { get; init; } = "Credit note";
    public string CorrectedInvoice { get; init; } = "Corrected invoice";
    public string PrepaymentInvoice { get; init; } = "Prepayment invoice";
    public string SelfBilledInvoice { get; init; } = "Self-billed invoice";

    /// <summary>The word before the page number in the footer.</summary>
    public string Page { get; init; } = "Page";

    /// <summary>The word between a page number and the page count, and between a VAT rate and its basis.</summary>
    public string Of { get; init; } = "of";

    public string Number { get; init; } = "Invoice number";
    public string IssueDate { get; init; } = "Invoice date";
    public string DueDate { get; init; } = "Due date";
    public string DeliveryDate { get; init; } = "Delivery date";
    public string Period { get; init; } = "Period";
    public string BillTo { get; init; } = "Bill to";
    public string DeliverTo { get; init; } = "Deliver to";
    public string VatId { get; init; } = "VAT ID";
    public string TaxNumber { get; init; } = "Tax number";
    public string RegistrationNumber { get; init; } = "Registration number";
    public string CustomerNumber { get; init; } = "Customer number";
    public string BuyerReference { get; init; } = "Your reference";
    public string OrderReference { get; init; } = "Order";
    public string ContractReference { get; init; } = "Contract";
    public string PrecedingInvoice { get; init; } = "Preceding invoice";
    public string Description { get; init; } = "Description";
    public string ItemNumber { get; init; } = "Item no.";
    public string Quantity { get; init; } = "Quantity";
    public string UnitPrice { get; init; } = "Unit price";
    public string Vat { get; init; } = "VAT";
    public string Amount { get; init; } = "Amount";
    public string Discount { get; init; } = "Discount";
    public string Charge { get; init; } = "Charge";
    public string Subtotal { get; init; } = "Subtotal";
    public string NetTotal { get; init; } = "Total excluding VAT";
    public string Total { get; init; } = "Total";
    public string Prepaid { get; init; } = "Paid in advance";
    public string AmountDue { get; init; } = "Amount due";
    public string Payment { get; init; } = "Payment";
    public string AccountNumber { get; init; } = "IBAN";
    public string AccountName { get; init; } = "Account holder";
    public string PaymentReference { get; init; } = "Payment reference";
    public string PaymentTerms { get; init; } = "Payment terms";
    public string ScanToPay { get; init; } = "Scan to pay";

    /// <summary>
    /// The names of units of measure by their code from UN/ECE recommendation 20. A code missing
    /// here is shown as it is.
    /// </summary>
    public IReadOnlyDictionary<string, string> Units { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["C62"] = "pcs",
        ["H87"] = "pcs",
        ["EA"] = "each",
        ["SET"] = "sets",
        ["PR"] = "pairs",
        ["SEC"] = "s",
        ["MIN"] = "min",
        ["HUR"] = "h",
        ["DAY"] = "days",
        ["WEE"] = "weeks",
        ["MON"] = "months",
        ["ANN"] = "years",
        ["GRM"] = "g",
        ["KGM"] = "kg",
        ["TNE"] = "t",
        ["MTR"] = "m",
        ["KMT"] = "km",
        ["MTK"] = "m²",
        ["MTQ"] = "m³",
        ["LTR"] = "l",
        ["KWH"] = "kWh",
        ["LS"] = "lump sum",
    };

    /// <summary>The name of a unit of measure (<see cref="Units"/>), or its code when it has none.</summary>
    public string Unit(string code) => Units.TryGetValue(code, out var name) ? name : code;
}
