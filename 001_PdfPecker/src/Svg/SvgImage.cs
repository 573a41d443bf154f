/*
 * Turns a styled SVG element tree into a flat list of device-space SvgShape records. Build, which
 * FromFile calls after parsing and styling raw bytes, renders each child through Render, and
 * Render dispatches by element name to the shape, text, image, use and nested-svg handlers, which
 * emit shapes with resolved paint. Effects are applied after the fact: Render notes the shape
 * count before an element, then wraps whatever was emitted since that mark in group, filter, clip
 * or mask shapes. State shared across the walk includes the id index, the work budget charged per
 * element and per point, the nesting counters for each effect kind, and the context paints used by
 * markers and use. Capture swaps the shape list temporarily so that pattern, mask and feImage
 * content can be collected apart from the main list.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Text;

namespace PdfPecker.Svg;

/// <summary>
/// Vector form of an SVG element: device-space shapes in the image's user space, with their
/// paints, clips, masks, filter groups and embedded images, ready to be replayed or
/// decorated with fill/stroke operators.
/// </summary>
internal sealed class SvgImage
{
    /// <summary>
    /// Shapes in emission order. Clip and mask begin/end shapes bracket the runs they affect, while
    /// filter and opacity groups hold their runs as Children. The setter is private because Capture
    /// swaps in a fresh list and restores the old one.
    /// </summary>
    public List<SvgShape> Shapes { get; private set; } = new();
    /// <summary>
    /// Lowercased preserveAspectRatio alignment keyword as Build parses it. "none" disables uniform
    /// scaling in UserSpaceToBox, and otherwise the xmin/xmid/xmax prefix and ymin/ymid/ymax suffix
    /// pick the offsets.
    /// </summary>
    public string? Align = "xmidymid";
    /// <summary>
    /// Intrinsic width in points from IntrinsicLength. It is null when the attribute is absent, a
    /// percentage or not positive, and Viewport and Build divide it by 0.75 to get user units.
    /// </summary>
    public float? Width;
    public float? Height;
    /// <summary>
    /// Set only when viewBox parsed to four numbers with positive width and height; the four
    /// ViewBox fields are meaningful only then.
    /// </summary>
    public bool HasViewBox;
    public float ViewBoxX, ViewBoxY, ViewBoxWidth, ViewBoxHeight;
    /// <summary>
    /// True when the second preserveAspectRatio keyword is slice. The viewBox is then scaled by the
    /// larger ratio and overflows the box instead of fitting inside it.
    /// </summary>
    public bool Slice;
    /// <summary>
    /// foreignObject elements with positive width and height, recorded instead of drawn; null until
    /// the first one is seen. Part clears it so that split icons do not carry them.
    /// </summary>
    public List<SvgForeignObject>? ForeignObjects;
    /// <summary>
    /// The first element seen for each id keeps it, and Reference looks targets up here. Ordinal
    /// comparison keeps ids case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Element> _ids = new(StringComparer.Ordinal);
    /// <summary>
    /// Markers currently being replayed, compared by reference. RenderMarker refuses to re-enter a
    /// marker already in the set, so a marker whose content uses that same marker stops after one
    /// level.
    /// </summary>
    private readonly HashSet<Element> _markersDrawing = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Budget units charged per marker placement, on top of the per-element and per-point charges.
    /// </summary>
    private const int MarkerCost = 64;
    /// <summary>
    /// FromFile returns null for inputs longer than this many bytes, before any parsing.
    /// </summary>
    private const int MaxFileLength = 16_777_216;
    /// <summary>
    /// User-unit viewport, used as the fallback symbol size in SymbolTransform. Build overwrites
    /// the 300x150 defaults from the viewBox or the intrinsic size.
    /// </summary>
    private float ViewportWidth = 300, ViewportHeight = 150;
    /// <summary>
    /// Nesting counters. The clip, mask, filter, pattern and image depths cap recursion through
    /// references of that kind, and _wrapDepth counts active wrappers so that foreignObject entries
    /// know whether they sit inside one.
    /// </summary>
    private int _clipDepth, _maskDepth, _filterDepth, _patternDepth, _wrapDepth, _imageDepth;
    /// <summary>
    /// Product of the opacities of enclosing faded containers. It is multiplied into each
    /// foreignObject's opacity, since those entries are stored outside the group shapes that carry
    /// the alpha.
    /// </summary>
    private float _wrapOpacity = 1;
    /// <summary>
    /// Work counter shared across the walk. Render, ContentBounds, Emit, markers and text subtract
    /// from Remaining and stop emitting once it goes negative. Build, HtmlMask and HtmlClipPath
    /// each assign it before rendering.
    /// </summary>
    private SvgBudget _budget = null!;
    /// <summary>
    /// Top node of the document containing the root svg, kept only when that node is not the svg
    /// itself. Reference indexes it on its first failed lookup and then clears it, so the extra
    /// indexing happens at most once.
    /// </summary>
    private Element? _documentRoot;
    /// <summary>
    /// Equals sqrt((w² + h²) / 2) over the viewport and is the base for percentage dash lengths and
    /// offsets. For a 300x150 viewport it is sqrt(56250) ≈ 237.2.
    /// </summary>
    private float _diagonal;
    /// <summary>
    /// Image loader for href values. DrawImage uses only PdfImage and SvgImage results, and a null
    /// loader disables images and external feImage content.
    /// </summary>
    private Func<string, object?>? _load;
    /// <summary>
    /// Cache of text-path measures and their pathLength scale, keyed by the referenced path
    /// element. Repeated textPath references measure and charge the budget only once.
    /// </summary>
    private Dictionary<Element, (SvgPathMeasure? measure, float units)>? _textPaths;
    /// <summary>
    /// Paints that context-fill and context-stroke resolve to inside marker and use content. Each
    /// scope that sets them saves and restores them.
    /// </summary>
    private ContextPaint? _contextFill, _contextStroke;
    /// <summary>
    /// Width and height from a use that references an svg. The svg case consumes and clears it, so
    /// only that nested viewport sees it; NaN entries mean the dimension was not given.
    /// </summary>
    private (float width, float height)? _useSize;
    /// <summary>
    /// Paint url values that Paint and Context treat as references to the current context paint
    /// rather than as ids.
    /// </summary>
    public const string ContextFill = "context-fill", ContextStroke = "context-stroke";

    // Shape kinds and path verbs as SvgShape stores them.
    private const byte KindText = 1, KindClip = 2, KindClipEnd = 3, KindMaskBegin = 4, KindMaskEnd = 5, KindFilter = 6, KindGroup = 7;
    /// <summary>
    /// Move and Line each consume two coordinates, Curve six (two control points and the end
    /// point), and Close none. Vertices relies on these counts to step through Points.
    /// </summary>
    private const byte VerbMove = 0, VerbLine = 1, VerbCurve = 2, VerbClose = 3;
    /// <summary>
    /// Cubic control-point offset as a fraction of the radius; RectPath and EllipsePath place
    /// handles this far along the tangent to approximate quarter arcs.
    /// </summary>
    private const float Kappa = 0.5522848f;

    // Runs `draw` against a fresh shape list and returns what it emitted; the current list
    // is restored afterwards.
    private List<SvgShape> Capture(Action draw)
    {
        // The finally restore runs even when draw throws, so the caller never keeps appending to
        // the captured list.
        List<SvgShape> saved = Shapes;
        Shapes = [];
        try { draw(); return Shapes; }
        finally { Shapes = saved; }
    }

    // Percentages resolve against the element's viewport size: viewBox, or the element's
    // intrinsic width/height, or the classic 300x150 default. bbox-relative content units
    // pass the object's own bounds instead.
    private (float w, float h) Viewport() => (HasViewBox ? ViewBoxWidth : (Width ?? 225f) / 0.75f, HasViewBox ? ViewBoxHeight : (Height ?? 112.5f) / 0.75f);

    // SVG lengths are user units; "50%" resolves against the viewport, or the object's own
    // extent for bbox units. A px suffix is dropped.
    private static float UnitLength(string? text, string fallback, bool bbox, float viewport)
    {
        // A null attribute uses the fallback text, so the "-10%" and "120%" defaults resolve
        // exactly like explicit values.
        string value = (text ?? fallback).Trim();
        bool percent = value.EndsWith('%');
        if (percent) value = value[..^1];
        else if (value.EndsWith("px", StringComparison.OrdinalIgnoreCase)) value = value[..^2];
        // An unparseable explicit value retries once with the fallback, and an unparseable
        // fallback gives 0. Example: x="abc" with fallback "-10%" and viewport 300 gives -30 in
        // viewport mode and -0.1 in bbox mode.
        if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
            return text == null ? 0 : UnitLength(null, fallback, bbox, viewport);
        // In bbox mode a percentage becomes a fraction (50% → 0.5) that callers later multiply by
        // the box size. Otherwise it scales the viewport (50% of 300 → 150).
        return percent ? n / 100 * (bbox ? 1 : viewport) : n;
    }

    // Gradient/pattern coordinate system. objectBoundingBox is the SVG default.
    private static bool IsUserSpace(string? units) => string.Equals(units?.Trim(), "userSpaceOnUse", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Exact test for objectBoundingBox. It is used for content units, whose default is user space,
    /// so that only an explicit value switches them.
    /// </summary>
    private static bool IsBoundingBox(string? units) => string.Equals(units?.Trim(), "objectBoundingBox", StringComparison.OrdinalIgnoreCase);

    // Extent of the shapes emitted since `from`, mapped back into the element's user space
    // for objectBoundingBox units. Returns false with no shapes, since bounds-dependent
    // structures require them.
    private bool ElementBox(int from, Matrix ctm, out float x, out float y, out float w, out float h)
    {
        x = y = w = h = 0;
        // Starts inverted so that any real shape widens it; with no qualifying shapes the check
        // below fails and false is returned.
        float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
        for (int i = from; i < Shapes.Count; i++)
        {
            SvgShape s = Shapes[i];
            // Plain path shapes (kind 0), text, filter groups and opacity groups carry bounds.
            // Clip and mask markers do not, so they are skipped.
            if (s.Kind <= KindText || (s.Kind is KindFilter or KindGroup))
            {
                minX = Math.Min(minX, s.MinX); minY = Math.Min(minY, s.MinY);
                maxX = Math.Max(maxX, s.MaxX); maxY = Math.Max(maxY, s.MaxY);
            }
        }
        // Bounds are device space; undo the transform to get element space.
        if (!(maxX >= minX) || !(maxY >= minY) || !ctm.TryInvert(out Matrix inv)) return false;
        // Only two opposite corners are mapped back. The min and abs below reorder them when the
        // inverse flips an axis, for example under a scale of -1.
        float ax = minX, ay = minY, bx = maxX, by = maxY;
        inv.Apply(ref ax, ref ay); inv.Apply(ref bx, ref by);
        (x, y) = (Math.Min(ax, bx), Math.Min(ay, by));
        (w, h) = (Math.Abs(bx - ax), Math.Abs(by - ay));
        return true;
    }

    // Closed outline of a rectangle, mapped through m into device space.
    private static (byte[] verbs, float[] points) RectOutline(float x, float y, float w, float h, Matrix m)
    {
        // Corners in the order top-left, top-right, bottom-right, bottom-left in element space
        // before mapping; the Close verb needs no point.
        float[] p = [x, y, x + w, y, x + w, y + h, x, y + h];
        for (int i = 0; i < 8; i += 2) m.Apply(ref p[i], ref p[i + 1]);
        return ([VerbMove, VerbLine, VerbLine, VerbLine, VerbClose], p);
    }

    // preserveAspectRatio mapping: units to the viewport, aligned box, one affine.
    private static Matrix ViewBoxTransform(List<float> vb, float width, float height, string? preserveAspectRatio)
    {
        // Per-axis scales before alignment; with align none they stay unequal and the viewBox
        // stretches. Example: viewBox 0 0 100 50 into 200x200 gives sx 2 and sy 4.
        float sx = width / vb[2], sy = height / vb[3];
        string align = "xmidymid";
        bool slice = false;
        if (preserveAspectRatio != null)
        {
            string[] parts = preserveAspectRatio.Trim().ToLowerInvariant().Split(AspectRatioSeparators, StringSplitOptions.RemoveEmptyEntries);
            // A leading defer keyword is skipped, and missing tokens keep the xmidymid and meet
            // defaults.
            int k = parts.Length > 0 && parts[0] == "defer" ? 1 : 0;
            if (parts.Length > k) align = parts[k];
            if (parts.Length > k + 1) slice = parts[k + 1] == "slice";
        }
        float tx = 0, ty = 0;
        if (align != "none")
        {
            // Continuing the 100x50 into 200x200 example: meet uses scale 2, leaving extraY 100,
            // so xMidYMid shifts down by 50. Slice uses scale 4, leaving extraX -200 and a shift
            // of -100.
            float scale = slice ? Math.Max(sx, sy) : Math.Min(sx, sy);
            sx = sy = scale;
            float extraX = width - vb[2] * scale, extraY = height - vb[3] * scale;
            tx = align.StartsWith("xmid", StringComparison.Ordinal) ? extraX / 2 : align.StartsWith("xmax", StringComparison.Ordinal) ? extraX : 0;
            ty = align.EndsWith("ymid", StringComparison.Ordinal) ? extraY / 2 : align.EndsWith("ymax", StringComparison.Ordinal) ? extraY : 0;
        }
        // Order of steps: move the viewBox origin to 0,0, scale, then add the alignment offset.
        return Matrix.Translate(-vb[0], -vb[1]).Then(Matrix.Scale(sx, sy)).Then(Matrix.Translate(tx, ty));
    }

    // A pattern without children takes its content from the pattern its href chain leads to.
    private Element? ContentOf(Element? pattern)
    {
        // Follows at most 8 href hops, so cyclic chains end. A target that is not a pattern also
        // stops the search, with null.
        for (int depth = 0; pattern != null && depth < 8; depth++)
        {
            // Any element child counts as content, even one that later draws nothing.
            if (pattern.Children.Any(static c => c is Element)) return pattern;
            Element? next = Reference(pattern.GetAttribute("href") ?? pattern.GetAttribute("xlink:href"));
            if (next is not { Name: "pattern" }) break;
            pattern = next;
        }
        return null;
    }

    // Tiling paint from a <pattern> element. The content is captured once for one
    // repeating cell; the renderer repeats it.
    private SvgPattern? BuildPattern(Element p, float minX, float minY, float maxX, float maxY, Matrix ctm)
    {
        // Patterns reached through paints inside pattern content stop at four levels.
        if (_patternDepth >= 4) return null;
        // The userSpace flag is true unless patternUnits is userSpaceOnUse, and when true
        // x/y/width/height are fractions of the box. Content units switch only when
        // patternContentUnits is objectBoundingBox.
        bool userSpace = !IsUserSpace(GradientAttr(p, "patternunits")),
             contentBox = IsBoundingBox(GradientAttr(p, "patterncontentunits"));
        float boxW = maxX - minX, boxH = maxY - minY;
        // Box-relative units need a paint box with area. A horizontal line's box has zero height,
        // so it gets no pattern.
        if ((userSpace || contentBox) && (!(boxW > 0) || !(boxH > 0))) return null;
        (float vpW, float vpH) = Viewport();
        float x = UnitLength(GradientAttr(p, "x"), "0", userSpace, vpW), y = UnitLength(GradientAttr(p, "y"), "0", userSpace, vpH);
        float width = UnitLength(GradientAttr(p, "width"), "0", userSpace, vpW), height = UnitLength(GradientAttr(p, "height"), "0", userSpace, vpH);
        if (userSpace)
        {
            // Example: box 10..110 by 20..70 with width and height of 25% gives a 25x12.5 tile at
            // 10,20.
            x = minX + x * boxW; y = minY + y * boxH;
            width *= boxW; height *= boxH;
        }
        // A tile that is non-positive, NaN or infinite cannot repeat, so no pattern is built.
        if (!(width > 0) || !(height > 0) || float.IsInfinity(width) || float.IsInfinity(height)) return null;
        Matrix pTransform = GradientAttr(p, "patterntransform") is { } pt ? ParseTransform(pt) : Matrix.Identity;
        Matrix content = Matrix.Identity;
        List<float> vb = ParseNumbers(GradientAttr(p, "viewbox"));
        // A valid viewBox takes precedence over bounding-box content units.
        if (vb.Count == 4 && vb[2] > 0 && vb[3] > 0)
            content = ViewBoxTransform(vb, width, height, GradientAttr(p, "preserveaspectratio"));
        else if (contentBox)
            content = Matrix.Scale(boxW, boxH);
        // Content follows the href chain through ContentOf, while the attributes above follow it
        // separately through GradientAttr.
        Element? source = ContentOf(p);
        if (source == null) return null;
        // Raised around the capture so that patterns referenced from inside this content see the
        // added depth.
        _patternDepth++;
        List<SvgShape> shapes;
        try
        {
            shapes = Capture(() =>
            {
                // Content renders in tile space at opacity 1 and depth 1. Paint sets the tile
                // alpha afterwards.
                foreach (Node child in source.Children)
                    if (child is Element element) Render(element, content, 1, 1);
            });
        }
        finally { _patternDepth--; }
        // An empty capture produces no pattern, so the paint becomes none.
        if (shapes.Count == 0) return null;
        var pattern = new SvgPattern { Shapes = shapes, Width = width, Height = height };
        // Tile space maps to device space through the tile origin, then patternTransform, then the
        // element's transform.
        pattern.ToRoot = Matrix.Translate(x, y).Then(pTransform).Then(ctm);
        return pattern;
    }

    /// <summary>
    /// Places marker-start at the first vertex, marker-end at the last and marker-mid at every
    /// vertex in between. While the markers render, context paint resolves to this element's fill
    /// and stroke, with the path's own user-space bounds.
    /// </summary>
    private void RenderMarkers(ComputedStyle s, Matrix ctm, float opacity, PathBuilder path, int depth)
    {
        // Quick exit before any reference lookup when no marker property is set.
        if (s.SvgMarkerStart == null && s.SvgMarkerMid == null && s.SvgMarkerEnd == null) return;
        // References that resolve to anything other than a marker element are ignored.
        Element? start = Reference(s.SvgMarkerStart) is { Name: "marker" } a ? a : null;
        Element? mid = Reference(s.SvgMarkerMid) is { Name: "marker" } m ? m : null;
        Element? end = Reference(s.SvgMarkerEnd) is { Name: "marker" } e ? e : null;
        if (start == null && mid == null && end == null) return;
        List<Vertex> vertices = Vertices(path);
        // A path with no verbs yields no vertices and so no markers.
        if (vertices.Count == 0) return;
        ContextPaint? fill = _contextFill, stroke = _contextStroke;
        // The bounds come from the untransformed points, so context gradients in bounding-box
        // units fit this element.
        Bounds(path.Points.ToArray(), out float minX, out float minY, out float maxX, out float maxY);
        _contextFill = Context(s.SvgFill, s.SvgFillUrl, minX, minY, maxX, maxY, ctm);
        _contextStroke = Context(s.SvgStroke, s.SvgStrokeUrl, minX, minY, maxX, maxY, ctm);
        try
        {
            for (int i = 0; i < vertices.Count; i++)
            {
                // A multi-vertex path gets start and end at its extremes and mid at every vertex
                // between them.
                Element? marker = i == 0 ? start : i == vertices.Count - 1 ? end : mid;
                if (marker != null) RenderMarker(marker, vertices[i], i == 0, s.SvgStrokeWidth, ctm, opacity, depth);
                // A lone moveto yields one vertex, which is both first and last, so the end marker
                // is drawn there as well.
                if (i == 0 && vertices.Count == 1 && end != null)
                    RenderMarker(end, vertices[0], false, s.SvgStrokeWidth, ctm, opacity, depth);
            }
        }
        finally { _contextFill = fill; _contextStroke = stroke; }
    }

    /// <summary>
    /// Walks verbs and points in lockstep to produce marker vertices with incoming and outgoing
    /// tangent vectors. A moveto opens a vertex with no tangents, and each command adds a vertex at
    /// its end through FinishCommand. A close adds a seam vertex at the subpath start.
    /// </summary>
    private static List<Vertex> Vertices(PathBuilder path)
    {
        var result = new List<Vertex>();
        List<byte> verbs = path.Verbs;
        List<float> points = path.Points;
        // p indexes Points and e indexes path.Ends. current is the result index of the current
        // subpath's moveto vertex, or -1 before any moveto.
        int p = 0, e = 0, current = -1;
        // sx,sy hold the subpath start and cx,cy the current point. cmdOut is the start tangent of
        // the pending command and cmdIn its latest end tangent.
        float sx = 0, sy = 0, cx = 0, cy = 0, cmdInX = 0, cmdInY = 0, cmdOutX = 0, cmdOutY = 0;
        bool inCommand = false;

        // Gives the previous vertex its outgoing tangent only if it has none yet, so the first
        // segment leaving a vertex decides it.
        void SetOut(float dx, float dy)
        {
            if (result.Count == 0) return;
            Vertex v = result[^1];
            if (v.OutX == 0 && v.OutY == 0)
            {
                v.OutX = dx; v.OutY = dy;
                result[^1] = v;
            }
        }

        // Ends the pending command: the previous vertex learns the command's start tangent, and a
        // new vertex at the current point takes its end tangent.
        void FinishCommand()
        {
            SetOut(cmdOutX, cmdOutY);
            result.Add(new Vertex { X = cx, Y = cy, InX = cmdInX, InY = cmdInY });
            inCommand = false;
        }

        for (int i = 0; i < verbs.Count; i++)
        {
            switch (verbs[i])
            {
                case VerbMove:
                    cx = sx = points[p]; cy = sy = points[p + 1]; p += 2;
                    // Remembered so that a later close can set this vertex's incoming tangent.
                    current = result.Count;
                    result.Add(new Vertex { X = cx, Y = cy });
                    inCommand = false;
                    break;
                case VerbLine:
                    (float lx, float ly) = (points[p], points[p + 1]); p += 2;
                    // Only the first segment of a command sets the outgoing tangent, while every
                    // segment overwrites the incoming one. Example: from 0,0, LineTo 10,0 sets
                    // both to 10,0.
                    if (!inCommand) { cmdOutX = lx - cx; cmdOutY = ly - cy; inCommand = true; }
                    cmdInX = lx - cx; cmdInY = ly - cy; cx = lx; cy = ly;
                    break;
                case VerbCurve:
                    (float c1x, float c1y) = (points[p], points[p + 1]);
                    (float c2x, float c2y) = (points[p + 2], points[p + 3]);
                    (float dx, float dy) = (points[p + 4], points[p + 5]); p += 6;
                    // Tangents use the first non-zero control direction at the start and the
                    // last non-zero control direction at the end.
                    if (!inCommand)
                    {
                        // A control point that coincides with the start gives no direction. The
                        // code falls through to the next distinct point, then to the end point.
                        if (c1x == cx && c1y == cy)
                        {
                            if (c2x == cx && c2y == cy) { cmdOutX = dx - cx; cmdOutY = dy - cy; }
                            else { cmdOutX = c2x - cx; cmdOutY = c2y - cy; }
                        }
                        else { cmdOutX = c1x - cx; cmdOutY = c1y - cy; }
                        inCommand = true;
                    }
                    // The same fallback mirrored at the end: c2 first, then c1, then the start
                    // point.
                    if (dx == c2x && dy == c2y)
                    {
                        if (dx == c1x && dy == c1y) { cmdInX = dx - cx; cmdInY = dy - cy; }
                        else { cmdInX = dx - c1x; cmdInY = dy - c1y; }
                    }
                    else { cmdInX = dx - c2x; cmdInY = dy - c2y; }
                    cx = dx; cy = dy;
                    break;
                default: // Close: replays as a Line when rendered, but the seam closes the subpath
                    // A close with no earlier moveto has no subpath to seal.
                    if (current < 0) break;
                    if (inCommand) FinishCommand();
                    // Vector of the implied closing line. It is zero when the last segment already
                    // ended at the subpath start.
                    float closeX = sx - cx, closeY = sy - cy;
                    SetOut(closeX, closeY);
                    Vertex start = result[current];
                    // The seam vertex sits at the subpath start, arriving along the closing line
                    // and leaving along the subpath's first tangent, so a marker placed there
                    // bisects the corner.
                    Vertex seam = new() { X = sx, Y = sy, InX = closeX, InY = closeY,
                        OutX = start.OutX, OutY = start.OutY };
                    // With no closing segment, the arrival direction is that of the last real
                    // segment.
                    if (closeX == 0 && closeY == 0)
                    {
                        seam.InX = result[^1].InX; seam.InY = result[^1].InY;
                    }
                    // The opening vertex takes the same incoming tangent, so a start marker on a
                    // closed path also orients to the corner.
                    start.InX = seam.InX; start.InY = seam.InY;
                    result[current] = start;
                    result.Add(seam);
                    cx = sx; cy = sy; inCommand = false;
                    break;
            }
            // When Ends is null every verb finishes a command. Otherwise only a verb whose 1-based
            // count is listed in Ends does, and e is advanced past every listed end up to this
            // verb.
            bool lastVertex = path.Ends == null || (e < path.Ends.Count && path.Ends[e] == i + 1);
            if (path.Ends != null) while (e < path.Ends.Count && path.Ends[e] <= i + 1) e++;
            if (lastVertex && inCommand) FinishCommand();
        }
        // An open command left at the end still gets its final vertex.
        if (inCommand) FinishCommand();
        return result;
    }

    // Marker subtree replayed at the vertex: refX/refY at its position, rotated by orient,
    // stroke-width-scaled when markerUnits is strokeWidth. The shapes are clipped to the
    // marker box unless overflow is visible or auto.
    private void RenderMarker(Element marker, Vertex v, bool isStart, float strokeWidth, Matrix ctm, float opacity, int depth)
    {
        // Depth past 24 stops nested marker content. An unstyled or undisplayed marker draws
        // nothing.
        if (depth > 24 || marker.Style == null || marker.Style.Display == Display.None) return;
        // markerWidth and markerHeight default to 3; a non-positive or unparseable size disables
        // the marker.
        float width = Num(marker, "markerwidth", 3), height = Num(marker, "markerheight", 3);
        if (!(width > 0) || !(height > 0)) return;
        float angle = 0;
        string? orient = marker.GetAttribute("orient")?.Trim().ToLowerInvariant();
        // auto orients along the bisected tangent, and auto-start-reverse turns only the start
        // marker by 180 degrees.
        if (orient is "auto" or "auto-start-reverse")
        {
            angle = Direction(v);
            if (isStart && orient == "auto-start-reverse") angle += 180;
        }
        else if (orient != null)
        {
            // A fixed angle may carry a deg suffix. Other units or unparseable text leave the
            // angle at 0.
            string angleText = orient.EndsWith("deg", StringComparison.Ordinal)
                ? orient[..^3] : orient;
            if (float.TryParse(angleText, NumberStyles.Float, CultureInfo.InvariantCulture, out float fixedAngle))
                angle = fixedAngle;
        }
        // Unless markerUnits is userSpaceOnUse, content scales by the stroke width, so a stroke
        // width of 0 or less drops the marker.
        float unit = IsUserSpace(marker.GetAttribute("markerunits")) ? 1 : strokeWidth;
        if (!(unit > 0)) return;
        List<float> vb = ParseNumbers(marker.GetAttribute("viewbox"));
        Matrix content = vb.Count == 4 && vb[2] > 0 && vb[3] > 0
            ? ViewBoxTransform(vb, width, height, marker.GetAttribute("preserveaspectratio"))
            : Matrix.Identity;
        // refX and refY are in viewBox units, so they pass through the viewBox mapping before
        // being moved to the origin.
        float refX = Num(marker, "refx", 0), refY = Num(marker, "refy", 0);
        content.Apply(ref refX, ref refY);
        // Order: ref point to the origin, stroke-width scale, rotation, then move to the vertex.
        // Example: ref 5,5, strokeWidth 2, angle 0 and vertex 100,50 map the ref point to 100,50
        // and the unit-space origin to 90,40.
        Matrix local = Matrix.Translate(-refX, -refY).Then(Matrix.Scale(unit, unit))
            .Then(Matrix.Rotate(angle)).Then(Matrix.Translate(v.X, v.Y));
        Matrix space = local.Then(ctm);
        // Charged before the re-entrancy check; once the budget is spent this marker and later
        // ones are skipped.
        if ((_budget.Remaining -= MarkerCost) < 0) return;
        // Add returns false when this marker is already being replayed further up the stack.
        if (!_markersDrawing.Add(marker)) return;
        int start = Shapes.Count;
        try
        {
            foreach (Node child in marker.Children)
                if (child is Element element) Render(element, content.Then(space), opacity, depth + 1);
        }
        finally { _markersDrawing.Remove(marker); }
        // Nothing was emitted, so no clip wrapper is needed.
        if (Shapes.Count == start)
            return;
        string? overflow = marker.GetAttribute("overflow")?.Trim().ToLowerInvariant();
        // The clip rectangle is markerWidth by markerHeight in the placed marker space, without
        // the viewBox mapping. It is inserted before the content and closed after it.
        if (overflow is "visible" or "auto") return;
        (byte[] verbs, float[] pts) = RectOutline(0, 0, width, height, space);
        Shapes.Insert(start, new SvgShape { Kind = KindClip, Verbs = verbs, Points = pts });
        Shapes.Add(new SvgShape { Kind = KindClipEnd });
    }

    // Bisector of the incoming and outgoing tangents; opposite tangents fall back to the
    // incoming one.
    private static float Direction(Vertex v)
    {
        // Unit vectors are summed so that the bisector ignores segment lengths. Example: in (1,0)
        // and out (0,1) sum to (1,1), giving 45 degrees.
        float li = MathF.Sqrt(v.InX * v.InX + v.InY * v.InY), lo = MathF.Sqrt(v.OutX * v.OutX + v.OutY * v.OutY);
        float dx, dy;
        if (li > 0 && lo > 0)
        {
            dx = v.InX / li + v.OutX / lo; dy = v.InY / li + v.OutY / lo;
            // A reversal, where in and out point opposite ways, sums to about zero, so the
            // incoming direction is used.
            if (MathF.Abs(dx) < 1e-6f && MathF.Abs(dy) < 1e-6f) (dx, dy) = (v.InX, v.InY);
        }
        else if (li > 0) (dx, dy) = (v.InX, v.InY);
        else if (lo > 0) (dx, dy) = (v.OutX, v.OutY);
        else return 0;
        // Converted to degrees, the same unit as fixed orient angles; RenderMarker passes either
        // one to Matrix.Rotate.
        return MathF.Atan2(dy, dx) * (180 / MathF.PI);
    }

    // Mask over the shapes emitted since `start`: the mask content is captured and wrapped
    // around them together with the mask region.
    private void ApplyMask(Element mask, Matrix ctm, int start, int depth)
    {
        // Region units are box fractions unless maskUnits is userSpaceOnUse. Content units switch
        // only for an explicit objectBoundingBox.
        bool userSpace = !IsUserSpace(mask.GetAttribute("maskunits")),
             contentBox = IsBoundingBox(mask.GetAttribute("maskcontentunits"));
        // Box-relative units need a content box with area. Without one the element's shapes are
        // removed, so the element disappears instead of drawing unmasked.
        bool have = ElementBox(start, ctm, out float bx, out float by, out float bw, out float bh) && bw > 0 && bh > 0;
        if ((userSpace || contentBox) && !have) { Shapes.RemoveRange(start, Shapes.Count - start); return; }
        (float vpW, float vpH) = Viewport();
        // The defaults -10% and 120% give a padded region. For a box at 0,0 of 100x50 the region
        // is -10,-5, sized 120x60.
        float x = UnitLength(mask.GetAttribute("x"), "-10%", userSpace, vpW), y = UnitLength(mask.GetAttribute("y"), "-10%", userSpace, vpH);
        float w = UnitLength(mask.GetAttribute("width"), "120%", userSpace, vpW), h = UnitLength(mask.GetAttribute("height"), "120%", userSpace, vpH);
        if (userSpace) { x = bx + x * bw; y = by + y * bh; w *= bw; h *= bh; }
        // A degenerate region masks everything out.
        if (!(w > 0) || !(h > 0)) { Shapes.RemoveRange(start, Shapes.Count - start); return; }
        // Bounding-box content units map the unit square onto the element box in element space,
        // then through the ctm.
        Matrix contentCtm = contentBox ? Matrix.Scale(bw, bh).Then(Matrix.Translate(bx, by)).Then(ctm) : ctm;
        // Raised during the capture so that masks inside the mask content see the nesting.
        _maskDepth++;
        List<SvgShape> children;
        try
        {
            children = Capture(() =>
            {
                // Mask content renders at full opacity; the begin shape's MaskAlpha flag, taken
                // from the mask's style, is stored for the renderer.
                foreach (Node child in mask.Children)
                    if (child is Element el) Render(el, contentCtm, 1, depth + 1);
            });
        }
        finally { _maskDepth--; }
        // Empty mask content hides the element.
        if (children.Count == 0)
        {
            Shapes.RemoveRange(start, Shapes.Count - start);
            return;
        }
        (byte[] verbs, float[] pts) = RectOutline(x, y, w, h, ctm);
        // Begin goes before the element's shapes and end after them, so the pair brackets exactly
        // what the element emitted.
        Shapes.Insert(start, new SvgShape { Kind = KindMaskBegin, Verbs = verbs,
            Points = pts, Children = children, MaskAlpha = mask.Style?.SvgMaskAlpha ?? false });
        Shapes.Add(new SvgShape { Kind = KindMaskEnd });
    }

    /// <summary>The content of an SVG mask element drawn as an image over a box of
    /// <paramref name="w"/> x <paramref name="h"/> points and clipped to the mask region;
    /// <c>null</c> when the content is unusable.</summary>
    public static SvgImage? HtmlMask(Element mask, float w, float h)
    {
        (float width, float height) = (w / 0.75f, h / 0.75f);
        // Sizes in user units are points divided by 0.75, so a 75x30 pt box becomes 100x40.
        if (!(width > 0) || !(height > 0)) return null;
        // A viewBox equal to the box with align none maps user units straight onto the box.
        var image = new SvgImage { _budget = new(), HasViewBox = true, ViewBoxWidth = width,
            ViewBoxHeight = height, Align = "none", Width = w, Height = h };
        // References inside the mask resolve against the whole document, so ids are
        // collected from its top element.
        Element root = mask;
        while (root.Parent is { Name: not "#document" } p) root = p;
        image.CollectIds(root);
        // As in ApplyMask, the region is box-relative unless maskUnits is userSpaceOnUse. Here the
        // element box is the whole image box at the origin.
        bool userSpace = !IsUserSpace(mask.GetAttribute("maskunits")),
             contentBox = IsBoundingBox(mask.GetAttribute("maskcontentunits"));
        Matrix contentCtm = contentBox ? Matrix.Scale(width, height) : Matrix.Identity;
        float x = UnitLength(mask.GetAttribute("x"), "-10%", userSpace, width), y = UnitLength(mask.GetAttribute("y"), "-10%", userSpace, height);
        float mw = UnitLength(mask.GetAttribute("width"), "120%", userSpace, width), mh = UnitLength(mask.GetAttribute("height"), "120%", userSpace, height);
        // Example: the defaults in a 100x40 box give a region at -10,-4 sized 120x48.
        if (userSpace) { x *= width; y *= height; mw *= width; mh *= height; }
        if (!(mw > 0) || !(mh > 0)) return null;
        // Raised and never lowered, since this image exists only for the mask, so masks nested in
        // its content count from one.
        image._maskDepth++;
        foreach (Node child in mask.Children)
            if (child is Element el) image.Render(el, contentCtm, 1, 1);
        // Nothing drawn means no usable mask.
        if (image.Shapes.Count == 0) return null;
        (byte[] verbs, float[] pts) = RectOutline(x, y, mw, mh, Matrix.Identity);
        // Uses plain clip brackets rather than mask markers, because this whole image is itself
        // the mask content.
        image.Shapes.Insert(0, new SvgShape { Kind = KindClip, Verbs = verbs, Points = pts });
        image.Shapes.Add(new SvgShape { Kind = KindClipEnd });
        return image;
    }

    // Wraps the shapes since `start` in a filter group: the filter region resolves against
    // the element box, feImage primitives get their content captured here, and the group
    // carries the parsed graph for the rasterizer.
    private bool ApplyFilter(Element filter, Matrix ctm, int start)
    {
        // Region units work as for masks. primitiveUnits objectBoundingBox is only handed on to
        // SvgFilter.Parse as the boxUnits flag.
        bool userSpace = !IsUserSpace(filter.GetAttribute("filterunits")), boxUnits = IsBoundingBox(filter.GetAttribute("primitiveunits"));
        // The box may be missing; user-space regions proceed without it, but box-relative ones
        // cannot.
        bool have = ElementBox(start, ctm, out float bx, out float by, out float bw, out float bh);
        (float vpW, float vpH) = Viewport();
        float x = UnitLength(filter.GetAttribute("x"), "-10%", userSpace, vpW), y = UnitLength(filter.GetAttribute("y"), "-10%", userSpace, vpH);
        float w = UnitLength(filter.GetAttribute("width"), "120%", userSpace, vpW), h = UnitLength(filter.GetAttribute("height"), "120%", userSpace, vpH);
        if (userSpace)
        {
            // A box-relative region with no content box drops the subtree.
            if (!have || !(bw > 0) || !(bh > 0)) return Drop(start);
            x = bx + x * bw; y = by + y * bh; w *= bw; h *= bh;
        }
        if (!(w > 0) || !(h > 0)) return Drop(start);
        // The parser receives the ctm, the element box, the resolved region and the viewport; a
        // null graph drops the subtree.
        SvgFilter? graph = SvgFilter.Parse(filter, ctm, boxUnits, (bx, by, bw, bh), (x, y, w, h), (vpW, vpH));
        if (graph == null) return Drop(start);
        // feImage renders a referenced fragment or an external image.
        foreach (SvgFilter.Primitive p in graph.Primitives)
            if (p.Kind == SvgFilter.Kind.Image && p.Element is { } image)
            {
                // A fragment reference renders the target with this element's ctm. Anything else
                // goes to the loader through DrawImage, placed in the primitive's resolved box.
                string? href = (image.GetAttribute("href") ?? image.GetAttribute("xlink:href"))?.Trim();
                // The filter counter stays raised so that feImage content cannot nest filters past
                // the cap.
                _filterDepth++;
                try { p.Shapes = Capture(() =>
                {
                    if (href != null && href.StartsWith('#'))
                    {
                        if (Reference(href) is { } target) Render(target, ctm, 1, 1);
                    }
                    else DrawImage(href, p.UX, p.UY, p.UW, p.UH, image.GetAttribute("preserveaspectratio"), ctm, 1);
                }); }
                finally { _filterDepth--; }
                // The element reference is cleared once its content is captured; Shapes carries it
                // from here on.
                p.Element = null;
            }
        // The region rectangle is mapped to device space and reduced to its axis-aligned bounds,
        // which become the graph's X, Y, W and H.
        float[] pts = RectOutline(x, y, w, h, ctm).points;
        float rx0 = float.MaxValue, ry0 = float.MaxValue, rx1 = float.MinValue, ry1 = float.MinValue;
        for (int i = 0; i < 8; i += 2)
        {
            rx0 = Math.Min(rx0, pts[i]); rx1 = Math.Max(rx1, pts[i]);
            ry0 = Math.Min(ry0, pts[i + 1]); ry1 = Math.Max(ry1, pts[i + 1]);
        }
        graph.X = rx0; graph.Y = ry0; graph.W = rx1 - rx0; graph.H = ry1 - ry0;
        // The group takes the element's shapes as Children and replaces them in the list.
        List<SvgShape> children = Shapes.GetRange(start, Shapes.Count - start);
        var group = new SvgShape { Kind = KindFilter, Children = children, Filter = graph };
        group.MinX = group.MinY = float.MaxValue; group.MaxX = group.MaxY = float.MinValue;
        // Same bounds rule as ElementBox: plain shapes, text, filter groups and opacity groups.
        foreach (SvgShape s in children)
            if (s.Kind <= KindText || s.Kind is KindFilter or KindGroup)
            { group.MinX = Math.Min(group.MinX, s.MinX); group.MinY = Math.Min(group.MinY, s.MinY);
              group.MaxX = Math.Max(group.MaxX, s.MaxX); group.MaxY = Math.Max(group.MaxY, s.MaxY); }
        // A child subtree that draws nothing gives an empty bounds union; the filter region
        // (already in device space) stands in for it.
        if (group.MinX > group.MaxX) { group.MinX = rx0; group.MinY = ry0; group.MaxX = rx1; group.MaxY = ry1; }
        Shapes.RemoveRange(start, Shapes.Count - start);
        Shapes.Add(group);
        return true;
    }

    // A filter we cannot evaluate hides its subtree rather than painting it unfiltered.
    private bool Drop(int start) { Shapes.RemoveRange(start, Shapes.Count - start); return false; }

    /// <summary>
    /// Entry point for a parsed, styled svg element. It reads the intrinsic size, viewBox and
    /// preserveAspectRatio, sizes the viewport, indexes ids, then renders each child element at the
    /// identity transform and depth 0. A supplied budget is shared with the caller; otherwise a new
    /// one is used.
    /// </summary>
    public static SvgImage Build(Element svg, SvgBudget? budget = null, Func<string, object?>? load = null)
    {
        var image = new SvgImage { _budget = budget ?? new(), _load = load };
        // Intrinsic sizes are in points; a missing or percentage size leaves null.
        image.Width = IntrinsicLength(svg.GetAttribute("width"));
        image.Height = IntrinsicLength(svg.GetAttribute("height"));
        List<float> vb = ParseNumbers(svg.GetAttribute("viewbox"));
        // Anything other than four numbers with positive extent leaves HasViewBox false and the
        // fields at 0.
        if (vb.Count == 4 && vb[2] > 0 && vb[3] > 0)
        {
            image.HasViewBox = true;
            image.ViewBoxX = vb[0];
            image.ViewBoxY = vb[1];
            image.ViewBoxWidth = vb[2];
            image.ViewBoxHeight = vb[3];
        }
        (float vw, float vh) = (image.HasViewBox ? image.ViewBoxWidth : image.Width / 0.75f ?? 300f,
                                image.HasViewBox ? image.ViewBoxHeight : image.Height / 0.75f ?? 150f);
        // Example: width="200" height="100" without a viewBox gives Width 150 pt, Height 75 pt and
        // a 200x100 user viewport. With neither attribute the viewport is 300x150.
        image.ViewportWidth = vw;
        image.ViewportHeight = vh;
        // For a 200x100 viewport this is sqrt(25000) ≈ 158.1.
        image._diagonal = MathF.Sqrt((vw * vw + vh * vh) / 2);
        string? aspect = svg.GetAttribute("preserveaspectratio");
        if (aspect != null)
        {
            string[] parts = aspect.Trim().ToLowerInvariant().Split(AspectRatioSeparators, StringSplitOptions.RemoveEmptyEntries);
            // defer is dropped before the align and meet/slice tokens are read.
            if (parts.Length > 0 && parts[0] == "defer") parts = parts[1..];
            if (parts.Length > 0) image.Align = parts[0];
            if (parts.Length > 1) image.Slice = parts[1] == "slice";
        }
        // Ids under the svg are indexed now. Ids elsewhere in the document are indexed only when a
        // lookup fails.
        image.CollectIds(svg);
        Element root = svg;
        while (root.Parent is { } p) root = p;
        // Set only when the svg sits inside a larger tree; an svg that is itself the top node
        // needs no second index.
        if (!ReferenceEquals(root, svg)) image._documentRoot = root;
        foreach (Node child in svg.Children)
            if (child is Element el) image.Render(el, Matrix.Identity, 1, 0);
        return image;
    }

    /// <summary>Maps the user space into a content box: viewBox onto the box, or just the
    /// 0.75 px-to-pt factor. Stretch sizes a no-viewBox image from the box itself.</summary>
    public void UserSpaceToBox(float w, float h, bool stretch,
        out float sx, out float sy, out float tx, out float ty, out float vx, out float vy)
    {
        // Offsets and the viewBox origin stay zero unless the viewBox branch sets them. The
        // outputs follow ViewBoxTransform's steps: subtract vx,vy, scale by sx,sy, then offset by
        // tx,ty.
        tx = ty = vx = vy = 0;
        if (HasViewBox)
        {
            vx = ViewBoxX; vy = ViewBoxY;
            sx = w / ViewBoxWidth; sy = h / ViewBoxHeight;
            if (Align != "none")
            {
                // Example: viewBox 0 0 24 24 into a 48x36 box gives a meet scale of 1.5 and extraX
                // 12, so xMidYMid gives tx 6 and ty 0.
                float scale = Slice ? Math.Max(sx, sy) : Math.Min(sx, sy);
                sx = sy = scale;
                float extraX = w - ViewBoxWidth * scale, extraY = h - ViewBoxHeight * scale;
                tx = Align.StartsWith("xmid", StringComparison.Ordinal) ? extraX / 2 : Align.StartsWith("xmax", StringComparison.Ordinal) ? extraX : 0;
                ty = Align.EndsWith("ymid", StringComparison.Ordinal) ? extraY / 2 : Align.EndsWith("ymax", StringComparison.Ordinal) ? extraY : 0;
            }
        }
        else
        {
            // Without a viewBox, user units are px, and 0.75 turns them into points. Stretch also
            // scales by box size over intrinsic size: intrinsic 30 pt drawn into 60 pt gives sx
            // 1.5.
            sx = 0.75f * (stretch && Width is > 0 and var iw ? w / iw : 1);
            sy = 0.75f * (stretch && Height is > 0 and var ih ? h / ih : 1);
        }
    }

    /// <summary>A copy holding shapes <paramref name="start"/>..<paramref name="end"/>: each SVG
    /// of a sprite sheet becomes its own icon.</summary>
    public SvgImage Part(int start, int end)
    {
        // MemberwiseClone shares the id index, budget and every other reference field with the
        // original; only the shape list and ForeignObjects are replaced.
        var part = (SvgImage)MemberwiseClone();
        // GetRange copies the list but not the SvgShape objects, so both images reference the same
        // shapes.
        part.Shapes = Shapes.GetRange(start, end - start);
        part.ForeignObjects = null;
        return part;
    }
    /// <summary>
    /// Clone that shares all state except the shape list, which is rebuilt in the same order from
    /// each shape's Recolored result. ForeignObjects stays shared.
    /// </summary>
    public SvgImage Recolored(Func<uint, uint> map)
    {
        var copy = (SvgImage)MemberwiseClone();
        copy.Shapes = [.. Shapes.Select(s => s.Recolored(map))];
        return copy;
    }

    /// <summary>Clip geometry for an HTML clip-path reference, in page points with the y-down CSS
    /// box of <paramref name="x"/>,<paramref name="y"/>,<paramref name="w"/>,<paramref name="h"/>.
    /// <c>objectBoundingBox</c> units scale to the box, user units take the px-to-pt factor;
    /// <c>null</c> when the clip path holds no usable shape.</summary>
    public static PathBuilder? HtmlClipPath(Element clip, float x, float y, float w, float h, out bool evenOdd)
    {
        // A temporary image: only its id index and budget matter, since ClipShapes returns
        // geometry without emitting shapes.
        var image = new SvgImage { _budget = new() };
        Element root = clip;
        while (root.Parent is { Name: not "#document" } p) root = p;
        image.CollectIds(root);
        string? units = clip.GetAttribute("clippathunits");
        // Bounding-box units scale the unit square to the CSS box size, and user units take the
        // px-to-pt factor. Example: a 0..1 square in a 200x100 box at 10,20 ends up spanning 10,20
        // to 210,120.
        Matrix space = units is not null && units.Trim().Equals("objectBoundingBox", StringComparison.OrdinalIgnoreCase)
            ? Matrix.Scale(w, h) : Matrix.Scale(0.75f, 0.75f);
        string? transform = clip.GetAttribute("transform");
        // Order: the clip element's own transform, then the unit scale, then the box offset.
        Matrix m = (transform is not null ? ParseTransform(transform) : Matrix.Identity)
            .Then(space).Then(Matrix.Translate(x, y));
        return image.ClipShapes(clip, m, out evenOdd);
    }

    /// <summary>Whether the file starts as an SVG document: optional BOM and whitespace, then
    /// an <c>svg</c> start tag. Anything else is left to the image decoder.</summary>
    public static bool IsSvg(byte[] data)
    {
        int i = 0;
        // A UTF-8 byte order mark is skipped.
        if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) i = 3;
        while (i < data.Length && data[i] is 9 or 10 or 13 or 32) i++;
        // The first byte that is not whitespace must open a tag.
        if (i >= data.Length || data[i] != '<') return false;
        // The document element may follow a PI or comment in the prologue.
        int limit = Math.Min(data.Length - 4, i + 65_536);
        for (; i < limit; i++)
            if (data[i] == '<' && (data[i + 1] | 0x20) == 's' && (data[i + 2] | 0x20) == 'v' && (data[i + 3] | 0x20) == 'g'
                && (i + 4 >= data.Length || data[i + 4] is (byte)'>' or (byte)'/' or (byte)' ' or 9 or 10 or 13))
                return true;
        return false;
    }

    /// <summary>
    /// Decodes the bytes as UTF-8 markup, resolves styles from the svg's own style elements, then
    /// builds from the first svg element. Returns null for input that is oversized, is not SVG or
    /// has no svg element.
    /// </summary>
    public static SvgImage? FromFile(byte[] data, FontResolver fonts, SvgBudget budget, Func<string, object?>? load = null)
    {
        if (data.Length > MaxFileLength || !IsSvg(data)) return null;
        Element root = HtmlParser.Parse(System.Text.Encoding.UTF8.GetString(data), false);
        Element? svg = root.FindFirst("svg");
        if (svg == null) return null;
        var sheet = new Stylesheet();
        // Only style elements inside the svg contribute rules.
        CollectStyles(svg, sheet);
        // The root style carries the font resolver that text layout measures with.
        var style = new ComputedStyle { Display = Display.Block, Fonts = fonts };
        new StyleResolver(sheet, 595.28f, 841.89f).ResolveTree(root, style);
        return Build(svg, budget, load);
    }

    private static void CollectStyles(Element parent, Stylesheet sheet)
    {
        foreach (Node child in parent.Children)
            if (child is Element el)
            {
                // A style element's text is parsed as CSS, and its children are not searched
                // further.
                if (el.Name == "style") CssParser.ParseStylesheet(el.InnerText(), sheet, null);
                else CollectStyles(el, sheet);
            }
    }

    // SVG's own width/height attributes in points: unitless user units or CSS lengths;
    // percentages give none.
    private static float? IntrinsicLength(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return null;
        v = v.Trim().ToLowerInvariant();
        if (v.EndsWith('%')) return null;
        // Unitless numbers are px, so 200 becomes 150 points; zero or a negative value gives null.
        if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float px))
            return px > 0 ? px * 0.75f : null;
        // Other lengths go through the CSS length parser, and its value is used as points
        // directly.
        if (!StyleResolver.TryParseLength(v, 12, 12, out Length len, 5.9528f, 8.4189f) || len.IsAuto || len.IsPercent || !(len.Value > 0))
            return null;
        return len.Value;
    }

    // ---------- Build ----------

    private void CollectIds(Element e)
    {
        // Depth-first in document order, excluding e itself, so the first element with a given id
        // keeps it.
        foreach (Node child in e.Children)
            if (child is Element el)
            {
                string? id = el.GetAttribute("id");
                if (id != null && !_ids.ContainsKey(id)) _ids[id] = el;
                CollectIds(el);
            }
    }

    /// <summary>
    /// Resolves a same-document #id reference; anything without a leading # returns null.
    /// </summary>
    private Element? Reference(string? url)
    {
        if (url == null || !url.StartsWith('#')) return null;
        if (_ids.TryGetValue(url[1..], out Element? target)) return target;
        if (_documentRoot == null) return null;
        // Targets outside the root <svg> are found by indexing the containing document
        // once and retrying.
        Element root = _documentRoot;
        // Cleared before indexing so that a later miss does not rescan. Ids already indexed are
        // kept, so duplicates in the outer document do not displace them.
        _documentRoot = null;
        CollectIds(root);
        return _ids.TryGetValue(url[1..], out target) ? target : null;
    }

    /// <summary>
    /// Renders one element, then wraps what it emitted in its effects, innermost first: group
    /// opacity, then filter, then clip, then mask. The counters and wrap opacity are raised before
    /// the element's own rendering and restored in finally.
    /// </summary>
    private void Render(Element e, Matrix ctm, float opacity, int depth)
    {
        // Each element costs one budget unit; once Remaining is negative or depth passes 32,
        // nothing further renders.
        if (--_budget.Remaining < 0 || depth > 32) return;
        ComputedStyle? s = e.Style;
        if (s == null || s.Display == Display.None) return;

        // The element's transform applies before the parent's: local points map through t, then
        // through the incoming ctm.
        if (e.GetAttribute("transform") is { } t) ctm = ParseTransform(t).Then(ctm);

        // Opacity on containers applies once to the composited children; other elements
        // fold it into their paint.
        bool fadesGroup = s.Opacity < 1 && e.Name is "g" or "a" or "switch" or "use" or "svg";
        float childOpacity = fadesGroup ? opacity : opacity * s.Opacity;
        // Each reference is used only below its kind's depth cap and when it resolves to an
        // element of the right name; otherwise the property is ignored.
        Element? filter = _filterDepth < 4 && Reference(s.SvgFilter) is { Name: "filter" } f ? f : null;

        Element? clip = _clipDepth < 8 && Reference(s.SvgClipPath) is { Name: "clippath" } c ? c : null;
        Element? mask = _maskDepth < 4 && Reference(s.SvgMask) is { Name: "mask" } m ? m : null;
        // Mark: everything from here to the end of the list belongs to this element.
        int start = Shapes.Count;
        // Effects wrap exactly the shapes the element emits; the depth counters bound
        // nested references of the same kind.
        if (filter != null) { _filterDepth++; }
        if (clip != null) { _clipDepth++; }
        if (mask != null) _maskDepth++;
        bool wrapping = fadesGroup || filter != null || clip != null || mask != null;
        // Saved so that the finally block can restore it however this element's rendering ends.
        float parentWrapOpacity = _wrapOpacity;
        if (wrapping) _wrapDepth++;
        if (fadesGroup) _wrapOpacity *= s.Opacity;
        try
        {
            RenderElement(e, s, ctm, childOpacity, depth);
        }
        finally { if (filter != null) _filterDepth--; if (clip != null) _clipDepth--; if (mask != null) _maskDepth--; if (wrapping) _wrapDepth--; _wrapOpacity = parentWrapOpacity; }
        // An element that emitted nothing needs no wrappers.
        if (Shapes.Count == start) return;
        if (fadesGroup) WrapInGroup(start, s.Opacity);
        // A failed filter has already removed the shapes, so clip and mask are skipped.
        if (filter != null && !ApplyFilter(filter, ctm, start)) return;

        // Clip after paint (and after the filter): coverage applies to everything emitted
        // since the mark. Unusable clip paths hide the element, per spec.
        if (clip != null)
        {
            // Inserted before the geometry is known, so that ClipPath's box scan from start + 1
            // sees only the element's shapes.
            var clipBegin = new SvgShape { Kind = KindClip };
            Shapes.Insert(start, clipBegin);
            PathBuilder? geometry = ClipPath(clip, ctm, start + 1, out bool evenOdd);
            // A clip path with no usable geometry removes the element along with the placeholder.
            if (geometry == null) { Shapes.RemoveRange(start, Shapes.Count - start); return; }
            clipBegin.Verbs = geometry.Verbs.ToArray();
            clipBegin.Points = geometry.Points.ToArray();
            clipBegin.EvenOdd = evenOdd;
            Shapes.Add(new SvgShape { Kind = KindClipEnd });
        }

        // The mask runs last, so its begin shape lands before the clip begin and wraps the clipped
        // result.
        if (mask != null) ApplyMask(mask, ctm, start, depth);
    }

    // Group alpha: the children are composited into a group, which is then drawn once with
    // the combined opacity.
    private void WrapInGroup(int start, float opacity)
    {
        // The clamped opacity is rounded to a byte: 0.5 gives 128 and 0.001 gives 0.
        var group = new SvgShape { Kind = KindGroup,
            ImageAlpha = (byte)MathF.Round(Math.Clamp(opacity, 0f, 1f) * 255),
            ImageMatrix = Matrix.Identity, Children = Shapes.GetRange(start, Shapes.Count - start),
            MinX = float.MaxValue, MinY = float.MaxValue, MaxX = float.MinValue, MaxY = float.MinValue };
        // Bounds are the union over drawable children, as in ElementBox.
        foreach (SvgShape s in group.Children!)
            if (s.Kind <= KindText || s.Kind is KindFilter or KindGroup)
            {
                group.MinX = Math.Min(group.MinX, s.MinX); group.MinY = Math.Min(group.MinY, s.MinY);
                group.MaxX = Math.Max(group.MaxX, s.MaxX); group.MaxY = Math.Max(group.MaxY, s.MaxY);
            }
        Shapes.RemoveRange(start, Shapes.Count - start);
        // The children are removed either way, so a fully transparent group, or one with no
        // bounds, vanishes.
        if (group.ImageAlpha > 0 && group.MaxX >= group.MinX) Shapes.Add(group);
    }

    /// <summary>
    /// Dispatch by lowercase element name. Containers recurse, use and nested svg set up
    /// transforms, text and image have their own handlers, foreignObject is recorded, and anything
    /// else is tried as a shape.
    /// </summary>
    private void RenderElement(Element e, ComputedStyle s, Matrix ctm, float op, int depth)
    {
        switch (e.Name)
        {
            case "switch":
            case "a":
            case "g":
                foreach (Node child in e.Children)
                    if (child is Element el) Render(el, ctm, op, depth + 1);
                break;
            case "svg": // nested viewport: x/y offset plus its viewBox mapping
            {
                (float w, float h)? outer = _useSize; _useSize = null;
                // _useSize was cleared just above, so svg elements nested deeper inside see no use
                // size.
                Matrix space = NestedSvgTransform(e, outer).Then(ctm);
                foreach (Node child in e.Children)
                    if (child is Element el) Render(el, space, op, depth + 1);
                break;
            }
            case "use":
            {
                // A use whose href does not resolve renders nothing.
                Element? target = Reference(e.GetAttribute("href") ?? e.GetAttribute("xlink:href"));
                if (target == null) break;
                // The use's x/y translate its target inside the use's own coordinate system.
                Matrix offset = Matrix.Translate(Num(e, "x"), Num(e, "y"));
                Matrix m = offset.Then(ctm);
                ContextPaint? oldFill = _contextFill, oldStroke = _contextStroke;
                (float minX, float minY, float maxX, float maxY) =
                    (float.MaxValue, float.MaxValue, float.MinValue, float.MinValue);
                // Bounds are computed only when fill or stroke is a paint server. Otherwise they
                // stay inverted, and only the color part of the context paint matters.
                if (IsPaintServer(s.SvgFillUrl) || IsPaintServer(s.SvgStrokeUrl))
                    if (target.Name == "symbol")
                    {
                        // For a symbol, each child's bounds pass through the symbol's viewBox
                        // mapping and then the use offset.
                        foreach (Node child in target.Children)
                            if (child is Element el)
                            {
                                Element root = el;
                                Matrix content = SymbolTransform(target, e);
                                ContentBounds(root, content.Then(offset), ref minX, ref minY, ref maxX, ref maxY, depth);
                            }
                    }
                    else ContentBounds(target, offset, ref minX, ref minY, ref maxX, ref maxY, depth, e);
                // Context paints take the use element's paint, with bounds measured over the
                // referenced content, so a context-fill gradient spans the whole instance.
                _contextFill = Context(s.SvgFill, s.SvgFillUrl, minX, minY, maxX, maxY, ctm);
                _contextStroke = Context(s.SvgStroke, s.SvgStrokeUrl, minX, minY, maxX, maxY, ctm);
                try
                {
                    // A symbol's children render directly under the mapped transform, without the
                    // symbol element itself passing through Render.
                    if (target.Name == "symbol")
                    {
                        m = SymbolTransform(target, e).Then(m);
                        foreach (Node child in target.Children)
                            if (child is Element el) Render(el, m, op, depth + 1);
                        // This break inside try still runs the finally, which restores the context
                        // paints.
                        break;
                    }
                    // A referenced svg is a nested viewport: its own x/y apply, and the
                    // referencing <use>'s width/height override its own.
                    if (target.Name == "svg")
                        _useSize = (Num(e, "width", float.NaN), Num(e, "height", float.NaN));
                    // Other targets render as ordinary elements, subject to their own display,
                    // transform and effects.
                    RenderReferenced(target, e, m, op, depth + 1);
                }
                finally { _contextFill = oldFill; _contextStroke = oldStroke; _useSize = null; }
                break;
            }
            case "text": RenderText(e, ctm, op); break;
            case "image": RenderImage(e, s, ctm, op); break;
            // A foreignObject without positive width and height falls to default, where ShapePath
            // returns null and nothing is drawn.
            case "foreignobject" when Num(e, "width") > 0 && Num(e, "height") > 0:
                ForeignObjects ??= [];
                // Outside any group/filter/clip/mask wrapper the entry remembers its position
                // in the shape list; wrapped ones get -1.
                ForeignObjects.Add(new SvgForeignObject(e, ctm, Num(e, "x"), Num(e, "y"), Num(e, "width"), Num(e, "height"),
                    op * _wrapOpacity, _wrapDepth == 0 ? Shapes.Count : -1));
                break;
            // Lines are only stroked, never filled, and always get marker processing.
            case "line":
            {
                PathBuilder? path = ShapePath(e);
                Emit(s, ctm, op, path, false, Num(e, "pathlength", float.NaN));
                if (path != null) RenderMarkers(s, ctm, op, path, depth);
                break;
            }
            default:
            {
                PathBuilder? path = ShapePath(e);
                if (path != null)
                {
                    Emit(s, ctm, op, path, true, Num(e, "pathlength", float.NaN));
                    // Markers apply to path, polyline and polygon here; rect, circle and ellipse
                    // get none.
                    if (e.Name is "path" or "polyline" or "polygon") RenderMarkers(s, ctm, op, path, depth);
                }
                break;
            }
        }
    }

    // symbol content maps its viewBox into the <use>'s width/height (or the symbol's own,
    // or the viewport), centered.
    private Matrix SymbolTransform(Element symbol, Element use)
    {
        // Without a valid viewBox, the symbol's content keeps the use's coordinates unchanged.
        List<float> vb = ParseNumbers(symbol.GetAttribute("viewbox"));
        if (vb.Count != 4 || !(vb[2] > 0) || !(vb[3] > 0)) return Matrix.Identity;
        float w = Num(use, "width", float.NaN), h = Num(use, "height", float.NaN);
        // Size precedence: the use's width/height, then the symbol's, then the root viewport.
        if (float.IsNaN(w)) w = Num(symbol, "width", ViewportWidth);
        if (float.IsNaN(h)) h = Num(symbol, "height", ViewportHeight);
        // Always meet with centered alignment. Example: viewBox 0 0 10 20 into 40x40 scales by 2
        // and shifts x by 10.
        float scale = Math.Min(w / vb[2], h / vb[3]);
        return Matrix.Translate(-vb[0], -vb[1]).Then(Matrix.Scale(scale, scale))
            .Then(Matrix.Translate((w - vb[2] * scale) / 2, (h - vb[3] * scale) / 2));
    }

    // A nested <svg> viewport: its x/y offset plus its viewBox mapping (with the
    // <use>-supplied width/height overrides), without rendering anything itself.
    private static Matrix NestedSvgTransform(Element svg, (float w, float h)? useSize)
    {
        // The x/y offset applies last, after any viewBox mapping.
        Matrix m = Matrix.Translate(Num(svg, "x"), Num(svg, "y"));
        List<float> vb = ParseNumbers(svg.GetAttribute("viewbox"));
        float w = Num(svg, "width", float.NaN), h = Num(svg, "height", float.NaN);
        // A NaN entry in the use size means that dimension was not given, so the svg's own value
        // stays.
        if (useSize is var (useW, useH))
        {
            if (!float.IsNaN(useW)) w = useW;
            if (!float.IsNaN(useH)) h = useH;
        }
        // The viewBox applies only when both width and height are known, using a meet scale with
        // no alignment offset; otherwise the content keeps its user units.
        if (vb.Count == 4 && vb[2] > 0 && vb[3] > 0 && !float.IsNaN(w) && !float.IsNaN(h))
        {
            float scale = Math.Min(w / vb[2], h / vb[3]);
            m = Matrix.Translate(-vb[0], -vb[1]).Then(Matrix.Scale(scale, scale)).Then(m);
        }
        return m;
    }

    /// <summary>
    /// Any url other than the two context keywords counts as a paint server.
    /// </summary>
    private static bool IsPaintServer(string? url) => url != null && url is not (ContextFill or ContextStroke);

    /// <summary>
    /// Snapshot of a paint for context use. The context keywords pass the enclosing context paint
    /// through, no color and no url give null, and anything else records color, url, bounds and
    /// ctm.
    /// </summary>
    private ContextPaint? Context(uint? color, string? url, float minX, float minY,
        float maxX, float maxY, Matrix ctm) => url switch
    {
        ContextFill => _contextFill,
        ContextStroke => _contextStroke,
        _ => color == null && url == null ? null
            : new(color, url, minX, minY, maxX, maxY, ctm),
    };

    /// <summary>Bounds of the shape geometry under <paramref name="e"/>, following
    /// <c>use</c> references; text, images and markers do not count.</summary>
    private void ContentBounds(Element e, Matrix m, ref float minX, ref float minY,
        ref float maxX, ref float maxY, int depth, Element? use = null)
    {
        // Shares the budget with rendering, at one unit per visited element.
        if (--_budget.Remaining < 0 || depth > 32) return;
        ComputedStyle? style = e.Style;
        if (style == null || style.Display == Display.None) return;
        if (e.GetAttribute("transform") is { } transform) m = ParseTransform(transform).Then(m);
        switch (e.Name)
        {
            case "g" or "a" or "switch":
                foreach (Node child in e.Children)
                    if (child is Element el) ContentBounds(el, m, ref minX, ref minY, ref maxX, ref maxY, depth + 1);
                return;
            case "svg":
            {
                (float w, float h)? size = use != null
                    ? (Num(use, "width", float.NaN), Num(use, "height", float.NaN)) : null;
                // The use size applies only to the svg that a use points at; its children receive
                // none.
                Matrix local = NestedSvgTransform(e, size).Then(m);
                foreach (Node child in e.Children)
                    if (child is Element el) ContentBounds(el, local, ref minX, ref minY, ref maxX, ref maxY, depth + 1);
                return;
            }
            case "use":
            {
                Element? referenced = Reference(e.GetAttribute("href") ?? e.GetAttribute("xlink:href"));
                if (referenced == null) return;
                Matrix local = Matrix.Translate(Num(e, "x"), Num(e, "y")).Then(m);
                if (referenced.Name == "symbol")
                {
                    Matrix content = SymbolTransform(referenced, e);
                    foreach (Node child in referenced.Children)
                        if (child is Element el) ContentBounds(el, content.Then(local), ref minX, ref minY, ref maxX, ref maxY, depth + 1);
                }
                else ContentBounds(referenced, local, ref minX, ref minY, ref maxX, ref maxY, depth + 1, e);
                return;
            }
        }
        PathBuilder? path = ShapePath(e);
        if (path == null) return;
        List<float> points = path.Points;
        // Charged one unit per point.
        if ((_budget.Remaining -= points.Count / 2) < 0) return;
        // Control points are included, so curves can give a box larger than their drawn outline.
        for (int i = 0; i + 1 < points.Count; i += 2)
        {
            float px = points[i], py = points[i + 1];
            m.Apply(ref px, ref py);
            minX = Math.Min(minX, px); maxX = Math.Max(maxX, px);
            minY = Math.Min(minY, py); maxY = Math.Max(maxY, py);
        }
    }

    // Geometry of a drawable element as a user-space path, or null for containers, text,
    // images and foreignObject.
    private static PathBuilder? ShapePath(Element e) => e.Name switch
    {
        "path" => PathParser.Parse(e.GetAttribute("d")),
        "rect" => RectPath(e),
        "circle" when Num(e, "r") is var r && r > 0 => EllipsePath(Num(e, "cx"), Num(e, "cy"), r, r),
        "ellipse" when Num(e, "rx", float.NaN) is var rx && Num(e, "ry", float.NaN) is var ry
                       && ((float.IsNaN(rx) ? ry : rx) is > 0 and var erx)
                       && ((float.IsNaN(ry) ? erx : ry) is > 0 and var ery) =>
            EllipsePath(Num(e, "cx"), Num(e, "cy"), erx, ery),
        "line" => LinePath(e),
        "polygon" or "polyline" when ParseNumbers(e.GetAttribute("points")) is { Count: >= 4 } pts =>
            BuildPolyline(pts, e.Name == "polygon"),
        _ => null,
    };

    /// <summary>
    /// Always returns a two-point path, even when both ends coincide; missing coordinates default
    /// to 0.
    /// </summary>
    private static PathBuilder LinePath(Element e)
    {
        var path = new PathBuilder();
        path.MoveTo(Num(e, "x1"), Num(e, "y1"));
        path.LineTo(Num(e, "x2"), Num(e, "y2"));
        return path;
    }

    /// <summary>
    /// The caller guarantees at least four numbers, and an odd trailing number is dropped by the
    /// loop bound.
    /// </summary>
    private static PathBuilder BuildPolyline(List<float> pts, bool close)
    {
        var path = new PathBuilder();
        path.MoveTo(pts[0], pts[1]);
        for (int i = 2; i + 1 < pts.Count; i += 2) path.LineTo(pts[i], pts[i + 1]);
        if (close) path.Close();
        return path;
    }

    /// <summary>
    /// Non-positive width or height gives no shape.
    /// </summary>
    private static PathBuilder? RectPath(Element e)
    {
        float x = Num(e, "x"), y = Num(e, "y"), w = Num(e, "width"), h = Num(e, "height");
        if (w <= 0 || h <= 0) return null;
        float rx = Num(e, "rx", float.NaN), ry = Num(e, "ry", float.NaN);
        // A missing radius takes the other one, and with both missing the corners are square.
        // Example: ry="5" alone gives rx 5.
        if (float.IsNaN(rx)) rx = float.IsNaN(ry) ? 0 : ry;
        if (float.IsNaN(ry)) ry = rx;
        // Radii are capped at half the side: w 10 with rx 8 becomes 5.
        rx = Math.Clamp(rx, 0, w / 2);
        ry = Math.Clamp(ry, 0, h / 2);
        var path = new PathBuilder();
        if (rx <= 0 || ry <= 0)
        {
            path.MoveTo(x, y);
            path.LineTo(x + w, y);
            path.LineTo(x + w, y + h);
            path.LineTo(x, y + h);
            path.Close();
            return path;
        }
        // Each corner is one cubic whose handles extend kx and ky from the straight edges.
        float kx = rx * Kappa, ky = ry * Kappa;
        path.MoveTo(x + rx, y);
        path.LineTo(x + w - rx, y);
        path.CurveTo(x + w - rx + kx, y, x + w, y + ry - ky, x + w, y + ry);
        path.LineTo(x + w, y + h - ry);
        path.CurveTo(x + w, y + h - ry + ky, x + w - rx + kx, y + h, x + w - rx, y + h);
        path.LineTo(x + rx, y + h);
        path.CurveTo(x + rx - kx, y + h, x, y + h - ry + ky, x, y + h - ry);
        path.LineTo(x, y + ry);
        path.CurveTo(x, y + ry - ky, x + rx - kx, y, x + rx, y);
        path.Close();
        return path;
    }

    /// <summary>
    /// Four quarter-arc cubics starting at the rightmost point and heading toward +y first, which
    /// is clockwise on a y-down page.
    /// </summary>
    private static PathBuilder EllipsePath(float cx, float cy, float rx, float ry)
    {
        float kx = rx * Kappa, ky = ry * Kappa;
        var path = new PathBuilder();
        path.MoveTo(cx + rx, cy);
        path.CurveTo(cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry);
        path.CurveTo(cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy);
        path.CurveTo(cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry);
        path.CurveTo(cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy);
        path.Close();
        return path;
    }

    // Numeric attribute in user units; a px suffix is dropped, anything unparseable gives
    // the fallback.
    private static float Num(Element e, string name, float fallback = 0)
    {
        string? value = e.GetAttribute(name);
        if (value == null) return fallback;
        value = value.Trim();
        if (value.EndsWith("px", StringComparison.OrdinalIgnoreCase)) value = value[..^2];
        // Parse failures, including units other than px such as 2em, give the fallback.
        return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : fallback;
    }

    /// <summary>
    /// Collects numbers in order until the lexer reports none; null input gives an empty list.
    /// </summary>
    internal static List<float> ParseNumbers(string? s)
    {
        var numbers = new List<float>();
        if (s == null) return numbers;
        var lexer = new NumberLexer(s.AsSpan(), 0);
        while (lexer.TryNumber(out float n)) numbers.Add(n);
        return numbers;
    }

    // SVG transform list; later entries apply first. Unknown functions or wrong argument
    // counts are skipped, a syntax error ends the list.
    internal static Matrix ParseTransform(string s)
    {
        Matrix result = Matrix.Identity;
        int i = 0;
        while (i < s.Length)
        {
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == ',')) i++;
            int nameStart = i;
            while (i < s.Length && char.IsLetter(s[i])) i++;
            // A non-letter where a function name belongs ends parsing, and the transforms read so
            // far are kept.
            if (i == nameStart) break;
            string name = s[nameStart..i].ToLowerInvariant();
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            // A name not followed by an opening parenthesis also ends parsing.
            if (i >= s.Length || s[i] != '(') break;
            int close = s.IndexOf(')', i);
            if (close < 0) break;
            // The arguments are whatever numbers lie between the parentheses.
            List<float> args = ParseNumbers(s.Substring(i + 1, close - i - 1));
            i = close + 1;
            // rotate with a center moves the center to the origin, rotates and moves back. Skew
            // angles are converted from degrees to radians for the tangent.
            Matrix? step = name switch
            {
                "matrix" when args.Count == 6 => new Matrix(args[0], args[1], args[2], args[3], args[4], args[5]),
                "translate" when args.Count >= 1 => Matrix.Translate(args[0], args.Count > 1 ? args[1] : 0),
                "scale" when args.Count >= 1 => Matrix.Scale(args[0], args.Count > 1 ? args[1] : args[0]),
                "rotate" when args.Count >= 3 => Matrix.Translate(-args[1], -args[2]).Then(Matrix.Rotate(args[0]))
                    .Then(Matrix.Translate(args[1], args[2])),
                "rotate" when args.Count >= 1 => Matrix.Rotate(args[0]),
                "skewx" when args.Count >= 1 => new Matrix(1, 0, (float)Math.Tan(args[0] * Math.PI / 180), 1, 0, 0),
                "skewy" when args.Count >= 1 => new Matrix(1, (float)Math.Tan(args[0] * Math.PI / 180), 0, 1, 0, 0),
                _ => null,
            };
            // Each step composes before the accumulated result, so translate(10) scale(2) maps x
            // to 2x + 10: the later scale applies first.
            if (step is { } m) result = m.Then(result);
        }
        return result;
    }

    /// <summary>
    /// Renders a use target as an ordinary element; the use argument is not consulted here.
    /// </summary>
    private void RenderReferenced(Element target, Element use, Matrix m, float opacity, int depth)
        => Render(target, m, opacity, depth);

    /// <summary>
    /// Turns a user-space path into one shape. It resolves stroke settings, dashes and both paints
    /// against the path's user-space bounds, then maps the points to device space; nothing is added
    /// when neither paint survives.
    /// </summary>
    private void Emit(ComputedStyle s, Matrix ctm, float opacity, PathBuilder? path, bool fillable = true, float pathLength = float.NaN)
    {
        // visibility:hidden skips the paint.
        if (path == null || path.Verbs.Count == 0 || !s.Visible) return;
        // One budget unit per point.
        if ((_budget.Remaining -= path.Points.Count / 2) < 0) return;
        float[] pts = path.Points.ToArray();
        // Bounds are taken before the ctm is applied, so bounding-box gradients and patterns fit
        // the element in its own space.
        Bounds(pts, out float minX, out float minY, out float maxX, out float maxY);
        // The stroke width is scaled once by the ctm's scale factor; cap, join and miter limit are
        // copied from the style.
        var shape = new SvgShape
        {
            Verbs = path.Verbs.ToArray(),
            Points = pts,
            EvenOdd = s.SvgEvenOdd,
            StrokeWidth = s.SvgStrokeWidth * ctm.ScaleFactor,
            LineCap = s.SvgLineCap, LineJoin = s.SvgLineJoin, MiterLimit = s.SvgMiterLimit,
        };
        if (s.SvgDashArray != null && s.SvgStrokeWidth > 0)
        {
            // pathLength rescales dashes by true length over stated length, so a 200-unit path
            // with pathLength 100 doubles every dash.
            float stretch = pathLength > 0 && float.IsFinite(pathLength)
                ? SvgPathMeasure.LengthOf(path) / pathLength : 1;
            shape.Dash = Dashes(s, ctm.ScaleFactor * stretch, out shape.DashPhase);
        }
        // The line case passes fillable false, so lines only stroke.
        if (fillable)
            shape.Fill = Paint(s.SvgFill, s.SvgFillUrl, s.SvgFillOpacity * opacity, minX, minY, maxX, maxY, ctm,
                out shape.FillGradient, out shape.FillPattern);
        if (s.SvgStrokeWidth > 0)
            shape.Stroke = Paint(s.SvgStroke, s.SvgStrokeUrl, s.SvgStrokeOpacity * opacity, minX, minY, maxX, maxY, ctm,
                out shape.StrokeGradient, out shape.StrokePattern);
        // With both paints null (none, fully transparent or unresolvable) the shape is discarded.
        if (!shape.HasFill && !shape.HasStroke) return;
        // Points are transformed in place in the array that the shape now holds.
        for (int i = 0; i + 1 < pts.Length; i += 2) ctm.Apply(ref pts[i], ref pts[i + 1]);
        Bounds(pts, out shape.MinX, out shape.MinY, out shape.MaxX, out shape.MaxY);
        Shapes.Add(shape);
    }

    // Device-space dash lengths: user-unit arrays scaled by the transform, percentage arrays
    // over the viewport diagonal, the offset by the same pixel scale. A zero-total array
    // paints solid, as does a non-finite one (no usable stroke area).
    private float[]? Dashes(ComputedStyle s, float scale, out float phase)
    {
        phase = 0;
        SvgDashArray dash = s.SvgDashArray!;
        int n = dash.Values.Length;
        // An odd count is repeated to make it even: 5,3,2 becomes 5,3,2,5,3,2.
        float[] pattern = new float[n % 2 == 0 ? n : 2 * n];
        double total = 0;
        for (int i = 0; i < pattern.Length; i++)
        {
            int j = i % n;
            float v = dash.Values[j];
            // Percent entries are of the viewport diagonal: with the default 237.2, 10% is about
            // 23.7.
            if (dash.Percent != null && dash.Percent[j]) v = v / 100 * _diagonal;
            pattern[i] = v * scale; total += pattern[i];
        }
        // Totals at or below 1e-4, at or above 2^30, or NaN give no dash array.
        if (!(total > 1e-4) || !(total < (1 << 30))) return null;
        // The offset is wrapped into one period, and a negative remainder is shifted up. Example:
        // total 8 and offset -3 give phase 5.
        double offset = (s.SvgDashOffsetPercent ? s.SvgDashOffset / 100 * _diagonal : s.SvgDashOffset) * scale % total;
        phase = (float)(offset < 0 ? offset + total : offset);
        return pattern;
    }

    // Bounds of a vertex list, used for gradient placement.
    private static void Bounds(float[] pts, out float minX, out float minY, out float maxX, out float maxY)
    {
        // Empty input leaves min above max, which WrapInGroup and the callers' > 0 checks read as
        // no bounds.
        minX = minY = float.MaxValue;
        maxX = maxY = float.MinValue;
        for (int i = 0; i + 1 < pts.Length; i += 2)
        {
            minX = Math.Min(minX, pts[i]); maxX = Math.Max(maxX, pts[i]);
            minY = Math.Min(minY, pts[i + 1]); maxY = Math.Max(maxY, pts[i + 1]);
        }
    }

    /// <summary>
    /// Resolves one paint to a packed ARGB color, a gradient or a pattern. The color is the return
    /// value; a gradient or pattern comes back through its out parameter with a null return.
    /// </summary>
    private uint? Paint(uint? color, string? url, float opacity, float minX, float minY, float maxX, float maxY,
        Matrix ctm, out PdfPecker.Pdf.Gradient? gradient, out SvgPattern? pattern)
    {
        gradient = null;
        pattern = null;
        // A context paint substitutes the stored color, url, bounds and ctm of the element that
        // set it, so a marker's context-fill gradient spans the marked path.
        if (url is ContextFill or ContextStroke)
        {
            ContextPaint? context = url == ContextFill ? _contextFill : _contextStroke;
            if (context == null) return null;
            (color, url, minX, minY, maxX, maxY, ctm) = context;
        }
        uint? solid = color;
        // A pattern paint carries its alpha on the tile rather than in a color.
        if (Reference(url) is { Name: "pattern" } p)
        {
            float alpha = Math.Clamp(opacity, 0, 1);
            // Below 0.002 opacity the paint is dropped.
            if (alpha <= 0.002f) return null;
            pattern = BuildPattern(p, minX, minY, maxX, maxY, ctm);
            if (pattern != null) pattern.Alpha = (byte)Math.Round(alpha * 255);
            return null;
        }
        // A gradient that collapses to one color returns it through solid, and opacity is reset to
        // 1 because the stop colors already include it.
        if (Reference(url) is { } g && g.Name is "lineargradient" or "radialgradient")
        {
            gradient = BuildGradient(g, opacity, minX, minY, maxX, maxY, ctm, out solid);
            if (gradient != null) return null;
            opacity = 1;
        }
        // A url to an element that is neither a pattern nor a gradient falls back to the color
        // given with it.
        if (solid == null) return null;
        uint rgb = solid.Value;
        // The top byte is the color's own alpha. Example: 0x80 at opacity 0.5 gives about 0.25,
        // stored as 64.
        float alphaValue = ((rgb >> 24) / 255f) * Math.Clamp(opacity, 0, 1);
        if (alphaValue <= 0.002f) return null;
        return ((uint)Math.Round(alphaValue * 255) << 24) | (rgb & 0xFFFFFF);
    }

    // Gradient and pattern attributes are inherited along the href chain.
    private string? GradientAttr(Element? g, string name)
    {
        // Checks the element's own attribute first, then each href target's, for up to 8 hops; an
        // unresolved href ends the chain.
        for (int depth = 0; g != null && depth < 8; depth++)
        {
            if (g.GetAttribute(name) is { } value) return value;
            g = Reference(g.GetAttribute("href") ?? g.GetAttribute("xlink:href"));
        }
        return null;
    }

    // Stops of the gradient, or of the first gradient along its href chain that has any.
    // Style declarations override the stop-color/stop-opacity attributes.
    private List<(float offset, uint color)> GradientStops(Element g, float opacity)
    {
        var stops = new List<(float offset, uint color)>();
        // Up to 8 gradients along the href chain are checked, stopping at the first one that has
        // stops.
        for (int depth = 0; depth < 8; depth++)
        {
            foreach (Node child in g.Children)
            {
                if (child is not Element { Name: "stop" } stop) continue;
                string? stopColor = stop.GetAttribute("stop-color");
                string? stopOpacity = stop.GetAttribute("stop-opacity");
                string? offset = stop.GetAttribute("offset");
                // Declarations in the style attribute are split by hand and override the
                // presentation attributes.
                if (stop.GetAttribute("style") is { } style)
                    foreach (string declaration in style.Split(';'))
                    {
                        int colon = declaration.IndexOf(':');
                        if (colon <= 0) continue;
                        string property = declaration[..colon].Trim().ToLowerInvariant();
                        if (property == "stop-color") stopColor = declaration[(colon + 1)..].Trim();
                        else if (property == "stop-opacity") stopOpacity = declaration[(colon + 1)..].Trim();
                    }
                // The stop's computed color is passed to the color parser as the current color;
                // unparseable stop colors become opaque black.
                uint current = stop.Style?.Color ?? 0xFF000000;
                if (!CssColor.TryParse(stopColor ?? "black", current, out uint argb)) argb = 0xFF000000;
                // Stop alpha is the color's alpha times the paint opacity times stop-opacity, each
                // clamped to 0..1.
                float alpha = (argb >> 24) / 255f * Math.Clamp(opacity, 0, 1);
                if (stopOpacity != null && float.TryParse(stopOpacity, NumberStyles.Float, CultureInfo.InvariantCulture, out float so))
                    alpha *= Math.Clamp(so, 0, 1);
                float position = 0;
                if (offset != null)
                {
                    offset = offset.Trim();
                    bool percent = offset.EndsWith('%');
                    // Offsets are not clamped here: 50% gives 0.5, and an unparseable value gives
                    // 0.
                    if (float.TryParse(percent ? offset[..^1] : offset, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                        position = percent ? v / 100 : v;
                }
                // Packed back as ARGB with the combined alpha.
                stops.Add((position, ((uint)Math.Round(alpha * 255) << 24) | (argb & 0xFFFFFF)));
            }
            if (stops.Count > 0) break;
            Element? next = Reference(g.GetAttribute("href") ?? g.GetAttribute("xlink:href"));
            if (next == null) break;
            g = next;
        }
        return stops;
    }

    // Linear or radial gradient paint. A single stop, or a radial gradient without radius,
    // degrades to a solid color.
    private PdfPecker.Pdf.Gradient? BuildGradient(Element g, float opacity, float minX, float minY, float maxX, float maxY,
        Matrix ctm, out uint? solid)
    {
        solid = null;
        List<(float offset, uint color)> stops = GradientStops(g, opacity);
        if (stops.Count == 0) return null;
        if (stops.Count == 1)
        {
            solid = stops[0].color;
            return null;
        }
        // Bounding-box units unless gradientUnits is userSpaceOnUse.
        bool bbox = !IsUserSpace(GradientAttr(g, "gradientunits"));

        // Reads a coordinate along the href chain. In bounding-box mode a percentage is a fraction
        // (50% → 0.5) and a plain number already is one; in user mode a percentage scales the
        // given viewport extent and px is dropped. Unparseable values give 0.
        float Coord(string name, string fallback, float viewport)
        {
            string value = (GradientAttr(g, name) ?? fallback).Trim();
            bool percent = value.EndsWith('%');
            if (percent) value = value[..^1];
            if (!bbox && value.EndsWith("px", StringComparison.OrdinalIgnoreCase)) value = value[..^2];
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float n)) return 0;
            return percent ? n / 100 * (bbox ? 1 : viewport) : n;
        }

        Matrix unit = Matrix.Identity;
        if (bbox)
        {
            float w = maxX - minX, h = maxY - minY;
            // A paint box with no area cannot hold box-relative coordinates, so there is neither a
            // gradient nor a solid fallback.
            if (!(w > 0) || !(h > 0)) return null;
            // Maps the unit square onto the shape's box: 0,0 goes to minX,minY and 1,1 to
            // maxX,maxY.
            unit = Matrix.Scale(w, h).Then(Matrix.Translate(minX, minY));
        }
        (float vw, float vh) = Viewport();
        var gradient = new PdfPecker.Pdf.Gradient();
        (gradient.Offsets, gradient.Colors) = PdfPecker.Pdf.Gradient.NormalizeStops(stops, uint.MaxValue);
        gradient.KeepAlpha(stops);
        if (g.Name == "lineargradient")
        {
            // The default vector runs left to right across the box.
            gradient.X0 = Coord("x1", "0%", vw);
            gradient.Y0 = Coord("y1", "0%", vh);
            gradient.X1 = Coord("x2", "100%", vw);
            gradient.Y1 = Coord("y2", "0%", vh);
        }
        else
        {
            // Percentages of r use the same diagonal formula as dashes, here on the current
            // viewport.
            float diagonal = MathF.Sqrt((vw * vw + vh * vh) / 2);
            gradient.Kind = PdfPecker.Pdf.GradientKind.Radial;
            gradient.X1 = Coord("cx", "50%", vw);
            gradient.Y1 = Coord("cy", "50%", vh);
            gradient.R1 = Coord("r", "50%", diagonal);
            // A radius of zero or less paints the last stop's color.
            if (!(gradient.R1 > 0))
            {
                solid = stops[^1].color;
                return null;
            }
            // The focus defaults to the center, and fr is clamped into 0..r.
            gradient.X0 = GradientAttr(g, "fx") != null ? Coord("fx", "50%", vw) : gradient.X1;
            gradient.Y0 = GradientAttr(g, "fy") != null ? Coord("fy", "50%", vh) : gradient.Y1;
            gradient.R0 = Math.Clamp(Coord("fr", "0%", diagonal), 0, gradient.R1);
        }
        gradient.Spread = GradientAttr(g, "spreadmethod")?.Trim().ToLowerInvariant() switch
        {
            "reflect" => PdfPecker.Pdf.GradientSpread.Reflect,
            "repeat" => PdfPecker.Pdf.GradientSpread.Repeat,
            _ => PdfPecker.Pdf.GradientSpread.Pad,
        };
        Matrix transform = GradientAttr(g, "gradienttransform") is { } t ? ParseTransform(t) : Matrix.Identity;
        // gradientTransform applies in gradient space, before the box mapping and the ctm.
        gradient.Transform = transform.Then(unit).Then(ctm);
        return gradient;
    }

    // Device-space clip outline of a <clipPath>; objectBoundingBox units map onto the box of
    // the shapes emitted since `firstShape`. Null when there is nothing to clip with.
    private PathBuilder? ClipPath(Element clip, Matrix ctm, int firstShape, out bool evenOdd)
    {
        evenOdd = false;
        // The clipPath's own transform applies first, in its content space.
        Matrix m = clip.GetAttribute("transform") is { } t ? ParseTransform(t) : Matrix.Identity;
        if (IsBoundingBox(clip.GetAttribute("clippathunits")))
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (int i = firstShape; i < Shapes.Count; i++)
            {
                SvgShape s = Shapes[i];
                // Only plain shapes and text count toward this box, whereas ElementBox also
                // includes groups.
                if (s.Kind > KindText) continue;
                minX = Math.Min(minX, s.MinX); minY = Math.Min(minY, s.MinY);
                maxX = Math.Max(maxX, s.MaxX); maxY = Math.Max(maxY, s.MaxY);
            }
            // A flat box or a singular ctm leaves nothing to clip with, and Render then removes
            // the element.
            if (!(maxX > minX) || !(maxY > minY) || !ctm.TryInvert(out Matrix inv)) return null;
            inv.Apply(ref minX, ref minY);
            inv.Apply(ref maxX, ref maxY);
            // Example with an identity ctm: a content box of 10..110 by 20..70 maps a 0..1 clip
            // rectangle onto exactly that box.
            m = m.Then(Matrix.Scale(maxX - minX, maxY - minY)).Then(Matrix.Translate(minX, minY));
        }
        return ClipShapes(clip, m.Then(ctm), out evenOdd);
    }

    // Union of the clip path's visible shapes (lines excluded, <use> followed), mapped
    // through m. The first shape's clip-rule decides the fill rule.
    private PathBuilder? ClipShapes(Element clip, Matrix m, out bool evenOdd)
    {
        // rule and first record the clip-rule of the first shape added.
        bool rule = false, first = true;
        var result = new PathBuilder();

        void Add(Element child, Matrix t, int depth)
        {
            // Nesting through use stops past 8 levels, and hidden or undisplayed children add
            // nothing.
            if (depth > 8 || child.Style == null || child.Style.Display == Display.None || !child.Style.Visible) return;
            if (child.GetAttribute("transform") is { } transform) t = ParseTransform(transform).Then(t);
            if (child.Name == "use")
            {
                if (Reference(child.GetAttribute("href") ?? child.GetAttribute("xlink:href")) is { } target)
                    Add(target, Matrix.Translate(Num(child, "x"), Num(child, "y")).Then(t), depth + 1);
                return;
            }
            PathBuilder? path = ShapePath(child);
            // Lines have no area and are skipped. ShapePath returns null for containers such as g,
            // so their children are not added.
            if (path == null || child.Name == "line") return;
            if (first) rule = child.Style.SvgClipEvenOdd;
            first = false;
            List<float> points = path.Points;
            // Points are transformed in place, then appended, so every subpath merges into one
            // path.
            for (int i = 0; i + 1 < points.Count; i += 2)
            {
                float x = points[i], y = points[i + 1];
                t.Apply(ref x, ref y);
                points[i] = x; points[i + 1] = y;
            }
            result.Verbs.AddRange(path.Verbs);
            result.Points.AddRange(points);
        }

        foreach (Node node in clip.Children)
            if (node is Element element) Add(element, m, 0);
        evenOdd = rule;
        return result.Verbs.Count > 0 ? result : null;
    }

    // ---------- <image> ----------

    private void RenderImage(Element e, ComputedStyle s, Matrix ctm, float opacity)
    {
        // Hidden images are skipped. Width and height default to NaN so that DrawImage can derive
        // them from the intrinsic size.
        if (!s.Visible) return;
        string? href = (e.GetAttribute("href") ?? e.GetAttribute("xlink:href"))?.Trim();
        DrawImage(href, Num(e, "x"), Num(e, "y"), Num(e, "width", float.NaN), Num(e, "height", float.NaN),
            e.GetAttribute("preserveaspectratio"), ctm, opacity);
    }

    // A raster or SVG image from the loader placed into the x/y/w/h box. Missing sizes
    // follow the intrinsic aspect ratio; SVG images and sliced rasters are clipped to the box.
    private void DrawImage(string? href, float x, float y, float w, float h, string? aspectRatio, Matrix ctm, float opacity)
    {
        // Stops when there is no loader, when href is empty, or when four image loads are already
        // nested.
        if (_load == null || _imageDepth >= 4 || string.IsNullOrEmpty(href)) return;
        _imageDepth++;
        object? loaded;
        try { loaded = _load(href); }
        finally { _imageDepth--; }
        float vx = 0, vy = 0, iw, ih;
        bool useAspect = true;
        switch (loaded)
        {
            // Rasters use their pixel dimensions as the intrinsic size.
            case PdfImage raster:
                iw = raster.Width;
                ih = raster.Height;
                break;
            // An SVG with a viewBox places that box. One without uses its viewport and stretches
            // to the requested size, ignoring preserveAspectRatio.
            case SvgImage svg when svg.Shapes.Count > 0:
                if (svg.HasViewBox)
                {
                    vx = svg.ViewBoxX; vy = svg.ViewBoxY;
                    iw = svg.ViewBoxWidth; ih = svg.ViewBoxHeight;
                }
                else
                {
                    (iw, ih) = svg.Viewport();
                    useAspect = false;
                }
                break;
            default:
                return;
        }
        if (!(iw > 0) || !(ih > 0)) return;
        // If both sizes are missing the intrinsic size is used; if one is missing the aspect ratio
        // is kept. Example: intrinsic 200x100 with width 50 gives height 25.
        if (float.IsNaN(w) && float.IsNaN(h)) { w = iw; h = ih; }
        else if (float.IsNaN(w)) w = h * iw / ih;
        else if (float.IsNaN(h)) h = w * ih / iw;
        if (!(w > 0) || !(h > 0)) return;
        float sx = 1, sy = 1, tx = 0, ty = 0;
        bool slice = false;
        if (useAspect)
        {
            (string align, slice) = AspectRatio(aspectRatio);
            sx = w / iw; sy = h / ih;
            // Same meet/slice alignment as ViewBoxTransform.
            if (align != "none")
            {
                float scale = slice ? Math.Max(sx, sy) : Math.Min(sx, sy);
                sx = sy = scale;
                float extraX = w - iw * scale, extraY = h - ih * scale;
                tx = align.StartsWith("xmid", StringComparison.Ordinal) ? extraX / 2 : align.StartsWith("xmax", StringComparison.Ordinal) ? extraX : 0;
                ty = align.EndsWith("ymid", StringComparison.Ordinal) ? extraY / 2 : align.EndsWith("ymax", StringComparison.Ordinal) ? extraY : 0;
            }
        }
        // Placement maps image units into the box: drop the viewBox origin, scale, offset to x +
        // tx, y + ty, then apply the ctm.
        Matrix placement = Matrix.Translate(-vx, -vy).Then(Matrix.Scale(sx, sy)).Then(Matrix.Translate(x + tx, y + ty)).Then(ctm);
        (byte[] verbs, float[] pts) = RectOutline(x, y, w, h, ctm);
        var shape = new SvgShape { Kind = KindGroup, ImageAlpha = (byte)MathF.Round(Math.Clamp(opacity, 0f, 1f) * 255) };
        // Opacity that rounds to 0 draws nothing.
        if (shape.ImageAlpha == 0) return;
        if (loaded is PdfImage image)
        {
            shape.Image = image;
            // The raster occupies the unit square, flipped vertically: the matrix scales it to iw
            // by ih with y inverted, then placement positions it.
            shape.ImageMatrix = new Matrix(iw, 0, 0, -ih, 0, ih).Then(placement);
        }
        else
        {
            // The loaded image's shape list is reused directly as the group's children.
            shape.Children = ((SvgImage)loaded).Shapes;
            shape.ImageMatrix = placement;
        }
        Bounds(pts, out shape.MinX, out shape.MinY, out shape.MaxX, out shape.MaxY);
        // Rasters in meet mode fit inside the box and need no clip.
        bool clipped = slice || loaded is SvgImage;
        if (clipped) Shapes.Add(new SvgShape { Kind = KindClip, Verbs = verbs, Points = pts });
        Shapes.Add(shape);
        if (clipped) Shapes.Add(new SvgShape { Kind = KindClipEnd });
    }

    /// <summary>
    /// Parses like ViewBoxTransform, but carriage return also separates tokens; the default is
    /// xMidYMid meet.
    /// </summary>
    private static (string align, bool slice) AspectRatio(string? value)
    {
        if (value == null) return ("xmidymid", false);
        string[] parts = value.Trim().ToLowerInvariant().Split(ImageAspectRatioSeparators, StringSplitOptions.RemoveEmptyEntries);
        int k = parts.Length > 0 && parts[0] == "defer" ? 1 : 0;
        return (parts.Length > k ? parts[k] : "xmidymid", parts.Length > k + 1 && parts[k + 1] == "slice");
    }

    private static readonly char[] AspectRatioSeparators = [' ', '\t', '\n', ','];
    private static readonly char[] ImageAspectRatioSeparators = [' ', '\t', '\n', '\r', ','];

    // ---------- <text> ----------

    private void RenderText(Element text, Matrix ctm, float opacity)
    {
        // Walk collects positioned runs. The last run's trailing spaces are then trimmed and
        // remeasured, and chunks are anchored and emitted.
        var run = new TextBuilder();
        Walk(text, 0, ref run);
        if (run.runs.Count == 0) return;
        TextRun trailing = run.runs[^1];
        // Only trailing spaces of the last run are removed; collapsed spaces between runs stay.
        if (trailing.Text.EndsWith(' '))
        {
            string trimmed = trailing.Text.TrimEnd(' ');
            // Font size is in points, and dividing by 0.75 gives user units for measuring.
            float sz = trailing.Style.FontSize / 0.75f;
            run.runs[^1] = new TextRun(trimmed, trailing.Style, trailing.X, trailing.Y,
                trailing.Style.Font.Measure(trimmed, sz) + trailing.Style.LetterSpacing / 0.75f * trimmed.Length, trailing.Path);
        }

        // Chunks: anchoring applies per x/y-positioned run, not per lexical element run.
        run.chunkStarts.Add(run.runs.Count);
        // Consecutive equal chunk starts produce empty chunks, which are skipped below.
        for (int c = 0; c + 1 < run.chunkStarts.Count; c++)
        {
            int a = run.chunkStarts[c], b = run.chunkStarts[c + 1];
            if (a >= b) continue;
            float min = float.MaxValue, max = float.MinValue;
            for (int i = a; i < b; i++)
            {
                min = Math.Min(min, run.runs[i].X);
                // The chunk extent runs from the leftmost run start to the rightmost run end.
                max = Math.Max(max, run.runs[i].X + run.runs[i].Width);
            }
            // anchor relative to the advance direction: rtl flips which edge `end` resolves
            // against; middle stays centered either way
            byte anchor = run.runs[a].Style.SvgTextAnchor;
            if (text.Style!.Rtl || NeedsBidi(run.runs, a, b))
                EmitBidiChunk(run.runs, a, b, text.Style.Rtl, anchor, ctm, opacity);
            else
            {
                // Anchor 1 shifts by half the width, 2 by the full width, others not at all.
                // Example: a chunk spanning 0..120 with anchor 1 shifts every run by -60.
                float anchorShift = anchor switch { 1 => -(max - min) / 2, 2 => -(max - min), _ => 0 };
                for (int i = a; i < b; i++) EmitText(run.runs[i], anchorShift, ctm, opacity);
            }
        }
    }

    /// <summary>
    /// Only path elements can carry text. Results, failures included, are cached per element.
    /// </summary>
    private SvgPathMeasure? TextPathMeasure(Element? target, out float units)
    {
        units = 1;
        if (target is not { Name: "path" }) return null;
        _textPaths ??= new();
        if (_textPaths.TryGetValue(target, out var cached)) { units = cached.units; return cached.measure; }
        SvgPathMeasure? measure = MeasureTextPath(target, out units);
        _textPaths[target] = (measure, units);
        return measure;
    }

    private SvgPathMeasure? MeasureTextPath(Element target, out float units)
    {
        units = 1;
        PathBuilder? path = ShapePath(target);
        // Paths with more verbs than the measure allows are rejected.
        if (path == null || path.Verbs.Count > SvgPathMeasure.MaxVerbs) return null;
        if ((_budget.Remaining -= path.Points.Count / 2) < 0) return null;
        // The path's own transform is baked into its points, so text follows the path where it
        // draws.
        if (target.GetAttribute("transform") is { } t)
        {
            Matrix m = ParseTransform(t);
            List<float> points = path.Points;
            for (int i = 0; i + 1 < points.Count; i += 2)
            {
                float x = points[i], y = points[i + 1];
                m.Apply(ref x, ref y);
                points[i] = x; points[i + 1] = y;
            }
        }
        var measure = new SvgPathMeasure(path);
        if (!(measure.Length > 0) || !float.IsFinite(measure.Length)) return null;
        float pathLength = Num(target, "pathlength", float.NaN);
        // units converts pathLength units to real length: a 300-long path with pathLength 100
        // gives 3.
        if (pathLength > 0 && float.IsFinite(pathLength)) units = measure.Length / pathLength;
        return measure;
    }

    // Units or percentage of the path length; an unparseable value means 0 like a missing
    // attribute. Other CSS lengths are converted from points to user units.
    private static float StartOffset(string? value, float length, float units)
    {
        if (value == null) return 0;
        value = value.Trim();
        // A percentage is of the real length: 25% of 300 is 75.
        if (value.EndsWith('%'))
            return float.TryParse(value.AsSpan(0, value.Length - 1), NumberStyles.Float,
                CultureInfo.InvariantCulture, out float percent) && float.IsFinite(percent) ? percent / 100 * length : 0;
        // Plain numbers are in pathLength units and are scaled by units.
        if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float user) && float.IsFinite(user))
            return user * units;
        // Lengths with units come back in points and are divided by 0.75 into user units.
        return StyleResolver.TryParseLength(value, 12, 12, out Length absolute, 5.9528f, 8.4189f)
            && !absolute.IsAuto && !absolute.IsPercent && float.IsFinite(absolute.Value)
            ? absolute.Value / 0.75f * units : 0;
    }

    // True when any run carries a char whose class makes the chunk need reordering; LTR
    // documents skip reordering entirely through this.
    private static bool NeedsBidi(List<TextRun> runs, int from, int to)
    {
        // Characters below U+0590 never trigger reordering, so Latin text costs one comparison per
        // char.
        for (int i = from; i < to; i++)
        {
            string s = runs[i].Text;
            for (int j = 0; j < s.Length; j++)
                if (s[j] >= 0x590 && UnicodeTables.NeedsBidi(s[j])) return true;
        }
        return false;
    }

    // One bidirectional chunk: reorder its runs and chars through UAX#9 and emit them in
    // visual order. The chunk span has one text anchor and one base direction.
    private void EmitBidiChunk(List<TextRun> runs, int from, int to, bool rtl, byte anchor,
        Matrix ctm, float opacity)
    {
        // The chunk's runs are joined so that levels resolve across run boundaries.
        var sb = new System.Text.StringBuilder();
        for (int i = from; i < to; i++) sb.Append(runs[i].Text);
        string text = sb.ToString();
        if (text.Length == 0) return;
        var classes = new BidiClass[text.Length];
        var codes = new int[text.Length];
        for (int i = 0; i < text.Length; i++)
        {
            // Both halves of a surrogate pair take the pair's class, so levels stay indexed per
            // char.
            int cp = text[i];
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                cp = char.ConvertToUtf32(text[i], text[i + 1]);
            else if (char.IsLowSurrogate(text[i]) && i > 0 && char.IsHighSurrogate(text[i - 1]))
                cp = char.ConvertToUtf32(text[i - 1], text[i]);
            classes[i] = UnicodeTables.Bidi(cp);
            // BPA/BD16 operate on scalar values; the low surrogate half of a pair must not
            // read as its own code point.
            codes[i] = char.IsLowSurrogate(text[i]) ? 0 : cp;
        }
        // Paragraph level 1 for rtl, 0 otherwise.
        int paragraph = rtl ? 1 : 0;
        byte[] levels = Bidi.ResolveLevels(classes, codes, paragraph);
        Bidi.ResetWhitespace(classes, levels, paragraph);

        // Reorder units: each run splits into segments of one embedding level, measured with
        // the run's font.
        var units = new List<(int run, int start, int length, float advance)>();
        var unitLevels = new List<byte>();
        // off maps a run's local index into the joined levels array.
        int off = 0;
        for (int r = from; r < to; r++)
        {
            TextRun run = runs[r];
            int i = 0;
            while (i < run.Text.Length)
            {
                int j = i + 1;
                while (j < run.Text.Length && levels[off + j] == levels[off + i]) j++;
                ComputedStyle style = run.Style;
                float sz = style.FontSize / 0.75f;
                // Advance is the font's units per 1000 em times the size, plus letter spacing per
                // char. Example: 500 units at size 16 gives 8.
                float adv = style.Font.MeasureUnits(run.Text, i, j - i) * sz / 1000
                    + style.LetterSpacing / 0.75f * (j - i);
                units.Add((r, i, j - i, adv));
                unitLevels.Add(levels[off + i]);
                i = j;
            }
            off += run.Text.Length;
        }
        float total = 0;
        foreach (var u in units) total += u.advance;
        // The chunk starts at its first run's x, and the other runs' x positions are not used
        // after this.
        float x = runs[from].X;
        // Anchoring flips for rtl. start anchors the right edge, so the chunk shifts left by its
        // total width, while end needs no shift.
        x += anchor switch { 1 => -total / 2, 2 => rtl ? 0 : -total, _ => rtl ? -total : 0 };
        // VisualOrder yields unit indices in display order, and each unit is placed left to right
        // from x.
        foreach (int k in Bidi.VisualOrder(CollectionsMarshal.AsSpan(unitLevels)))
        {
            var (run, start, length, advance) = units[k];
            TextRun piece = new(runs[run].Text.Substring(start, length), runs[run].Style, x,
                runs[run].Y, advance, runs[run].Path);
            // Odd levels mark right-to-left units.
            EmitText(piece, 0, ctm, opacity, (unitLevels[k] & 1) != 0);
            x += advance;
        }
    }

    // A positioned run covers one font: split it up through the fallback chain and advance
    // the pen piece by piece, in reverse piece order for right-to-left runs.
    private void EmitText(TextRun run, float shift, Matrix ctm, float opacity, bool rtl = false)
    {
        ComputedStyle s = run.Style;
        if (!s.Visible || run.Text.Length == 0) return;
        var fontRuns = new List<FontRun>();
        s.Font.Split(run.Text, fontRuns);
        // A single font needs no splitting and keeps the run's measured width.
        if (fontRuns.Count == 1)
        {
            EmitTextShape(run, fontRuns[0].Font, shift, ctm, opacity, rtl);
            return;
        }
        float sz = s.FontSize / 0.75f;
        float penX = run.X;
        for (int i = 0; i < fontRuns.Count; i++)
        {
            // For rtl the pieces are visited last to first, so the pen still moves left to right
            // across the page.
            FontRun fr = fontRuns[rtl ? fontRuns.Count - 1 - i : i];
            // Each piece is remeasured with its own fallback font.
            float w = fr.Font.MeasureUnits(run.Text, fr.Start, fr.Length) * sz / 1000
                + s.LetterSpacing / 0.75f * fr.Length;
            EmitTextShape(new TextRun(run.Text.Substring(fr.Start, fr.Length), s, penX, run.Y, w, run.Path),
                fr.Font, shift, ctm, opacity, rtl);
            penX += w;
        }
    }

    private void EmitTextShape(TextRun run, TextFont font, float shift, Matrix ctm, float opacity, bool rtl)
    {
        ComputedStyle s = run.Style;
        float size = s.FontSize / 0.75f; // user units (the CSS transform is already inside ctm)
        // shift carries the chunk's anchor offset.
        float beginX = run.X + shift;
        // dominant-baseline is a straight shift toward the stated baselines at full em height
        float baseline = run.Y + s.SvgBaseline switch
        {
            1 => 0.35f * size,   // middle
            2 => 0.8f * size,    // hanging
            3 => -0.2f * size,   // ideographic, text-after-edge (bottom of the descender)
            _ => 0,              // auto/alphabetic
        };
        // user space: em-units glyph bbox (descent negative, descender included)
        float minX = beginX, minY = baseline - 0.8f * size, maxX = beginX + run.Width, maxY = baseline + 0.2f * size;
        // on-path runs rotate, so their bbox is the path box inflated by the glyph extent
        if (run.Path is { } path)
        {
            // On-path text costs one budget unit per char.
            if ((_budget.Remaining -= run.Text.Length) < 0) return;
            // The inflation covers glyph height plus the baseline shift on every side, since
            // glyphs rotate along the path.
            float inflate = size + MathF.Abs(baseline);
            minX = path.MinX - inflate; minY = path.MinY - inflate;
            maxX = path.MaxX + inflate; maxY = path.MaxY + inflate;
        }
        // Straight text gets a y-flipped matrix at the baseline, so glyphs stand upright in y-down
        // space. Path text keeps the ctm and stores PathStart and PathShift for placement along
        // the measure.
        var shape = new SvgShape
        {
            Kind = KindText, Text = run.Text, Font = font, Rtl = rtl, FontSize = size,
            CharSpacing = s.LetterSpacing / 0.75f,
            TextMatrix = run.Path == null
                ? new Matrix(1, 0, 0, -1, beginX, baseline).Then(ctm) : ctm,
            TextPath = run.Path, PathStart = beginX, PathShift = baseline,
            StrokeWidth = s.SvgStrokeWidth * ctm.ScaleFactor,
            LineJoin = s.SvgLineJoin, LineCap = s.SvgLineCap, MiterLimit = s.SvgMiterLimit,
        };
        // Dashes on text are not stretched by any pathLength.
        if (s.SvgDashArray != null && s.SvgStrokeWidth > 0)
            shape.Dash = Dashes(s, ctm.ScaleFactor, out shape.DashPhase);
        shape.Fill = Paint(s.SvgFill, s.SvgFillUrl, s.SvgFillOpacity * opacity, minX, minY, maxX, maxY, ctm, out shape.FillGradient, out shape.FillPattern);
        if (s.SvgStrokeWidth > 0)
            shape.Stroke = Paint(s.SvgStroke, s.SvgStrokeUrl, s.SvgStrokeOpacity * opacity, minX, minY, maxX, maxY, ctm, out shape.StrokeGradient, out shape.StrokePattern);
        if (!shape.HasFill && !shape.HasStroke) return; // fill:none, stroke:none
        // Device bounds come from the four corners of the estimated glyph box.
        float[] bbox = [minX, minY, maxX, minY, maxX, maxY, minX, maxY];
        for (int i = 0; i < 8; i += 2) ctm.Apply(ref bbox[i], ref bbox[i + 1]);
        Bounds(bbox, out shape.MinX, out shape.MinY, out shape.MaxX, out shape.MaxY);
        Shapes.Add(shape);
        // Decorations are drawn only for straight runs, after the glyph shape.
        if (s.TextDecoration != TextDecoration.None && run.Path == null) EmitTextDecoration(run, font, beginX, baseline, ctm, opacity);
    }

    private void EmitTextDecoration(TextRun run, TextFont font, float x, float baseline, Matrix ctm, float opacity)
    {
        ComputedStyle s = run.Style;
        // Bar thickness is 5.5% of the font size with a floor of 0.5 units; at size 16 it is 0.88.
        float size = s.FontSize / 0.75f, thickness = Math.Max(size * 0.055f, 0.5f), width = run.Width;
        void Bar(float top)
        {
            var path = new PathBuilder();
            path.MoveTo(x, top);
            path.LineTo(x + width, top);
            path.LineTo(x + width, top + thickness);
            path.LineTo(x, top + thickness);
            path.Close();
            // Each bar costs four budget units.
            if ((_budget.Remaining -= 4) < 0) return;
            float[] pts = path.Points.ToArray();
            var shape = new SvgShape { Verbs = path.Verbs.ToArray(), Points = pts };
            // Bars use only the fill, with their own rectangle as the paint box.
            shape.Fill = Paint(s.SvgFill, s.SvgFillUrl, s.SvgFillOpacity * opacity, x, top, x + width, top + thickness, ctm, out shape.FillGradient, out shape.FillPattern);
            if (!shape.HasFill) return;
            for (int i = 0; i + 1 < pts.Length; i += 2) ctm.Apply(ref pts[i], ref pts[i + 1]);
            Bounds(pts, out shape.MinX, out shape.MinY, out shape.MaxX, out shape.MaxY);
            Shapes.Add(shape);
        }
        if (!(width > 0) || !float.IsFinite(width)) return;
        // underline / line-through / overline
        if ((s.TextDecoration & TextDecoration.Underline) != 0) Bar(baseline + size * 0.1f);
        // Underline sits 0.1 em below the baseline, and line-through 0.3 em above it.
        if ((s.TextDecoration & TextDecoration.LineThrough) != 0) Bar(baseline - size * 0.3f);
        // Overline sits at the font's ascent, taken as a fraction of the em.
        if ((s.TextDecoration & TextDecoration.Overline) != 0) Bar(baseline - font.Ascent * size);
    }

    /// <summary>
    /// Snapshot of an element's paint and bounds; Paint deconstructs it when context-fill or
    /// context-stroke is used.
    /// </summary>
    private sealed record ContextPaint(uint? Color, string? Url, float MinX, float MinY, float MaxX, float MaxY, Matrix Ctm);

    /// <summary>
    /// One measured piece of text at a pen position, with its width in user units. Path is set when
    /// the text lies on a textPath.
    /// </summary>
    private readonly struct TextRun(string text, ComputedStyle style, float x, float y, float width, SvgPathMeasure? path = null)
    {
        public readonly string Text = text;
        public readonly ComputedStyle Style = style;
        public readonly float X = x, Y = y, Width = width;
        public readonly SvgPathMeasure? Path = path;
    }

    /// <summary>
    /// Layout state passed by ref through Walk, so the pen position and space collapsing carry
    /// across nested tspans.
    /// </summary>
    private struct TextBuilder
    {
        public SvgPathMeasure? onPath;
        public List<int> chunkStarts = [];
        public List<TextRun> runs = [];
        public float penX, penY;
        /// <summary>
        /// Starting as true drops the leading spaces of a text element.
        /// </summary>
        public bool lastSpace = true;

        public TextBuilder() { }
    }

    /// <summary>
    /// Marker position with incoming and outgoing tangent vectors; a zero vector means no
    /// direction.
    /// </summary>
    private struct Vertex
    {
        public float X, Y, InX, InY, OutX, OutY;
    }

    private void Walk(Element el, int depth, ref TextBuilder b)
    {
        // Depth past 16, or an unstyled or undisplayed element, contributes nothing.
        if (depth > 16 || el.Style == null || el.Style.Display == Display.None) return;
        // A textPath child lays its content out along the referenced path; inside a path
        // run, nested elements only apply their positioning attributes.
        if (el.Name == "textpath" && depth > 0 && b.onPath == null) { WalkPath(el, depth, ref b); return; }
        // Only the first number of each list moves the pen.
        List<float> xs = ParseNumbers(el.GetAttribute("x")), ys = b.onPath == null ? ParseNumbers(el.GetAttribute("y")) : [];
        List<float> dxs = ParseNumbers(el.GetAttribute("dx")), dys = ParseNumbers(el.GetAttribute("dy"));
        // A new absolute position starts a new anchoring chunk, and the text element itself always
        // starts one.
        if (xs.Count > 0 || ys.Count > 0 || depth == 0) b.chunkStarts.Add(b.runs.Count);
        if (xs.Count > 0) b.penX = xs[0];
        if (ys.Count > 0) b.penY = ys[0];
        // dx and dy are relative and apply after any absolute x/y, so x=10 dx=5 puts the pen at
        // 15.
        if (dxs.Count > 0) b.penX += dxs[0];
        if (dys.Count > 0) b.penY += dys[0];
        WalkChildren(el, depth, ref b);
    }

    // textPath runs where its child text lays out: the referenced path anywhere in the
    // tree, the content advancing along it starting at startOffset. Following runs resume
    // at the path's end point. Unresolvable or unbudgeted paths yield nothing rather than a
    // straight-line fallback.
    private void WalkPath(Element el, int depth, ref TextBuilder b)
    {
        SvgPathMeasure? measure = TextPathMeasure(Reference(el.GetAttribute("href") ?? el.GetAttribute("xlink:href")), out float units);
        if (measure != null)
        {
            // The path content forms its own chunk, and penX becomes the distance along the path.
            b.chunkStarts.Add(b.runs.Count);
            b.penX = StartOffset(el.GetAttribute("startoffset"), measure.Length, units);
            b.penY = 0;
            b.onPath = measure;
            WalkChildren(el, depth, ref b);
            b.onPath = null;
            // After the path, the pen moves to the path's end point for any following text.
            b.penX = measure.EndX;
            b.penY = measure.EndY;
        }
        else b.penX = b.penY = 0;
        // A chunk boundary after the path separates the text that follows from it.
        b.chunkStarts.Add(b.runs.Count);
    }

    private void WalkChildren(Element el, int depth, ref TextBuilder b)
    {
        foreach (Node child in el.Children)
        {
            // Only tspan, a and textPath children contribute; other child elements and their text
            // are skipped.
            if (child is Element e) { if (e.Name is "tspan" or "a" or "textpath") Walk(e, depth + 1, ref b); }
            else if (child is TextNode tn)
            {
                // xml:space = default: newlines are dropped, tabs become spaces, runs of
                // spaces collapse (including across element boundaries, tracked by lastSpace)
                var seg = new System.Text.StringBuilder(tn.Text.Length);
                foreach (char c in tn.Text)
                {
                    if (c is '\n' or '\r') continue;
                    char n = c == '\t' ? ' ' : c;
                    // lastSpace persists across nodes, so "a " followed by " b" gives "a b".
                    if (n == ' ' && b.lastSpace) continue;
                    seg.Append(n);
                    b.lastSpace = n == ' ';
                }
                if (seg.Length == 0) continue;
                string text = seg.ToString();
                ComputedStyle s = el.Style!;
                float size = s.FontSize / 0.75f;
                // Width uses the enclosing element's style, so a tspan's text is measured with the
                // tspan's font.
                float width = s.Font.Measure(text, size) + s.LetterSpacing / 0.75f * text.Length;
                b.runs.Add(new TextRun(text, s, b.penX, b.penY, width, b.onPath));
                // Runs are laid end to end, so penX always ends at the end of the last run.
                b.penX += width;
            }
        }
    }
}
