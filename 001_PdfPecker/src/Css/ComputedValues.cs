using System.Runtime.CompilerServices;

namespace PdfPecker.Css;

/// <summary>Track size for grid columns and rows.</summary>
internal readonly struct TrackSize
{
    public readonly TrackSizeKind Kind;
    public readonly float Value;
    // Linear calcs carry their own px plus a percent coefficient inside
    // this; the common non-calc case leaves it default.
    private readonly Length _calc;
    public TrackSize(TrackSizeKind kind, float value = 0f)
    { Kind = kind; Value = value; }
    /// <summary>
    /// A calc track is tagged Percent so it resolves through ResolvePercent against the grid's
    /// basis, not as a fixed size.
    /// </summary>
    public TrackSize(Length calc) { Kind = TrackSizeKind.Percent; _calc = calc; }
    public float ResolvePercent(float basis)
        => _calc.Unit == LengthUnit.Calc ? _calc.Resolve(basis) : Value * basis / 100f;
    public bool IsIntrinsic => Kind is TrackSizeKind.Auto or TrackSizeKind.MinContent or TrackSizeKind.MaxContent;
}

/// <summary>Two-tuple for minmax() canonical form.</summary>
internal readonly struct Track
{
    public readonly TrackSize Min;
    public readonly TrackSize Max;
    public Track(TrackSize min, TrackSize max) { Min = min; Max = max; }
}

/// <summary>A full track list with repeat() entries already expanded.</summary>
internal sealed class TrackList
{
    public Track[] Before = Array.Empty<Track>();
    public Track[]? AutoRepeat;
    public Track[] After = Array.Empty<Track>();
    public bool AutoFit;
    public List<(string Name, int Index, bool AfterRepeat)>? LineNames;
    public bool Subgrid;
    // Line-name lists inherited from a parent grid (subgrid axis).
    public List<string[]> SubgridNames = new();
    public List<string[]> SubgridNamesAfter = new();
    public string[][]? SubgridAutoFill;
    /// <summary>
    /// Counts only the fixed lists; auto-fill names are excluded because their repeat count depends
    /// on the line total.
    /// </summary>
    public int SubgridNamedLines => SubgridNames.Count + SubgridNamesAfter.Count;
    /// <summary>Materialise the subgrid line-name lists for a track count.</summary>
    public string[][] SubgridLineNames(int lines)
    {
        var output = new string[lines][];
        var n = 0;
        // The leading names stop at the line count, so a list longer than the grid is cut short
        // rather than overflowing the array.
        foreach (var names in SubgridNames) { if (n >= lines) break; output[n++] = names; }
        if (SubgridAutoFill is { Length: > 0 } fill)
            for (var repeats = (lines - SubgridNames.Count - SubgridNamesAfter.Count) / fill.Length; repeats > 0; repeats--)
                foreach (var names in fill) output[n++] = names;
        // Lines not covered by any list stay null; with 10 lines in the example above, 2 + 6 + 1
        // leaves the last entry null.
        foreach (var names in SubgridNamesAfter) { if (n >= lines) break; output[n++] = names; }
        return output;
    }
}

/// <summary>A (start, span) span on one axis.</summary>
internal readonly struct GridLine
{
    // 1-based; 0 means auto
    public readonly int Line;
    // 0 means auto
    public readonly int Span;
    public readonly string? Name;
    public readonly string? SpanName;
    public GridLine(int line, int span, string? name = null, string? spanName = null)
    { Line = line; Span = span; Name = name; SpanName = spanName; }
    /// <summary>
    /// A span alone or a name alone still makes the line non-auto.
    /// </summary>
    public bool IsAuto => Line == 0 && Span == 0 && Name is null;
}

/// <summary>Template areas as a grid plan: the named rectangles plus the
/// row/column counts after empty-line removal.</summary>
internal sealed class GridAreas
{
    public readonly Dictionary<string, (int R1, int C1, int R2, int C2)> Areas =
        new(StringComparer.Ordinal);
    public int Rows, Columns;
}

/// <summary>SVG stroke-dasharray values with a percent flag per entry.</summary>
internal sealed class SvgDashArray
{
    public const int MaxValues = 256;
    public readonly float[] Values;
    public readonly bool[] Percent;
    public SvgDashArray(float[] values, bool[] percent) { Values = values; Percent = percent; }
}

/// <summary>One parsed transform-function: primitives unwrapped at parse.</summary>
internal readonly record struct TransformFn(TransformKind Kind,
    float A, float B = 0, float C = 0, float D = 0, float E = 0, float F = 0,
    bool PercentX = false, bool PercentY = false, float[]? M = null);

/// <summary>One counter operation: a counter name and its value.</summary>
internal readonly record struct CounterOp(string Name, int Value);

/// <summary>A length is a single float; the unit tells how to interpret
/// it. <see cref="Pct"/> lets one length carry a percent offset too:
/// a linear <c>calc(pct% + px)</c> is stored as <c>Value + Pct% of
/// basis</c>, so an expression like <c>calc(50% - 100pt)</c> resolves
/// correctly at a block with a known width.
///
/// <para>Calcs that the linear fold cannot collapse are stored as a
/// closure over a percentage basis in a <see cref="CalcParts"/> record;
/// <see cref="Unit"/> is <see cref="LengthUnit.Calc"/> and the closure
/// is invoked with the actual basis at resolve time. Non-finite results
/// resolve as zero.</para></summary>
internal readonly struct Length
{
    public readonly float Value;
    public readonly LengthUnit Unit;
    private readonly CalcParts? _calc;

    /// <summary>
    /// Every stored or resolved magnitude is held within plus or minus 2^30 so later arithmetic
    /// does not reach infinity.
    /// </summary>
    public const float MaxMagnitude = 1024f * 1024f * 1024f;

    public Length(float value, LengthUnit unit)
    {
        _calc = null;
        Value = Clamp(value);
        Unit = unit;
    }

    private Length(float value, CalcParts calc)
    {
        Value = Clamp(value);
        Unit = LengthUnit.Calc;
        _calc = calc;
    }

    public static float Clamp(float v)
        => float.IsNaN(v) ? 0 : Math.Clamp(v, -MaxMagnitude, MaxMagnitude);
    public static Length Pt(float v) => new(v, LengthUnit.Pt);
    public static Length Calc(float pt, float pct) => new(pt, new CalcParts(Clamp(pct), null));
    /// <summary>
    /// A closure calc keeps Value at 0; only the closure's result counts when resolving.
    /// </summary>
    public static Length Calc(Func<float, float> fn) => new(0, new CalcParts(0, fn));
    public static readonly Length Auto = new(0, LengthUnit.Auto);
    public static readonly Length Zero = new(0, LengthUnit.Pt);

    public bool IsAuto => Unit == LengthUnit.Auto;
    /// <summary>
    /// Calc counts as percent because either form may depend on the basis, even if its percent part
    /// is zero.
    /// </summary>
    public bool IsPercent => Unit is LengthUnit.Percent or LengthUnit.Calc;
    // true unless the length holds a closure; linear calcs are already
    // collapsed into Value + Pct%.
    public bool IsLinear => _calc?.Fn == null;
    /// <summary>
    /// Plain lengths and closure calcs report 0 here.
    /// </summary>
    public float Pct => _calc?.Pct ?? 0;

    /// <summary>
    /// Auto and any other unit yield autoValue, so callers choose what auto means in context.
    /// </summary>
    public float Resolve(float basis, float autoValue = 0)
        => Unit switch
        {
            LengthUnit.Pt => Value,
            LengthUnit.Percent => Clamp(Value * basis / 100f),
            LengthUnit.Calc => _calc!.Fn == null ? Clamp(Value + _calc.Pct * basis / 100f) : Finite(_calc.Fn(basis)),
            _ => autoValue,
        };

    // Non-finite results resolve as zero rather than leaking NaN
    // into values
    private static float Finite(float v)
        => float.IsFinite(v) ? Clamp(v) : 0;

    private sealed record CalcParts(float Pct, Func<float, float>? Fn);

    public override string ToString() => Unit switch
    {
        LengthUnit.Pt => Value + "pt",
        LengthUnit.Percent => Value + "%",
        LengthUnit.Calc => IsLinear ? $"calc({Pct}% + {Value}pt)" : "calc(...)",
        _ => "auto",
    };
}

/// <summary>The three hyphenation limits (word length, characters before
/// and after the break).</summary>
internal readonly record struct HyphenateLimits(int Word, int Before, int After)
{
    public const int Max = 1000;
}
