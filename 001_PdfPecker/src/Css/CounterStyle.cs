using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PdfPecker.Css;

// CSS counter styles per §8: algorithmic representations, fallback chains, ranges, padding.

// A resolved CSS counter style (spec §2). A style that cannot answer (range miss, length limit,
// unusable symbol set) delegates to its declared fallback, bottoming out at plain decimal.
internal sealed class CounterStyle
{
    public string Name = "";
    public CounterSystem System = CounterSystem.Symbolic;
    public string[] Symbols = Array.Empty<string>();
    public (int Weight, string Symbol)[] AdditiveSymbols = Array.Empty<(int, string)>();
    public int First = 1;
    public string NegativePrefix = "-";
    public string NegativeSuffix = "";
    public string Prefix = "";
    public string Suffix = ". ";
    public string PadSymbol = "";
    public string Fallback = "decimal";
    public (long Lo, long Hi)[]? Range; // null = unbounded, else descriptor order
    public int PadLength;
    public string[] ChineseMarkers = Array.Empty<string>();
    // The informal variant of the chinese and korean algorithms (spec §7.4.7).
    public bool ChineseInformal;
    // The map the fallback chain resolves through; null means the predefined map.
    internal CounterStyles? Owner;

    // Maximum length of a generated representation (and of the pad length): past this the
    // style defers to its fallback rather than ballooning.
    private const int MaxLength = 120;
    private const int MaxFallbackDepth = 8;

    public CounterStyle Clone() => (CounterStyle)MemberwiseClone();

    // The counter() glyph: prefix + Represent(value) + suffix (spec §6.2/§10).
    public string MarkerText(int value) => Prefix + Represent(value) + Suffix;

    // Represent per §8.2/§8.4: a style that cannot answer for a value delegates to its fallback;
    // the terminal fallback (or a fallback cycle) yields plain ASCII decimal.
    public string Represent(int value) => Represent(value, 0);

    private string Represent(int value, int depth)
    {
        var negative = value < 0 && UsesNegative;
        // Negation happens in long, so int.MinValue becomes 2147483648 without overflowing. When
        // the sign is not used, a negative value reaches the system unchanged and usually fails
        // there.
        var v = negative ? -(long)value : value;
        // The pad-length guard keeps an absurd pad length from producing a huge string. The style
        // defers to its fallback instead.
        if (PadLength <= MaxLength && InRange(value)
            && TryInitial(v, out var rep))
        {
            // Padding (§8.6): pad symbols prepend until the marker reaches the pad length,
            // counted in symbols/graphemes, the sign pair included.
            if (PadLength > 0)
            {
                var current = Graphemes(rep) + (negative ? Graphemes(NegativePrefix) + Graphemes(NegativeSuffix) : 0);
                if (current < PadLength && PadSymbol.Length > 0)
                    rep = string.Concat(Enumerable.Repeat(PadSymbol, PadLength - current)) + rep;
            }
            return negative ? NegativePrefix + rep + NegativeSuffix : rep;
        }
        if (depth >= MaxFallbackDepth)
            return value.ToString(CultureInfo.InvariantCulture);
        // A fallback name is resolved on every call. An unknown name is handled by Get, and
        // MaxFallbackDepth bounds longer cycles.
        var fb = (Owner ?? CounterStyles.Predefined).Get(Fallback);
        // A style that falls back to itself would loop forever, so it goes straight to invariant
        // decimal instead.
        return ReferenceEquals(fb, this) ? value.ToString(CultureInfo.InvariantCulture) : fb.Represent(value, depth + 1);
    }

    // Text elements of an already-represented symbol (padding counts grapheme clusters, §8.6).
    private static int Graphemes(string s) => s.Length == 0 ? 0 : new StringInfo(s).LengthInTextElements;

    // Systems where a leading '-' applies to negative values; cyclic, fixed and hebrew use
    // the fallback instead (spec §8.4/§8.5).
    private bool UsesNegative => System is CounterSystem.Numeric or CounterSystem.Alphabetic
        or CounterSystem.Symbolic or CounterSystem.Additive or CounterSystem.Chinese
        or CounterSystem.Korean or CounterSystem.Ethiopic;

    private bool InRange(int value)
    {
        if (Range == null)
        {
            // Implicit ranges (§8.1): alphabetic, symbolic and ethiopic-numeric [1,inf);
            // additive [0,inf); everything else unbounded.
            return System switch
            {
                CounterSystem.Alphabetic or CounterSystem.Symbolic => value >= 1,
                CounterSystem.Additive => value >= 0,
                CounterSystem.Ethiopic => value >= 1,
                _ => true,
            };
        }
        foreach (var (lo, hi) in Range)
        {
            if (value >= lo && value <= hi)
                return true;
        }
        return false;
    }

    private bool TryInitial(long v, out string text)
    {
        text = "";
        var n = Symbols.Length;
        switch (System)
        {
            case CounterSystem.Cyclic:
                if (n == 0) return false;
                // The double modulo keeps the index non-negative for v < 1. With 3 symbols, v = 0
                // gives ((-1 % 3) + 3) % 3 = 2, the last symbol.
                text = Symbols[(int)(((v - 1) % n + n) % n)];
                return true;
            case CounterSystem.Fixed:
                {
                    var d = v - First;
                    if (d < 0 || d >= n) return false;
                    text = Symbols[(int)d];
                    return true;
                }
            case CounterSystem.Symbolic:
                {
                    if (v < 1 || n == 0) return false;
                    // Each full pass over the symbols adds one more copy. With 3 symbols, v = 5
                    // gives count 2 and symbol index 1, so the second symbol is written twice.
                    var count = (v - 1) / n + 1;
                    var sym = Symbols[(int)((v - 1) % n)];
                    // The length check comes before the concatenation, so a huge value fails fast
                    // and no oversized string is built.
                    if (count * sym.Length > MaxLength) return false;
                    text = string.Concat(Enumerable.Repeat(sym, (int)count));
                    return true;
                }
            case CounterSystem.Alphabetic:
                {
                    if (v < 1 || n < 2) return false;
                    var sb = new List<string>();
                    while (v > 0)
                    {
                        // The decrement makes this bijective base-n, with no zero digit. With
                        // a..z, 27 becomes "aa", not "ba".
                        v--;
                        sb.Add(Symbols[(int)(v % n)]);
                        v /= n;
                    }
                    sb.Reverse();
                    text = string.Concat(sb);
                    return true;
                }
            case CounterSystem.Numeric:
                {
                    if (n < 2) return false;
                    // Zero needs its own case because the loop below emits nothing for it.
                    if (v == 0) { text = Symbols[0]; return true; }
                    var sb = new List<string>();
                    while (v > 0)
                    {
                        sb.Add(Symbols[(int)(v % n)]);
                        v /= n;
                    }
                    sb.Reverse();
                    text = string.Concat(sb);
                    return true;
                }
            case CounterSystem.Additive:
                return TryAdditive(v, out text);
            case CounterSystem.Chinese:
                return TryChinese(v, out text);
            case CounterSystem.Korean:
                return TryKorean(v, out text);
            case CounterSystem.Hebrew:
                return TryHebrew(v, out text);
            case CounterSystem.Ethiopic:
                return TryEthiopic(v, out text);
            default:
                return false;
        }
    }

    private bool TryAdditive(long v, out string text)
    {
        text = "";
        if (v == 0)
        {
            foreach (var (w, s) in AdditiveSymbols)
            {
                if (w == 0) { text = s; return true; }
            }
            return false;
        }
        var sb = new StringBuilder();
        foreach (var (w, s) in AdditiveSymbols)
        {
            // Weights are taken in declaration order, largest first by convention. A weight above
            // the remainder is skipped, and a zero weight would divide by zero.
            if (w == 0 || w > v) continue;
            var count = v / w;
            // The length limit is checked before appending, which also bounds how long the loop
            // below runs.
            if (sb.Length + count * s.Length > MaxLength)
                return false;
            for (long i = 0; i < count; i++)
                sb.Append(s);
            v -= count * w;
            if (v == 0) { text = sb.ToString(); return true; }
        }
        // A leftover remainder means the weights cannot sum to the value, for example when there
        // is no weight of 1, so the fallback answers instead.
        return false;
    }

    private bool TryChinese(long v, out string text)
    {
        text = "";
        // §8.4: the finitary algorithm needs exactly 10 digits and 5 markers; anything else
        // delegates to the fallback.
        if (Symbols.Length != 10 || ChineseMarkers.Length != 5)
            return false;
        if (v == 0) { text = Symbols[0]; return true; }
        var sb = new StringBuilder();
        var started = false;
        var sawGroup = false;
        for (var pos = 2; pos >= 0; pos--)
        {
            // The group index pos counts 4-digit groups from the most significant one. For v =
            // 123456789, pos 2 gives 1, pos 1 gives 2345, and pos 0 gives 6789.
            var g = (int)(v / Pow10(4 * pos) % 10000);
            // Anything at or above 10^12 cannot be expressed with three groups.
            if (pos == 2 && v / Pow10(8) >= 10000) return false; // digit limit: too long
            // An empty group met after output has started is recorded, so the next non-empty group
            // is preceded by a single zero digit.
            if (g == 0) { sawGroup |= started; continue; }
            if (started)
            {
                // Digit 0 needed only when the previous group was empty and this group is < 1000.
                if (sawGroup || g < 1000) sb.Append(Symbols[0]);
            }
            ChineseGroup(sb, g, leading: !started);
            // Markers 3 and 4 are the group markers for 10^4 and 10^8. Markers 0 to 2 are the
            // in-group 10, 100 and 1000 markers.
            if (pos > 0) sb.Append(ChineseMarkers[2 + pos]);
            started = true; sawGroup = false;
        }
        text = sb.ToString();
        return true;
    }

    // Mandarin: [D <1000 marker> [D <100 marker>] [D <10 marker> [D]]] (spec §2.2/§8.4).
    private void ChineseGroup(StringBuilder sb, int g, bool leading)
    {
        // The top index is the position of the highest non-zero digit. This loop stops because
        // callers only pass g > 0.
        var top = 3;
        while (g / (int)Pow10(top) == 0) top--;
        var zero = false;
        for (var i = top; i >= 0; i--)
        {
            var d = g / (int)Pow10(i) % 10;
            if (d == 0) { zero = true; continue; }
            // A run of internal zero digits collapses to one zero symbol, and trailing zeros emit
            // nothing. For example, 1001 gives D1 marker D0 D1.
            if (zero) { sb.Append(Symbols[0]); zero = false; }
            // Implementations MAY omit the initial 一 before a 十 marker (spec §8.4); the
            // informal variant does so for a leading two-digit group.
            if (!(ChineseInformal && leading && i == 1 && d == 1 && top == 1))
                sb.Append(Symbols[d]);
            if (i > 0) sb.Append(ChineseMarkers[i - 1]);
        }
    }

    private bool TryKorean(long v, out string text)
    {
        text = "";
        if (Symbols.Length != 10 || ChineseMarkers.Length != 5)
            return false;
        if (v == 0) { text = Symbols[0]; return true; }
        // Unlike the chinese system, this has no leading-group limit check inside the loop. Values
        // of 10^12 and above are rejected up front.
        if (v / Pow10(8) >= 10000) return false;
        var sb = new StringBuilder();
        for (var pos = 2; pos >= 0; pos--)
        {
            var g = (int)(v / Pow10(4 * pos) % 10000);
            if (g == 0) continue;
            // Groups are separated by a space. A group of zero contributes nothing, including its
            // marker.
            if (sb.Length > 0) sb.Append(' ');
            for (var i = 3; i >= 0; i--)
            {
                var d = g / (int)Pow10(i) % 10;
                if (d == 0) continue;
                // The informal variant omits 일 before any marker (spec §7.4.7).
                if (!(ChineseInformal && d == 1 && (i > 0 || pos > 0)))
                    sb.Append(Symbols[d]);
                if (i > 0) sb.Append(ChineseMarkers[i - 1]);
            }
            if (pos > 0) sb.Append(ChineseMarkers[2 + pos]);
        }
        text = sb.ToString();
        return true;
    }

    // Hebrew numerals: standard (geresh) form, 1..999999 (spec §8.4); alef-bet additive sums.
    private bool TryHebrew(long v, out string text)
    {
        text = "";
        // This path returns before any range check inside the method, so a zero value within range
        // always yields this word.
        if (v == 0) { text = "אפס"; return true; } // §8.5 special representation for 0
        if (v > 999999) return false;
        var thousands = v / 1000;
        var rest = v % 1000;
        string t = "", r = "";
        // Both halves reuse this style's additive table. The thousands part is written with the
        // same letters, followed by a geresh.
        if (thousands > 0 && !TryAdditive(thousands, out t)) return false;
        if (rest > 0 && !TryAdditive(rest, out r)) return false;
        text = (thousands > 0 ? t + "׳" : "") + r;
        return true;
    }

    // Ethiopic numerals: decimal digit pairs from most to least significant, odd-position pairs
    // followed by ፻ and even-position pairs (except the last) by ፼ (spec §8.4).
    private static bool TryEthiopic(long v, out string text)
    {
        text = "";
        if (v < 1) return false;
        if (v == 1) { text = "፩"; return true; }
        // Decimal pairs, least significant first.
        var pairs = new List<int>();
        // The loop collects pairs from least significant upward. For 12345 it gives pairs 45, 23,
        // 1, with pairs.Count equal to 3.
        for (var x = v; x > 0; x /= 100) pairs.Add((int)(x % 100));
        var sb = new StringBuilder();
        for (var i = pairs.Count - 1; i >= 0; i--)
        {
            var p = pairs[i];
            // Here i is the pair index from the least significant end. Odd indexes carry ፻ and
            // even indexes above 0 carry ፼.
            var hundred = i % 2 == 1; // the 100-multiplier applies to odd-position pairs
            // A pair equal to 1 is left out when it is the leading pair or when it carries ፻. Zero
            // pairs write no digits.
            if (!(p == 0 || (p == 1 && (i == pairs.Count - 1 || hundred))))
            {
                // This relies on the Ethiopic tens and units letters forming contiguous code-point
                // runs, so offsets from ፲ and ፩ select the digit.
                if (p >= 10) sb.Append((char)('፲' + p / 10 - 1)); // tens 10..90 = ፲..፺
                if (p % 10 > 0) sb.Append((char)('፩' + p % 10 - 1)); // units ፩..፱
            }
            if (hundred && p != 0) sb.Append('፻');
            else if (!hundred && i > 0) sb.Append('፼');
        }
        text = sb.ToString();
        return true;
    }

    // 10^n as long.
    internal static long Pow10(int n)
    {
        long p = 1;
        // The result overflows silently past n = 18. The callers shown use n of at most 8.
        for (var i = 0; i < n; i++) p *= 10;
        return p;
    }
}
