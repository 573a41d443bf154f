namespace PdfPecker.Text;

/// <summary>
/// Per-character properties used to gate justification spacing.
/// </summary>
internal static class JustificationCharacters
{
    // CJK ideograph, wide symbol and emoji code-point ranges as unsorted pairs;
    // Merge sorts them and unions overlapping or adjacent ranges.
    private static readonly int[] CjkRanges = Merge(new[]
    {
        11904, 12255,
        12736, 12783,
        13312, 19903,
        19968, 40959,
        63744, 64255,
        131072, 196607,
        8534, 8538,
        8544, 8555,
        8560, 8571,
        9150, 9164,
        9312, 9362,
        9372, 9471,
        9678, 9683,
        9698, 9702,
        9728, 9731,
        9824, 9839,
        9842, 9853,
        10102, 10111,
        12272, 12333,
        12337, 12591,
        12688, 12735,
        12800, 13311,
        19904, 19967,
        63584, 63586,
        65072, 65135,
        65280, 65292,
        65294, 65306,
        65311, 65519,
        94176, 94207,
        94208, 100351,
        100352, 101119,
        110592, 110847,
        110848, 110895,
        110960, 111359,
        127248, 127273,
        127280, 127305,
        127312, 127337,
        127344, 127369,
        127490, 127513,
        127515, 127534,
        127536, 127537,
        127547, 127567,
        127570, 127743,
        127777, 127786,
        127892, 127903,
        127949, 127950,
        127956, 127967,
        127985, 127986,
        127989, 127991,
        128253, 128254,
        128318, 128330,
        128360, 128371,
        128374, 128377,
        128379, 128399,
        128401, 128404,
        128407, 128419,
        128421, 128487,
        128489, 128506,
        128592, 128639,
        128710, 128715,
        128717, 128719,
        128723, 128724,
        128729, 128731,
        128736, 128746,
        128749, 128755,
        128765, 128767,
        129280, 129291,
        129737, 129740,
        8986, 8987, 9193, 9196, 9200, 9200, 9203, 9203, 9725, 9726,
        9748, 9749, 9800, 9811, 9855, 9855, 9875, 9875, 9889, 9889,
        9898, 9899, 9917, 9918, 9924, 9925, 9934, 9934, 9940, 9940,
        9962, 9962, 9970, 9971, 9973, 9973, 9978, 9978, 9981, 9981,
        9989, 9989, 9994, 9995, 10024, 10024, 10060, 10060, 10062, 10062,
        10067, 10069, 10071, 10071, 10133, 10135, 10160, 10160, 10175, 10175,
        11035, 11036, 11088, 11088, 11093, 11093, 126980, 126980, 127183, 127183,
        127374, 127374, 127377, 127386, 127462, 127487, 127489, 127489,
        127744, 127776, 127789, 127797, 127799, 127891, 127904, 127946,
        127951, 127955, 127968, 127984, 127988, 127988, 127992, 128252,
        128255, 128317, 128331, 128334, 128336, 128359, 128378, 128378,
        128405, 128406, 128420, 128420, 128507, 128591, 128640, 128709,
        128716, 128716, 128720, 128722, 128725, 128727, 128732, 128735,
        128747, 128748, 128756, 128764, 128992, 129003, 129008, 129008,
        129292, 129338, 129340, 129349, 129351, 129535, 129648, 129791,
        711, 711, 714, 715, 729, 729, 8224, 8225, 8240, 8240,
        8251, 8252, 8258, 8258, 8263, 8265, 8273, 8273, 8413, 8414,
        8448, 8448, 8451, 8451, 8453, 8453, 8457, 8458, 8467, 8467,
        8470, 8470, 8481, 8481, 8491, 8491, 8507, 8507, 8528, 8530,
        8575, 8575, 8585, 8585, 8967, 8967, 8978, 8978, 9166, 9166,
        9251, 9251, 9632, 9634, 9642, 9643, 9649, 9651, 9654, 9655,
        9660, 9661, 9664, 9665, 9670, 9671, 9673, 9673, 9675, 9676,
        9711, 9711, 9733, 9734, 9742, 9742, 9750, 9751, 9888, 9888,
        10003, 10003, 10010, 10010, 10047, 10048, 10070, 10070, 10083, 10083,
        11034, 11034, 65040, 65042, 65049, 65049, 65309, 65309, 127232, 127232,
        127488, 127488, 127543, 127543, 127788, 127788, 127798, 127798, 127869, 127869,
        128063, 128063, 128335, 128335, 129339, 129339, 129350, 129350,
    }
);

    /// <summary>True when the code point falls in one of the CJK ideograph, wide symbol or emoji ranges.</summary>
    public static bool IsCjkIdeographOrSymbol(int cp)
    {
        // Every range in the table starts at or above 0x02C7 (711), so code points below it can
        // skip the search.
        if (cp < 0x02C7) { return false; }
        int[] ranges = CjkRanges;
        // Ranges are stored as flat start/end pairs, so the pair count is half the array length;
        // an empty table gives hi = -1 and returns false.
        int lo = 0, hi = ranges.Length / 2 - 1;
        while (lo <= hi)
        {
            // Indices stay below about 2^30, so the sum cannot overflow.
            int mid = (lo + hi) / 2;
            // Merge keeps the pairs sorted and disjoint, so being below a start or above an end
            // rules out that whole half of the table.
            if (cp < ranges[mid * 2]) { hi = mid - 1; }
            else if (cp > ranges[mid * 2 + 1]) { lo = mid + 1; }
            else { return true; }
        }
        return false;
    }

    /// <summary>
    /// Code points of cursive joining scripts (Arabic, Syriac, NKo, Mandaic, Mongolian, Phags-pa,
    /// Hanifi Rohingya, Indic Siyaq numbers and the Arabic presentation forms), where letter-spacing
    /// would disjoin glyphs.
    /// </summary>
    public static bool IsCursive(int cp) =>
        (cp is (>= 0x0600 and <= 0x06FF) or (>= 0x0700 and <= 0x074F) or
         (>= 0x0750 and <= 0x077F) or (>= 0x07C0 and <= 0x07FF) or
         (>= 0x0840 and <= 0x085F) or (>= 0x0860 and <= 0x08FF) or
         (>= 0x1800 and <= 0x18AF) or (>= 0xA840 and <= 0xA87F) or
         (>= 0xFB50 and <= 0xFDFF) or (>= 0xFE70 and <= 0xFEFF) or
         (>= 0x10D00 and <= 0x10D3F) or (>= 0x11660 and <= 0x1167F) or
         (>= 0x1EC70 and <= 0x1ECBF));

    /// <summary>
    /// Default-ignorable test: Format-category code points plus variation selectors, tag characters
    /// and legacy fillers (U+034F, U+115F, U+1160, U+17B4, U+17B5, U+180B..U+180F, U+3164, U+FFA0).
    /// </summary>
    public static bool IsDefaultIgnorable(int cp)
    {
        // Nothing in ASCII is treated as ignorable, so the Unicode lookup is skipped for it.
        if (cp < 0x0080) { return false; }
        if (cp is (>= 0xFE00 and <= 0xFE0F) or (>= 0xE0000 and <= 0xE0FFF))
        { return true; }
        // These fillers are not Format-category characters, so the category check below would miss
        // them.
        if (cp is 0x034F or 0x115F or 0x1160 or 0x17B4 or 0x17B5 or (>= 0x180B and <= 0x180E) or 0x180F or 0x3164 or 0xFFA0) { return true; }
        var unicodeCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(cp);
        return unicodeCategory == System.Globalization.UnicodeCategory.Format;
    }

    /// <summary>
    /// True when the code point extends the preceding grapheme cluster: anything after a zero width
    /// joiner, combining marks, variation selectors, emoji modifiers, tag characters and joiners.
    /// </summary>
    public static bool ExtendsCluster(int cp, int previous)
    {
        // Whatever follows a zero width joiner joins the cluster, even a base character such as an
        // emoji.
        if (previous == 0x200D)
        {
            return true;
        }

        // Nothing below the combining diacritical marks block extends a cluster, so the category
        // lookup is skipped.
        if (cp < 0x0300)
        {
            return false;
        }

        // Variation selectors, emoji skin-tone modifiers, tag characters, ZWNJ and ZWJ.
        if (cp is (>= 0xFE00 and <= 0xFE0F) or (>= 0x1F3FB and <= 0x1F3FF) or (>= 0xE0020 and <= 0xE007F) or 0x200C or 0x200D)
        {
            return true;
        }

        // Only mark categories extend a cluster here; a Format character that was not listed above
        // starts its own cluster.
        var unicodeCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(cp);
        return unicodeCategory is
            System.Globalization.UnicodeCategory.NonSpacingMark
            or System.Globalization.UnicodeCategory.SpacingCombiningMark
            or System.Globalization.UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// Pairs must be start then end with start &lt;= end; a trailing odd element is dropped by the
    /// halving.
    /// </summary>
    private static int[] Merge(int[] pairs)
    {
        // Sorts the pairs by start and unions overlapping or adjacent ranges so the
        // binary search sees sorted, disjoint ranges.
        var sortedPairs = new (int lo, int hi)[pairs.Length / 2];
        for (int i = 0; i < sortedPairs.Length; i++)
        {
            sortedPairs[i] = (pairs[i * 2], pairs[i * 2 + 1]);
        }
        // Tuples sort by start and then by end, which the merge loop depends on to fold each range
        // into the previous one.
        Array.Sort(sortedPairs);
        var merged = new List<int>(pairs.Length);
        foreach (var (lo, hi) in sortedPairs)
        {
            // The + 1 also joins ranges that merely touch, so 94176..94207 and 94208..100351
            // become one range 94176..100351.
            if (merged.Count > 0 && lo <= merged[^1] + 1)
            {
                // Math.Max keeps the wider end when an earlier range fully contains this one.
                merged[^1] = Math.Max(merged[^1], hi);
                continue;
            }
            merged.Add(lo);
            merged.Add(hi);
        }
        return merged.ToArray();
    }
}
