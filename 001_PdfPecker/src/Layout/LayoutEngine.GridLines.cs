using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>A footnote's own height and the line tops it may break at, for the given column's
    /// content width. Cached, so the reservation, the block measurement and the final layout
    /// share one measure.</summary>
    private FootnoteMeasure Measure(int index, int basis)
    {
        var width = AreaContentWidth(basis);
        // The key includes the width because the same footnote can be measured for columns of
        // different widths, and its height differs for each.
        if (_footnoteMeasures.TryGetValue((index, width), out var known))
            return known;
        var saved = _cbHeight;
        // The containing block height is cleared while capturing so percentage heights in the
        // footnote do not resolve against the surrounding box, then restored.
        _cbHeight = null;
        var cap = CaptureBox(Footnotes.Bodies[index], width, shrinkToFit: false, null, null, false, null);
        _cbHeight = saved;

        var tops = new SortedSet<float>();
        CollectLineTops(cap.Ops, tops);
        float[] prefixes =
            [.. tops.Where(t => t > 0.5f && t < cap.Height - 0.5f)];
        // The assignment stores the measure and returns it, so the next call with the same index
        // and width hits the cache.
        return _footnoteMeasures[(index, width)] = new(cap.Height, prefixes);
    }

    private static void CollectLineTops(List<DrawOp> ops, SortedSet<float> tops)
    {
        foreach (var o in ops)
            if (o is TextOp t) tops.Add(t.LineTop);
            else if (o is GroupOp g) CollectLineTops(g.Ops, tops);
    }

    /// <summary>Called after the area is laid out: paints each column's footnote area above the
    /// height its reserve left, lays out the footnote parts placed on that column into it (whole
    /// bodies, inline runs or cut pieces), and moves the result into <c>FootnoteOps</c>.</summary>
    private void FinishFootnotes()
    {
        if (Footnotes == null || _footnoteCalls.Count == 0)
            return;
        // Everything added from here on is moved to FootnoteOps at the end, so the main op list
        // ends exactly as it was before this call.
        var bodyStart = _ops.Count;
        var s = Footnotes.Area;
        // Areas are walked in key order so footnote ops reach FootnoteOps column by column.
        foreach (var (area, reserve) in _footnoteReserve.OrderBy(kv => kv.Key))
        {
            var pageWidth = AreaWidth(area);
            var (marginLeft, marginRight) = ((s.MarginLeft.IsAuto ? 0 : s.MarginLeft.Resolve(pageWidth)),
                (s.MarginRight.IsAuto ? 0 : s.MarginRight.Resolve(pageWidth)));
            var (marginTop, marginBottom) = ((s.MarginTop.IsAuto ? 0 : s.MarginTop.Resolve(pageWidth)),
                (s.MarginBottom.IsAuto ? 0 : s.MarginBottom.Resolve(pageWidth)));
            var cb = AreaFrameX(area).Item1;
            // The reserve is taken from the bottom of the area. The footnote area starts at the
            // next area's start minus that reserve.
            var height = _grid.Start(area + 1) - reserve;
            var ops = new GroupOp();
            _ops.Add(ops);
            // Auto margins count as zero, and width and height are floored at zero so oversized
            // margins never give a negative box.
            BoxPainter.Paint(ops, s, marginLeft, height + marginTop, Math.Max(0, pageWidth - marginLeft - marginRight), Math.Max(0, reserve - marginTop - marginBottom), _images, pageWidth, BoxPainter.AllSides, false, null, null);
            var x = cb;
            var top = height + marginTop + s.BorderTop + s.PaddingTop.Resolve(pageWidth);
            var parts = PartsOn(area);
            for (var k = 0; k < parts.Count;)
            {
                // A run of parts that can share lines is laid out together. runEnd equal to k
                // means the part at k stands alone.
                var runEnd = InlineRunEnd(parts, k);
                if (runEnd > k)
                {
                    var run = LayoutInlineFootnotes(parts, k, runEnd);
                    // Every body in the run gets the run's top as its anchor, because they share
                    // its first line.
                    for (var j = k; j < runEnd; j++) SetAnchor(FootnoteSetup.BodyKey(parts[j].Index), top);
                    Place(run, x, top);
                    top += run.Height;
                    k = runEnd;
                    continue;
                }
                var p = parts[k++];
                var body = CaptureBox(Footnotes.Bodies[p.Index], AreaContentWidth(p.Basis), shrinkToFit: false, null, null, false, null);
                // Only the first piece of a cut body (From 0) sets the body's anchor. Later pieces
                // continue it on another column.
                if (p.From == 0) SetAnchor(FootnoteSetup.BodyKey(p.Index), top);
                if (p.Whole)
                {
                    Place(body, x, top);
                    top += body.Height;
                    continue;
                }
                // An infinite To marks the last piece, which runs to the end of the body.
                var to = float.IsPositiveInfinity(p.To) ? body.Height : p.To;
                var sliced = new List<DrawOp>();
                Slice(body.Ops, p.From, to, sliced);
                foreach (var o in sliced)
                {
                    // Shifting by top minus From puts the piece's cut line at the current top of
                    // this column.
                    o.Offset(x, top - p.From);
                    _ops.Add(o);
                }
                if (body.AnchorIds != null)
                    foreach (var id in body.AnchorIds)
                        if (Anchors.TryGetValue(id, out var ay) && ay >= p.From - 0.01f && ay < to - 0.01f)
                            SetAnchor(id, ay + top - p.From);
                // The space used is the piece's nominal height, not the height of what was sliced,
                // so gaps at the cut are kept.
                top += to - p.From;
            }
        }

        for (var i = bodyStart; i < _ops.Count; i++) FootnoteOps.Add(_ops[i]);
        _ops.RemoveRange(bodyStart, _ops.Count - bodyStart);
    }

    /// <summary>Copies onto <paramref name="into"/> the ops whose tops lie between
    /// <paramref name="from"/> and <paramref name="to"/>, descending into plain groups and
    /// cutting rectangles that reach past <paramref name="to"/>.</summary>
    private static void Slice(List<DrawOp> ops, float from, float to, List<DrawOp> into)
    {
        foreach (var op in ops)
            if (op.GetType() == typeof(GroupOp))
            {
                var group = new GroupOp();
                Slice(((GroupOp)op).Ops, from, to, group.Ops);
                if (group.Ops.Count > 0) into.Add(group);
                continue;
            }
            else
            {
                var top = OpTop(op);
                // The half-unit tolerance keeps an op whose top sits just above the cut with the
                // piece that starts there, so a line is never dropped from both neighbouring
                // pieces or drawn in both.
                if (top < from - .5f || top >= to - .5f) continue;
                // Only rectangles are shortened at the cut; other ops that reach past it are kept
                // whole and may overhang into the next piece.
                if (op is RectOp rect && rect.Y + rect.H > to)
                    rect.H = to - rect.Y;
                into.Add(op);
            }
    }

    private static float OpTop(DrawOp op) => op switch
    {
        TextOp text => text.LineTop,
        RectOp r => r.Y,
        BorderRectOp r => r.Y,
        RoundRectOp r => r.Y,
        PathOp r => r.Y0,
        BackgroundOp bg => bg.Painted().Item2,
        LineOp rule => Math.Min(rule.Y1, rule.Y2),
        ImageOp image => image.Y,
        SvgOp i => i.Y,
        LinkOp link => link.Y,
        CircleOp dot => dot.Cy - dot.R,
        FieldOp field => field.Y,
        ClipOp clip when clip.H < MaxColumnsWidth => clip.Y,
        _ => FirstContentY(op) ?? 0,
    };

    /// <summary>Renders an inline <c>&lt;svg&gt;</c> box. Shape primitives paint once; an svg with
    /// <c>&lt;foreignObject&gt;</c> is folded into the op stream (alternating shapes and laid-out
    /// html).</summary>
    private void AddSvgDrawing(List<DrawOp> ops, SvgImage svg, float x, float y, float w, float h, ContentSlot tag)
    {
        var foreignObjects = svg.ForeignObjects;
        // Beyond four nested foreignObject levels, or with an empty box, the svg paints as one
        // opaque drawing. This stops unbounded recursion.
        if (foreignObjects == null || _foreignObjectDepth >= MaxForeignObjectDepth || w <= 0 || h <= 0)
        {
            ops.Add(new SvgOp(x, y, w, h, svg) { Tag = tag });
            return;
        }
        // The box -> root-space matrix explicit width/height and viewBox resolve to.
        svg.UserSpaceToBox(w, h, stretch: false, out var scaleX, out var scaleY,
            out var translateX, out var translateY, out var minX, out var minY);
        var fromBox = Matrix.Translate(-minX, -minY).Then(Matrix.Scale(scaleX, scaleY))
            .Then(Matrix.Translate(translateX, translateY));
        // Shapes and foreignObjects paint back to front in document order.
        var last = 0;
        foreach (var fo in foreignObjects)
        {
            // Skipped here and painted after all shapes, below.
            if (fo.ShapeIndex < 0) continue; // unknown layout target
            // Shapes before this foreignObject's position paint as one partial drawing, so html
            // lands between the right shapes.
            if (fo.ShapeIndex > last)
            {
                ops.Add(new SvgOp(x, y, w, h, svg.Part(last, fo.ShapeIndex)) { Tag = tag });
                last = fo.ShapeIndex;
            }
            AddForeignObject(ops, fo, fromBox, x, y, w, h);
        }
        if (last < svg.Shapes.Count)
            ops.Add(new SvgOp(x, y, w, h, svg.Part(last, svg.Shapes.Count)) { Tag = tag });
        // Target-less foreignObjects paint as a group without ancestor ctms — on top.
        foreach (var fo in foreignObjects)
            if (fo.ShapeIndex < 0) AddForeignObject(ops, fo, fromBox, x, y, w, h);
    }

    /// <summary>Lays the foreignObject's html into px and maps it through the host ctm (x/y, root
    /// transforms/viewBox, element transforms) into the svg box, clipped to its area — the same
    /// stacking context a layer transform builds. The layer carries the foreignObject's opacity.</summary>
    private void AddForeignObject(List<DrawOp> ops, SvgForeignObject fo, Matrix toBox,
        float x, float y, float w, float h)
    {
        if (fo.Opacity <= 0) return; // fully transparent: nothing to paint
        // foreignObject width/height are in the svg's user space; box layout works in px.
        var fw = fo.Width * 0.75f;
        var fh = fo.Height * 0.75f;
        _foreignObjectDepth++;
        Captured cap;
        var saved = _lastContentBottom;
        try
        {
            // Layout runs against a fresh capture. The depth counter and the last content bottom
            // are restored in finally so a failing layout does not leave them changed.
            cap = Capture(() => LayoutContent(fo.Element, 0, 0, fw, fh, 0), logItems: false, known: null);
        }
        finally
        {
            _foreignObjectDepth--;
            _lastContentBottom = saved;
        }
        // A foreignObject that lays out to nothing adds no clip or layer.
        if (cap.Ops.Count == 0) return;

        var clip = new ClipOp(x, y, fw, fh, null);
        foreach (var o in cap.Ops)
        {
            o.Offset(x, y);
            clip.Ops.Add(o);
        }
        // px -> user units -> x/y -> root transforms (incl. viewBox) -> host ctm -> svg box.
        var layer = new LayerOp
        {
            StackingContext = true,
            Opacity = fo.Opacity,
            Transform = Matrix.Scale(4f / 3f, 4f / 3f)
                .Then(Matrix.Translate(fo.X, fo.Y)).Then(fo.ToRoot).Then(toBox),
            OriginX = x,
            OriginY = y,
        };
        layer.Ops.Add(clip);
        // The outer clip keeps transformed html inside the svg box. The inner clip is the
        // foreignObject's own area before transforming.
        ops.Add(new ClipOp(x, y, w, h, null) { Ops = { layer } });
        // Marks that a layer was emitted so later output handles stacking contexts.
        _hasLayers = true;
    }


    private void FinishControl(Element e, FormControl control, int start, float x, float y, float w, float h, float laidH, float contentH)
    {
        var s = e.Style;
        if (!s.Visible) return;
        var px = x + s.BorderLeft;
        var py = y + s.BorderTop;
        var pw = Math.Max(0f, w - s.BorderLeft - s.BorderRight);
        var ph = Math.Max(0f, h - s.BorderTop - s.BorderBottom);
        // Single-line text, combo and button content shorter than the box is centred vertically.
        // The baseline moves with it if one was recorded.
        if (control.Kind is ControlKind.Text or ControlKind.Combo or ControlKind.Button && !control.Multiline && contentH > laidH + 0.01f)
        {
            var dy = (contentH - laidH) / 2;
            for (var i = start; i < _ops.Count; i++) _ops[i].Offset(0, dy);
            if (!float.IsNaN(_lastBaseline)) _lastBaseline += dy;
        }
        if (control.Kind is ControlKind.Text or ControlKind.Combo && !control.Multiline)
            _lastBaseline = FirstBaseline(start) ?? float.NaN;
        else if (control.Kind is not ControlKind.Button) _lastBaseline = float.NaN;
        var decoratedGlyph = control.Kind is ControlKind.Checkbox or ControlKind.Radio;
        // A glyph with a form field always draws the checked look, so the field's appearance has
        // the accent graphics even when unchecked.
        if (decoratedGlyph && (control.Checked || control.Field != null))
            AddCheckedLook(control.Kind, x, y, w, h, control.Disabled ? DisabledAccent : Accent);
        // A checkbox or radio with no field is fully drawn by its look, so nothing is clipped or
        // wrapped.
        if (decoratedGlyph && control.Field == null) return;
        RoundRectOp combo = null;
        // The arrow is only drawn when the padding box is wider than 12. Narrower combos get none.
        if (control.Kind == ControlKind.Combo && pw > 12)
        {
            // The dropdown arrow: a box clipped to a triangle, added last so it sits on top.
            var d = Math.Min(s.FontSize * 0.5f, 6);
            var ix = px + pw - Math.Max(15, d + 4) / 2 - d / 2;
            var iy = py + ph / 2 - d / 4;
            combo = new RoundRectOp(ix, iy, d, d / 2, default, s.Color)
            {
                Clip = [ix, iy, ix + d, iy, ix + d / 2, iy + d / 2],
            };
        }
        // Content is clipped to the padding box so overflowing text stays inside the control.
        if (!decoratedGlyph && _ops.Count > start)
            WrapOps(start, new ClipOp(px, py, pw, ph, null));
        if (control.Field != null && control.Kind != ControlKind.Button)
        {
            // Checkbox and radio fields cover the full border box. Other fields cover the padding
            // box.
            var field = decoratedGlyph ? new FieldOp(x, y, w, h, control.Field) : new FieldOp(px, py, pw, ph, control.Field);
            field.Kind = control.Kind;
            field.Checked = control.Checked;
            field.Font = s.Font;
            field.FontSize = s.FontSize;
            field.Color = s.Color;
            field.Align = ComputedStyle.Resolve(s.TextAlign, s.Rtl) switch { TextAlign.Right => 2, TextAlign.Center => 1, _ => 0 };
            field.Form = Tags?.ElementOf(e);
            // Wrapping after the clip places the clip group inside the field group.
            WrapOps(start, field);
        }
        if (combo != null)
            _ops.Add(combo);
    }

    private float? FirstBaseline(int start)
    {
        for (var i = start; i < _ops.Count; i++)
            if (FirstBaseline(_ops[i]) is { } b) return b; return null;
    }


    /// <summary>Moves the ops added since <paramref name="start"/> into a clip/rotation group.</summary>
    private void WrapOps(int start, GroupOp group)
    {
        for (var i = start; i < _ops.Count; i++) group.Ops.Add(_ops[i]);
        // Truncate removes the moved ops from the list before the group takes their place, and the
        // floats recorded after start are folded to match.
        Truncate(start, true); _ops.Add(group);
        _floats.Fold(start);
    }

    /// <summary>Draws the default look of the checked (checkbox) and selected (radio) glyphs into
    /// the given border box: an accent rounded box with a white check mark, or an accent circle
    /// with a white ring and an accent dot.</summary>
    private void AddCheckedLook(ControlKind kind, float x, float y, float w, float h, uint accent)
    {
        if (w <= 0 || h <= 0) return;
        if (kind == ControlKind.Radio)
        {
            var cx = x + w / 2;
            var cy = y + h / 2;
            // The three circles are drawn outer to inner. Each later one covers the centre of the
            // one before, giving an accent ring, a white ring and an accent dot.
            var radius = Math.Min(w, h) / 2;
            _ops.Add(new CircleOp(cx, cy, radius, accent, true));
            _ops.Add(new CircleOp(cx, cy, radius * 0.77f, 0xFFFFFFFF, true));
            _ops.Add(new CircleOp(cx, cy, radius * 0.54f, accent, true));
            return;
        }
        // The accent outline is a rounded rectangle; the check mark is a white fill clipped
        // to a bent band through three points.
        var radius2 = Math.Min(WavyHeightPerThickness, Math.Min(w, h) / 4);
        _ops.Add(new RoundRectOp(x, y, w, h, new CornerRadii(radius2, radius2, radius2, radius2,
            radius2, radius2, radius2, radius2), accent));
        // The check stroke is 14% of the smaller side. For a 16 by 16 box, t is 2.24.
        var t = Math.Min(w, h) * 0.14f;
        var a = (x + w * SyntheticItalicSkew, y + h * 0.52f);
        var b = (x + w * 0.42f, y + h * 0.74f);
        var c = (x + w * 0.8f, y + h * 0.28f);
        // Each segment is widened by half the stroke on each side. The middle point uses the
        // average of both normals so the band bends without a gap.
        var n1 = NormalOffset(a, b, t / 2);
        var n2 = NormalOffset(b, c, t / 2);
        float[] shape = [
            a.Item1 - n1.Item1, a.Item2 - n1.Item2,
            b.Item1 - (n1.Item1 + n2.Item1) / 2 * WavyTopBelowBaseline, b.Item2 - (n1.Item2 + n2.Item2) / 2 * WavyTopBelowBaseline,
            c.Item1 - n2.Item1, c.Item2 - n2.Item2,
            c.Item1 + n2.Item1, c.Item2 + n2.Item2,
            b.Item1 + (n1.Item1 + n2.Item1) / 2 * WavyTopBelowBaseline, b.Item2 + (n1.Item2 + n2.Item2) / 2 * WavyTopBelowBaseline,
            a.Item1 + n1.Item1, a.Item2 + n1.Item2,
        ];
        _ops.Add(new RoundRectOp(x, y, w, h, default, 0xFFFFFFFF) { Clip = shape });
    }



    /// <summary>Keeps an item inside a subgrid of <paramref name="limit"/> tracks: a start past the
    /// last track moves onto it and the span ends at the last line.</summary>
    private static void ClampToSubgrid(BoxItem it, bool columns, int limit)
    {
        if (columns)
        {
            if (it.Col >= limit) it.Col = limit - 1;
            it.ColSpan = Math.Max(1, Math.Min(it.ColSpan, limit - Math.Max(0, it.Col)));
            return;
        }
        if (it.Row >= limit) it.Row = limit - 1;
        it.RowSpan = Math.Max(1, Math.Min(it.RowSpan, limit - Math.Max(0, it.Row)));
    }

    private static List<Track> ExpandTracks(TrackList list, float avail, float gap,
        out int repeatStart, out int repeatCount)
    {
        static float Fixed(TrackSize t, float o) => t.Kind switch
        {
            TrackSizeKind.Fixed => t.Value,
            TrackSizeKind.Percent => t.ResolvePercent(o),
            _ => -1,
        };
        var tracks = new List<Track>();
        repeatStart = repeatCount = 0;
        if (list == null) return tracks;
        tracks.AddRange(list.Before);
        var pattern = list.AutoRepeat;
        if (pattern != null)
        {
            // <auto-fill>: as many repetitions as fit next to the explicit tracks.
            float fixedSum = 0, perRepeat = 0;
            foreach (var tr in list.Before.Concat(list.After))
                fixedSum += Math.Max(0, Math.Max(Fixed(tr.Min, avail), Fixed(tr.Max, avail)));
            foreach (var t in pattern)
            {
                var m = Fixed(t.Max, avail);
                // A repeated track uses its fixed max, or its fixed min when the max is not fixed.
                perRepeat += Math.Max(Math.Max(0, m < 0 ? Fixed(t.Min, avail) : m), 0);
            }
            var explicitCount = list.Before.Length + list.After.Length;
            var n = 1;
            // With no fixed size in the pattern, exactly one repetition is made. The loop is
            // capped at 1000 either way.
            if (perRepeat > 0)
                while (n < 1000)
                {
                    var count = explicitCount + (n + 1) * pattern.Length;
                    // Example: avail 500, fixedSum 100, perRepeat 100, gap 10, one explicit track,
                    // pattern length 1. n grows to 3 because 100 + 300 + 30 = 430 fits, while four
                    // repetitions need 540.
                    if (fixedSum + (n + 1) * perRepeat + (count - 1) * gap > avail + 0.01f)
                        break;
                    n++;
                }
            repeatStart = tracks.Count;
            repeatCount = n * pattern.Length;
            for (var i = 0; i < n; i++) tracks.AddRange(pattern);
        }
        tracks.AddRange(list.After);
        return tracks;
    }

    /// <summary>Grid lines are numbered from 1 at the start; 0 and negatives count back from the end.</summary>
    private static int LineToIndex(int line, int explicitCount) =>
        line > 0 ? line - 1 : explicitCount + 1 + line;

    private static void ResolveSpan(GridLine start, GridLine end, int explicitCount,
        Dictionary<string, List<int>> names, out int index, out int span)
    {
        index = -1;
        span = 1;
        // Line 0 means auto here, so index stays -1 and the auto placement decides.
        if (start.Line != 0)
            index = Math.Max(0, LineToIndex(start.Line, explicitCount));
        if (end.Line != 0)
        {
            var endIndex = Math.Max(0, LineToIndex(end.Line, explicitCount));
            if (index >= 0)
            {
                // Reversed lines are swapped, and the span is at least 1 even when both lines are
                // the same.
                if (endIndex < index) (index, endIndex) = (endIndex, index);
                span = Math.Max(1, endIndex - index);
                return;
            }
            // An item ending at the Nth start of a line:
            // it starts at the Nth line with that name, counting back from it.
            if (start.Span > 0 && start.SpanName != null)
            {
                var line = NthNamedLine(names, start.SpanName, endIndex + 1, start.Span, forward: false);
                index = line > 0 ? line - 1 : 0;
                span = Math.Max(1, endIndex - index);
                return;
            }
            // An end with no start line places the item span tracks before the end, clamped at the
            // first track.
            span = start.Span > 0 ? start.Span : 1;
            index = Math.Max(0, endIndex - span);
            return;
        }
        if (end.Span > 0)
        {
            span = end.Span;
            // ... and span 3 span-name.
            if (end.SpanName != null && index >= 0)
            {
                var line = NthNamedLine(names, end.SpanName, index + 1, end.Span, forward: true);
                // When fewer named lines exist, the span reaches past the explicit grid as if
                // every implicit line carried the name.
                span = line > 0 ? Math.Max(1, line - 1 - index) : Math.Max(1, explicitCount + end.Span - index);
            }
        }
        else if (start.Span > 0)
            span = start.Span;
    }

    /// <summary>The nth (counting from 1) occurrence of <paramref name="name"/> after
    /// (forward) or before (backward) line <paramref name="from"/> (1-based); 0 if there are
    /// fewer than n occurrences in that direction.</summary>
    private static int NthNamedLine(Dictionary<string, List<int>> names,
        string name, int from, int n, bool forward)
    {
        if (names == null || !names.TryGetValue(name, out var lines)) return 0;
        var seen = 0;
        if (forward)
            foreach (var line in lines)
            {
                // Line lists are sorted ascending, as LineNames leaves them, so forward order
                // counts outward from from.
                if (line <= from) continue;
                if (++seen == n) return line;
            }
        else
            for (var i = lines.Count - 1; i >= 0; i--)
            {
                if (lines[i] >= from) continue;
                if (++seen == n) return lines[i];
            }
        return 0;
    }

    /// <summary>All line names visible in a grid, 1-based, with grid-area derived
    /// names expanded (<c>name-start</c>/<c>name-end</c> on the area's edges).</summary>
    private static Dictionary<string, List<int>> LineNames(TrackList list, int repeatCount,
        GridAreas areas, bool columns, Dictionary<string, List<int>> parentNames = null,
        int subgridStart = 0, int subgridCount = 0)
    {
        Dictionary<string, List<int>> names = null;
        void Add(string name, int line)
        {
            // Created on first use. The method returns null when no name is found at all.
            names ??= [];
            if (!names.TryGetValue(name, out var lines))
                names[name] = lines = [];
            if (!lines.Contains(line)) lines.Add(line);
        }
        if (subgridCount > 0)
        {
            // Inherited line names (the parent's lines across the item's span, clamped).
            if (parentNames != null)
                foreach (var (name, lines) in parentNames)
                    foreach (var line in lines)
                        if (line > subgridStart && line <= subgridStart + subgridCount + 1)
                            Add(name, line - subgridStart);
            if (list != null)
                foreach (var (names_, i) in list.SubgridLineNames(subgridCount + 1).Select((n, i) => (n, i)))
                    if (names_ != null)
                        foreach (var n in names_)
                            Add(n, i + 1);
        }
        else if (list?.LineNames is { } ownNames)
            foreach (var (name, index, afterRepeat) in ownNames)
                Add(name, index + 1 + (afterRepeat ? (list.Before.Length + repeatCount) : 0));
        if (areas != null)
            foreach (var (name, r) in areas.Areas)
            {
                var (first, last) = columns ? (r.Item2, r.Item4) : (r.Item1, r.Item3);
                Add(name + "-start", first + 1);
                Add(name + "-end", last + 1);
            }
        if (names != null)
            foreach (var list2 in names.Values) list2.Sort();
        return names;
    }

    /// <summary>Resolves a line by name: the nth occurrence (default the first) of the named line;
    /// the default line if absent.</summary>
    private static GridLine ResolveName(GridLine gl, Dictionary<string, List<int>> names,
        bool isStart)
    {
        if (gl.Name == null) return gl;
        if (names == null) return default;
        // A name-start or name-end line is preferred over a plain line of the same name.
        if (!names.TryGetValue(gl.Name + (isStart ? "-start" : "-end"), out var lines)
            && !names.TryGetValue(gl.Name, out lines))
            return default;
        var n = gl.Line == 0 ? 1 : gl.Line;
        // Indices past the available occurrences clamp to the last one. Negative n counts from the
        // end and clamps to the first.
        var idx = n > 0 ? Math.Min(n, lines.Count) - 1 : Math.Max(0, lines.Count + n);
        return new GridLine(lines[idx], 0, null, null);
    }

    /// <summary>Resolves every item's grid position, places the auto items into the
    /// free cells, and finally clamps any explicit placement that sticks out of a
    /// subgrid to its line boundaries (a subgrid can't paint past its areas).</summary>
    private static void PlaceGridItems(List<BoxItem> items, ComputedStyle s,
        int explicitCols, int explicitRows,
        Dictionary<string, List<int>> colNames,
        Dictionary<string, List<int>> rowNames,
        out int colCount, out int rowCount, int colLimit = 0, int rowLimit = 0)
    {
        var flow = s.GridAutoFlowColumn;
        var dense = s.GridAutoFlowDense;
        foreach (var it in items)
        {
            var cs = it.Style;
            ResolveSpan(ResolveName(cs.GridColumnStart, colNames, true),
                ResolveName(cs.GridColumnEnd, colNames, false),
                explicitCols, colNames, out var col, out var cspan);
            ResolveSpan(ResolveName(cs.GridRowStart, rowNames, true),
                ResolveName(cs.GridRowEnd, rowNames, false),
                explicitRows, rowNames, out var row, out var rspan);
            if (cs.IsGrid && it.El != null)
            {
                // A nested grid marked as a subgrid spans exactly its lines.
                var tcols = cs.GridTemplateColumns;
                if (tcols is { Subgrid: true } && cs.GridColumnStart.IsAuto && cs.GridColumnEnd.IsAuto)
                    cspan = Math.Max(1, tcols.SubgridNamedLines - 1);
                var trows = cs.GridTemplateRows;
                if (trows is { Subgrid: true } && cs.GridRowStart.IsAuto && cs.GridRowEnd.IsAuto)
                    rspan = Math.Max(1, trows.SubgridNamedLines - 1);
            }
            // Spans are capped at 1000 so placement grids stay bounded.
            it.Col = col; it.ColSpan = Math.Min(cspan, 1000); it.ColFixed = col >= 0;
            it.Row = row; it.RowSpan = Math.Min(rspan, 1000); it.RowFixed = row >= 0;
            // A subgrid contains only its items: an explicit placement sticking out
            // of it is clamped to its line boundaries.
            if (colLimit > 0) ClampToSubgrid(it, true, colLimit);
            if (rowLimit > 0) ClampToSubgrid(it, false, rowLimit);
            // Column flow swaps axes so the row-major placer serves both directions, and they are
            // swapped back after placement.
            if (flow) TransposeItem(it);
        }
        var count = PlaceRowMajor(items, flow ? explicitRows : explicitCols, dense, out var extent);
        if (flow)
        {
            foreach (var it in items) TransposeItem(it);
            colCount = Math.Max(explicitCols, extent);
            rowCount = count;
        }
        else
        {
            colCount = count;
            rowCount = Math.Max(explicitRows, extent);
        }
        if (colLimit > 0 || rowLimit > 0)
        {
            foreach (var it in items)
            {
                if (colLimit > 0) ClampToSubgrid(it, true, colLimit);
                if (rowLimit > 0) ClampToSubgrid(it, false, rowLimit);
            }
            if (colLimit > 0) colCount = colLimit;
            if (rowLimit > 0) rowCount = rowLimit;
        }
    }
}
