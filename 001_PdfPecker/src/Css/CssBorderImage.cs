using System.Globalization;

namespace PdfPecker.Css;

/// <summary>
/// The border-image shorthand and the values of its longhands: slice, width, outset and repeat.
/// Side lists follow the margin pattern (one to four values: top, right, bottom, left).
/// </summary>
internal static class CssBorderImage
{
    /// <summary>The longhands the shorthand sets (and the border shorthand resets).</summary>
    public static readonly string[] Longhands =
    [
        "border-image-source", "border-image-slice", "border-image-width",
        "border-image-outset", "border-image-repeat",
    ];

    /// <summary>
    /// Splits <c>&lt;source&gt; || &lt;slice&gt; [/ &lt;width&gt;? [/ &lt;outset&gt;]?]? || &lt;repeat&gt;</c>
    /// into its longhands; an omitted part is reset to its initial value.
    /// </summary>
    public static void ExpandShorthand(string value, Action<string, string> add)
    {
        string source = "none";
        var slice = new List<string>();
        var width = new List<string>();
        var outset = new List<string>();
        var repeat = new List<string>();
        // 0: slice, 1: width (after the first slash), 2: outset (after the second).
        int part = 0;
        foreach (var token in CssParser.Tokens(CssBackground.SpaceSlashes(value)))
        {
            var t = token.ToLowerInvariant();
            if (t == "/") { if (part < 2) part++; continue; }
            if (t == "none" || t.StartsWith("url(", StringComparison.Ordinal) || t.Contains("gradient(", StringComparison.Ordinal)
                || t.StartsWith("image-set(", StringComparison.Ordinal) || t.StartsWith("-webkit-image-set(", StringComparison.Ordinal))
                source = token;
            else if (RepeatKeyword(t) is not null) repeat.Add(t);
            else (part == 0 ? slice : part == 1 ? width : outset).Add(t);
        }
        add("border-image-source", source);
        add("border-image-slice", slice.Count > 0 ? string.Join(" ", slice) : "initial");
        add("border-image-width", width.Count > 0 ? string.Join(" ", width) : "initial");
        add("border-image-outset", outset.Count > 0 ? string.Join(" ", outset) : "initial");
        add("border-image-repeat", repeat.Count > 0 ? string.Join(" ", repeat) : "initial");
    }

    /// <summary>
    /// border-image-slice: one to four non-negative numbers (image pixels) or percentages, and
    /// the <c>fill</c> keyword before or after them. Null when the value is invalid.
    /// </summary>
    public static (BorderImageValue[] Sides, bool Fill)? Slice(string lower)
    {
        var values = new List<BorderImageValue>(4);
        bool fill = false;
        var tokens = CssParser.Tokens(lower);
        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            if (t == "fill")
            {
                // fill comes once, and only at either end of the numbers.
                if (fill || (values.Count > 0 && i != tokens.Count - 1)) return null;
                fill = true;
                continue;
            }
            if (values.Count == 4) return null;
            if (t.EndsWith('%') && Number(t[..^1]) is { } percent && percent >= 0)
                values.Add(BorderImageValue.Of(new Length(percent, LengthUnit.Percent)));
            else if (Number(t) is { } number && number >= 0)
                values.Add(BorderImageValue.Of(number));
            else
                return null;
        }
        return values.Count == 0 ? null : (Sides(values), fill);
    }

    /// <summary>
    /// border-image-width (or, with <paramref name="outset"/>, border-image-outset): one to four
    /// numbers (multiples of the border width) or lengths; widths also take percentages and
    /// <c>auto</c>. A negative length makes the value invalid; null then.
    /// </summary>
    public static BorderImageValue[]? Widths(string lower, bool outset, float em, float rem, float vw, float vh)
    {
        var tokens = CssParser.Tokens(lower);
        if (tokens.Count is < 1 or > 4) return null;
        var values = new List<BorderImageValue>(4);
        foreach (var t in tokens)
        {
            if (Number(t) is { } number)
            {
                values.Add(BorderImageValue.Of(number));
                continue;
            }
            if (outset && t == "auto") return null;
            if (!StyleResolver.TryParseLength(t, em, rem, out Length length, vw, vh)
                || (outset && length.IsPercent) || (!length.IsAuto && length.Unit != LengthUnit.Calc && length.Value < 0))
                return null;
            values.Add(BorderImageValue.Of(length));
        }
        return Sides(values);
    }

    /// <summary>border-image-repeat: one keyword for both axes, or one per axis.</summary>
    public static (BorderImageRepeat X, BorderImageRepeat Y)? Repeat(string lower)
    {
        var tokens = CssParser.Tokens(lower);
        if (tokens.Count == 1)
            return RepeatKeyword(tokens[0]) is { } both ? (both, both) : null;
        return tokens.Count == 2 && RepeatKeyword(tokens[0]) is { } x && RepeatKeyword(tokens[1]) is { } y
            ? (x, y)
            : null;
    }

    private static BorderImageRepeat? RepeatKeyword(string t) => t switch
    {
        "stretch" => BorderImageRepeat.Stretch,
        "repeat" => BorderImageRepeat.Repeat,
        "round" => BorderImageRepeat.Round,
        "space" => BorderImageRepeat.Space,
        _ => null,
    };

    private static float? Number(string t)
        => float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) && float.IsFinite(v) ? v : null;

    // One to four values spread over top, right, bottom and left.
    private static BorderImageValue[] Sides(List<BorderImageValue> v) => v.Count switch
    {
        1 => [v[0], v[0], v[0], v[0]],
        2 => [v[0], v[1], v[0], v[1]],
        3 => [v[0], v[1], v[2], v[1]],
        _ => [v[0], v[1], v[2], v[3]],
    };
}
