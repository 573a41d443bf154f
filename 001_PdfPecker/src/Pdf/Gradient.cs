using System.Runtime.InteropServices;
using System.Text;
using PdfPecker.Svg;

namespace PdfPecker.Pdf;

/// <summary>A gradient as a PDF shading, written on its own or wrapped in a shading pattern.</summary>
internal sealed class Gradient
{
    /// <summary>The most whole periods a repeating gradient is tiled over before falling back to 0..1.</summary>
    private const int MaxTiledPeriods = 256;

    /// <summary>The most periods times segments a single tiled shading may carry.</summary>
    private const int MaxTiledPieces = 16384;

    /// <summary>The `Domain` of a conic's type-4 function, and the distance from the centre within
    /// which the angle is taken as zero.</summary>
    private const string ConicDomain = "-100000 100000 -100000 100000";
    private const string ConicCentreTolerance = "0.0001";

    public GradientKind Kind;
    public float[] Offsets = [];
    public uint[] Colors = [];              // stop colours flattened onto the backdrop
    /// <summary>The stops' own RGB, opaque, when some stop is not: a fully transparent stop takes the
    /// colour of its nearest visible neighbour.</summary>
    public uint[]? StraightColors;
    /// <summary>Each stop's alpha; null when every stop is opaque.</summary>
    public uint[]? Alphas;
    public Matrix Transform = Matrix.Identity;
    public float X0, Y0, R0, X1, Y1, R1;
    public float From;
    public bool Radial => Kind == GradientKind.Radial;
    public bool Conic => Kind == GradientKind.Conic;
    /// <summary>The period, as a fraction of a turn, a repeating conic's stops are spread over; 0 when
    /// they are spread over a single turn.</summary>
    public float RepeatPeriod;
    /// <summary>The fraction of a turn a repeating conic's periods are counted from.</summary>
    public float RepeatStart;
    public int FunctionId;
    /// <summary>The function of the alpha channel, used for a conic shading written in gray.</summary>
    public int AlphaFunctionId;
    public GradientSpread Spread;

    /// <summary>Clamps each stop's offset to 0..1 and to no less than the one before it, and
    /// flattens its colour onto the backdrop.</summary>
    public static (float[] Offsets, uint[] Colors) NormalizeStops(List<(float Offset, uint Color)> stops, uint backdrop)
    {
        float[] offsets = new float[stops.Count];
        uint[] colors = new uint[stops.Count];
        float furthest = 0;
        for (int i = 0; i < stops.Count; i++)
        {
            colors[i] = Flatten(stops[i].Color, backdrop);
            // Offsets never decrease: stops at 0.5, 0.3 and 1.4 become 0.5, 0.5 and 1.
            offsets[i] = furthest = Math.Max(furthest, Math.Clamp(stops[i].Offset, 0, 1));
        }
        return (offsets, colors);
    }

    /// <summary>Records the stops' straight colours and alphas when any stop is not opaque.</summary>
    public void KeepAlpha(List<(float Offset, uint Color)> stops)
    {
        bool any = false;
        foreach (var s in stops) any |= s.Color >> 24 != 255;
        // A stop list that no longer matches the normalized offsets leaves the alpha channels
        // unset.
        if (!any || stops.Count != Offsets.Length) return;

        int n = stops.Count;
        var straight = new uint[n];
        var alphas = new uint[n];
        for (int i = 0; i < n; i++)
        {
            uint rgb = stops[i].Color;
            alphas[i] = rgb >> 24;
            if (alphas[i] == 0)
            {
                // A fully transparent stop borrows the colour of its nearest visible neighbour.
                int source = -1;
                // At equal distance the earlier stop wins; if no stop is visible the stop keeps
                // its own colour.
                for (int distance = 1; distance < n && source < 0; distance++)
                    if (i - distance >= 0 && stops[i - distance].Color >> 24 != 0)
                        source = i - distance;
                    else if (i + distance < n && stops[i + distance].Color >> 24 != 0)
                        source = i + distance;
                if (source >= 0) rgb = stops[source].Color;
            }
            // The stored colour is forced opaque, because alpha travels separately in Alphas.
            straight[i] = 0xFF00_0000 | (rgb & 0xFFFFFF);
        }
        StraightColors = straight;
        Alphas = alphas;
    }

    /// <summary>A copy with every colour mapped and no function ids assigned yet.</summary>
    public Gradient Recolored(Func<uint, uint> map)
    {
        // MemberwiseClone shares the offset and alpha arrays with the source; only the colour
        // arrays are replaced.
        var copy = (Gradient)MemberwiseClone();
        copy.FunctionId = copy.AlphaFunctionId = 0;
        copy.Colors = Colors.Select(map).ToArray();
        copy.StraightColors = StraightColors?.Select(map).ToArray();
        return copy;
    }

    public static uint Flatten(uint c, uint backdrop)
    {
        uint a = c >> 24;
        if (a == 255) return c;
        // Integer blend per channel: alpha 128 over a backdrop of 0 turns 255 into 128.
        uint Blend(int shift) => ((c >> shift & 255) * a + (backdrop >> shift & 255) * (255 - a)) / 255;
        return 0xFF00_0000 | Blend(16) << 16 | Blend(8) << 8 | Blend(0);
    }

    /// <summary>A shading pattern whose matrix maps the gradient's space onto the page.</summary>
    public void WritePattern(ByteBuffer b, Matrix toPage, float minX, float minY, float maxX, float maxY, GradientChannel channel = GradientChannel.Flattened, GradientTilingBudget? budget = null)
    {
        var m = Transform.Then(toPage);
        b.Ascii("<< /PatternType 2 /Matrix [").Num6(m.A).Sp().Num6(m.B).Sp().Num6(m.C).Sp().Num6(m.D).Sp().Num(m.E).Sp().Num(m.F);
        b.Ascii("] /Shading ");
        WriteShading(b, minX, minY, maxX, maxY, channel, budget);
        b.Ascii(" >>");
    }

    public void WriteShading(ByteBuffer b, float minX, float minY, float maxX, float maxY, GradientChannel channel = GradientChannel.Flattened, GradientTilingBudget? budget = null)
    {
        uint[] colors = channel switch
        {
            GradientChannel.Straight => StraightColors ?? Colors,
            GradientChannel.Alpha => Alphas ?? Colors,
            _ => Colors,
        };
        // Gray applies only when alphas exist; otherwise the alpha channel falls back to the
        // flattened colours written in RGB.
        bool gray = channel == GradientChannel.Alpha && Alphas is not null;
        if (Conic)
        {
            // A conic's colours live in its separately written function.
            WriteConicShading(b, minX, minY, maxX, maxY, gray);
            return;
        }
        WriteAxialShading(b, minX, minY, maxX, maxY, colors, gray, budget);
    }

    /// <summary>The whole periods of a repeating or reflecting gradient that the extent reaches, or
    /// 0..1 when the gradient pads, the range cannot be found, or tiling it would cost too much.</summary>
    private (float T0, float T1) TilingRange(float minX, float minY, float maxX, float maxY, uint[] colors, GradientTilingBudget? budget)
    {
        bool wrapped = Spread != GradientSpread.Pad;
        float left, right;
        if (!wrapped || ParameterRange(minX, minY, maxX, maxY) is not (float l, float r))
            return (0, 1);

        left = MathF.Floor(l);
        right = MathF.Ceiling(r);
        if (Radial) left = Math.Max(left, 0);
        // Radial periods below zero would need a negative radius, so tiling starts no earlier than
        // period 0; a range wider than 256 periods, or one that collapses, falls back to a single
        // untiled period.
        if (right - left > MaxTiledPeriods || right <= left) return (0, 1);

        // Each period repeats every segment, so 3 periods of a 4-segment gradient cost 12 pieces
        // against both the per-shading and the document caps.
        long pieces = (long)(right - left) * Segments(colors).Count;
        // The per-shading cap is checked first, so an oversized shading never draws on the shared
        // document budget.
        return pieces > MaxTiledPieces || budget?.TrySpend(pieces) == false
            ? (0, 1)
            : (left, right);
    }

    /// <summary>A stitching function repeating the gradient's function once per whole period of
    /// <c>[t0 t1]</c>.</summary>
    private void WriteTiledFunction(ByteBuffer b, float t0, float t1, uint[] colors, bool gray)
    {
        b.Ascii("<< /FunctionType 3 /Domain [").Num(t0).Sp().Num(t1).Ascii("] /Functions [");
        for (float u = t0; u < t1; u++) WriteFunction(b, colors, gray);
        b.Ascii("] /Bounds [");
        // Only interior boundaries are listed, so a range of -1..2 gives the bounds 0 and 1 for
        // its three functions.
        for (float u = t0 + 1; u < t1; u++) b.Num(u).Sp();
        // A reflecting gradient runs every odd period backwards.
        b.Ascii("] /Encode [");
        for (float u = t0; u < t1; u++)
        {
            // The cast keeps negative periods right: period -1 is odd and runs backwards, period
            // -2 runs forwards.
            bool reflected = Spread == GradientSpread.Reflect && ((long)u & 1) != 0;
            b.Ascii(reflected ? "1 0 " : "0 1 ");
        }
        b.Ascii("] >>");
    }

    /// <summary>An axial (type 2) or radial (type 3) shading, its coordinates and domain stretched
    /// over the tiled range.</summary>
    private void WriteAxialShading(ByteBuffer b, float minX, float minY, float maxX, float maxY, uint[] colors, bool gray, GradientTilingBudget? budget)
    {
        static float Lerp(float a, float z, float t) => a + (z - a) * t;

        b.Ascii("<< /ShadingType ").Int(Radial ? 3 : 2).Ascii(gray ? " /ColorSpace /DeviceGray /Coords [" : " /ColorSpace /DeviceRGB /Coords [");
        var (t0, t1) = TilingRange(minX, minY, maxX, maxY, colors, budget);
        if (Radial)
        {
            // Radii are lerped beyond the ends of 0..1 and can go negative, which a radial shading
            // does not allow, so they are held at zero.
            b.Num(Lerp(X0, X1, t0)).Sp().Num(Lerp(Y0, Y1, t0)).Sp().Num(Math.Max(0, Lerp(R0, R1, t0))).Sp().Num(Lerp(X0, X1, t1)).Sp().Num(Lerp(Y0, Y1, t1)).Sp().Num(Math.Max(0, Lerp(R0, R1, t1)));
        }
        else
        {
            b.Num(Lerp(X0, X1, t0)).Sp().Num(Lerp(Y0, Y1, t0)).Sp().Num(Lerp(X0, X1, t1)).Sp().Num(Lerp(Y0, Y1, t1));
        }
        b.Ascii("] /Domain [").Num(t0).Sp().Num(t1).Ascii("] /Extend [true true] /Function ");
        // The plain 0..1 range writes the function directly, with no one-piece stitching wrapper.
        if (t0 == 0 && t1 == 1) WriteFunction(b, colors, gray);
        else WriteTiledFunction(b, t0, t1, colors, gray);
        b.Ascii(" >>");
    }

    /// <summary>The range of the gradient parameter over the corners of the extent, mapped back into
    /// the gradient's space; null when the transform cannot be inverted, the extent is empty, or the
    /// gradient is degenerate.</summary>
    private (float T0, float T1)? ParameterRange(float minX, float minY, float maxX, float maxY)
    {
        // The negated comparisons also reject NaN bounds.
        if (!Transform.TryInvert(out var inv) || !(maxX >= minX) || !(maxY >= minY)) return null;

        Span<(float X, float Y)> corners = stackalloc (float, float)[4];
        MapCorners(inv, minX, minY, maxX, maxY, corners);
        float lo = float.MaxValue, hi = float.MinValue;
        foreach (var (x, y) in corners)
        {
            float t;
            if (Radial)
            {
                float dr = R1 - R0;
                // A start circle no smaller than the end circle gives no monotone parameter to
                // bound, so such a gradient is not tiled.
                if (dr <= 0) return null;
                // Distance is taken from the end centre, so the parameter is only approximate when
                // the two centres differ.
                float dist = MathF.Sqrt((x - X1) * (x - X1) + (y - Y1) * (y - Y1));
                // Everything between the focal point and the start circle reads the innermost stop.
                lo = Math.Min(lo, 0);
                t = (dist - R0) / dr;
            }
            else
            {
                float dx = X1 - X0, dy = Y1 - Y0, len2 = dx * dx + dy * dy;
                if (len2 <= 0) return null;
                t = ((x - X0) * dx + (y - Y0) * dy) / len2;
            }
            lo = Math.Min(lo, t);
            hi = Math.Max(hi, t);
        }
        return (lo, hi);
    }

    private static void MapCorners(Matrix m, float minX, float minY, float maxX, float maxY, Span<(float X, float Y)> corners)
    {
        corners[0] = (minX, minY);
        corners[1] = (maxX, minY);
        corners[2] = (maxX, maxY);
        corners[3] = (minX, maxY);
        foreach (ref var c in corners) m.Apply(ref c.X, ref c.Y);
    }

    /// <summary>Each run between two stops is an exponential interpolation (N=1), stitched together
    /// when there is more than one.</summary>
    private void WriteFunction(ByteBuffer b, uint[] colors, bool gray)
    {
        var segs = Segments(colors);
        if (segs.Count == 1)
        {
            Exponential(b, segs[0].C0, segs[0].C1, gray);
            return;
        }
        b.Ascii("<< /FunctionType 3 /Domain [0 1] /Functions [");
        foreach (var s in segs) Exponential(b, s.C0, s.C1, gray);
        b.Ascii("] /Bounds [");
        for (int i = 1; i < segs.Count; i++) b.Num6(segs[i].From).Sp();
        b.Ascii("] /Encode [");
        for (int i = 0; i < segs.Count; i++) b.Ascii("0 1 ");
        b.Ascii("] >>");
    }

    private static void Exponential(ByteBuffer b, uint c0, uint c1, bool gray)
    {
        b.Ascii("<< /FunctionType 2 /Domain [0 1] /C0 [");
        if (gray) b.Num((float)c0 / 255);
        else Rgb(b, c0);
        b.Ascii("] /C1 [");
        if (gray) b.Num((float)c1 / 255);
        else Rgb(b, c1);
        b.Ascii("] /N 1 >>");
    }

    private List<Segment> Segments(uint[] colors)
    {
        // Stops at the same offset add no segment between them; the ends are padded with the first
        // and last colour.
        List<Segment> segs = new(Offsets.Length + 1);
        if (Offsets[0] > 0) segs.Add(new(0, Offsets[0], colors[0], colors[0]));
        for (int i = 0; i + 1 < Offsets.Length; i++)
            if (Offsets[i + 1] > Offsets[i])
                segs.Add(new(Offsets[i], Offsets[i + 1], colors[i], colors[i + 1]));
        if (Offsets[^1] < 1) segs.Add(new(Offsets[^1], 1, colors[^1], colors[^1]));
        // A shading function must carry at least one segment, even when every stop sits on one offset.
        if (segs.Count == 0) segs.Add(new(0, 1, colors[^1], colors[^1]));
        return segs;
    }

    private readonly record struct Segment(float From, float To, uint C0, uint C1);

    /// <summary>The dict a conic's type-4 function goes under.</summary>
    public static string ConicFunctionDict(bool gray)
        => $"/FunctionType 4 /Domain [{ConicDomain}] /Range [{(gray ? "0 1" : "0 1 0 1 0 1")}]";

    /// <summary>The type-4 function's bytes alone: the page point's angle around the centre, from the
    /// start angle, as a fraction of a turn (folded into <see cref="RepeatPeriod"/> when it is set),
    /// mapped to the colour of the stop span it falls in.</summary>
    public byte[] ConicFunction(bool gray)
    {
        // Gray is only asked for when Alphas is set, as WriteShading arranges.
        uint[] colors = gray ? Alphas! : StraightColors ?? Colors;

        var b = new ByteBuffer(256);
        b.Ascii("{ ").Num(Y0).Ascii(" exch sub exch ").Num(X0)
            .Ascii(" sub exch 2 copy abs exch abs add ").Ascii(ConicCentreTolerance).Ascii(" lt { pop pop 0 } { atan } ifelse ");
        // Angles are taken from the start angle and wrapped into 0..360 before becoming a fraction
        // of a turn.
        b.Num(From).Ascii(" sub dup 0 lt { 360 add } if 360 div ");
        if (RepeatPeriod > 0) b.Num6(RepeatStart).Ascii(" sub ")
            .Num6(RepeatPeriod).Ascii(" div dup floor sub ");
        var segs = Segments(colors);
        for (int i = 0; i < segs.Count; i++)
        {
            bool last = i == segs.Count - 1;
            // Each span but the last tests its upper offset, nesting one ifelse per span; the
            // closing loop ends them all.
            if (!last) b.Ascii("dup ").Num6(segs[i].To).Ascii(" le { ");
            ConicSegment(b, segs[i], gray);
            if (!last) b.Ascii("} { ");
        }
        for (int i = 0; i < segs.Count - 1; i++) b.Ascii("} ifelse ");
        b.Ascii("}");
        return b.Span.ToArray();
    }

    /// <summary>One stop span: a constant where both colours are the same, otherwise a linear
    /// interpolation between them per channel.</summary>
    private static void ConicSegment(ByteBuffer b, Segment seg, bool gray)
    {
        (float from, float to, uint c0, uint c1) = seg;
        if (c0 == c1)
        {
            b.Ascii("pop ");
            Channels(b, c0, gray);
            return;
        }
        // The position is rescaled so the span's own start maps to 0 and its end to 1.
        b.Num6(from).Ascii(" sub ").Num6(1 / (to - from)).Ascii(" mul ");
        if (gray)
        {
            b.Num6(((float)c1 - c0) / 255).Ascii(" mul ").Num6((float)c0 / 255).Ascii(" add ");
            return;
        }
        for (int shift = 16; shift >= 0; shift -= 8)
        {
            float ch0 = Channel(c0, shift), ch1 = Channel(c1, shift);
            // The scaled position is duplicated ahead of each channel, and exch moves the finished
            // channel below it, leaving red, green and blue in order.
            if (shift > 0) b.Ascii("dup ");
            b.Num6(ch1 - ch0).Ascii(" mul ").Num6(ch0).Ascii(" add ");
            if (shift > 0) b.Ascii("exch ");
        }
    }

    private static float Channel(uint c, int shift) => (c >> shift & 255) / 255f;

    private static void Channels(ByteBuffer b, uint c, bool gray)
    {
        if (gray) { b.Num6((float)c / 255).Sp(); return; }
        b.Num6(Channel(c, 16)).Sp().Num6(Channel(c, 8)).Sp().Num6(Channel(c, 0)).Sp();
    }

    /// <summary>A function-based (type 1) shading over the extent plus a unit margin, referring to the
    /// conic's separately written function.</summary>
    private void WriteConicShading(ByteBuffer b, float minX, float minY, float maxX, float maxY, bool gray)
    {
        // Under a transform other than the identity the extent is mapped back into the shading's own
        // space; a transform that cannot be inverted leaves it as it is.
        var t = Transform;
        // An identity transform skips inversion, keeping the extent exact.
        if ((t.A != 1 || t.B != 0 || t.C != 0 || t.D != 1 || t.E != 0 || t.F != 0)
            && t.TryInvert(out var inv))
        {
            Span<(float X, float Y)> corners = stackalloc (float, float)[4];
            MapCorners(inv, minX, minY, maxX, maxY, corners);
            minX = minY = float.MaxValue;
            maxX = maxY = float.MinValue;
            foreach (var (x, y) in corners)
            {
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
            }
        }
        b.Ascii(gray ? "<< /ShadingType 1 /ColorSpace /DeviceGray /Domain [" : "<< /ShadingType 1 /ColorSpace /DeviceRGB /Domain [")
            .Num(minX - 1).Sp().Num(maxX + 1).Sp().Num(minY - 1).Sp().Num(maxY + 1)
            .Ascii("] /Function ").Int(gray ? AlphaFunctionId : FunctionId).Ascii(" 0 R >>");
    }

    private static void Rgb(ByteBuffer b, uint c)
        => b.Num(Channel(c, 16)).Sp().Num(Channel(c, 8)).Sp().Num(Channel(c, 0));
}
