using System;
using System.Collections.Generic;

namespace PdfPecker.Fonts;

// A loaded text font: per-character advances and, when it has them, kerning. Line metrics are
// em fractions scaled by the point size.
internal abstract class TextFont
{
    /// <summary>
    /// Ascent is positive and Descent negative, both as fractions of the em; LineGap is extra space
    /// below.
    /// </summary>
    public float Ascent, Descent, LineGap;              // em fractions

    // Line metrics are held to a 0.75pt grid.
    private const float Px = 0.75f;

    /// <summary>Width of code units <c>[start, start + length)</c> of <paramref name="s"/> in
    /// font units.</summary>
    public abstract int MeasureUnits(string s, int start, int length);

    /// <summary>Advance width of <paramref name="c"/> at <paramref name="size"/>.</summary>
    public abstract float CharWidth(char c, float size);

    /// <summary>Width of <paramref name="s"/> whole units, at <paramref name="size"/> points.</summary>
    public float Measure(string s, float size) => MeasureUnits(s, 0, s.Length) * size / 1000f;

    /// <summary>Whether the font carries kerning.</summary>
    public virtual bool HasKerning => false;

    /// <summary>Kern adjustment for an adjacent UTF-16 unit pair, in units (negative pulls
    /// together); zero where the font has none.</summary>
    public virtual int KernUnits(int left, int right) => 0;

    /// <summary>The font with ligatures disabled; fonts without ligatures answer
    /// themselves.</summary>
    public virtual TextFont WithoutLigatures() => this;

    /// <summary>The font with kerning disabled; fonts without kerning answer
    /// themselves.</summary>
    public virtual TextFont WithoutKerning() => this;

    /// <summary>A font metric in font units; zero when the font has no such metric.</summary>
    public virtual float Metric(FontMetric metric) => 0f;

    /// <summary>Whether the font carries the given features.</summary>
    public virtual bool Supports(string features) => false;

    /// <summary>The font with the given features applied; fonts without shaped tables answer
    /// themselves.</summary>
    public virtual TextFont WithFeatures(string features) => this;

    /// <summary>Rounds a length in points to the nearest step of the 0.75pt grid.</summary>
    private static float RoundPx(float pt) => MathF.Floor(pt / Px + 0.5f) * Px;

    /// <summary>Ascent and positive descent for a font at <paramref name="size"/>, rounded to
    /// the grid.</summary>
    public void LineMetrics(float size, out float ascent, out float descent)
    {
        // Descent is negative in the font, so it is negated to give a positive depth.
        ascent = RoundPx(Ascent * size);
        // Rounding half up on the grid: a 0.6pt descent is 0.8 steps, floor(1.3) = 1, so 0.75pt.
        descent = RoundPx(-Descent * size);
    }

    /// <summary>Normal line height (no leading): the sum of ascent, descent and line gap, each
    /// rounded to the grid.</summary>
    public float NormalLineHeight(float size) => RoundPx(Ascent * size) + RoundPx(-Descent * size) + RoundPx(LineGap * size);

    /// <summary>Splits <paramref name="text"/> into runs by font; by default the whole text is
    /// one run under this font.</summary>
    public virtual void Split(string text, List<FontRun> runs) => runs.Add(new FontRun(this, 0, text.Length));
}

/// <summary>Units <c>[Start, Start + Length)</c> of a text under one resolved font.</summary>
internal readonly struct FontRun(TextFont font, int start, int length)
{
    /// <summary>The resolved font.</summary>
    public readonly TextFont Font = font;
    /// <summary>The first UTF-16 unit the font covers.</summary>
    public readonly int Start = start;
    /// <summary>The number of UTF-16 units the font covers.</summary>
    public readonly int Length = length;
}
