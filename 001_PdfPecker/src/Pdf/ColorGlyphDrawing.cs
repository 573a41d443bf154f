using System.Runtime.CompilerServices;
using PdfPecker.Fonts;
using PdfPecker.Svg;
using PdfPecker.Rendering.Fonts;
using PdfPecker.Rendering.Graphics;
using Matrix = PdfPecker.Svg.Matrix;

namespace PdfPecker.Pdf;

/// <summary>Renders a colour font glyph's paint graph into shapes in the enclosing text space,
/// from the same glyph outlines and CPAL palette that the display path paints. Reference: ISO
/// 32000-2 §9.7.6.3; OpenType COLR §5.1.2 operators.</summary>
internal static class ColorGlyphDrawing
{
    private const int MaxSweepStops = 4096;
    private const float Degenerate = 0.0001f;
    private const int FirstBlendMode = 13;

    /// <summary>Paints the graph into the shape list. The shapes come out in the font program's
    /// units; the caller places them in text space.</summary>
    public static List<SvgShape> Draw(FontProgram program, ColorPaint paint, uint foreground)
    {
        // Outlines are decoded once per font program, not once per glyph: a Text containing the
        // same emoji a hundred times would otherwise decode its glyph a hundred times.
        var outlines = FontOutlines.GetValue(program, p => new Outlines(p));
        var clip = new Box(program.XMin, program.YMin, program.XMax, program.YMax);
        // Without a font bounding box, one em wide and from a quarter em below the baseline to one
        // em above is used. With unitsPerEm 1000, that is (0, −250, 1000, 1000).
        if (clip.IsEmpty) clip = new Box(0, -program.UnitsPerEm / 4f, program.UnitsPerEm,
            program.UnitsPerEm);

        var shapes = new List<SvgShape>();
        new Painter(outlines, foreground).Paint(paint, Matrix.Identity, clip, shapes);
        return shapes;
    }

    /// <summary>A painted glyph's outline in the program's own units, with no font size or layout
    /// applied: the measure the renderer's per-glyph fallback budgets its matrix on.</summary>
    public static (byte[] Verbs, float[] Points)? Outline(FontProgram program, int gid) =>
        FontOutlines.GetValue(program, p => new Outlines(p)).Glyph(gid);

    /// <summary>
    /// Entries stay alive only as long as their FontProgram does.
    /// </summary>
    private static readonly ConditionalWeakTable<FontProgram, Outlines> FontOutlines = new();

    private static readonly string[] BlendModes =
    [
        "Screen", "Overlay", "Darken", "Lighten", "ColorDodge", "ColorBurn",
        "HardLight", "SoftLight", "Difference", "Exclusion",
        "Multiply", "Hue", "Saturation", "Color", "Luminosity"
    ];
    private static void Rect(PathBuilder path, float x0, float y0, float x1, float y1, Matrix m)
    {
        // Transformed point by point: a rotated clip would not survive an axis-aligned rectangle.
        void Point(float x, float y, bool move)
        {
            m.Apply(ref x, ref y);
            if (move) path.MoveTo(x, y);
            else path.LineTo(x, y);
        }
        Point(x0, y0, move: true);
        Point(x1, y0, move: false);
        Point(x1, y1, move: false);
        Point(x0, y1, move: false);
        path.Close();
    }

    private static SvgShape? Shape(PathBuilder path)
    {
        // A path with no points yields null, and callers skip it.
        if (path.Points.Count == 0) return null;
        var shape = new SvgShape { Verbs = [.. path.Verbs], Points = [.. path.Points] };
        shape.MinX = shape.MinY = float.MaxValue;
        shape.MaxX = shape.MaxY = float.MinValue;
        // The bounds are taken over x,y pairs; an odd trailing float is ignored.
        for (var i = 0; i + 1 < shape.Points.Length; i += 2)
        {
            shape.MinX = Math.Min(shape.MinX, shape.Points[i]);
            shape.MaxX = Math.Max(shape.MaxX, shape.Points[i]);
            shape.MinY = Math.Min(shape.MinY, shape.Points[i + 1]);
            shape.MaxY = Math.Max(shape.MaxY, shape.Points[i + 1]);
        }
        return shape;
    }

    /// <summary>A shape's axis-aligned bounds: the region its paint can reach, and the region a
    /// PDF mask's bounding box describes, hence the clamp that keeps masked layers bounded.</summary>
    private static Box Bounds(SvgShape s) => new(s.MinX, s.MinY, s.MaxX, s.MaxY);

    /// <summary>
    /// With no Kind 0 or 7 shapes, the result is MinX = MinY = float.MaxValue and MaxX = MaxY =
    /// float.MinValue.
    /// </summary>
    public static (float MinX, float MinY, float MaxX, float MaxY) PaintedBounds(List<SvgShape> shapes)
    {
        var box = BoundsOf(shapes);
        return (box.MinX, box.MinY, box.MaxX, box.MaxY);
    }

    private static Box BoundsOf(List<SvgShape> shapes)
    {
        // With no Kind 0 or 7 shapes, the box stays inverted (MinX is float.MaxValue) and counts
        // as empty.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        foreach (var s in shapes)
        {
            if (s.Kind is SvgShape.KindPath or SvgShape.KindImage)
            {
                minX = Math.Min(minX, s.MinX);
                minY = Math.Min(minY, s.MinY);
                maxX = Math.Max(maxX, s.MaxX);
                maxY = Math.Max(maxY, s.MaxY);
            }
        }
        return new Box(minX, minY, maxX, maxY);
    }

    /// <summary>
    /// Walks a colour glyph's paint graph and emits shapes. <c>PaintColrLayers</c> preserves
    /// layer order; transforms accumulate; the clip operators intersect (<c>PaintClipBox</c>,
    /// <c>PaintGlyph</c>); composites become masked or blended groups.
    /// </summary>
    private sealed class Painter(Outlines outlines, uint foreground)
    {
        public void Paint(ColorPaint paint, Matrix m, Box clip, List<SvgShape> into)
        {
            // Any branch whose region has shrunk to nothing emits no shapes at all.
            if (clip.IsEmpty) return;
            switch (paint)
            {
                case ColorLayers { Layers: var layers }:
                    // Source-over in order: the one composite with no group.
                    foreach (var inner in layers) Paint(inner, m, clip, into);
                    return;
                case ColorTransform t:
                    // The child's own matrix is applied first, then the accumulated one.
                    Paint(t.Paint, t.Matrix.Then(m), clip, into);
                    return;
                case ColorClipBox b:
                {
                    // The clip box is in the graph's space, so it is transformed by the current
                    // matrix before it becomes a clip rectangle.
                    var clipPath = new PathBuilder();
                    Rect(clipPath, b.XMin, b.YMin, b.XMax, b.YMax, m);
                    var clipShape = Shape(clipPath);
                    if (clipShape == null) return;
                    clipShape.Kind = SvgShape.KindClip;
                    into.Add(clipShape);
                    // Painting inside the clip is limited to the transformed box's axis-aligned
                    // bounds. For a rotated box this is looser than the box itself, which is still
                    // what clips.
                    Paint(b.Paint, m, clip.Intersect(Bounds(clipShape)), into);
                    into.Add(new SvgShape { Kind = SvgShape.KindEndClip });
                    return;
                }
                case ColorGlyphClip g:
                    PaintGlyph(g, m, clip, into);
                    return;
                case ColorSolid or ColorGradient:
                {
                    // A fill with nothing set under it paints its whole clip.
                    var all = new PathBuilder();
                    // The clip is already in the output space, so the rectangle takes the identity
                    // matrix. Only the gradient geometry gets m.
                    Rect(all, clip.MinX, clip.MinY, clip.MaxX, clip.MaxY, Matrix.Identity);
                    if (Shape(all) is { } shape && Fill(shape, paint, Matrix.Identity, m))
                        into.Add(shape);
                    return;
                }
                case ColorComposite composite:
                    PaintComposite(composite, m, clip, into);
                    return;
                default:
                    return;
            }
        }

        private void PaintGlyph(ColorGlyphClip glyph, Matrix m, Box clip, List<SvgShape> into)
        {
            // The outline is cached per font; only its transform into this paint's space is
            // applied per occurrence.
            if (outlines.Glyph(glyph.Gid) is not var (verbs, points)) return;
            var path = new PathBuilder();
            for (int i = 0, p = 0; i < verbs.Length; i++)
            {
                // Verb 2 takes three points (6 floats), verb 3 takes none, and every other verb
                // takes one point. p advances through the points in step with the verbs.
                int n = verbs[i] switch { 2 => 6, 3 => 0, _ => 2 };
                for (var j = 0; j < n; j += 2)
                {
                    float x = points[p + j], y = points[p + j + 1];
                    m.Apply(ref x, ref y);
                    path.Points.Add(x);
                    path.Points.Add(y);
                }
                path.Verbs.Add(verbs[i]);
                p += n;
            }
            if (Shape(path) is not { } shape) return;
            // A solid or gradient under the glyph, through any transforms, fills the outline
            // directly with no clip group; the transforms still apply to the fill.
            var inner = glyph.Paint;
            var fillMatrix = Matrix.Identity;
            // Transforms are peeled off until a non-transform paint is reached. The paint's own
            // matrices are accumulated apart from m, which is already baked into the outline's
            // points.
            while (inner is ColorTransform t) { fillMatrix = t.Matrix.Then(fillMatrix); inner = t.Paint; }
            // A solid with zero alpha, or a gradient that yields nothing, adds neither the shape
            // nor a clip group.
            if (inner is ColorSolid or ColorGradient)
            {
                if (Fill(shape, inner, fillMatrix, m)) into.Add(shape);
                return;
            }
            // A clip shape is followed by the painted content and then a Kind 3 marker. The two
            // must stay paired.
            shape.Kind = SvgShape.KindClip;
            into.Add(shape);
            Paint(glyph.Paint, m, clip.Intersect(Bounds(shape)), into);
            into.Add(new SvgShape { Kind = SvgShape.KindEndClip });
        }

        /// <summary>Sets the shape's fill from a solid or gradient paint; a gradient's geometry
        /// goes through the paint's own transforms and then the accumulated matrix. False when
        /// nothing would be painted.</summary>
        private bool Fill(SvgShape shape, ColorPaint paint, Matrix paintSpace, Matrix m)
        {
            switch (paint)
            {
                case ColorSolid solid:
                {
                    var argb = solid.Resolve(foreground);
                    if (argb >> 24 == 0) return false;
                    shape.Fill = argb;
                    return true;
                }
                case ColorGradient gradient
                    when Gradient(gradient, paintSpace.Then(m)) is { } grad:
                    shape.FillGradient = grad;
                    return true;
                default:
                    return false;
            }
        }

        private void PaintComposite(ColorComposite c, Matrix m, Box clip, List<SvgShape> into)
        {
            var source = new List<SvgShape>();
            var dest = new List<SvgShape>();
            // Only the sides a mode reads are painted: src skips the backdrop and dest skips the
            // source.
            if (c.Mode != ColorComposite.Dest) Paint(c.Source, m, clip, source);
            if (c.Mode != ColorComposite.Src) Paint(c.Backdrop, m, clip, dest);

            switch (c.Mode)
            {
                case ColorComposite.Clear: // clear
                    return;
                case ColorComposite.Src: into.AddRange(source); return;                    // src
                case ColorComposite.Dest: into.AddRange(dest); return;                      // dest
                case ColorComposite.DestOver: into.AddRange(source); into.AddRange(dest); return; // dest-over
                case ColorComposite.SrcIn: // src-in: the backdrop's alpha masks the source
                    Masked(source, dest, inverted: false, clip, into); return;
                case ColorComposite.DestIn: // dest-in: the source's alpha masks the backdrop
                    Masked(dest, source, inverted: false, clip, into); return;
                case ColorComposite.SrcOut: // src-out: source outside the backdrop
                    Masked(source, dest, inverted: true, clip, into); return;
                case ColorComposite.DestOut: // dest-out: backdrop outside the source
                    Masked(dest, source, inverted: true, clip, into); return;
                case ColorComposite.SrcAtop: // src-atop: backdrop outside the source, source within the backdrop
                    Masked(dest, source, inverted: true, clip, into);
                    Masked(source, dest, inverted: false, clip, into); return;
                case ColorComposite.DestAtop: // dest-atop: source outside the backdrop, backdrop within the source
                    Masked(source, dest, inverted: true, clip, into);
                    Masked(dest, source, inverted: false, clip, into); return;
                case ColorComposite.Xor: // xor: each stays outside the other
                    Masked(source, dest, inverted: true, clip, into);
                    Masked(dest, source, inverted: true, clip, into); return;
                case ColorComposite.Plus: // plus, drawn as a screen blend over the backdrop
                    if (source.Count > 0)
                    {
                        var screen = Group(source);
                        screen.BlendMode = "Screen";
                        var stack = Group([.. dest, screen]);
                        stack.Isolated = true;
                        into.Add(stack);
                        return;
                    }
                    // With no source, plus falls through and draws only the backdrop.
                    break;
                // Modes 13 to 27 index BlendModes from 0 to 14. Mode 16, for example, is
                // "Lighten".
                case >= FirstBlendMode and < 28: // a blend mode over the dest (COLRv1 PaintComposite modes)
                {
                    // An empty source over a backdrop leaves the backdrop as it is.
                    if (source.Count == 0) { into.AddRange(dest); return; }
                    var source1 = Group(source);
                    source1.BlendMode = BlendModes[c.Mode - FirstBlendMode];
                    var stack = Group([.. dest, source1]);
                    stack.Isolated = true;
                    into.Add(stack);
                    return;
                }
            }
            // src-over and anything unknown: the source over the backdrop.
            into.AddRange(dest);
            into.AddRange(source);
        }

        /// <summary>The mode's mask pass: the content where the mask paints, or with
        /// <paramref name="inverted"/> where it does not, bounded by the content's box within
        /// the clip. Reference: ISO 32000-2 §11.6.4.3; OpenType COLR (v1).
        ///
        /// <para>The plain pass uses the mask's own alpha. The inverted pass fills the bounding
        /// rectangle white and paints the mask's shapes black over it, so the luminosity is zero
        /// wherever the mask paints.</para></summary>
        private static void Masked(List<SvgShape> content, List<SvgShape> mask, bool inverted,
            Box clip, List<SvgShape> into)
        {
            // Nothing painted is nothing covered.
            if (content.Count == 0) return;
            if (mask.Count == 0)
            {
                // An empty mask hides everything, or, inverted, nothing.
                if (inverted) into.AddRange(content);
                return;
            }
            // A soft mask grouping unbounded geometry would expand the SVG renderer's viewport
            // and wash out later shapes.
            var box = BoundsOf(content).Intersect(clip);
            if (box.IsEmpty) return;
            var rect = new PathBuilder();
            Rect(rect, box.MinX, box.MinY, box.MaxX, box.MaxY, Matrix.Identity);
            var bounds = Shape(rect)!;
            // The order is: mask shape (Kind 4), isolated content group, then the Kind 5 marker
            // that closes the mask.
            bounds.Kind = SvgShape.KindMask;
            if (inverted)
            {
                // Fill the clip, punch the mask's shapes out by making them black: their
                // luminosity is then zero wherever the mask's alpha is.
                var fill = Shape(rect)!;
                fill.Fill = 0xff_ffffff;
                var children = new List<SvgShape> { fill };
                Blacken(mask, children);
                bounds.Children = children;
            }
            else
            {
                bounds.Children = mask;
                // The plain pass hands over the mask list itself as the children, with no copy
                // made here.
                bounds.MaskAlpha = true;
            }
            into.Add(bounds);
            var stack = Group(content);
            stack.Isolated = true;
            into.Add(stack);
            into.Add(new SvgShape { Kind = SvgShape.KindEndMask });
        }

        /// <summary>The mask's filled shapes recoloured black with their alpha kept, groups
        /// walked recursively, everything else kept as it is.</summary>
        private static void Blacken(List<SvgShape> shapes, List<SvgShape> into)
        {
            foreach (var s in shapes)
            {
                if (s.Kind == SvgShape.KindPath)
                {
                    // Black, keeping the shape's own alpha.
                    var dup = s.Recolored(c => c & 0xff_000000);
                    into.Add(dup);
                    continue;
                }
                // Groups keep their own settings; only their children are replaced by blackened
                // copies.
                if (s.Kind == SvgShape.KindImage && s.Children != null)
                {
                    var children = new List<SvgShape>();
                    Blacken(s.Children, children);
                    var group = s.Recolored(c => c);
                    group.Children = children;
                    into.Add(group);
                    continue;
                }
                into.Add(s);
            }
        }

        private Gradient? Gradient(ColorGradient g, Matrix toFont)
        {
            if (g.Stops.Length == 0) return null;
            var stops = g.Stops.Select(s => (s.Offset,
                Color: s.Foreground ? s.Color & 0xff000000 | foreground & 0xffffff : s.Color))
                .OrderBy(s => s.Offset).ToList();
            var spread = g.Extend switch
            {
                ColorExtend.Repeat => GradientSpread.Repeat,
                ColorExtend.Reflect => GradientSpread.Reflect,
                _ => GradientSpread.Pad
            };
            if (g.Kind == ColorGradientKind.Sweep) return Sweep(g, stops, toFont);

            // Stop offsets index the line between the two points or circles
            // (ISO 32000-2 §8.7.4.5.4; OpenType COLR (v1)).
            float t0 = stops[0].Offset, t1 = stops[^1].Offset;
            // Offsets closer than Degenerate (0.0001) are treated as a single line. Padding keeps
            // the first and last colours split at t0, with t1 set to t0 + 0.0001.
            if (t1 - t0 < Degenerate)
            {
                // One line: pad around it; repeat and reflect have nothing to repeat.
                if (spread != GradientSpread.Pad) return null;
                t1 = t0 + Degenerate;
                stops = [(t0, stops[0].Color), (t1, stops[^1].Color)];
            }
            var backend = new Gradient { Spread = spread, Transform = toFont };
            if (g.Kind == ColorGradientKind.Linear)
            {
                // P1 is projected onto the normal of P0→P2 through P0: the colour line runs
                // along that normal, and the colour stays constant parallel to P0→P2.
                var a = g.Y0 - g.Y2;
                var b = g.X2 - g.X0;
                var d2 = a * a + b * b;
                var dx = g.X1 - g.X0;
                var dy = g.Y1 - g.Y0;
                if (d2 < Degenerate || dx * dx + dy * dy < Degenerate) return null;
                // The projection is (P1−P0)·n / |n|², where n = (a, b) is P0→P2 turned a quarter
                // turn. With P0 (0,0), P1 (10,5) and P2 (0,10): n is (−10,0), proj is −1 and Q is
                // (10,0), so the colour runs along x and stays constant along y.
                var proj = (dx * a + dy * b) / d2;
                var qx = g.X0 + a * proj;
                var qy = g.Y0 + b * proj;
                if ((qx - g.X0) * (qx - g.X0) + (qy - g.Y0) * (qy - g.Y0) < Degenerate) return null;
                backend.Kind = GradientKind.Linear;
                // The endpoints are moved to t0 and t1 along P0→Q, so the stops, rescaled below to
                // 0..1, still land where the colour line put them.
                backend.X0 = g.X0 + (qx - g.X0) * t0; backend.Y0 = g.Y0 + (qy - g.Y0) * t0;
                backend.X1 = g.X0 + (qx - g.X0) * t1; backend.Y1 = g.Y0 + (qy - g.Y0) * t1;
            }
            else
            {
                backend.Kind = GradientKind.Radial;
                backend.X0 = g.X0 + (g.X1 - g.X0) * t0; backend.Y0 = g.Y0 + (g.Y1 - g.Y0) * t0;
                backend.R0 = g.R0 + (g.R1 - g.R0) * t0;
                backend.X1 = g.X0 + (g.X1 - g.X0) * t1; backend.Y1 = g.Y0 + (g.Y1 - g.Y0) * t1;
                backend.R1 = g.R0 + (g.R1 - g.R0) * t1;
                // A gradient is dropped only when both interpolated radii are negative. One
                // negative radius is passed on as it is.
                if (backend.R0 < 0 && backend.R1 < 0) return null; // ISO 32000-2 §8.7.4.5.4 radial shading
            }
            // The backends clamp offsets to [0,1]; hand them the stops already in that range.
            for (int i = 0; i < stops.Count; i++)
                stops[i] = ((stops[i].Offset - t0) / (t1 - t0), stops[i].Color);
            SetStops(backend, stops);
            return backend;
        }

        /// <summary>A sweep gradient as a conic one over the full turn: the swept angles map to
        /// offsets, padded outside the sweep; repeat and reflect add stop copies while their
        /// count stays within <see cref="MaxSweepStops"/>, and fall back to pad otherwise.</summary>
        private static Gradient? Sweep(ColorGradient g, List<(float Offset, uint Color)> stops, Matrix toFont)
        {
            float a0 = (float)g.StartAngle, a1 = (float)g.EndAngle;
            // TAt maps a position on the full turn (0..1) to the colour-line parameter between the
            // start and end angles. SAt is its inverse.
            float TAt(float s) => (s * 360 - a0) / (a1 - a0);
            float SAt(float x) => (a0 + x * (a1 - a0)) / 360;
            var pairs = new List<(float, uint)>();
            float t0 = stops[0].Offset, span = stops[^1].Offset - t0;
            if (span < Degenerate && g.Extend != ColorExtend.Pad) return null;
            if (Math.Abs(a1 - a0) < Degenerate)
            {
                if (g.Extend != ColorExtend.Pad) return null;
                // No direction to run: the first colour up to the start angle, the last after it.
                float s = Math.Clamp(a0 / 360, 0, 1);
                pairs.Add((0, stops[0].Color));
                pairs.Add((s, stops[0].Color));
                pairs.Add((s, stops[^1].Color));
                pairs.Add((1, stops[^1].Color));
            }
            else
            {
                var tStops = new List<float> { 0, 1 };
                bool replicate = g.Extend != ColorExtend.Pad && span >= Degenerate;
                if (replicate)
                {
                    float tMin = Math.Min(TAt(0), TAt(1));
                    float tMax = Math.Max(TAt(0), TAt(1));
                    // Copies of the colour line are indexed by k, from the one covering the turn's
                    // lowest parameter to the one covering its highest. With 3 stops and k running
                    // from −2 to 3, that is 6 × 3 = 18 extra offsets.
                    double k0 = Math.Floor((tMin - t0) / span), k1 = Math.Ceiling((tMax - t0) / span);
                    // Past MaxSweepStops (4096) the copies are dropped and the line is padded
                    // instead.
                    if ((k1 - k0 + 1) * stops.Count > MaxSweepStops) replicate = false;
                    else for (double k = k0; k <= k1; k++)
                        foreach (var s in stops)
                        {
                            float t = (float)(s.Offset + k * span);
                            if (g.Extend == ColorExtend.Reflect && ((long)k & 1) != 0)
                                t = (float)(t0 + (k + 1) * span - (s.Offset - t0));
                            tStops.Add(SAt(t));
                        }
                }
                if (!replicate) foreach (var s in stops) tStops.Add(SAt(s.Offset));
                // Only offsets on the full turn are kept.
                tStops.RemoveAll(s => !(s >= 0 && s <= 1));
                tStops.Sort();
                // NaN never compares equal, so the first offset is never skipped.
                float previous = float.NaN;
                foreach (var t in tStops)
                {
                    if (t == previous) continue;
                    previous = t;
                    // The colour just before and just after each offset, so hard edges stay hard.
                    uint first = ColorAt(stops, TAt(Math.Max(0, t - 1e-6f)),
                        replicate ? g.Extend : ColorExtend.Pad);
                    uint last = ColorAt(stops, TAt(Math.Min(1, t + 1e-6f)),
                        replicate ? g.Extend : ColorExtend.Pad);
                    if (t > 0) pairs.Add((t, first));
                    if (t < 1 && (last != first || t == 0)) pairs.Add((t, last));
                }
            }
            var backend = new Gradient { Kind = GradientKind.Conic,
                Transform = new Matrix(0, 1, -1, 0, g.X0, g.Y0).Then(toFont) };
            SetStops(backend, pairs);
            return backend;
        }

        /// <summary>A colour line's colour at a parameter, by the paint's extend mode.</summary>
        private static uint ColorAt(List<(float Offset, uint Color)> stops, float t,
            ColorExtend extend)
        {
            float first = stops[0].Offset, last = stops[^1].Offset, span = last - first;
            if (extend != ColorExtend.Pad && span > 0)
            {
                // Repeat and reflect fold t back into [first, last]. With stops 0..1 and t = 1.25,
                // repeat gives 0.25. Reflect gives 0.75, because k is 1 and odd.
                float f = (t - first) / span;
                float k = MathF.Floor(f);
                float r = f - k;
                if (extend == ColorExtend.Reflect && ((long)k & 1) != 0) r = 1 - r;
                t = first + r * span;
            }
            if (t <= first) return stops[0].Color;
            if (t >= last) return stops[^1].Color;
            for (int i = 1; i < stops.Count; i++)
            {
                if (t > stops[i].Offset) continue;
                var (o0, c0) = stops[i - 1];
                var (o1, c1) = stops[i];
                // Two stops at the same offset give the later stop's colour.
                float f = o1 > o0 ? (t - o0) / (o1 - o0) : 1;
                return Lerp(c0, c1, f);
            }
            return stops[^1].Color;
        }

        private static uint Lerp(uint c0, uint c1, float f)
        {
            // Each channel is rounded and masked to a byte. Halfway from 0xff000000 to 0xffffffff
            // gives 127.5 per channel, which MathF.Round makes 128, so the result is 0xff808080.
            uint Channel(int shift) =>
                (uint)MathF.Round((c0 >> shift & 0xff) + ((float)(c1 >> shift & 0xff) - (c0 >> shift & 0xff)) * f) & 0xff;
            return Channel(24) << 24 | Channel(16) << 16 | Channel(8) << 8 | Channel(0);
        }

        private static void SetStops(Gradient g, List<(float Offset, uint Color)> stops)
        {
            float last = 0;
            g.Offsets = new float[stops.Count];
            g.Colors = new uint[stops.Count];
            for (int i = 0; i < stops.Count; i++)
            {
                // Offsets are clamped to 0..1 and never decrease. The sequence 0.2, 0.1 becomes
                // 0.2, 0.2.
                last = g.Offsets[i] = Math.Max(last, Math.Clamp(stops[i].Offset, 0f, 1f));
                // Opaque colours here; the stops' alpha is carried by KeepAlpha.
                g.Colors[i] = 0xff00_0000u | stops[i].Color & 0xffffff;
            }
            g.KeepAlpha(stops);
        }

        private static SvgShape Group(List<SvgShape> children)
        {
            var box = BoundsOf(children);
            return new SvgShape
            {
                Kind = SvgShape.KindImage, ImageMatrix = Matrix.Identity, Children = children,
                MinX = box.MinX, MinY = box.MinY, MaxX = box.MaxX, MaxY = box.MaxY
            };
        }
    }

    /// <summary>An axis-aligned box, empty when it has no area; <see cref="Intersect"/> may
    /// yield an empty one.</summary>
    private readonly record struct Box(float MinX, float MinY, float MaxX, float MaxY)
    {
        /// <summary>
        /// Written as negations, so NaN bounds also count as empty.
        /// </summary>
        public bool IsEmpty => !(MaxX > MinX) || !(MaxY > MinY);
        public Box Intersect(Box o) => new(Math.Max(MinX, o.MinX), Math.Max(MinY, o.MinY),
            Math.Min(MaxX, o.MaxX), Math.Min(MaxY, o.MaxY));
    }

    /// <summary>The font's outlines as shape data, glyph by glyph, decoded once: TrueType, or the
    /// CFF table when the font carries one. Points go through the glyph source's font matrix and
    /// are then multiplied by unitsPerEm, so they come out in the font's units.</summary>
    private sealed class Outlines
    {
        private readonly IGlyphSource? _source;
        private readonly float _toFontUnits;
        private readonly Dictionary<int, (byte[], float[])?> _glyphs = [];

        public Outlines(FontProgram program)
        {
            try
            {
                var tables = program.Tables.Select(t => (Tag: TagName(t.Tag), t.Offset, t.Length));
                var truetype = TrueTypeFont.Parse(program.Data, tables);
                // A CFF table, when present, takes precedence over the TrueType outlines.
                _source = truetype?.CffTable is { } cff
                    ? CffFont.Parse(cff)
                    : truetype;
            }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException
                or OverflowException or InvalidOperationException)
            {
                // A font that fails to parse still gets an entry: every glyph then reads as null
                // and paints nothing.
                _source = null;
            }
            _toFontUnits = program.UnitsPerEm;
        }

        public (byte[] Verbs, float[] Points)? Glyph(int gid)
        {
            // The cache is shared by every caller using the same font program, so reads and
            // inserts are serialized.
            lock (_glyphs)
            {
                if (_glyphs.TryGetValue(gid, out var hit)) return hit;
                // Failures are cached as null too, so a bad glyph is decoded only once.
                return _glyphs[gid] = Read(gid);
            }
        }

        private (byte[] Verbs, float[] Points)? Read(int gid)
        {
            if (_source == null || gid < 0 || gid >= _source.GlyphCount) return null;
            PathData? data;
            try { data = _source.GetGlyph(gid); }
            catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException
                or OverflowException or InvalidOperationException)
            { return null; }
            if (data == null || data.IsEmpty) return null;
            var m = _source.FontMatrix;
            var points = new float[data.Points.Count];
            for (int i = 0; i + 1 < points.Length; i += 2)
            {
                double x = data.Points[i], y = data.Points[i + 1];
                // The font matrix is applied first, then the scale to font units. With a matrix
                // scale of 0.001 and unitsPerEm 1000, a point at 500 stays at 500.
                points[i] = (float)((m.A * x + m.C * y + m.E) * _toFontUnits);
                points[i + 1] = (float)((m.B * x + m.D * y + m.F) * _toFontUnits);
            }
            return ([.. data.Verbs], points);
        }

        /// <summary>
        /// The tag's high byte becomes the first character.
        /// </summary>
        private static string TagName(uint tag) => new(
        [
            (char)(tag >> 24), (char)(tag >> 16 & 0xff), (char)(tag >> 8 & 0xff), (char)(tag & 0xff)
        ]);
    }
}
