/*
 * Finds line-break opportunities in UTF-16 text that contains East Asian characters. HasEastAsian
 * is a quick scan that decides whether a run needs this logic at all. NextBreak walks code points
 * from a start index, skipping combining marks and joiners so they stay with the base before them,
 * and hands each pair of adjacent bases to the private BreakBetween rule chain. The public
 * BreakBetween checks a single pair. Resolve feeds both paths: it takes the class and wide flag
 * from UnicodeTables.LineBreak, then retailors quotes and CJ characters.
 */
namespace PdfPecker.Text;

/// <summary>UAX#14-style line breaking for East Asian text, with strict / normal / loose tailoring.</summary>
/// <remarks>
/// Break opportunities are only reported where a wide character or a Hangul jamo is involved;
/// pairs of narrow characters never break here.
/// </remarks>
internal static class LineBreaker
{
    /// <summary>Returns true when the run contains an East Asian wide character or a Hangul jamo.</summary>
    public static bool HasEastAsian(ReadOnlySpan<char> s)
    {
        for (int k = 0; k < s.Length; k++)
        {
            // Code units below 0x1100 are skipped without a table lookup; surrogates lie above
            // this bound, so supplementary code points are always looked up.
            if (s[k] < 0x1100)
            {
                continue;
            }
            int cp = CodePointAt(s, k);
            var lb = UnicodeTables.LineBreak(cp, out var wide);
            if (wide || IsJamo(lb))
            {
                return true;
            }
            // A supplementary code point takes two code units, so its low surrogate is stepped
            // over here as well as by the loop.
            if (cp > 0xFFFF)
            {
                k++;
            }
        }
        return false;
    }

    /// <summary>Returns the index of the first break opportunity after <paramref name="from"/>, or the run length when there is none.</summary>
    /// <remarks>Combining marks and joiners attach to the preceding character; no break follows a zero width joiner.</remarks>
    public static int NextBreak(ReadOnlySpan<char> s, int from, bool keepAll, LineBreakStrictness strictness)
    {
        // from must be a valid index into s, because CodePointAt reads s[from] without a bounds
        // check.
        int pos = from;
        int prevCp = CodePointAt(s, pos);
        var prevClass = Resolve(prevCp, out var prevWide, strictness);
        // A mark or joiner at the start has no base to attach to, so it is treated as a narrow XX
        // base.
        if (prevClass is LineBreakClass.CM or LineBreakClass.ZWJ)
        {
            prevClass = LineBreakClass.XX;
            prevWide = false;
        }
        // Set while the most recently skipped mark is a zero width joiner; a following combining
        // mark clears it again.
        bool afterZwj = false;
        pos += prevCp > 0xFFFF ? 2 : 1;
        while (pos < s.Length)
        {
            int cp = CodePointAt(s, pos);
            var cls = Resolve(cp, out var wide, strictness);
            int width = cp > 0xFFFF ? 2 : 1;
            // Marks and joiners never update prev, so the pair tested is base to base. With base
            // A, mark M and base B at indices 0, 1 and 2, a break between A and B is returned as
            // 2, and M stays on A's line.
            if (cls is LineBreakClass.CM or LineBreakClass.ZWJ)
            {
                afterZwj = cls == LineBreakClass.ZWJ;
                pos += width;
                continue;
            }
            if (!afterZwj && BreakBetween(prevCp, prevClass, prevWide, cp, cls, wide, keepAll, strictness))
            {
                return pos;
            }
            afterZwj = false;
            prevCp = cp;
            prevClass = cls;
            prevWide = wide;
            pos += width;
        }
        // Reaching the end without a break yields s.Length, so callers get the whole remaining
        // run.
        return s.Length;
    }

    /// <summary>Returns true when a line may break between the two code points.</summary>
    public static bool BreakBetween(int before, int after, bool keepAll, LineBreakStrictness strictness)
    {
        var beforeClass = Resolve(before, out var beforeWide, strictness);
        var afterClass = Resolve(after, out var afterWide, strictness);
        // Unlike NextBreak, which skips marks and joiners, a pair that contains one is simply
        // refused.
        if (beforeClass is LineBreakClass.CM or LineBreakClass.ZWJ || afterClass is LineBreakClass.CM or LineBreakClass.ZWJ)
        {
            return false;
        }
        return BreakBetween(before, beforeClass, beforeWide, after, afterClass, afterWide, keepAll, strictness);
    }

    /// <summary>
    /// The rules run in order and the first match decides. For example, ZW before any class breaks
    /// even when b is CL, because the ZW test comes before the closer test; a GL or WJ on the right
    /// side of the ZW test still wins because it is checked first.
    /// </summary>
    private static bool BreakBetween(
        int acp, LineBreakClass a, bool aw, int bcp, LineBreakClass b, bool bw, bool keepAll, LineBreakStrictness strictness)
    {
        // Only a wide character or a Hangul jamo on either side opens a break opportunity.
        if (!aw && !bw && !IsJamo(a) && !IsJamo(b))
        {
            return false;
        }
        if (a is LineBreakClass.GL or LineBreakClass.WJ || b == LineBreakClass.WJ)
        {
            return false;
        }
        if (a == LineBreakClass.ZW)
        {
            return true;
        }
        // A glue character may still follow a break after BA or HY.
        if (b == LineBreakClass.GL && a is not (LineBreakClass.BA or LineBreakClass.HY))
        {
            return false;
        }
        if (a == LineBreakClass.OP)
        {
            return false;
        }
        // Outside strict mode, a break is always allowed before U+2010, U+2013, U+301C and U+30A0.
        if (strictness != LineBreakStrictness.Strict && bcp is 0x2010 or 0x2013 or 0x301C or 0x30A0)
        {
            return true;
        }
        if (strictness == LineBreakStrictness.Loose)
        {
            if (IsLooseBreakBefore(bcp))
            {
                return true;
            }
            if ((b == LineBreakClass.PO && a == LineBreakClass.ID) || (a == LineBreakClass.PR && b == LineBreakClass.ID))
            {
                return true;
            }
        }
        // This test comes after the loose rules, so in loose mode a code point in the loose list
        // gets its break even if its class is one of these.
        if (b is LineBreakClass.CL or LineBreakClass.CP or LineBreakClass.EX or LineBreakClass.IS or LineBreakClass.SY)
        {
            return false;
        }
        // In loose mode, U+2025 and U+2026 allow a break on either side, though only where no
        // closer follows.
        if (strictness == LineBreakStrictness.Loose && (acp == 0x2025 || acp == 0x2026 || bcp == 0x2025 || bcp == 0x2026))
        {
            return true;
        }
        if (a == LineBreakClass.QU || b == LineBreakClass.QU)
        {
            return false;
        }
        if (a == LineBreakClass.B2 && b == LineBreakClass.B2)
        {
            return false;
        }
        if (b is LineBreakClass.BA or LineBreakClass.HY or LineBreakClass.IN or LineBreakClass.NS)
        {
            return false;
        }
        if (a == LineBreakClass.BB)
        {
            return false;
        }
        // No break is made between a prefix and the letter, ideograph, opener or Hangul that
        // follows it.
        if ((a is LineBreakClass.PR && b is LineBreakClass.AL or LineBreakClass.HL or LineBreakClass.OP or LineBreakClass.ID) ||
            (a == LineBreakClass.PR && IsHangul(b)))
        {
            return false;
        }
        if (b == LineBreakClass.PO &&
            (a is LineBreakClass.AL or LineBreakClass.HL or LineBreakClass.CL or LineBreakClass.CP or LineBreakClass.ID ||
            IsHangul(a)))
        {
            return false;
        }
        if (b == LineBreakClass.PR && a is LineBreakClass.AL or LineBreakClass.HL)
        {
            return false;
        }
        if (b == LineBreakClass.NU && a is LineBreakClass.IS or LineBreakClass.SY or LineBreakClass.HY)
        {
            return false;
        }
        // These three tests keep jamo and syllable sequences together. For example, JL followed by
        // JV does not break, while JT followed by JL falls through to later rules.
        if (a == LineBreakClass.JL && b is LineBreakClass.H2 or LineBreakClass.H3 or LineBreakClass.JL or LineBreakClass.JV)
        {
            return false;
        }
        if (a is LineBreakClass.H2 or LineBreakClass.JV && b is LineBreakClass.JV or LineBreakClass.JT)
        {
            return false;
        }
        if (a is LineBreakClass.H3 or LineBreakClass.JT && b == LineBreakClass.JT)
        {
            return false;
        }
        if (a is LineBreakClass.AL or LineBreakClass.HL && b is LineBreakClass.AL or LineBreakClass.HL)
        {
            return false;
        }
        if (a == LineBreakClass.IS && b == LineBreakClass.XX)
        {
            return false;
        }
        if (a is LineBreakClass.AL or LineBreakClass.HL && b == LineBreakClass.OP && !bw)
        {
            return false;
        }
        if (a == LineBreakClass.CP && !aw && b is LineBreakClass.AL or LineBreakClass.HL)
        {
            return false;
        }
        // With keepAll, letters, ideographs and Hangul never break from one another. Two ID
        // characters therefore stay together, although they would otherwise reach the final true.
        if (keepAll && IsLetter(a) && IsLetter(b))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// QU is split by general category: initial quotes become OP and final quotes become CL. CJ
    /// becomes NS under strict mode, so the NS test refuses a break before it; in other modes it
    /// becomes ID and may break.
    /// </summary>
    private static LineBreakClass Resolve(int cp, out bool wide, LineBreakStrictness strictness)
    {
        var lb = UnicodeTables.LineBreak(cp, out wide);
        return lb switch
        {
            LineBreakClass.QU => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(cp) switch
            {
                System.Globalization.UnicodeCategory.InitialQuotePunctuation => LineBreakClass.OP,
                System.Globalization.UnicodeCategory.FinalQuotePunctuation => LineBreakClass.CL,
                _ => lb,
            },
            LineBreakClass.CJ => strictness == LineBreakStrictness.Strict ? LineBreakClass.NS : LineBreakClass.ID,
            _ => lb,
        };
    }

    /// <summary>
    /// This list is consulted only in loose mode, as characters before which a break is allowed.
    /// </summary>
    private static bool IsLooseBreakBefore(int cp) =>
        cp is 0x203C or 0x2047 or 0x2048 or 0x2049 or 0x3005 or 0x303B or 0x309D or 0x309E or 0x30FB or 0x30FD or 0x30FE or 0xFF01 or 0xFF1A or 0xFF1B or 0xFF1F or 0xFF65;

    private static bool IsJamo(LineBreakClass c) => c is LineBreakClass.JL or LineBreakClass.JV or LineBreakClass.JT;

    /// <summary>
    /// IsHangul covers syllables and jamo, while IsJamo covers jamo only. In the gating test,
    /// precomposed syllables therefore count only through their wide flag.
    /// </summary>
    private static bool IsHangul(LineBreakClass c) => c is LineBreakClass.H2 or LineBreakClass.H3 or LineBreakClass.JL or LineBreakClass.JV or LineBreakClass.JT;

    private static bool IsLetter(LineBreakClass c) => c is LineBreakClass.AL or LineBreakClass.HL or LineBreakClass.ID || IsHangul(c);

    /// <summary>
    /// An unpaired surrogate comes back as its own code unit, so callers advance by one past it.
    /// </summary>
    private static int CodePointAt(ReadOnlySpan<char> s, int k)
    {
        char c = s[k];
        if (char.IsHighSurrogate(c) && k + 1 < s.Length && char.IsLowSurrogate(s[k + 1]))
        {
            return char.ConvertToUtf32(c, s[k + 1]);
        }
        return c;
    }
}
