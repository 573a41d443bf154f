using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using PdfPecker.Text;

namespace PdfPecker.Fonts;

/// <summary>Routes each codepoint to the first font that maps it, so a character with no home in the
/// base font is measured and shaped in the fallback that draws it instead of as .notdef.</summary>
internal sealed class FontChain : TextFont
{
    private readonly TextFont _primary;
    private readonly Func<int, Func<TextFont, bool>?, TextFont?> _fallback;
    private readonly Dictionary<int, TextFont> _picked = [];
    private FontChain? _withoutLigatures;
    private FontChain? _withoutKerning;
    // Bounded so a stream of distinct features cannot grow this without limit.
    private const int MaxVariants = 64;
    private ConcurrentDictionary<string, FontChain>? _variants;

    public FontChain(TextFont primary, Func<int, Func<TextFont, bool>?, TextFont?> fallback)
    {
        _primary = primary;
        _fallback = fallback;
        Ascent = primary.Ascent;
        Descent = primary.Descent;
        LineGap = primary.LineGap;
    }

    /// <summary>The base font; fallbacks carry the other codepoints.</summary>
    public TextFont Primary => _primary;

    /// <summary>
    /// Fonts other than embedded ones are treated as standard fonts, which cover only what they can
    /// encode in the BMP.
    /// </summary>
    private static bool Covers(TextFont f, int cp) =>
        f is EmbeddedFont e ? e.Covers(cp) : cp < 0x10000 && StandardFont.CanEncode((char)cp);

    private static int Units(TextFont f, int cp) =>
        f is EmbeddedFont e ? e.CharUnits(cp) : ((StandardFont)f).CharUnits((char)cp);

    // Emoji sequences span codepoints that belong together: tag characters, skin-tone modifiers,
    // joiners, whatever follows a ZWJ, regional indicator pairs and marks. Keeping each cluster in
    // one font is what lets the fallback's own GSUB render it.
    private static bool StaysInRun(int previous, int cp) =>
        cp >= 0x300 && (cp is >= 0xE0020 and <= 0xE007F or >= 0x1F3FB and <= 0x1F3FF or 0x200C or 0x200D
            || previous == 0x200D
            || IsRegionalIndicator(previous) && IsRegionalIndicator(cp)
            || UnicodeTables.IsMark(cp));

    private static bool IsRegionalIndicator(int cp) => cp >= 0x1F1E6 && cp <= 0x1F1FF;

    /// <summary>The font for the cluster at <paramref name="i"/> and the index after it.</summary>
    private TextFont Next(string s, int i, int end, TextFont? current, ref int previous, out int next)
    {
        int cp = s[i];
        next = i + 1;
        if (char.IsHighSurrogate(s[i]) && next < end && char.IsLowSurrogate(s[next]))
            cp = char.ConvertToUtf32(s[i], s[next++]);

        // A codepoint that continues the current cluster stays in the current font if that font
        // covers it.
        bool continues = current != null && StaysInRun(previous, cp);
        // When the next codepoint joins this one, the whole grapheme cluster is tried in one font:
        // the head's font first, then any fallback that maps every part.
        if (!continues && next < end && StaysInRun(cp, CodePointAt(s, next, end)))
        {
            int clusterEnd = i + StringInfo.GetNextTextElementLength(s.AsSpan(i, end - i));
            TextFont head = Pick(cp);
            // Only clusters longer than the single codepoint already read are worth grouping.
            if (clusterEnd > next)
            {
                TextFont? whole = CoversAll(head, s, i, clusterEnd)
                    ? head
                    : _fallback(cp, f => CoversAll(f, s, i, clusterEnd));
                if (whole != null)
                {
                    previous = CodePointBefore(s, clusterEnd);
                    next = clusterEnd;
                    return whole;
                }
            }
        }

        previous = cp;
        return continues && Covers(current!, cp) ? current! : Pick(cp);
    }

    private static int CodePointAt(string s, int i, int end) =>
        char.IsHighSurrogate(s[i]) && i + 1 < end && char.IsLowSurrogate(s[i + 1])
            ? char.ConvertToUtf32(s[i], s[i + 1]) : s[i];

    private static int CodePointBefore(string s, int end) =>
        end >= 2 && char.IsLowSurrogate(s[end - 1]) && char.IsHighSurrogate(s[end - 2])
            ? char.ConvertToUtf32(s[end - 2], s[end - 1]) : s[end - 1];

    /// <summary>Whether <paramref name="f"/> maps every codepoint in <c>[start, end)</c>,
    /// ignoring default-ignorables.</summary>
    private static bool CoversAll(TextFont f, string s, int start, int end)
    {
        for (int i = start; i < end;)
        {
            int cp = CodePointAt(s, i, end);
            if (!UnicodeTables.IsDefaultIgnorable(cp) && !Covers(f, cp))
                return false;
            i += cp >= 0x10000 ? 2 : 1;
        }
        return true;
    }

    /// <summary>The font that draws <paramref name="cp"/>.</summary>
    /// <remarks>Control characters always stay with the primary font.</remarks>
    public TextFont Pick(int cp)
    {
        // Control characters and anything the primary maps never consult the cache or the
        // fallback.
        if (cp < 0x20 || Covers(_primary, cp))
            return _primary;
        if (_picked.TryGetValue(cp, out TextFont? f))
            return f;
        // A codepoint no fallback covers is remembered as the primary's, so the lookup is not
        // repeated.
        f = _fallback(cp, null) ?? _primary;
        _picked[cp] = f;
        return f;
    }

    public override int MeasureUnits(string s, int start, int length)
    {
        int units = 0, runStart = start, runEnd = start + length, previous = 0;
        TextFont? run = null;
        for (int i = start; i < runEnd;)
        {
            int clusterIndex = i;
            TextFont next = Next(s, i, runEnd, run, ref previous, out int clusterEnd);
            // A font change closes the previous run; each run is measured by its own font so its
            // ligatures and kerning apply.
            if (next != run)
            {
                if (run != null)
                    units += run.MeasureUnits(s, runStart, clusterIndex - runStart);
                run = next;
                runStart = clusterIndex;
            }
            i = clusterEnd;
        }
        if (run != null)
            units += run.MeasureUnits(s, runStart, runEnd - runStart);
        return units;
    }

    public override float CharWidth(char c, float size) => Units(Pick(c), c) * size / 1000f;

    public override bool HasKerning => _primary.HasKerning;

    public override TextFont WithoutLigatures() =>
        _withoutLigatures ??= new FontChain(_primary.WithoutLigatures(),
            (cp, accept) => _fallback(cp, accept)?.WithoutLigatures());

    public override TextFont WithoutKerning() =>
        _withoutKerning ??= new FontChain(_primary.WithoutKerning(),
            (cp, accept) => _fallback(cp, accept)?.WithoutKerning());

    public override float Metric(FontMetric metric) => _primary.Metric(metric);

    public override bool Supports(string features) => _primary.Supports(features);

    /// <summary>Each fallback shaped too, so runs the primary font didn't cover keep the features.</summary>
    public override TextFont WithFeatures(string? features)
    {
        var cache = LazyInitializer.EnsureInitialized(ref _variants, () => new ConcurrentDictionary<string, FontChain>());
        if (cache.TryGetValue(features!, out FontChain? existing))
            return existing;
        // Once MaxVariants distinct feature strings are cached, further new ones return this chain
        // without features.
        return cache.Count >= MaxVariants ? this
            : cache.GetOrAdd(features!, f => new FontChain(_primary.WithFeatures(f), (cp, accept) => _fallback(cp, accept)?.WithFeatures(f)));
    }

    public override int KernUnits(int left, int right)
    {
        // Pair kerning only between characters one font draws.
        TextFont next = Pick(left);
        // Kerning across a font change would mix two fonts' tables, so such pairs add nothing.
        return ReferenceEquals(next, Pick(right)) ? next.KernUnits(left, right) : 0;
    }

    /// <summary>Splits text into runs at font boundaries.</summary>
    public override void Split(string text, List<FontRun> runs)
    {
        TextFont? run = null;
        int start = 0;
        for (int i = 0, previous = 0; i < text.Length;)
        {
            int clusterIndex = i;
            TextFont next = Next(text, i, text.Length, run, ref previous, out int clusterEnd);
            if (next != run)
            {
                if (run != null)
                    runs.Add(new FontRun(run, start, clusterIndex - start));
                run = next;
                start = clusterIndex;
            }
            i = clusterEnd;
        }
        if (run != null)
            runs.Add(new FontRun(run, start, text.Length - start));
    }
}
