/*
 * Parses integers the same way on every machine, whatever the current culture.
 */
using System.Globalization;

namespace PdfPecker;

internal static class Invariant
{
    /// <summary>
    /// Accepts a leading sign and surrounding whitespace, but no separators or decimals.
    /// </summary>
    public static bool TryParseInt(ReadOnlySpan<char> s, out int value) =>
        int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
}
