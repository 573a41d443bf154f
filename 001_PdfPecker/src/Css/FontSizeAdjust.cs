using System.Globalization;

using PdfPecker.Fonts;

namespace PdfPecker.Css;

/// <summary><c>font-size-adjust</c> (CSS Fonts 4 §7.4): scale the resolved used font size so one
/// metric of the font lands on a target, measured in em.</summary>
/// <remarks>
/// The metrics are the font's own tables. <c>ic-width</c> and <c>ic-height</c> use the same metric
/// (<see cref="FontMetric.IdeographWidth"/>). A font without the named metric keeps the unadjusted
/// size.
/// </remarks>
internal readonly record struct FontSizeAdjust(FontMetric Metric, float Value)
{
    /// <summary>
    /// The ratio is kept within 0.05 to 20: with value 0.5 and metric 0.001, the raw ratio 500 is
    /// clamped to 20.
    /// </summary>
    private const float MinRatio = 0.05f;
    private const float MaxRatio = 20f;

    /// <summary>No adjustment: the used size is the computed one.</summary>
    public bool IsNone => Value <= 0;

    /// <summary>The adjusted size: the computed size times the target value divided by the metric of
    /// <paramref name="font"/>. A font with no such metric keeps the computed size. The ratio is
    /// clamped so a degenerate metric cannot drive a size out of range.</summary>
    public float Apply(float fontSize, TextFont font)
    {
        // A zero or negative metric means the font lacks it, and the size is left as is.
        float metric = IsNone ? 0f : font.Metric(Metric);
        return metric > 0 ? fontSize * Math.Clamp(Value / metric, MinRatio, MaxRatio) : fontSize;
    }

    /// <summary>The property's value grammar: <c>none</c> or <c>[ ex-height | cap-height | ch-width |
    /// ic-width | ic-height ]? [ from-font | <![CDATA[<number [0,∞]>]]> ]</c>,
    /// and <see langword="null"/> on anything else. The value is lowercase and holds no comments.</summary>
    /// <remarks><c>none</c> and <c>from-font</c>, alone or after a metric, yield the default value,
    /// which is no adjustment.</remarks>
    public static FontSizeAdjust? Parse(string lower)
    {
        string[] w = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // More than two words can never match the grammar.
        if (w.Length == 0 || w.Length > 2)
            return null;
        // A lone metric keyword falls through and fails number parsing, so it yields null.
        if (w.Length == 1 && w[0] is "none" or "from-font")
            return default(FontSizeAdjust);

        // A bare number measures against the x-height by default.
        var metric = FontMetric.XHeight;
        string value = w[^1];
        if (w.Length == 2)
        {
            switch (w[0])
            {
                case "ex-height": metric = FontMetric.XHeight; break;
                case "cap-height": metric = FontMetric.CapHeight; break;
                case "ch-width": metric = FontMetric.ZeroWidth; break;
                case "ic-width" or "ic-height": metric = FontMetric.IdeographWidth; break;
                default: return null;
            }
            if (value == "from-font")
                return default(FontSizeAdjust);
        }

        // A value of 0 parses but reads as IsNone, so it means no adjustment.
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
            && float.IsFinite(v) && v >= 0
                ? new FontSizeAdjust(metric, v)
                : null;
    }
}
