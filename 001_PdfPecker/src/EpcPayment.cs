using System.Globalization;

namespace PdfPecker;

/// <summary>
/// One payment instruction defined by the European Payments Council's Quick Response code standard.
///
/// A trader prints this code on an invoice and the customer's bank app scans it. Fill in
/// <see cref="Name"/> and <see cref="Iban"/>, add an <see cref="Amount"/> for a payment request,
/// and take the text to encode from <see cref="ToPayload"/>.
/// </summary>
public sealed class EpcPayment
{
    /// <summary>The payee's name, as the account holder spells it; the scanning app shows it before anyone pays.</summary>
    public string Name { get; set; } = "";

    /// <summary>The payee's account number, written as an IBAN.</summary>
    public string Iban { get; set; } = "";

    /// <summary>Optional SWIFT/BIC code identifying the payee's bank. SEPA apps can often omit it, but non-SEPA banks may require it.</summary>
    public string? Bic { get; set; }

    /// <summary>The amount in euros, with at most two decimals; more decimals are rejected rather than rounded.</summary>
    public decimal? Amount { get; set; }

    /// <summary>A four-letter capital code saying what the payment is (<c>SALA</c>, <c>COST</c>, <c>GDSV</c>:ISO 20022's external purpose code list), or null for none.</summary>
    public string? Purpose { get; set; }

    /// <summary>
    /// A structured reference for the payee's accounting. Mutually exclusive with
    /// <see cref="Text"/>:EPC allows one or the other.
    /// </summary>
    public string? Reference { get; set; }

    /// <summary>
    /// Free text for the payment, such as what it is for.
    /// </summary>
    public string? Text { get; set; }

    /// <summary>
    /// Further information the scanning app shows to the payer.
    /// </summary>
    public string? Information { get; set; }

    /// <summary>
    /// The payload an EPC Quick Response code stands for, one field per line in the order the
    /// standard defines, beginning with the service tag and version; empty trailing fields are left out.
    /// </summary>
    public string ToPayload()
    {
        // Name is trimmed, must be non-empty and at most 70 characters, and may hold no control
        // characters.
        var name = Required(Name, nameof(Name), 70);
        // Spaces are dropped and letters raised to capitals, so a grouped lower-case IBAN such as
        // "de89 3704 ..." is checked and encoded as "DE893704...".
        var iban = (Iban ?? "").Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant();
        if (!IsValidIban(iban))
            throw new ArgumentException($"\"{Iban}\" is not a valid IBAN.", nameof(Iban));

        var bic = Bic?.Replace(" ", "", StringComparison.Ordinal).ToUpperInvariant() ?? "";
        // An empty BIC passes and leaves its line blank; a non-empty one must be 8 or 11 ASCII
        // letters or digits once spaces are removed.
        if (bic.Length is not (0 or 8 or 11) || !bic.All(char.IsAsciiLetterOrDigit))
            throw new ArgumentException($"\"{Bic}\" is not a BIC: it has 8 or 11 letters and digits.", nameof(Bic));

        var amount = "";
        if (Amount is { } value)
        {
            // Rounding to two places and comparing catches extra decimals: 12.345 rounds to 12.34
            // (banker's rounding), which differs, so it throws instead of being truncated.
            if (value is < 0.01m or > 999_999_999.99m || decimal.Round(value, 2) != value)
                throw new ArgumentException(
                    "The amount must be from 0.01 to 999,999,999.99 euros with at most two decimals.",
                    nameof(Amount));
            // The invariant culture always gives a dot separator and two decimals, so 5m becomes
            // "EUR5.00" whatever the thread's culture.
            amount = "EUR" + value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        var purpose = Purpose ?? "";
        if (purpose.Length != 0 && (purpose.Length != 4 || !purpose.All(char.IsAsciiLetterUpper)))
            throw new ArgumentException($"\"{Purpose}\" is not a purpose code: it has four capital letters.", nameof(Purpose));

        // Reference and text occupy separate lines of the payload, and at most one of them may be
        // non-empty.
        var reference = Optional(Reference, nameof(Reference), 35);
        var remittance = Optional(Text, nameof(Text), 140);
        if (reference.Length != 0 && remittance.Length != 0)
            throw new ArgumentException("Set either a structured reference or a text, not both.", nameof(Reference));

        var information = Optional(Information, nameof(Information), 70);

        // Blank optional fields still take their line so that later fields stay in position; only
        // trailing empty lines are trimmed, so a payload holding just a name and IBAN ends at the
        // IBAN.
        var payload = string.Join("\n",
            "BCD", "002", "1", "SCT", bic, name, iban, amount, purpose, reference, remittance, information).TrimEnd('\n');
        // The byte limit is counted in UTF-8, so accented names use more of it than their
        // character count suggests.
        if (System.Text.Encoding.UTF8.GetByteCount(payload) > 331)
            throw new ArgumentException(
                $"The payment's fields are longer than the 331 bytes an EPC QR code may hold.", nameof(Text));
        return payload;
    }

    private static string Required(string? value, string field, int max)
    {
        var text = Optional(value, field, max);
        return text.Length == 0 ? throw new ArgumentException($"{field} is required.", field) : text;
    }

    private static string Optional(string? value, string field, int max)
    {
        // Null and whitespace-only input both come out as "", and length is measured after
        // trimming.
        var text = value?.Trim() ?? "";
        if (text.Length > max)
            throw new ArgumentException($"{field} has {text.Length} characters; at most {max} are allowed.", field);
        // A line break here would shift every field after it into the wrong slot.
        if (text.Any(char.IsControl))
            throw new ArgumentException($"{field} must not contain line breaks or other control characters.", field);
        return text;
    }

    /// <summary>Whether an IBAN's four leading characters carry a correct ISO 13616 check value.</summary>
    internal static bool IsValidIban(string iban)
    {
        // Country code, two check digits, and the country's own BBAN after them.
        if (iban.Length is < 15 or > 34 || !char.IsAsciiLetterUpper(iban[0]) || !char.IsAsciiLetterUpper(iban[1])
            || !char.IsAsciiDigit(iban[2]) || !char.IsAsciiDigit(iban[3]) || !iban.All(char.IsAsciiLetterOrDigit))
            return false;

        // The remainder is reduced at every step, so the 34-character maximum never overflows an
        // int. A letter counts as two digits (A = 10 ... Z = 35), which is why it multiplies by
        // 100.
        var remainder = 0;
        for (var i = 0; i < iban.Length; i++)
        {
            // Starting at index 4 and wrapping around reads the BBAN first and the country code
            // and check digits last, with no rearranged copy being built.
            var c = iban[(i + 4) % iban.Length]; // the rearrangement ISO 13616 defines
            remainder = char.IsAsciiDigit(c) ? (remainder * 10 + c - '0') % 97 : (remainder * 100 + c - 'A' + 10) % 97;
        }
        // A correct check value leaves a remainder of 1 modulo 97.
        return remainder == 1;
    }
}
