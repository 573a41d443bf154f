/*
 * Checks an invoice in two passes and collects a readable message for each problem, most of them
 * citing the rule they break; an empty list means the invoice can be written. The amount checks
 * always run and need no target. When a target is given, the field checks follow: header, parties,
 * lines, VAT categories and payment, plus the XRechnung or Peppol extras. The field pass is told
 * whether the amounts passed, because its payment check computes totals only in that case. The
 * TargetOf overloads choose the target from the CII profile or UBL format being written, and
 * SchemeOf and NormalizeIban are shared with other code.
 */
namespace PdfPecker.Invoices;

/// <summary>
/// Checks an <see cref="InvoiceData" /> against the EN 16931 business rules, the VAT category rules and the
/// XRechnung and Peppol rules, producing one message per problem.
/// </summary>
internal static class InvoiceRules
{
    /// <summary>
    /// Upper bound, one trillion, for quantities, prices and money amounts. Quantities are compared
    /// by absolute value, the others as given.
    /// </summary>
    private const decimal MaxValue = 1_000_000_000_000m;

    /// <summary>Which flavour of the EN 16931 rules to check a <see cref="InvoiceData" /> against.</summary>
    internal enum Target
    {
        /// <summary>EN 16931 alone.</summary>
        En16931,

        /// <summary>EN 16931 plus the XRechnung rules (BR-DE-…).</summary>
        XRechnung,

        /// <summary>EN 16931 plus the Peppol BIS Billing 3 rules (PEPPOL-EN16931-…).</summary>
        Peppol
    }

    /// <summary>The rule flavour a CII profile writes: XRechnung's own, the EN 16931 core for the others.</summary>
    internal static Target TargetOf(EInvoiceProfile profile) =>
        CiiWriter.CheckProfile(profile) == EInvoiceProfile.XRechnung ? Target.XRechnung : Target.En16931;

    /// <summary>The rule flavour a UBL format writes: XRechnung's own, Peppol's own for Peppol BIS Billing.</summary>
    internal static Target TargetOf(UblFormat format) =>
        format switch
        {
            UblFormat.PeppolBis3 => Target.Peppol,
            UblFormat.XRechnung => Target.XRechnung,
            _ => throw new ArgumentException($"Unknown UBL format {format}.", nameof(format))
        };

    /// <summary>
    /// The problems with <paramref name="invoice" />. Empty when it is writable. <paramref name="target" /> adds the
    /// XRechnung or the Peppol rules to the EN 16931 core; when it is <see langword="null" /> only the amounts are
    /// checked.
    /// </summary>
    internal static List<string> Check(InvoiceData invoice, Target? target)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        var problems = new List<string>();
        CheckAmounts(invoice, problems);
        // The problem count is still zero here only if every amount passed. That lets CheckPayment
        // run InvoiceCalculator.Calculate only on amounts known to be in range.
        if (target is { } t)
            CheckFields(invoice, t, problems.Count == 0, problems);

        return problems;
    }

    /// <summary>
    /// Runs through each line, each allowance or charge, and then the prepaid amount. One entry can
    /// add several messages, but a null entry adds one and is skipped.
    /// </summary>
    private static void CheckAmounts(InvoiceData invoice, List<string> problems)
    {
        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            var line = invoice.Lines[i];
            if (line is null)
            {
                problems.Add($"Line {i + 1} is null.");
                continue;
            }

            var name = $"Line {i + 1}";
            if (Math.Abs(line.Quantity) > MaxValue)
                problems.Add($"{name}: the quantity is too large.");
            if (line.NetPrice < 0m)
                problems.Add($"{name}: the net price must not be negative (BR-27).");
            if (line.NetPrice > MaxValue)
                problems.Add($"{name}: the net price is too large.");
            // The price base quantity is optional, but when given it must be above zero and at
            // most MaxValue. For example, 0 and -1 are rejected and 1 passes.
            if (line.PriceBaseQuantity is { } priceBaseQuantity
                && (priceBaseQuantity <= 0m || priceBaseQuantity > MaxValue))
                problems.Add($"{name}: the price base quantity must be above zero.");
            CheckMoney(line.Discount, $"{name}: the discount", problems);
            CheckRate(line.VatCategory, line.VatRate, name, problems);
        }

        for (var i = 0; i < invoice.AllowancesAndCharges.Count; i++)
        {
            var adjustment = invoice.AllowancesAndCharges[i];
            var name = $"Allowance or charge {i + 1}";
            if (adjustment is null)
            {
                problems.Add($"{name} is null.");
                continue;
            }

            CheckMoney(adjustment.Amount, $"{name}: the amount", problems);
            CheckRate(adjustment.VatCategory, adjustment.VatRate, name, problems);
        }

        CheckMoney(invoice.PrepaidAmount, "The prepaid amount", problems);
    }

    /// <summary>
    /// Stops at the first failure in the order negative, too large, too many decimals, so a value
    /// gets at most one message.
    /// </summary>
    private static void CheckMoney(decimal amount, string what, List<string> problems)
    {
        if (amount < 0m)
        {
            problems.Add($"{what} must not be negative.");
            return;
        }

        if (amount > MaxValue)
        {
            problems.Add($"{what} is too large.");
            return;
        }

        // For example, 12.3456 rounds to 12.35, which differs and is reported, while 12.50 rounds
        // to itself and passes.
        if (decimal.Round(amount, 2) != amount)
            problems.Add($"{what} has more than two decimals (BR-DEC).");
    }

    /// <summary>
    /// Like CheckMoney, reports at most one message and returns at the first failure.
    /// </summary>
    private static void CheckRate(VatCategory category, decimal rate, string name, List<string> problems)
    {
        if (!Enum.IsDefined(category))
        {
            problems.Add($"{name}: unknown VAT category {category}.");
            return;
        }

        // This case returns early, so a standard rate of 0 gets only this message. A standard rate
        // of 120 passes here and fails the range check below.
        if (category == VatCategory.Standard && rate <= 0m)
        {
            problems.Add($"{name}: standard rated VAT needs a rate above zero (BR-S-05).");
            return;
        }

        // For categories that carry a rate, the accepted range is 0 up to but not including 100.
        if (InvoiceCalculator.HasRate(category) && (rate < 0m || rate >= 100m))
        {
            problems.Add($"{name}: the VAT rate must be from 0 to 100 percent.");
            return;
        }

        // Categories without a rate must carry exactly 0. For example, a rate of 19 on such a
        // category is reported.
        if (!InvoiceCalculator.HasRate(category) && rate != 0m)
            problems.Add($"{name}: VAT category {InvoiceCalculator.Code(category)} has a rate of 0.");
    }

    /// <summary>
    /// Header fields come first. The party checks follow and gate everything after them. The
    /// XRechnung and Peppol extras come last.
    /// </summary>
    private static void CheckFields(InvoiceData invoice, Target target, bool amountsValid, List<string> problems)
    {
        var xRechnung = target == Target.XRechnung;
        Required(invoice.Number, "The invoice number (BT-1)", "BR-02", problems);
        // An issue date left at its type's default value counts as missing.
        if (invoice.IssueDate == default)
            problems.Add("The issue date (BT-2) is required (BR-03).");
        if (!Enum.IsDefined(invoice.Type))
            problems.Add($"Unknown invoice type {invoice.Type}.");
        var currency = invoice.Currency;
        // The code must be exactly three upper-case ASCII letters, so "eur" and "EURO" both fail.
        if (currency is null || currency.Length != 3 || !currency.All(char.IsAsciiLetterUpper))
            problems.Add($"The currency \"{invoice.Currency}\" is not an ISO 4217 code such as EUR (BR-05).");
        if (invoice.Lines.Count == 0)
            problems.Add("An invoice needs at least one line (BR-16).");

        CheckParty(invoice.Seller, "seller", target, problems);
        CheckParty(invoice.Buyer, "buyer", target, problems);
        // Both missing parties have already been reported by CheckParty. Returning here lets
        // CheckVat dereference Seller and Buyer directly.
        if (invoice.Seller is null || invoice.Buyer is null)
            return;

        for (var i = 0; i < invoice.Lines.Count; i++)
        {
            // Null lines were already reported by CheckAmounts.
            if (invoice.Lines[i] is not { } line)
                continue;

            Required(line.Name, $"Line {i + 1}: the item name (BT-153)", "BR-25", problems);
            Required(line.UnitCode, $"Line {i + 1}: the unit code (BT-130)", "BR-23", problems);
        }

        for (var i = 0; i < invoice.AllowancesAndCharges.Count; i++)
        {
            if (invoice.AllowancesAndCharges[i] is { } adjustment && adjustment.IsCharge
                && string.IsNullOrWhiteSpace(adjustment.Reason) && string.IsNullOrWhiteSpace(adjustment.ReasonCode))
                problems.Add($"Allowance or charge {i + 1}: a charge needs a reason or a reason code (BR-42).");
        }

        // Only checked when both ends of the period are given.
        if (invoice.PeriodStart is { } periodStart && invoice.PeriodEnd is { } periodEnd && periodEnd < periodStart)
            problems.Add("The invoicing period ends before it starts (BR-29).");
        if (invoice.PrecedingInvoiceDate is not null && string.IsNullOrWhiteSpace(invoice.PrecedingInvoiceNumber))
            problems.Add("A preceding invoice date needs the preceding invoice's number (BT-25).");

        // A delivery address with no country code also fails IsCountry. Without a delivery
        // address, nothing is checked here.
        if (invoice.DeliverToAddress is { CountryCode: var deliverCode } && !IsCountry(deliverCode))
            problems.Add($"The delivery country \"{deliverCode}\" is not an ISO 3166-1 code such as DE (BR-57).");

        CheckVat(invoice, problems);
        CheckPayment(invoice, amountsValid, problems);

        // Beyond the EN 16931 core, XRechnung requires a buyer reference and payment instructions.
        if (xRechnung)
        {
            Required(invoice.BuyerReference, "XRechnung: the buyer reference (BT-10), for public buyers the Leitweg-ID,",
                "BR-DE-15", problems);
            if (invoice.Payment is null)
                problems.Add("XRechnung: the payment instructions (BG-16) are required (BR-DE-1).");
        }

        // Peppol accepts either of the two references.
        if (target == Target.Peppol && string.IsNullOrWhiteSpace(invoice.BuyerReference)
            && string.IsNullOrWhiteSpace(invoice.PurchaseOrderReference))
            problems.Add(
                "Peppol: the buyer reference (BT-10) or the purchase order reference (BT-13) is required (PEPPOL-EN16931-R003).");
    }

    /// <summary>
    /// Role is compared to "seller" throughout, so any other string is handled as the buyer.
    /// </summary>
    private static void CheckParty(InvoiceParty? party, string role, Target target, List<string> problems)
    {
        var what = role == "seller" ? "The seller's" : "The buyer's";
        if (party is null)
        {
            problems.Add($"The {role} is required.");
            return;
        }

        var (nameRule, countryRule) =
            role == "seller" ? ("BR-06", "BR-09") : ("BR-07", "BR-11");
        Required(party.Name, $"{what} name ({(role == "seller" ? "BT-27" : "BT-44")})", nameRule, problems);
        // A missing address and a malformed code are reported the same way. When the address is
        // null, the quoted country in the message is empty.
        if (party.Address is not { CountryCode: var country } || !IsCountry(country))
            problems.Add($"{what} country \"{party.Address?.CountryCode}\" is not an ISO 3166-1 code such as DE ({countryRule}).");
        // Only a non-blank address is checked. It fails when no scheme is given and none can be
        // inferred from an '@'.
        if (party.ElectronicAddress is { } electronicAddress && !string.IsNullOrWhiteSpace(electronicAddress)
            && SchemeOf(party) is null)
            problems.Add($"{what} electronic address needs a scheme, such as 0088 for a GLN ({(role == "seller" ? "BR-62" : "BR-63")}).");
        if (role == "buyer" && !string.IsNullOrWhiteSpace(party.TaxNumber))
            problems.Add("The buyer has no tax number field in EN 16931; use its VAT ID or legal registration ID.");
        // The only test is whether the email contains an '@'.
        if (party.Contact is { Email: { } email } && !string.IsNullOrWhiteSpace(email) && !email.Contains('@', StringComparison.Ordinal))
            problems.Add($"{what} contact email \"{email}\" is not an email address.");

        // SchemeOf yields "EM" both for an explicit "EM" scheme and for an address containing '@'
        // with no scheme.
        if (target == Target.Peppol && SchemeOf(party) == "EM")
            problems.Add($"Peppol: {what.ToLowerInvariant()} electronic address must be a Peppol participant ID, not an email address (PEPPOL-EN16931-CL008).");

        if (target == Target.Peppol)
            Required(party.ElectronicAddress, $"Peppol: {what.ToLowerInvariant()} electronic address ({(role == "seller" ? "BT-34" : "BT-49")})",
                role == "seller" ? "PEPPOL-EN16931-R020" : "PEPPOL-EN16931-R010", problems);

        // Everything below applies only to XRechnung.
        if (target != Target.XRechnung)
            return;

        var (cityRule, postcodeRule) = role == "seller" ? ("BR-DE-3", "BR-DE-4") : ("BR-DE-8", "BR-DE-9");
        Required(party.Address?.City, $"XRechnung: {what.ToLowerInvariant()} city", cityRule, problems);
        Required(party.Address?.PostalCode, $"XRechnung: {what.ToLowerInvariant()} postal code", postcodeRule, problems);
        Required(party.ElectronicAddress, $"XRechnung: {what.ToLowerInvariant()} electronic address ({(role == "seller" ? "BT-34" : "BT-49")})",
            role == "seller" ? "PEPPOL-EN16931-R020" : "PEPPOL-EN16931-R010", problems);
        if (role != "seller")
            return;

        // Only the seller needs a contact. Without one, the contact name, phone and email checks
        // are skipped.
        if (party.Contact is not { } contact)
        {
            problems.Add("XRechnung: the seller's contact (BG-6) is required (BR-DE-2).");
            return;
        }

        Required(contact.Name, "XRechnung: the seller's contact name (BT-41)", "BR-DE-5", problems);
        Required(contact.Phone, "XRechnung: the seller's contact phone (BT-42)", "BR-DE-6", problems);
        Required(contact.Email, "XRechnung: the seller's contact email (BT-43)", "BR-DE-7", problems);
    }

    /// <summary>
    /// Checks the identifiers each VAT category used on the invoice needs, then the exemption
    /// reasons.
    /// </summary>
    private static void CheckVat(InvoiceData invoice, List<string> problems)
    {
        // A set, so each category is checked once however many lines or adjustments use it. Null
        // entries are skipped.
        var categories = new HashSet<VatCategory>();
        foreach (var line in invoice.Lines)
        {
            if (line is not null)
                categories.Add(line.VatCategory);
        }

        foreach (var adjustment in invoice.AllowancesAndCharges)
        {
            if (adjustment is not null)
                categories.Add(adjustment.VatCategory);
        }

        // CheckFields returns before calling this when either party is null.
        var seller = invoice.Seller!;
        var buyer = invoice.Buyer!;
        var sellerVatId = !string.IsNullOrWhiteSpace(seller.VatId);
        var sellerTaxNumber = !string.IsNullOrWhiteSpace(seller.TaxNumber);
        var buyerVatId = !string.IsNullOrWhiteSpace(buyer.VatId);
        foreach (var category in categories)
        {
            var code = InvoiceCalculator.Code(category);
            switch (category)
            {
                // These five categories share one rule pattern. RuleLetter turns it into, for
                // example, BR-S-02 for standard or BR-AF-02 for the Canary Islands.
                case VatCategory.Standard or VatCategory.ZeroRated or VatCategory.Exempt
                    or VatCategory.CanaryIslands or VatCategory.CeutaMelilla:
                    if (!sellerVatId && !sellerTaxNumber)
                        problems.Add($"VAT category {code} needs the seller's VAT ID or tax number (BR-{RuleLetter(category)}-02).");
                    break;
                case VatCategory.ReverseCharge:
                    // A seller tax number is accepted in place of the VAT ID. For the buyer, a
                    // legal registration ID is accepted.
                    if (!sellerVatId && !sellerTaxNumber)
                        problems.Add("Reverse charge needs the seller's VAT ID (BR-AE-02).");
                    if (!buyerVatId && string.IsNullOrWhiteSpace(buyer.LegalRegistrationId))
                        problems.Add("Reverse charge needs the buyer's VAT ID (BR-AE-02).");
                    break;
                case VatCategory.IntraCommunitySupply:
                    if (!sellerVatId)
                        problems.Add("An intra-community supply needs the seller's VAT ID (BR-IC-02).");
                    if (!buyerVatId)
                        problems.Add("An intra-community supply needs the buyer's VAT ID (BR-IC-02).");
                    // Any one of the delivery date, period start or period end is enough.
                    if (invoice.DeliveryDate is null && invoice.PeriodStart is null && invoice.PeriodEnd is null)
                        problems.Add("An intra-community supply needs the delivery date or the invoicing period (BR-IC-11).");
                    if (invoice.DeliverToAddress is null)
                        problems.Add("An intra-community supply needs the delivery address's country (BR-IC-12).");
                    break;
                case VatCategory.Export:
                    if (!sellerVatId)
                        problems.Add("An export needs the seller's VAT ID (BR-G-02).");
                    break;
                case VatCategory.OutsideScope:
                    // More than one category means O appears alongside another. For example, {O,
                    // S} gets this message, and S's own checks still run.
                    if (categories.Count > 1)
                        problems.Add("An invoice with VAT category O (not subject to VAT) has no other category (BR-O-11).");
                    // Either party having a VAT ID triggers the message.
                    if (sellerVatId | buyerVatId)
                        problems.Add("An invoice not subject to VAT has no VAT IDs (BR-O-02).");
                    break;
            }
        }

        // The reason is looked up through InvoiceCalculator.Exemption, not read straight from the
        // dictionary.
        if (categories.Contains(VatCategory.Exempt) && InvoiceCalculator.Exemption(invoice, VatCategory.Exempt).Reason is null)
            problems.Add("Exempt VAT needs an exemption reason in VatExemptionReasons, such as the law that exempts it (BR-E-10).");
        // Any exemption reason keyed under one of these four categories is reported.
        foreach (var category in invoice.VatExemptionReasons.Keys)
        {
            if (category is VatCategory.Standard or VatCategory.ZeroRated or VatCategory.CanaryIslands
                or VatCategory.CeutaMelilla)
                problems.Add($"VAT category {InvoiceCalculator.Code(category)} has no exemption reason (BR-{RuleLetter(category)}-10).");
        }
    }

    /// <summary>
    /// Checks the payment means when present, then whether an amount due has a due date or terms.
    /// </summary>
    private static void CheckPayment(InvoiceData invoice, bool amountsValid, List<string> problems)
    {
        if (invoice.Payment is { } payment)
        {
            // Only the range 1 to 999 is checked, not membership in the code list.
            if (payment.MeansCode is < 1 or > 999)
                problems.Add($"The payment means code {payment.MeansCode} is not a UNTDID 4461 code (BR-49).");
            var iban = !string.IsNullOrWhiteSpace(payment.Iban);
            var account = !string.IsNullOrWhiteSpace(payment.AccountNumber);
            // The IBAN is normalized before validation, so spaces and lower-case letters in the
            // input are tolerated.
            if (iban && !EpcPayment.IsValidIban(NormalizeIban(payment.Iban!)))
                problems.Add($"\"{payment.Iban}\" is not a valid IBAN.");
            if (iban && account)
                problems.Add("Give the IBAN or the account number, not both.");
            // Means codes 30 and 58 need some account. Code 58 additionally needs an IBAN rather
            // than a plain account number.
            if (payment.MeansCode is 30 or 58 && !iban && !account)
                problems.Add("A credit transfer needs the IBAN or account number to pay to (BR-61).");
            if (payment.MeansCode == 58 && !iban && account)
                problems.Add("A SEPA credit transfer (58) needs an IBAN; use means code 30 for another account number.");
        }

        // The conditions short-circuit, so Calculate runs only when there is no due date, no
        // payment terms, and the amounts passed.
        if (invoice.DueDate is null && string.IsNullOrWhiteSpace(invoice.PaymentTerms) && amountsValid
            && InvoiceCalculator.Calculate(invoice).AmountDue > 0m)
            problems.Add("An invoice with an amount due needs a due date or payment terms (BR-CO-25).");
    }

    /// <summary>The IBAN as <see cref="EpcPayment.IsValidIban" /> and the output want it: no spaces, upper case.</summary>
    internal static string NormalizeIban(string iban) =>
        iban.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();

    /// <summary>The electronic address scheme of <paramref name="party" />: given, or inferred for an email address.</summary>
    internal static string? SchemeOf(InvoiceParty party)
    {
        // A blank scheme is inferred as "EM" when the address contains '@', and otherwise left
        // null. A given scheme is trimmed.
        if (string.IsNullOrWhiteSpace(party.ElectronicAddressScheme))
            return party.ElectronicAddress?.Contains('@', StringComparison.Ordinal) == true ? "EM" : null;

        return party.ElectronicAddressScheme.Trim();
    }

    /// <summary>
    /// Only the shape is checked, two upper-case ASCII letters. So "XX" passes and "de" fails.
    /// </summary>
    private static bool IsCountry(string? code) =>
        code?.Length == 2 && char.IsAsciiLetterUpper(code[0]) && char.IsAsciiLetterUpper(code[1]);

    /// <summary>
    /// Rule IDs for these two categories use AF and AG instead of the category code.
    /// </summary>
    private static string RuleLetter(VatCategory category) =>
        category switch
        {
            VatCategory.CanaryIslands => "AF",
            VatCategory.CeutaMelilla => "AG",
            _ => InvoiceCalculator.Code(category)
        };

    /// <summary>
    /// Null, empty and whitespace-only values all count as missing.
    /// </summary>
    private static void Required(string? value, string what, string rule, List<string> problems)
    {
        if (string.IsNullOrWhiteSpace(value))
            problems.Add($"{what} is required ({rule}).");
    }
}
