namespace PdfPecker.Invoices;

/// <summary>The money maths of an invoice, done in one place.</summary>
internal static class InvoiceCalculator
{
    /// <summary>Amounts and percentages are rounded half away from zero. Banker's rounding
    /// (<c>MidpointRounding.ToEven</c>) disagrees with what a spreadsheet or an ERP produce
    /// on half-cent values, which is exactly where validators notice.</summary>
    internal static decimal Round(decimal amount) => decimal.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>Categories that carry a rate of their own; all others are taken at 0.</summary>
    internal static bool HasRate(VatCategory category) =>
        category is VatCategory.Standard or VatCategory.CanaryIslands or VatCategory.CeutaMelilla;

    /// <summary>
    /// An entered rate is ignored for categories that have no rate of their own. This keeps such
    /// lines in one group with rate 0.
    /// </summary>
    internal static decimal RateOf(VatCategory category, decimal rate) =>
        HasRate(category) ? rate : 0m;

    internal static InvoiceTotals Calculate(InvoiceData invoice)
    {
        // A list with a linear search keeps the groups in first-seen order, which the written
        // breakdown follows.
        var groups = new List<(VatCategory Category, decimal Rate, decimal Basis)>();
        void Add(VatCategory category, decimal rate, decimal amount)
        {
            rate = RateOf(category, rate);
            for (int i = 0; i < groups.Count; i++)
            {
                if (groups[i].Category == category && groups[i].Rate == rate)
                {
                    groups[i] = (category, rate, groups[i].Basis + amount);
                    return;
                }
            }
            groups.Add((category, rate, amount));
        }

        decimal lineTotal = 0m;
        foreach (var line in invoice.Lines)
        {
            lineTotal += line.NetAmount;
            // Lines are grouped by their NetAmount as given. Line discounts do not change the
            // basis again.
            Add(line.VatCategory, line.VatRate, line.NetAmount);
        }

        decimal allowanceTotal = 0m;
        decimal chargeTotal = 0m;
        foreach (var adjustment in invoice.AllowancesAndCharges)
        {
            if (adjustment.IsCharge)
                chargeTotal += adjustment.Amount;
            else
                allowanceTotal += adjustment.Amount;
            // A charge raises its category, an allowance lowers it.
            Add(adjustment.VatCategory, adjustment.VatRate, adjustment.IsCharge ? adjustment.Amount : -adjustment.Amount);
        }

        var vat = new List<InvoiceVatTotal>(groups.Count);
        decimal vatTotal = 0m;
        foreach (var group in groups)
        {
            decimal taxableAmount = group.Basis;
            // VAT is rounded once per group, not per line. A basis of 90.00 at 19 percent gives
            // 17.10.
            decimal vatAmount = Round(taxableAmount * group.Rate / 100m);
            // The VAT total is the sum of the rounded group amounts, so it always matches the
            // written breakdown.
            vatTotal += vatAmount;
            var (reason, code) = Exemption(invoice, group.Category);
            vat.Add(new InvoiceVatTotal(group.Category, group.Rate, taxableAmount, vatAmount, reason, code));
        }

        return new InvoiceTotals(lineTotal, allowanceTotal, chargeTotal, vatTotal, invoice.PrepaidAmount, vat);
    }

    /// <summary>The exemption reason and UNTDID code for a category; a reason given on the
    /// invoice takes precedence over the default text.</summary>
    internal static (string? Reason, string? Code) Exemption(InvoiceData invoice, VatCategory category)
    {
        invoice.VatExemptionReasons.TryGetValue(category, out var reason);
        // A blank reason counts as missing, so the default text applies.
        reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim();

        return category switch
        {
            VatCategory.Exempt => (reason, null),
            VatCategory.ReverseCharge => (reason ?? "Reverse charge", "VATEX-EU-AE"),
            VatCategory.IntraCommunitySupply => (reason ?? "Intra-Community supply", "VATEX-EU-IC"),
            VatCategory.Export => (reason ?? "Export outside the EU", "VATEX-EU-G"),
            VatCategory.OutsideScope => (reason ?? "Not subject to VAT", "VATEX-EU-O"),
            _ => (null, null),
        };
    }

    /// <summary>The UNTDID 5305 code carried by the CII files.</summary>
    internal static string Code(VatCategory category) => category switch
    {
        VatCategory.Standard => "S",
        VatCategory.ZeroRated => "Z",
        VatCategory.Exempt => "E",
        VatCategory.ReverseCharge => "AE",
        VatCategory.IntraCommunitySupply => "K",
        VatCategory.Export => "G",
        VatCategory.OutsideScope => "O",
        VatCategory.CanaryIslands => "L",
        VatCategory.CeutaMelilla => "M",
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, "Unknown VAT category."),
    };
}
