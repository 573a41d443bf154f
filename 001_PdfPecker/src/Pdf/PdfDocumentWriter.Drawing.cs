using System.Text;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Images;
using PdfPecker.Layout;
using PdfPecker.Svg;

namespace PdfPecker.Pdf;

/// <summary>
/// Drawing ops to content stream operators.
/// </summary>
partial class PdfDocumentWriter
{
    /// <summary>Writes a layer into its own group form and draws it through an ExtGState that carries the layer's opacity and blend mode.</summary>
    private void WriteLayerGroup(ByteBuffer b, LayerBlock tb, float pageTop,
        Dictionary<PdfImage, int> imageIds)
    {
        // The form inherits no graphics state, so reset to defaults; _streamSpace maps its local coords.
        var a = new ByteBuffer(4096);
        // State caches are set to values that can't match real ones, so the first set of each
        // colour, width, font and spacing is always written into the form.
        _fill = _stroke = 1u;
        _lineWidth = -1f;
        _textFont = null;
        _textSize = -1f;
        _tw = _tc = float.NaN;
        _tr = -1;
        _fillAlpha = _strokeAlpha = -1;
        _anyAlpha = true;
        // A nested group can't borrow the parent stream's MCID sequence or open mark, so the
        // form records its own marks and the parent's list is restored afterwards.
        var parentMc = _mc;
        // The form's mark list uses the parent's page, so its structure items still belong to that
        // page.
        if (parentMc != null) _mc = new(parentMc.Page);
        var space = StartStreamSpace();
        WriteLayerContent(a, tb, pageTop, imageIds);
        EndText(a);
        EndMarked(a);
        _streamSpace = space;
        _forms.Add(a.Span.ToArray());
        // A blend mode or an explicitly isolated layer makes the group isolated.
        _formIsolated.Add(tb.Layer.BlendMode != null || tb.Layer.Isolated);
        _formStreams.Add(_mc);
        _mc = parentMc;
        // The group's opacity goes into a shared ExtGState, keyed with its blend mode if it has one.
        int a8 = (int)MathF.Round(Math.Clamp(tb.Layer.Opacity, 0f, 1f) * 255f);
        if (tb.Layer.BlendMode != null)
        {
            _blendStates.Add((a8, tb.Layer.BlendMode));
            b.Ascii("/g").Int(a8).Ascii(tb.Layer.BlendMode);
        }
        else
        {
            _groupAlphas.Add(a8);
            b.Ascii("/g").Int(a8);
        }

        // The form's name is its 1-based position in the form list.
        b.Ascii(" gs /Fx").Int(_forms.Count).Ascii(" Do\n");
    }

    /// <summary>Emits a path as PDF path-construction operators (no painting op).</summary>
    private void WriteFlowPath(ByteBuffer b, byte[] verbs, float[] pts, float pageTop)
    {
        int j = 0;
        foreach (byte v in verbs)
        {
            switch (v)
            {
                case 0:
                    b.Num(PX(pts[j])).Sp().Num(PY(pts[j + 1], pageTop)).Ascii(" m ");
                    j += 2;
                    break;
                case 1:
                    b.Num(PX(pts[j])).Sp().Num(PY(pts[j + 1], pageTop)).Ascii(" l ");
                    j += 2;
                    break;
                case 2:
                    b.Num(PX(pts[j])).Sp().Num(PY(pts[j + 1], pageTop)).Sp()
                        .Num(PX(pts[j + 2])).Sp().Num(PY(pts[j + 3], pageTop)).Sp()
                        .Num(PX(pts[j + 4])).Sp().Num(PY(pts[j + 5], pageTop)).Ascii(" c ");
                    j += 6;
                    break;
                default:
                    b.Ascii("h ");
                    break;
            }
        }

        // An empty verb list still gives a degenerate path so a following paint or clip operator
        // has one.
        if (verbs.Length == 0)
            b.Ascii("0 0 m h ");
    }

    private void WriteLayerContent(ByteBuffer b, LayerBlock tb, float pageTop,
        Dictionary<PdfImage, int> imageIds)
    {
        var layer = tb.Layer;
        // An element backdrop draws its own background under the layer raster.
        if (layer.Backdrop != null && !_invisibleText)
            WriteBackdrop(b, layer, pageTop);
        if (layer.Raster != null && !_invisibleText)
        {
            EndText(b);
            // The raster is marked as an artifact so it stays out of the tagged structure; the
            // open content mark is closed first.
            if (_mc != null) { EndMarked(b); b.Ascii("/Artifact BMC\n"); }
            bool drew = WriteLayerRaster(b, layer, pageTop);
            if (_mc != null) b.Ascii("EMC\n");
            // When the raster stands in for the items, they are still written as invisible
            // text so it stays selectable; a layer with a text shadow skips them.
            if (layer.RasterReplaces && (drew || layer.TextShadow))
            {
                // With a text shadow the items are dropped entirely, so no invisible text is
                // written either.
                if (layer.TextShadow) return;
                _invisibleText = true;
                try
                {
                    foreach (var p in tb.Items)
                        if (p.Op is not LinkOp)
                            WriteOp(b, p, pageTop, imageIds);
                    EndText(b);
                }
                finally { _invisibleText = false; }
                return;
            }
        }

        foreach (var p in tb.Items)
            if (p.Op is not LinkOp)
                WriteOp(b, p, pageTop, imageIds);
    }

    private void WriteTextClip(ByteBuffer b, LayerBlock block, float pageTop,
        Dictionary<PdfImage, int> imageIds)
    {
        EndText(b);
        // Invisible text needs no clip, so nothing is drawn.
        if (_invisibleText) return;
        float ax = float.MaxValue, ay = float.MaxValue, bx = float.MinValue, by = float.MinValue;
        foreach (var p in block.Items)
            if (p.Op is TextOp)
                Bounds(p.Op, ref ax, ref ay, ref bx, ref by);
        // With no text, or text with no area, no mask is made and none of the block is drawn.
        if (bx <= ax || by <= ay) return;
        // The text items draw into a soft-mask group; the other items then paint through it.
        float l = PX(ax), rr = PX(bx), t = PY(by, pageTop), bo = PY(ay, pageTop);
        var form = new ByteBuffer(1024);
        var st = SaveState();
        var listSave = _mc; var openSave = _mcOpen;
        // The mask's content must not emit marked-content operators, so marking is switched off
        // and restored afterwards.
        _mc = null; _mcOpen = null;     // mask group is plain; keep the content marks
        _fill = _stroke = 1u;
        _lineWidth = -1f;
        _fillAlpha = _strokeAlpha = -1;
        _textFont = null;
        _textSize = -1f;
        _tw = _tc = float.NaN;
        _tr = -1;
        _anyAlpha = true;
        var maskSpace = StartStreamSpace();
        foreach (var p in block.Items)
            if (p.Op is TextOp)
                WriteOp(form, p, pageTop, imageIds);
        EndText(form);
        _streamSpace = maskSpace;
        _mc = listSave; _mcOpen = openSave;
        RestoreState(st);
        var desc = new ByteBuffer(256);
        // The bounding box uses flipped y, so its second and fourth numbers are the top and bottom
        // page coordinates.
        desc.Ascii("/Type /XObject /Subtype /Form /BBox [").Num(l).Sp().Num(t).Sp().Num(rr).Sp().Num(bo)
            .Ascii("] /Group << /S /Transparency /CS /DeviceRGB >> /Resources ")
            .Int(_resourcesId).Ascii(" 0 R");
        _masks.Add((form.Span.ToArray(), Encoding.ASCII.GetString(desc.Span), true));
        // The mask name is its 1-based position in the mask list.
        b.Ascii("q /s").Int(_masks.Count).Ascii(" gs\n");
        foreach (var p in block.Items)
            if (p.Op is not TextOp and not LinkOp)
                WriteOp(b, p, pageTop, imageIds);
        EndText(b);
        EndMarked(b);
        b.Ascii("Q\n");
        // The block's state changes were undone by Q, so the cached state is marked unknown.
        InvalidateState();
    }

    private void WriteMaskedFill(ByteBuffer b, LayerBlock block, uint color,
        float pageTop, Dictionary<PdfImage, int> imageIds)
    {
        if (_invisibleText) return;
        float ax = float.MaxValue, ay = float.MaxValue, bx = float.MinValue, by = float.MinValue;
        float ly = float.MaxValue, ry = float.MinValue;
        foreach (var p in block.Items)
        {
            Bounds(p.Op, ref ax, ref ay, ref bx, ref by);
            // The fill is clamped vertically to the rows the items were placed on.
            if (p.Y1 > p.Y0) { ly = Math.Min(ly, p.Y0); ry = Math.Max(ry, p.Y1); }
        }
        if (ry > ly) { ay = Math.Max(ay, ly); by = Math.Min(by, ry); }
        if (bx <= ax || by <= ay) return;
        // Pad by one unit so the coverage reaches every glyph edge.
        ax -= 1; ay -= 1; bx += 1; by += 1;
        float l = PX(ax), r = PX(bx), t = PY(by, pageTop), bo = PY(ay, pageTop);
        var form = new ByteBuffer(1024);
        var st = SaveState();
        var listSave = _mc; var openSave = _mcOpen;
        _mc = null; _mcOpen = null;
        _fill = _stroke = 1u;
        _lineWidth = -1f;
        _fillAlpha = _strokeAlpha = -1; _anyAlpha = true;
        var maskSpace = StartStreamSpace();
        foreach (var p in block.Items)
            if (p.Op is not LinkOp)
                WriteOp(form, p, pageTop, imageIds);
        EndText(form);
        _streamSpace = maskSpace;
        _mc = listSave; _mcOpen = openSave;
        RestoreState(st);
        var desc = new ByteBuffer(256);
        desc.Ascii("/Type /XObject /Subtype /Form /BBox [").Num(l).Sp().Num(t).Sp().Num(r).Sp().Num(bo)
            .Ascii("] /Group << /S /Transparency /CS /DeviceRGB /I true >> /Resources ")
            .Int(_resourcesId).Ascii(" 0 R");
        _masks.Add((form.Span.ToArray(), Encoding.ASCII.GetString(desc.Span), false));
        // The fill is written outside any content mark.
        Mark(b, null);
        var s = SaveState();
        b.Ascii("q /s").Int(_masks.Count).Ascii(" gs\n");
        SetFill(b, color);
        b.Num(l).Sp().Num(t).Sp().Num(r - l).Sp().Num(bo - t).Ascii(" re f Q\n");
        RestoreState(s);
    }

    /// <summary>Emits a rounded-rect subpath (clockwise from the top-left corner), flipping y.
    /// The corners are cubic quarter-arcs.</summary>
    private void RoundRectPath(ByteBuffer b, float x, float y, float w, float h, in CornerRadii r, float pageTop)
    {
        void Line(float px, float py) => b.Num(PX(px)).Sp().Num(PY(py, pageTop)).Ascii(" l ");
        void Corner(float kax, float kay, float kcx, float kcy, float kbx, float kby)
        {
            // A zero radius leaves the arc's start and end on the same point, so no curve is
            // written and the corner stays square.
            if (kax == kbx && kay == kby) return;
            // 0.5523 is the usual control-point factor for approximating a quarter-circle with one
            // cubic; each control point is pulled that fraction of the way toward the corner
            // point.
            b.Num(PX(kax + 0.5523f * (kcx - kax))).Sp().Num(PY(kay + 0.5523f * (kcy - kay), pageTop)).Sp()
                .Num(PX(kbx + 0.5523f * (kcx - kbx))).Sp().Num(PY(kby + 0.5523f * (kcy - kby), pageTop)).Sp()
                .Num(PX(kbx)).Sp().Num(PY(kby, pageTop)).Ascii(" c ");
        }

        float cx = x + w, cy = y + h;
        b.Num(PX(x + r.TLx)).Sp().Num(PY(y, pageTop)).Ascii(" m ");
        Line(cx - r.TRx, y);
        Corner(cx - r.TRx, y, cx, y, cx, y + r.TRy);
        Line(cx, cy - r.BRy);
        Corner(cx, cy - r.BRy, cx, cy, cx - r.BRx, cy);
        Line(x + r.BLx, cy);
        Corner(x + r.BLx, cy, x, cy, x, cy - r.BLy);
        Line(x, y + r.TLy);
        Corner(x, y + r.TLy, x, y, x + r.TLx, y);
        b.Ascii("h\n");
    }

    /// <summary>Writes a dash pattern fitted to the perimeter of a rounded rectangle.</summary>
    private static void RoundedDashPattern(ByteBuffer b, float w, float h, in CornerRadii r, float width, bool dotted)
    {
        // Straight edges lose each corner's two radii, and each corner's quarter-arc length is
        // added back; e.g. a 100x50 box with all radii 10 gives 300 - 80 + 4*(5*pi)≈282.8.
        float perimeter = 2f * (w + h) - (r.TLx + r.TLy + r.TRx + r.TRy + r.BRx + r.BRy + r.BLx + r.BLy)
            + QuarterArc(r.TLx, r.TLy) + QuarterArc(r.TRx, r.TRy) + QuarterArc(r.BRx, r.BRy) + QuarterArc(r.BLx, r.BLy);
        ClosedDashPattern(b, perimeter, width, dotted);
    }

    /// <summary>A quarter of an ellipse's perimeter with radii a and c, by Ramanujan's approximation in t=((a-c)/(a+c))^2.</summary>
    private static float QuarterArc(float a, float c)
    {
        // A zero or negative radius on either axis means a square corner, so it adds no arc
        // length.
        if (a <= 0f || c <= 0f) return 0f;
        float t = (a - c) * (a - c) / ((a + c) * (a + c));
        return MathF.PI * (a + c) * (1f + 3f * t / (10f + MathF.Sqrt(4f - 3f * t))) / 4f;
    }

    /// <summary>Writes a dashed or dotted pattern whose repeat fits a closed outline of the given length.</summary>
    private static void ClosedDashPattern(ByteBuffer b, float perimeter, float width, bool dotted)
    {
        // Widths of 2.25 or more use a 2:1 dash-to-gap ratio; thinner lines use 3:2 so the dashes
        // stay visible.
        bool tall = width >= 2.25f;
        float orig = dotted ? width : width * (tall ? 2 : 3);
        float space = dotted ? width : width * (tall ? 1 : 2);
        // Stretch or shrink the gap, whichever changes it less, so a whole number of dashes fits.
        float dashes = MathF.Max(1f, MathF.Floor(perimeter / (orig + space)));
        float stretched = (perimeter - dashes * orig) / dashes;
        float shrunk = (perimeter - (dashes + 1f) * orig) / (dashes + 1f);
        // Refitting is skipped for a zero or negative perimeter and when more than 10000 repeats
        // would fit, leaving the nominal gap.
        if (perimeter > 0f && perimeter / (orig + space) < 10000f)
            space = shrunk <= 0f || MathF.Abs(stretched - space) < MathF.Abs(shrunk - space)
                ? stretched : shrunk;
        // Dots are zero-length dashes with round caps, so each dot's diameter comes from the line
        // width and the array holds only the repeat distance.
        if (dotted) b.Ascii("1 J [0 ").Num(orig + space).Ascii("] 0 d\n");
        else b.Ascii("[").Num(orig).Sp().Num(space).Ascii("] 0 d\n");
    }

    /// <summary>Fills or strokes a path's loops in its colour, clipped to the placed slice and the path's own clip polygon.</summary>
    private void WritePath(ByteBuffer b, PathOp path, in Placed placed, float pageTop)
    {
        var state = SaveState();
        b.Ascii("q ");
        // The extra clip is only written when the placed slice cuts into the path vertically, with
        // a 0.01 tolerance for rounding.
        if (placed.Y0 > path.Y0 + 0.01f || placed.Y1 < path.Y1 - 0.01f)
        {
            // The clip is widened by the stroke width plus one so a stroke at the left or right
            // edge is not cut.
            float pad = path.StrokeWidth + 1f;
            b.Num(PX(path.X0 - pad)).Sp().Num(PY(placed.Y1, pageTop)).Sp()
                .Num(path.X1 - path.X0 + 2f * pad).Sp().Num(placed.Y1 - placed.Y0)
                .Ascii(" re W n\n");
        }
        if (path.Clip is { Length: >= 6 } clip)
        {
            b.Num(PX(clip[0])).Sp().Num(PY(clip[1], pageTop)).Ascii(" m ");
            // The loop condition stops before a trailing odd coordinate.
            for (int j = 2; j + 1 < clip.Length; j += 2)
                b.Num(PX(clip[j])).Sp().Num(PY(clip[j + 1], pageTop)).Ascii(" l ");
            b.Ascii("h W n\n");
        }
        // All loops go into one path, so a stroked value's loops are stroked together;
        // their summed length sizes the dash pattern.
        float strokeLength = 0f;
        for (int j = 0; j < path.Loops.Length; j++)
            strokeLength += LoopPath(b, path.Loops[j], path.Radii?[j], path.Open, pageTop);
        if (path.StrokeWidth > 0)
        {
            SetStroke(b, path.Color);
            b.Num(path.StrokeWidth).Ascii(" w 0 j ");
            if (path.Style is BorderStyle.Dashed or BorderStyle.Dotted)
                ClosedDashPattern(b, strokeLength / path.Loops.Length, path.StrokeWidth, path.Style == BorderStyle.Dotted);
            b.Ascii("S Q\n");
        }
        else
        {
            SetFill(b, path.Color);
            // Even-odd, so inner loops cut holes.
            b.Ascii("f* Q\n");
        }
        RestoreState(state);
    }

    /// <summary>Emits one polygon path whose corners may be rounded; a loop with all-zero corner radii (or no radii at all) gets straight corners.
    /// Returns the path's length; <paramref name="open"/> ends the path at the last vertex instead of closing it,
    /// and its end vertices are never rounded.</summary>
    private float LoopPath(ByteBuffer b, float[] loop, float[]? radii, bool open, float pageTop)
    {
        int n = loop.Length / 2;
        if (n < (open ? 2 : 3)) return 0f;
        float length = 0f;
        // A closed loop visits the first vertex again at the end to draw its corner.
        for (int i = 0; i <= n; i++)
        {
            // The loop index wraps with modulo so the first and last vertices see each other as
            // neighbours.
            int j = i % n, prev = (j + n - 1) % n, next = (j + 1) % n;
            float vx = loop[2 * j], vy = loop[2 * j + 1];
            // On an open path the first vertex starts the path and the last vertex is reached by a
            // straight line; the extra wrap pass is dropped.
            if (open && (i == 0 || i >= n - 1))
            {
                if (i == n) break;
                b.Num(PX(vx)).Sp().Num(PY(vy, pageTop)).Ascii(i == 0 ? " m " : " l ");
                continue;
            }
            float ax = loop[2 * prev] - vx, ay = loop[2 * prev + 1] - vy;   // toward the previous vertex
            float bx = loop[2 * next] - vx, by = loop[2 * next + 1] - vy;   // toward the next one
            float lenA = MathF.Sqrt(ax * ax + ay * ay), lenB = MathF.Sqrt(bx * bx + by * by);
            // The corner radius is capped at half the shorter adjacent edge.
            float cr = radii == null ? 0f : Math.Min(radii[j], Math.Min(lenA, lenB) / 2f);
            // The negated test also sends a NaN radius down the straight-corner branch.
            if (!(cr > 0f) || lenA <= 0f || lenB <= 0f)
            {
                b.Num(PX(vx)).Sp().Num(PY(vy, pageTop)).Ascii(i == 0 ? " m " : " l ");
                // The wrap pass adds no edge length, since its edge was counted on the first pass.
                if (i < n) length += lenB;
                continue;
            }
            float x1 = vx + ax / lenA * cr, y1 = vy + ay / lenA * cr;   // arc start: cr down the incoming edge
            float x2 = vx + bx / lenB * cr, y2 = vy + by / lenB * cr;   // arc end: cr down the outgoing edge
            if (i == 0)
            {
                // The path opens at the first corner's arc end; the wrap draws that corner's arc last.
                b.Num(PX(x2)).Sp().Num(PY(y2, pageTop)).Ascii(" m ");
                // The first corner's arc is counted on the wrap pass, so here only the rest of the
                // outgoing edge is added.
                if (i < n) length += lenB - cr;
            }
            else
            {
                b.Num(PX(x1)).Sp().Num(PY(y1, pageTop)).Ascii(" l ")
                    .Num(PX(x1 + 0.5523f * (vx - x1))).Sp().Num(PY(y1 + 0.5523f * (vy - y1), pageTop)).Sp()
                    .Num(PX(x2 + 0.5523f * (vx - x2))).Sp().Num(PY(y2 + 0.5523f * (vy - y2), pageTop)).Sp()
                    .Num(PX(x2)).Sp().Num(PY(y2, pageTop)).Ascii(" c ");
                // Replacing the two straight stubs of length cr with a quarter arc changes the
                // length by pi*cr/2 - 2*cr; e.g. cr 4 gives about -1.72.
                length += MathF.PI * cr / 2f - 2f * cr;
                if (i < n) length += lenB;
            }
        }
        b.Ascii(open ? "\n" : "h\n");
        return length;
    }

    private void WriteRoundRect(ByteBuffer b, RoundRectOp rr, in Placed placed, float pageTop)
    {
        // Snap to whole pixels; a box that would collapse keeps its exact edges.
        float xl = SnapPx(rr.X), xr = SnapPx(rr.X + rr.W);
        float xt = SnapPx(rr.Y), xb = SnapPx(rr.Y + rr.H);
        if (xr <= xl) { xl = rr.X; xr = rr.X + rr.W; }
        if (xb <= xt) { xt = rr.Y; xb = rr.Y + rr.H; }
        var state = SaveState();
        b.Ascii("q ");
        // Only a box split across slices gets the slice clip, widened by one unit on each side.
        if (placed.Y0 > rr.Y + 0.01f || placed.Y1 < rr.Y + rr.H - 0.01f)
        {
            b.Num(PX(xl - 1)).Sp().Num(PY(placed.Y1, pageTop)).Sp()
                .Num(xr - xl + 2).Sp().Num(placed.Y1 - placed.Y0).Ascii(" re W n\n");
        }
        if (rr.Clip is { Length: >= 6 } clip)
        {
            b.Num(PX(clip[0])).Sp().Num(PY(clip[1], pageTop)).Ascii(" m ");
            // This loop reads clip[j + 1] without checking it, so it relies on an even-length clip
            // array.
            for (int j = 2; j < clip.Length; j += 2)
                b.Num(PX(clip[j])).Sp().Num(PY(clip[j + 1], pageTop)).Ascii(" l ");
            b.Ascii("h W n\n");
        }
        if (rr.HasHole)
        {
            float hl = SnapPx(rr.HoleX), hr = SnapPx(rr.HoleX + rr.HoleW);
            float ht = SnapPx(rr.HoleY), hb = SnapPx(rr.HoleY + rr.HoleH);
            if (hr <= hl) { hl = rr.HoleX; hr = rr.HoleX + rr.HoleW; }
            if (hb <= ht) { ht = rr.HoleY; hb = rr.HoleY + rr.HoleH; }
            // An enclosing rect and the hole under the even-odd rule clip the hole away.
            float l = Math.Min(xl, hl) - 1, t = Math.Min(xt, ht) - 1;
            float r = Math.Max(xr, hr) + 1, bo = Math.Max(xb, hb) + 1;
            b.Num(PX(l)).Sp().Num(PY(bo, pageTop)).Sp().Num(r - l).Sp().Num(bo - t).Ascii(" re\n");
            // A hole that collapses to nothing still leaves the enclosing rect, so the even-odd
            // clip then keeps the whole area.
            if (hr > hl && hb > ht) RoundRectPath(b, hl, ht, hr - hl, hb - ht, rr.HoleR, pageTop);
            b.Ascii("W* n\n");
        }
        if (rr.StrokeWidth > 0)
        {
            // The stroke is centred on the path, so it is drawn inset by half its width to stay
            // inside the box, with the radii shrunk to match.
            float inset = rr.StrokeWidth / 2f;
            SetStroke(b, rr.Color);
            b.Num(rr.StrokeWidth).Ascii(" w ");
            // An inset that leaves no radii falls back to square corners.
            var sr = rr.R.Inset(inset, inset, inset, inset).GetValueOrDefault();
            if (rr.Style is BorderStyle.Dashed or BorderStyle.Dotted)
                RoundedDashPattern(b, xr - xl - rr.StrokeWidth, xb - xt - rr.StrokeWidth, sr, rr.StrokeWidth, rr.Style == BorderStyle.Dotted);
            RoundRectPath(b, xl + inset, xt + inset, xr - xl - rr.StrokeWidth, xb - xt - rr.StrokeWidth, sr, pageTop);
            b.Ascii("S Q\n");
        }
        else
        {
            SetFill(b, rr.Color);
            RoundRectPath(b, xl, xt, xr - xl, xb - xt, rr.R, pageTop);
            b.Ascii("f Q\n");
        }
        RestoreState(state);
    }

    private void WriteBackground(ByteBuffer b, BackgroundOp bg, in Placed placed, float pageTop,
        Dictionary<PdfImage, int> imageIds)
    {
        // A tile resolved per page is written with the resolved geometry; the callback is
        // restored afterwards for the next page.
        var onPage = bg.OnPage;
        if (onPage != null)
        {
            // A null result means the tile does not appear on this page, so nothing is drawn.
            var resolved = onPage(_page.Width, _page.Height);
            if (resolved is not { } t) return;
            // The resolved tile is given in page coordinates, so it is shifted into this writer's
            // content coordinates.
            bg.TileX = t.X - _page.MarginLeft; bg.TileY = pageTop + t.Y - _yOrigin; bg.TileW = t.W; bg.TileH = t.H;
            bg.StepX = t.StepX; bg.StepY = t.StepY; bg.RepeatX = t.RepeatX; bg.RepeatY = t.RepeatY;
            // Clearing the callback stops the recursive call from resolving the tile again.
            bg.OnPage = null;
            try { WriteBackground(b, bg, placed, pageTop, imageIds); }
            finally { bg.OnPage = onPage; }
            return;
        }
        var (bgx0, bgy0, bgx1, bgy1) = bg.Painted();
        // Clip vertically to the placed slice.
        bgy0 = Math.Max(bgy0, placed.Y0);
        bgy1 = Math.Min(bgy1, placed.Y1);
        if (bgx1 <= bgx0 || bgy1 <= bgy0) return;
        // The background is painted fully opaque here; any alpha comes from a soft mask or the
        // image itself.
        SetFillAlpha(b, 0xFF000000);
        if (bg.ClipRadii is { } rc)
        {
            // Clip to the pixel-snapped rounded box, then paint the background without the radii.
            b.Ascii("q ");
            RoundRectPath(b, SnapPx(bg.ClipX), SnapPx(bg.ClipY),
                SnapPx(bg.ClipX + bg.ClipW) - SnapPx(bg.ClipX),
                SnapPx(bg.ClipY + bg.ClipH) - SnapPx(bg.ClipY), rc, pageTop);
            b.Ascii("W n\n");
            // Clearing the radii stops the recursive call from clipping again; the finally puts
            // them back even if the call throws.
            bg.ClipRadii = null;  // the plain fills below, as a child emit
            try { WriteBackground(b, bg, placed, pageTop, imageIds); }
            finally { bg.ClipRadii = rc; }
            b.Ascii("Q\n");
            return;
        }
        // Tile origin and size; the inner rect defaults to the whole tile.
        float offX = PX(bg.TileX), boxW = bg.TileW, boxH = bg.TileH;
        var (innerX, innerY, innerW, innerH) = bg.Inner ?? (0f, 0f, boxW, boxH);
        // A tile that covers the painted area along every repeating axis is drawn once.
        bool singular = (!bg.RepeatX || (bg.TileX <= bgx0 + 0.01f && bg.TileX + boxW >= bgx1 - 0.01f))
            && (!bg.RepeatY || (bg.TileY <= bgy0 + 0.01f && bg.TileY + boxH >= bgy1 - 0.01f));
        if (bg.Gradient is { } g && singular)
        {
            // The gradient paints in the tile's y-down local frame; one with alpha gets a soft mask.
            var local = new Matrix(1, 0, 0, -1, offX, PY(bg.TileY, pageTop));
            float px0 = bgx0 - bg.TileX, py0 = bgy0 - bg.TileY, px1 = bgx1 - bg.TileX, py1 = bgy1 - bg.TileY;
            b.Ascii("q ");
            var channel = GradientChannel.Flattened;
            // The soft mask carries the alpha, so the colour pattern uses straight rather than
            // flattened colour.
            if (g.Alphas != null) { channel = GradientChannel.Straight; b.Ascii("/s").Int(AddSoftMask(g, local, px0, py0, px1, py1, PX(bgx0), PY(bgy1, pageTop), bgx1 - bgx0, bgy1 - bgy0)).Ascii(" gs "); }
            int p = AddPattern(g, local, px0, py0, px1, py1, channel);
            b.Ascii("/Pattern cs /P").Int(p).Ascii(" scn ");
            b.Num(PX(bgx0)).Sp().Num(PY(bgy1, pageTop)).Sp().Num(bgx1 - bgx0).Sp().Num(bgy1 - bgy0).Ascii(" re f Q\n");
        }
        else if (bg.Svg is { } svg)
        {
            if (singular)
            {
                b.Ascii("q ").Num(PX(bgx0)).Sp().Num(PY(bgy1, pageTop)).Sp()
                    .Num(bgx1 - bgx0).Sp().Num(bgy1 - bgy0).Ascii(" re W n\n");
                WriteSlicedSvg(b, svg, offX + innerX, PY(bg.TileY + innerY, pageTop), innerW, innerH, bg.Inner.HasValue);
                b.Ascii("Q\n");
            }
            else
            {
                // Tiling pattern (type 1): PDF patterns repeat on a grid of XStep/YStep, which is what the layout wants.
                var tileShape = new ByteBuffer(256);
                var st = SaveState();
                // Pattern content runs with its own graphics state, so the tracked state is reset
                // to black, width 1 and opaque before drawing the tile.
                _fill = _stroke = 0xFF000000u; _lineWidth = 1f;
                _fillAlpha = _strokeAlpha = 255;
                // The tile content is drawn in the pattern's own space, y-up from the tile's bottom.
                var tileSpace = StartStreamSpace();
                // boxH - innerY places the inner rect's top in the y-up tile space.
                WriteSlicedSvg(tileShape, svg, innerX, boxH - innerY, innerW, innerH, bg.Inner.HasValue);
                _streamSpace = tileSpace;
                RestoreState(st);
                var desc = new ByteBuffer(256);
                desc.Ascii("/Type /Pattern /PatternType 1 /PaintType 1 /TilingType 1 /BBox [0 0 ")
                    .Num(boxW).Sp().Num(boxH)
                    // Step at least the tile.
                    .Ascii("] /XStep ").Num(Math.Max(bg.StepX, boxW)).Ascii(" /YStep ").Num(Math.Max(bg.StepY, boxH));
                WriteTileMatrix(desc, offX, PY(bg.TileY + boxH, pageTop));
                desc.Ascii(" /Resources ").Int(_resourcesId).Ascii(" 0 R");
                // Tiling names are numbered from 1 in the order they are added, matching the /T
                // name used below.
                int idx = _tilings.Count + 1;
                _tilings.Add((idx, tileShape.Span.ToArray(), Encoding.ASCII.GetString(desc.Span)));
                b.Ascii("q /Pattern cs /T").Int(idx).Ascii(" scn ");
                b.Num(PX(bgx0)).Sp().Num(PY(bgy1, pageTop)).Sp().Num(bgx1 - bgx0).Sp().Num(bgy1 - bgy0).Ascii(" re f Q\n");
            }
        }
        else if (singular)
        {
            b.Ascii("q ").Num(PX(bgx0)).Sp().Num(PY(bgy1, pageTop)).Sp()
                .Num(bgx1 - bgx0).Sp().Num(bgy1 - bgy0).Ascii(" re W n ")
                .Num(innerW).Ascii(" 0 0 ").Num(innerH).Sp()
                .Num(offX + innerX).Sp().Num(PY(bg.TileY + innerY + innerH, pageTop))
                .Ascii(" cm /Im").Int(imageIds[bg.Image!]).Ascii(" Do Q\n");
        }
        else
        {
            // A repeating gradient or image tile becomes a tiling pattern.
            var tileShape = new ByteBuffer(64);
            var desc = new ByteBuffer(256);
            desc.Ascii("/Type /Pattern /PatternType 1 /PaintType 1 /TilingType 1 /BBox [0 0 ")
                .Num(boxW).Sp().Num(boxH)
                .Ascii("] /XStep ").Num(Math.Max(bg.StepX, boxW)).Ascii(" /YStep ").Num(Math.Max(bg.StepY, boxH));
            WriteTileMatrix(desc, offX, PY(bg.TileY + boxH, pageTop));
            desc.Ascii(" /Resources ");
            if (bg.Gradient is { Alphas: not null } mg)
            {
                var local = new Matrix(1, 0, 0, -1, 0, boxH);
                int mi = AddSoftMask(mg, local, 0f, 0f, boxW, boxH, 0f, 0f, boxW, boxH);
                // The pattern is drawn inside the tile's space, so the outer stream space is kept
                // aside while it is added.
                var space2 = StartStreamSpace();
                int pi = AddPattern(mg, local, 0f, 0f, boxW, boxH, GradientChannel.Straight);
                _streamSpace = space2;
                tileShape.Ascii("/s").Int(mi).Ascii(" gs /Pattern cs /P").Int(pi)
                    .Ascii(" scn 0 0 ").Num(boxW).Sp().Num(boxH).Ascii(" re f\n");
                desc.Int(_resourcesId).Ascii(" 0 R");
            }
            else if (bg.Gradient is { } gr)
            {
                // Pattern space is y-up at the tile origin, so flip before the gradient's own transform.
                var gt = gr.Transform;
                tileShape.Ascii("1 0 0 -1 0 ").Num(boxH).Ascii(" cm ")
                    .Num6(gt.A).Sp().Num6(gt.B).Sp().Num6(gt.C).Sp().Num6(gt.D).Sp().Num(gt.E).Sp().Num(gt.F)
                    .Ascii(" cm /Sh1 sh\n");
                desc.Ascii("<< /Shading << /Sh1 ");
                gr.WriteShading(desc, 0f, 0f, boxW, boxH, GradientChannel.Flattened, _gradientBudget);
                desc.Ascii(" >> >>");
            }
            else
            {
                // Image ids are 1-based, hence the subtraction when indexing the image list.
                var img = _imageList![imageIds[bg.Image!] - 1];
                tileShape.Num(innerW).Ascii(" 0 0 ").Num(innerH).Sp()
                    .Num(innerX).Sp().Num(boxH - innerY - innerH).Ascii(" cm /Im1 Do\n");
                desc.Ascii("<< /XObject << /Im1 ").Int(img.ObjectNumber).Ascii(" 0 R >> >>");
            }
            int idx = _tilings.Count + 1;
            _tilings.Add((idx, tileShape.Span.ToArray(), Encoding.ASCII.GetString(desc.Span)));
            b.Ascii("q /Pattern cs /T").Int(idx).Ascii(" scn ");
            b.Num(PX(bgx0)).Sp().Num(PY(bgy1, pageTop)).Sp().Num(bgx1 - bgx0).Sp().Num(bgy1 - bgy0).Ascii(" re f Q\n");
        }
    }
}
