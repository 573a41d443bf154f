using System.Buffers;
using System.Globalization;
using System.Text;

namespace PdfPecker.Css;

/// <summary>
/// Rewrites font-relative CSS length literals (ex, ch, cap, ic, lh and their
/// root-relative r-prefixed forms) to points through a caller-supplied factor.
/// String literals and url() bodies are skipped, and every rewritten value is
/// plain <c>N.Npt</c>.
/// </summary>
internal static class CssUnits
{
    // Upper bound on rewrites per value. Remaining literals stay textual.
    private const int MaxRewrites = 1000;

    // The characters that can open a unit this class rewrites: ch/cap, ex,
    // ic, lh and the r prefix. A value with none of these after its first
    // digit never runs NextNumber.
    private static readonly SearchValues<char> UnitInitials = SearchValues.Create("cCeEiIlLrR");

    /// <summary>
    /// Returns true when a unit is one of the font-relative lengths the
    /// declaration path converts to points, optionally with an r prefix.
    /// ASCII case-insensitive.
    /// </summary>
    public static bool IsMetricUnit(ReadOnlySpan<char> unit)
    {
        // Two to four characters covers ex up to rcap.
        if (unit.Length is < 2 or > 4)
        {
            return false;
        }

        int c = unit[0];
        // Strip an r prefix so rex, rch, rcap, ric and rlh match too.
        if (c == 'R' || c == 'r')
        {
            unit = unit[1..];
        }

        return unit.Equals("ex", StringComparison.OrdinalIgnoreCase)
            || unit.Equals("ch", StringComparison.OrdinalIgnoreCase)
            || unit.Equals("cap", StringComparison.OrdinalIgnoreCase)
            || unit.Equals("ic", StringComparison.OrdinalIgnoreCase)
            || unit.Equals("lh", StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasUnitlessLength(string property, string value)
    {
        // A value with no digit from 1 to 9 holds only zeros, and zero needs no unit.
        if (!IsLengthProperty(property) || value.AsSpan().IndexOfAnyInRange('1', '9') < 0)
        {
            return false;
        }

        foreach (string token in CssParser.Tokens(value))
        {
            char first = token[0];
            // Only a token that parses whole as a number counts: 10 matches, but 10px fails to
            // parse and 0 is excluded.
            if (first is (>= '0' and <= '9') or '.' or '-' or '+'
                && float.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed)
                && parsed != 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Property names match exactly and in lower case; border-*-width covers every side.
    /// </summary>
    static bool IsLengthProperty(string p) =>
        p is "width" or "height" or "block-size" or "inline-size" or "min-width" or "min-height"
            or "max-width" or "max-height" or "min-block-size" or "max-block-size"
            or "min-inline-size" or "max-inline-size" or "top" or "left" or "right" or "bottom"
            or "font-size" or "text-indent" or "letter-spacing" or "word-spacing"
            or "outline-width" or "outline-offset"
            || p.StartsWith("margin-", StringComparison.Ordinal)
            || p.StartsWith("padding-", StringComparison.Ordinal)
            || p.StartsWith("inset-", StringComparison.Ordinal)
            || (p.StartsWith("border-", StringComparison.Ordinal) && p.EndsWith("-width", StringComparison.Ordinal));

    /// <summary>
    /// True when a value holds at least one length in a unit that
    /// <see cref="IsMetricUnit"/> accepts.
    /// </summary>
    public static bool HasMetricUnit(string value)
    {
        var span = value.AsSpan();
        int start = span.IndexOfAnyInRange('0', '9');
        // Cheap pre-scan: a metric unit needs both a digit and one of its initial letters after
        // that digit.
        if (start < 0 || span[start..].IndexOfAny(UnitInitials) < 0)
        {
            return false;
        }

        int i = 0;
        while (NextNumber(value, ref i, out _, out _, out int unitStart, out int unitEnd))
        {
            if (IsMetricUnit(value.AsSpan(unitStart, unitEnd - unitStart)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rewrites every metric-unit length through <paramref name="pointsPerUnit"/>
    /// (given the lowercased unit; null leaves the literal as it is), appending
    /// <c>pt</c>. Returns the value unchanged when nothing matched.
    /// </summary>
    public static string Rewrite(string value, Func<string, float?> pointsPerUnit)
    {
        StringBuilder? sb = null;
        int copied = 0;
        int i = 0;
        int rewrites = 0;
        // After MaxRewrites, the rest of the value is copied verbatim by the final append.
        while (rewrites < MaxRewrites && NextNumber(value, ref i, out int numStart, out int numEnd, out int unitStart, out int unitEnd))
        {
            if (!IsMetricUnit(value.AsSpan(unitStart, unitEnd - unitStart))
                || !float.TryParse(value.AsSpan(numStart, numEnd - numStart), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float number))
            {
                continue;
            }

            // The callback always sees lower case: 2EX is looked up as ex.
            string unit = value.Substring(unitStart, unitEnd - unitStart).ToLowerInvariant();
            float? factor = pointsPerUnit(unit);
            // A missing factor or a product that overflows to infinity keeps the literal as
            // written.
            if (factor is not { } scale || !float.IsFinite(number * scale))
            {
                continue;
            }

            sb ??= new StringBuilder(value.Length + 8);
            // numStart includes any sign, so -2ex with a factor of 4.25 becomes -8.5pt. The format
            // gives at most five decimals.
            sb.Append(value, copied, numStart - copied)
              .Append((number * scale).ToString("0.#####", CultureInfo.InvariantCulture))
              .Append("pt");
            // Copying resumes after the old unit, dropping it from the output.
            copied = unitEnd;
            rewrites++;
        }

        // When nothing was rewritten, the same string instance is returned.
        return sb is null ? value : sb.Append(value, copied, value.Length - copied).ToString();
    }

    /// <summary>
    /// Finds the next numeric literal with a letter-run unit, skipping string
    /// literals and url() bodies. A number glued to an identifier
    /// (Helvetica9cm), a hex color (#f0cf0cm), a dot or an escape is not a
    /// token of its own and is passed over.
    /// </summary>
    static bool NextNumber(string v, ref int i, out int start, out int numberEnd, out int unitStart, out int unitEnd)
    {
        start = numberEnd = unitStart = unitEnd = 0;
        while (i < v.Length)
        {
            char c = v[i];
            if (c is '"' or '\'')
            {
                // An unterminated string runs to the end of input.
                int close = v.IndexOf(c, i + 1);
                i = close < 0 ? v.Length : close + 1;
                continue;
            }

            // url( counts only at an identifier boundary, so myurl( is scanned normally.
            if ((c is 'u' or 'U') && string.Compare(v, i, "url(", 0, 4, StringComparison.OrdinalIgnoreCase) == 0
                && (i == 0 || !IsIdentChar(v[i - 1])))
            {
                int close = v.IndexOf(')', i + 4);
                i = close < 0 ? v.Length : close + 1;
                continue;
            }

            // A number starts at a digit or at a '.' followed by a digit.
            if (!(c is >= '0' and <= '9') && !(c == '.' && i + 1 < v.Length && v[i + 1] is >= '0' and <= '9'))
            {
                i++;
                continue;
            }

            // Token start: back over one sign.
            int begin = i;
            // Only one sign directly before the digits is taken into the token.
            if (begin > 0 && v[begin - 1] is '+' or '-')
            {
                begin--;
            }

            // A number glued to an identifier, a hash, a dot or an escape is
            // not a token of its own.
            bool tokenStart = begin == 0 || !IsIdentChar(v[begin - 1]) && v[begin - 1] is not ('#' or '.' or '\\');
            int j = i;
            while (j < v.Length && v[j] is >= '0' and <= '9')
            {
                j++;
            }

            if (j < v.Length && v[j] == '.')
            {
                j++;
                while (j < v.Length && v[j] is >= '0' and <= '9')
                {
                    j++;
                }
            }

            // Exponent: [eE] [sign] digits. A digit-less exponent stays part
            // of the unit.
            if (j + 1 < v.Length && v[j] is 'E' or 'e')
            {
                int k = j + 1;
                if (v[k] is '+' or '-')
                {
                    k++;
                }

                // Only a digit after the optional sign makes an exponent. 2e3ex reads as 2000 with
                // unit ex, while 2ex keeps the e as the start of its unit.
                if (k < v.Length && v[k] is >= '0' and <= '9')
                {
                    while (k < v.Length && v[k] is >= '0' and <= '9')
                    {
                        k++;
                    }

                    j = k;
                }
            }

            int e = j;
            while (e < v.Length && v[e] is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
            {
                e++;
            }

            // The scan resumes after the unit letters even when the number is not its own token,
            // so Helvetica9cm is passed over whole.
            i = Math.Max(e, i + 1);
            // A bare number with no unit letters is never returned.
            if (tokenStart && e != j)
            {
                (start, numberEnd, unitStart, unitEnd) = (begin, j, j, e);
                return true;
            }
        }

        return false;
    }

    /// <summary>letter/digit/underscore/hyphen per the CSS ident code points, treating every non-ASCII character as an ident char.</summary>
    private static bool IsIdentChar(char c) =>
        c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_' or '-' or > (char)127;
}
