/*
 * Adapts an embedded font program into a TextFont. It turns the program's vertical metrics into
 * fractions of an em, and measures text in thousandths of an em from a per-character width table
 * plus pair kerning. It shapes text either through ComplexShaper or through a per-character glyph
 * mapping with optional ligature substitution. Views without ligatures, without kerning, or with a
 * feature set applied are separate EmbeddedFont instances built by the private copy constructors
 * and cached on the source font, each keeping that font's vertical metrics. Measuring tries three
 * paths in a fixed order: complex shaping, ligature-aware shaping, then the plain width-table sum.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using PdfPecker.Text;

namespace PdfPecker.Fonts;

/// <summary>A font backed by a font program that is embedded in the document.</summary>
internal sealed class EmbeddedFont : TextFont
{
    public readonly FontProgram Program;
    public readonly bool SyntheticBold;
    public readonly bool SyntheticItalic;
    /// <summary>
    /// Advance per BMP code unit in thousandths of an em, indexed directly by the char value.
    /// </summary>
    private readonly short[] _widths;
    /// <summary>
    /// Null places no limit on coverage; otherwise Covers also requires the codepoint to fall
    /// inside it.
    /// </summary>
    private readonly UnicodeRange? _range;
    /// <summary>
    /// Null means ligatures are off for this view; the copy constructors clear it to disable them.
    /// </summary>
    private readonly Ligatures _ligatures;
    /// <summary>
    /// Lazily built views returned by WithoutLigatures and WithoutKerning, so repeated calls reuse
    /// one instance.
    /// </summary>
    private EmbeddedFont? _withoutLigatures;
    private EmbeddedFont? _withoutKerning;
    /// <summary>
    /// Set only by the copy constructors; when true, HasKerning is false and KernUnits returns 0.
    /// </summary>
    private bool _noKerning;
    /// <summary>
    /// Cache of shaped views keyed by feature string, created on first use by WithFeatures.
    /// </summary>
    private ConcurrentDictionary<string, TextFont>? _variants;

    /// <summary><paramref name="range"/> limits the codepoints this font covers; <paramref name="metrics"/>,
    /// when given, supplies the vertical metrics instead of the program.</summary>
    public EmbeddedFont(
        FontProgram program, bool syntheticBold, bool syntheticItalic,
        UnicodeRange? range = null, TextFont? metrics = null)
    {
        Program = program;
        SyntheticBold = syntheticBold;
        SyntheticItalic = syntheticItalic;
        _range = range;
        _widths = program.CharWidths;
        _ligatures = program.Ligatures;
        // Program metrics are in font units, and dividing by units-per-em gives em fractions: an
        // ascender of 1638 with 2048 units per em yields about 0.8.
        float upem = program.UnitsPerEm;
        Ascent = program.LineAscender / upem;
        // The descender is made negative whatever sign the program stores, and a negative line gap
        // counts as zero.
        Descent = -Math.Abs(program.LineDescender) / upem;
        LineGap = Math.Max(0, program.LineGapUnits) / upem;
        // A total height of 0.01 em or less is treated as unusable and replaced by an 0.8 above,
        // 0.2 below split.
        if (Ascent - Descent <= 0.01f)
        {
            Ascent = 0.8f;
            Descent = -0.2f;
        }
        if (metrics != null)
        {
            // Another font's metrics override the program's when supplied
            Ascent = metrics.Ascent;
            Descent = metrics.Descent;
            LineGap = metrics.LineGap;
        }
    }

    /// <summary>True when the range allows <paramref name="codePoint"/> and the program maps it.</summary>
    public bool Covers(int codePoint) =>
        (_range == null || _range.Contains(codePoint)) && Program.GlyphId(codePoint) != 0;

    /// <summary>
    /// BMP codepoints read the width table; others map to a glyph and take the program's advance
    /// for it in thousandths of an em.
    /// </summary>
    public int CharUnits(int codePoint) =>
        (uint)codePoint < 65536 ? _widths[codePoint] : Program.Advance1000(Program.GlyphId(codePoint));

    public override bool HasKerning => !_noKerning && Program.Kerning != null;
    /// <summary>
    /// Takes codepoints, not glyph ids, and maps both to glyphs before looking up the pair.
    /// </summary>
    public override int KernUnits(int left, int right) =>
        _noKerning ? 0 : Program.Kern1000(Program.GlyphId(left), Program.GlyphId(right));

    /// <summary>
    /// Runs the main constructor without a metrics font, then copies the source's vertical metrics
    /// over the recomputed ones, so an override given to the source survives into the view.
    /// </summary>
    private EmbeddedFont(EmbeddedFont font, bool ligatures, bool kerning)
        : this(font.Program, font.SyntheticBold, font.SyntheticItalic, font._range)
    {
        Ascent = font.Ascent;
        Descent = font.Descent;
        LineGap = font.LineGap;
        if (!ligatures)
            _ligatures = null;
        _noKerning = !kerning;
    }

    /// <summary>
    /// Returns this when ligatures are already off; the new view keeps the current kerning setting.
    /// </summary>
    public override TextFont WithoutLigatures() =>
        _ligatures == null ? this : _withoutLigatures ??= new EmbeddedFont(this, false, !_noKerning);

    /// <summary>
    /// Returns this when kerning is already off or the program has none; the new view keeps the
    /// current ligature setting.
    /// </summary>
    public override TextFont WithoutKerning() =>
        _noKerning || Program.Kerning == null ? this : _withoutKerning ??= new EmbeddedFont(this, _ligatures != null, false);

    public override float Metric(FontMetric metric)
    {
        float upem = Program.UnitsPerEm;
        // Heights and the underline position are scaled by units-per-em, with the underline sign
        // flipped. The zero and 0x6C34 widths are that glyph's advance, or 0 when the program
        // lacks it. EmDescent passes through unscaled, and any other metric is 0.
        return metric switch
        {
            FontMetric.XHeight => Program.XHeight / upem,
            FontMetric.CapHeight => Program.CapHeight / upem,
            FontMetric.ZeroWidth => (Program.GlyphId('0') is var zero && zero > 0) ? Program.Advance(zero) / upem : 0,
            FontMetric.IdeographWidth => (Program.GlyphId(0x6C34) is var cjk && cjk > 0) ? Program.Advance(cjk) / upem : 0,
            FontMetric.UnderlinePosition => -Program.UnderlinePosition / upem,
            FontMetric.EmDescent => Program.EmDescent,
            _ => 0,
        };
    }

    /// <summary>
    /// A feature string counts as supported only when applying it yields a different program
    /// object.
    /// </summary>
    public override bool Supports(string features) => !ReferenceEquals(Program.WithFeatures(features), Program);

    /// <summary>One shaped view of this font per distinct effective program.</summary>
    public override TextFont WithFeatures(string? features)
    {
        FontProgram shaped = Program.WithFeatures(features);
        // Features that leave the program unchanged return this font itself, so no view is cached
        // for them.
        if (ReferenceEquals(shaped, Program))
            return this;
        // The cache is created thread-safely on first need and keeps one view per feature string.
        // Under contention GetOrAdd may build more than one view but stores only one.
        return LazyInitializer.EnsureInitialized(ref _variants, () => new ConcurrentDictionary<string, TextFont>())
            .GetOrAdd(features!, _ => new EmbeddedFont(this, shaped));
    }

    /// <summary>A shaped view that keeps this one's metrics, kerning and ligature settings.</summary>
    private EmbeddedFont(EmbeddedFont font, FontProgram program)
        : this(program, font.SyntheticBold, font.SyntheticItalic, font._range)
    {
        Ascent = font.Ascent;
        Descent = font.Descent;
        LineGap = font.LineGap;
        if (font._ligatures == null)
            _ligatures = null;
        _noKerning = font._noKerning;
    }

    /// <summary>True when this text needs the sequence shaper rather than per-character mapping.</summary>
    public bool UsesShaper(string s, int start, int length) =>
        Program.ShapedFeatures != null || ComplexShaper.Handles(s, start, length);

    /// <summary>True when measuring or shaping <paramref name="s"/> may apply a ligature.</summary>
    public bool MayLigate(string s, int start, int length)
    {
        // Returns true as soon as any adjacent pair of UTF-16 units maps to glyphs that start a
        // ligature; fewer than two units cannot form one.
        Ligatures? ligatures = _ligatures;
        if (ligatures == null || length < 2)
            return false;
        int prev = Program.GlyphId(s[start]);
        for (int i = start + 1, end = start + length; i < end; i++)
        {
            int gid = Program.GlyphId(s[i]);
            if (ligatures.StartsLigature(prev, gid))
                return true;
            prev = gid;
        }
        return false;
    }

    /// <summary>Shapes <paramref name="s"/> into left-to-right glyphs.</summary>
    public void Shape(string s, int start, int length, List<ShapedGlyph> glyphs) =>
        Shape(s, start, length, glyphs, false);

    /// <summary>As above, returning whether the sequence shaper ran instead.</summary>
    public bool Shape(string s, int start, int length, List<ShapedGlyph> glyphs, bool rtl)
    {
        // Complex text goes wholly to ComplexShaper, and the true return tells the caller so.
        if (UsesShaper(s, start, length))
        {
            ComplexShaper.Shape(Program, s, start, length, rtl, glyphs);
            return true;
        }

        // The per-character path adds one ShapedGlyph per codepoint, recording its source index
        // and its 1 or 2 UTF-16 units.
        glyphs.Clear();
        Ligatures? ligatures = _ligatures;
        bool ligated = false;
        int prev = -1;
        for (int i = start, end = start + length; i < end; i++)
        {
            int ch = s[i];
            int n = 1;
            // A valid surrogate pair becomes one codepoint spanning two units; an unpaired
            // surrogate is mapped on its own.
            if (char.IsHighSurrogate(s[i]) && i + 1 < end && char.IsLowSurrogate(s[i + 1]))
            {
                ch = char.ConvertToUtf32(s[i], s[i + 1]);
                n = 2;
            }
            int gid = Program.GlyphId(ch);
            // Right-to-left text swaps in the glyph of the character's mirror from UnicodeTables,
            // but only when the program maps that mirror.
            if (rtl)
            {
                int mirrored = UnicodeTables.Mirror(ch);
                if (mirrored != ch && Program.GlyphId(mirrored) is var m && m != 0)
                    gid = m;
            }
            // Only records that some adjacent pair may ligate; substitution waits until every
            // glyph is collected, so Apply sees the whole sequence.
            if (ligatures != null && !ligated && prev >= 0 && ligatures.StartsLigature(prev, gid))
                ligated = true;
            glyphs.Add(new ShapedGlyph(gid, i, n));
            prev = gid;
            // Skips the low surrogate already consumed into ch.
            i += n - 1;
        }

        if (ligated)
            ligatures!.Apply(glyphs);
        // False tells the caller the per-character path ran.
        return false;
    }

    public override int MeasureUnits(string s, int start, int length)
    {
        // Complex text and text that may ligate are measured through shaping, so only plain text
        // reaches the table sum below.
        if (UsesShaper(s, start, length))
            return MeasureComplex(s, start, length);
        if (MayLigate(s, start, length))
            return MeasureShaped(s, start, length);
        short[] widths = _widths;
        bool kern = HasKerning;
        int units = 0;
        int prevGid = -1;
        for (int i = start, end = start + length; i < end; i++)
        {
            int ch = s[i];
            // ++i consumes the low surrogate, so the pair is counted once, through CharUnits.
            if (char.IsHighSurrogate(s[i]) && i + 1 < end && char.IsLowSurrogate(s[i + 1]))
            {
                ch = char.ConvertToUtf32(s[i], s[++i]);
                units += CharUnits(ch);
            }
            else
            {
                units += widths[ch];
            }
            // For "AV" with kerning the result is widths['A'] + widths['V'] + KernUnits('A', 'V');
            // pairs are passed as codepoints, which KernUnits maps to glyphs.
            if (kern)
            {
                if (prevGid >= 0)
                    units += KernUnits(prevGid, ch);
                prevGid = ch;
            }
        }
        return units;
    }

    private int MeasureShaped(string s, int start, int length)
    {
        // Reuses this thread's scratch list; Shape clears and refills it, so earlier contents
        // don't matter.
        List<ShapedGlyph> glyphs = t_glyphs ??= [];
        Shape(s, start, length, glyphs);
        bool kern = HasKerning;
        int units = 0;
        int prevGid = -1;
        foreach (ShapedGlyph glyph in glyphs)
        {
            // A glyph from a single UTF-16 unit keeps its width-table value; ligatures and
            // surrogate pairs use the program's advance for the glyph.
            units += glyph.Length == 1 ? _widths[s[glyph.Start]] : Program.Advance1000(glyph.Gid);
            if (kern)
            {
                // Kerning here pairs glyph ids directly, since shaping may have merged characters.
                if (prevGid >= 0)
                    units += Program.Kern1000(prevGid, glyph.Gid);
                prevGid = glyph.Gid;
            }
        }
        return units;
    }

    private int MeasureComplex(string s, int start, int length)
    {
        List<ShapedGlyph> glyphs = t_glyphs ??= [];
        // The direction is guessed from the text itself, because measuring callers do not pass
        // one.
        ComplexShaper.Shape(Program, s, start, length, ComplexShaper.GuessRtl(s, start, length), glyphs);
        float advance = 0;
        foreach (ShapedGlyph glyph in glyphs)
            advance += glyph.Advance;
        // Fractional advances are summed before a single rounding, so per-glyph rounding errors do
        // not accumulate.
        return (int)MathF.Round(advance);
    }

    /// <summary>
    /// One scratch list per thread lets concurrent measuring avoid both sharing a list and
    /// allocating one per call.
    /// </summary>
    [ThreadStatic] private static List<ShapedGlyph>? t_glyphs;

    /// <summary>
    /// Scales thousandths of an em to the font size: a width of 500 at size 12 gives 6.
    /// </summary>
    public override float CharWidth(char c, float size) => _widths[c] * size / 1000f;
}
