/*
 * Holds the codepoint ranges a font face is limited to, parsed from CSS unicode-range syntax.
 * EmbeddedFont.Covers uses it to check membership by scanning the ranges in order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PdfPecker.Fonts;

/// <summary>A list of CSS <c>U+XXXX-YYYY</c> ranges.</summary>
internal sealed class UnicodeRange
{
    /// <summary>
    /// Bounds are inclusive, and overlapping ranges are kept as parsed.
    /// </summary>
    private readonly (int Lo, int Hi)[] _ranges;

    private UnicodeRange((int, int)[] ranges) => _ranges = ranges;

    public bool Contains(int cp)
    {
        foreach ((int lo, int hi) in _ranges)
        {
            if (cp >= lo && cp <= hi)
                return true;
        }
        return false;
    }

    /// <summary>Parses a comma-separated list of <c>U+...</c> ranges, ignoring anything malformed.</summary>
    public static UnicodeRange? Parse(string value)
    {
        var ranges = new List<(int, int)>();
        foreach (string part in value.Split(','))
        {
            string t = part.Trim();
            // Entries need a U+ or u+ prefix and at least one character after it; anything else is
            // skipped.
            if (t.Length < 3 || (t[0] != 'U' && t[0] != 'u') || t[1] != '+')
                continue;
            t = t[2..];
            int dash = t.IndexOf('-');
            if (dash >= 0)
            {
                // Reversed ranges such as U+50-40 are dropped.
                if (TryHex(t[..dash], out int lo) && TryHex(t[(dash + 1)..], out int hi) && lo <= hi)
                    ranges.Add((lo, hi));
            }
            else if (t.IndexOf('?') >= 0)
            {
                // Wildcards take each ? as 0 for the low bound and as F for the high bound, so
                // U+4?? covers 0x400 through 0x4FF.
                if (TryHex(t.Replace('?', '0'), out int lo) && TryHex(t.Replace('?', 'F'), out int hi))
                    ranges.Add((lo, hi));
            }
            else if (TryHex(t, out int v))
            {
                ranges.Add((v, v));
            }
        }
        // Null rather than an empty range when nothing parsed, which EmbeddedFont treats as no
        // limit.
        return ranges.Count == 0 ? null : new UnicodeRange(ranges.ToArray());
    }

    /// <summary>
    /// Values above 0x10FFFF are rejected because they are not codepoints.
    /// </summary>
    private static bool TryHex(string s, out int value) =>
        int.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value) && value >= 0 && value <= 0x10FFFF;
}
