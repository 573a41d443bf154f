/*
 * Lays out whole child boxes across CSS columns and applies a layer's compositing effects:
 * clipping, filters, masks and backdrop filters. LayoutWholeColumns captures each child as a piece
 * and hands runs of pieces to FlowWholeColumns. FlowWholeColumns repeatedly asks BalancePieces for
 * a column height, then PlacePieces stacks the pieces and calls ColumnRules to draw the gaps.
 * ApplyEffects reads the box geometry left in the _lastBox fields and fills the given LayerOp.
 * Filters either recolour vector ops in place through Recolor, or become SvgFilter primitive
 * chains built by PixelFilter and ShadowFilter. FindById and FilterImage keep lazily built caches,
 * and AnonymousStyle keeps one derived style per parent.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

/// <summary>Block and inline layout. Produces a list of positioned draw operations per page.</summary>
internal sealed partial class LayoutEngine
{
    /// <summary>
    /// Draws one rule in each gap between the first usedColumns columns, running from top to
    /// bottom; the rule is centred on bx, the middle of the gap. For example, with x=0, colW=100
    /// and gap=20, the first rule sits at 120 - 10 = 110.
    /// </summary>
    private void ColumnRules(ComputedStyle s, int usedColumns, float x, float top, float bottom,
        float colW, float gap, int n, bool rtl)
    {
        // No rule is drawn for style none, for a width of zero or less, or when the span has no
        // height.
        if (s.ColumnRuleStyle == BorderStyle.None || s.ColumnRuleWidth <= 0 || bottom <= top) return;
        float thick = s.ColumnRuleWidth;
        float len = bottom - top;
        // Without an explicit column-rule-color the rule takes the element's text colour.
        uint col = s.ColumnRuleColor ?? s.Color;
        for (int i = 1; i < usedColumns; i++)
        {
            // RTL multicol puts the first column on the right, so the rules move to the
            // other boundaries.
            float bx = x + (rtl ? n - i : i) * (colW + gap) - gap / 2f;
            switch (s.ColumnRuleStyle)
            {
                case BorderStyle.Dotted:
                case BorderStyle.Dashed:
                    // Dashed and dotted share one LineOp; the last argument tells them apart.
                    _ops.Add(new LineOp(bx, top, bx, bottom, thick, col, s.ColumnRuleStyle == BorderStyle.Dotted));
                    break;
                case BorderStyle.Double:
                    if (thick >= WavyLengthExtra) // two lines with a gap between
                    {
                        // Each stroke is a third of the width, and the outer edges stay flush with
                        // the full rule; with thick=6 the strokes cover bx-3..bx-1 and bx+1..bx+3.
                        float bw = thick / 3f;
                        _ops.Add(new RectOp(bx - thick / 2, top, bw, len, col));
                        _ops.Add(new RectOp(bx + thick / 2 - bw, top, bw, len, col));
                    }
                    else // too thin to show a gap anyway
                    {
                        _ops.Add(new RectOp(bx - thick / 2, top, thick, len, col));
                    }
                    break;
                default:
                    // Solid rules, and any style not listed above, are drawn as one filled
                    // rectangle.
                    _ops.Add(new RectOp(bx - thick / 2, top, thick, len, col));
                    break;
            }
        }
    }

    /// <summary>Lays out the children as whole boxes balanced over n columns; an
    /// element spanning all columns ends the run and is placed at full width.</summary>
    private float LayoutWholeColumns(Element e, float x, float y, float w, int n, float colW, float gap)
    {
        var s = e.Style;
        var pieces = new List<Captured>();
        // Consecutive text and inline-level children gather here so FlushPieces can turn them into
        // pieces at column width; null means nothing is pending.
        List<Node>? run = null;
        float bottom = y;
        void FlushRun()
        {
            FlushPieces(run, pieces, e, colW);
            run = null;
        }
        foreach (var child in e.Children)
        {
            if (child is TextNode)
            {
                (run ??= new List<Node>()).Add(child);
                continue;
            }
            var c = (Element)child;
            if (c.Style == null || c.Style.Display == Display.None || c.Detached) continue;
            if (IsInlineLevel(c)) { (run ??= new List<Node>()).Add(child); continue; }
            // Flushing before each block keeps the pieces in document order.
            FlushRun();
            // A floated or out-of-flow spanner does not span; it falls through and is captured as
            // an ordinary column piece.
            if (c.Style.ColumnSpanAll && !c.Style.Floated && !c.Style.OutOfFlow)
            {
                // Pieces captured so far are balanced before the spanner.
                bottom = FlowWholeColumns(pieces, s, n, x, bottom, colW, gap);
                pieces.Clear();
                // The spanner is captured at the full width w, not at colW.
                var sp = CaptureBox(c, w, false);
                // When paginating, a spanner that doesn't fit in what's left of the
                // page but fits on the next one moves there.
                if (_paginate && !AtPageTop(bottom)
                    && bottom + sp.Height > FlowEnd(PageOf(bottom)) + 0.01f
                    && sp.Height <= _grid.Height(PageOf(bottom) + 1))
                    bottom = NextPage(bottom);
                Place(sp, x, bottom);
                bottom += sp.Height;
                continue;
            }
            // Other block children are captured at column width so their heights can be balanced.
            pieces.Add(CaptureBox(c, colW, false));
        }
        FlushRun();
        // Whatever follows the last spanner, or all the pieces if there was none, is balanced
        // here.
        bottom = FlowWholeColumns(pieces, s, n, x, bottom, colW, gap);
        // The widest box edge reported to the caller covers the whole multicol width, not just the
        // columns that got content.
        _lastBoxRight = Math.Max(_lastBoxRight, x + w);
        return bottom;
    }

    /// <summary>
    /// Works page by page. Each pass balances the remaining pieces; if that height fits in the room
    /// left on the page, which is unlimited when not paginating, everything is placed and the loop
    /// ends. Otherwise the page's room is filled and the loop resumes at the next page start.
    /// </summary>
    private float FlowWholeColumns(List<Captured> pieces, ComputedStyle s, int n, float x, float y,
        float colW, float gap)
    {
        // With no pieces, y comes back unchanged and no rules are drawn.
        if (pieces.Count == 0) return y;
        float flowStart = y, bottom = y;
        int next = 0;
        while (next < pieces.Count)
        {
            // These checks run on every pass because a long list of pieces can span many pages.
            Cancellation.ThrowIfCancellationRequested();
            CheckPageLimit(flowStart);
            float h = BalancePieces(pieces, next, n);
            float room = _paginate ? FlowEnd(PageOf(flowStart)) - flowStart : float.PositiveInfinity;
            // The 0.01 tolerance absorbs float rounding, so an exact fit is not pushed to the next
            // page.
            if (h <= room + 0.01f)
            {
                bottom = PlacePieces(pieces, ref next, n, h, x, flowStart, colW, gap, true, s);
                break;
            }
            // A piece that doesn't fit in what's left of the page starts the columns
            // on the next page, unless they already start at a page top.
            if (!AtPageTop(flowStart) && pieces[next].Height > room + 0.01f)
            {
                float fresh = NextPage(flowStart);
                // If NextPage gives no later position, the code falls through and places what fits
                // instead of retrying the same start forever.
                if (fresh > flowStart) { flowStart = fresh; continue; }
            }
            // PlacePieces always puts the first piece of each column down, even when it is taller
            // than the room, so every pass makes progress. The returned bottom is not needed here
            // because flow continues on the next page.
            PlacePieces(pieces, ref next, n, room, x, flowStart, colW, gap, false, s);
            flowStart = _grid.Start(PageOf(flowStart) + 1);
            bottom = flowStart;
        }
        return bottom;
    }

    /// <summary>The shortest column height that still gets everything from
    /// index start into n columns.</summary>
    private static float BalancePieces(List<Captured> pieces, int start, int n)
    {
        // Greedy check: pieces are taken in order, and a new column starts when the next one would
        // pass h. The first piece of a column is always accepted, so a single tall piece never
        // forces a split.
        bool Fits(float h)
        {
            int cols = 1;
            float used = 0;
            for (int i = start; i < pieces.Count; i++)
            {
                float ph = pieces[i].Height;
                if (used > 0 && used + ph > h + 0.01f)
                {
                    if (++cols > n) return false;
                    used = 0;
                }
                used += ph;
            }
            return true;
        }
        float total = 0, maxPiece = 0;
        for (int i = start; i < pieces.Count; i++)
        {
            total += pieces[i].Height;
            maxPiece = Math.Max(maxPiece, pieces[i].Height);
        }
        // lo is a lower bound: no column can be shorter than the tallest piece or than the average
        // share. hi, all pieces in one column, always fits. With heights 30, 20, 40, 10 and n=2,
        // lo = max(40, 50) = 50, and Fits(50) packs 30+20 and 40+10, so 50 is returned at once.
        float lo = Math.Max(maxPiece, total / n), hi = Math.Max(lo, total);
        if (Fits(lo)) return lo;
        // The binary search keeps hi as a height known to fit and stops after 40 halvings or once
        // the interval is no wider than MinFitScale.
        for (int i = 0; i < 40 && hi - lo > MinFitScale; i++)
        {
            float mid = (lo + hi) / 2;
            if (Fits(mid)) hi = mid;
            else lo = mid;
        }
        // When start is at or past the end, total and lo are 0 and Fits(0) succeeds, so 0 is
        // returned.
        return hi;
    }

    /// <summary>Places pieces from next onwards into n columns of at most h each (or
    /// as much as fits when fillAll is false). next is advanced past what was
    /// placed. Returns the deepest column bottom.</summary>
    private float PlacePieces(List<Captured> pieces, ref int next, int n, float h,
        float x, float top, float colW, float gap, bool fillAll, ComputedStyle s)
    {
        float bottom = top;
        int placedColumns = 0;
        // Columns are filled left to right at x + col*(colW+gap); mirroring for RTL is not done
        // here.
        for (int col = 0; col < n && next < pieces.Count; col++)
        {
            float cy = top;
            bool last = col == n - 1;
            while (next < pieces.Count)
            {
                var frag = pieces[next];
                // A piece that would overflow h moves to the next column. The exception is the
                // first piece in a column, and, when fillAll is set, anything in the last column.
                if (cy != top && cy + frag.Height > top + h + 0.01f)
                {
                    if (!(last && fillAll)) break;
                }
                // When everything must be placed, the last column takes the rest.
                Place(frag, x + col * (colW + gap), cy);
                cy += frag.Height;
                next++;
            }
            // placedColumns ends as one more than the index of the last column that got content,
            // and that count limits the rules.
            if (cy > top) placedColumns = col + 1;
            bottom = Math.Max(bottom, cy);
        }
        // Rules go only between columns that received content.
        ColumnRules(s, placedColumns, x, top, fillAll ? bottom : Math.Max(bottom, top + h), colW, gap, n, false);
        return bottom;
    }

    /// <summary>
    /// Returns the min and max content widths of a multicol element, with children laid out as
    /// whole blocks.
    /// </summary>
    private (float min, float max) ColumnsIntrinsic(Element e)
    {
        var s = e.Style!;
        float min = 0, max = 0, gap;
        // A percentage gap cannot be resolved while sizing, so a font-size gap is used instead.
        gap = s.ColumnGap is { IsPercent: false } colGap ? colGap.Value : s.FontSize;
        // The max preferred width is what the content would need on one line; the
        // min is the widest single block.
        List<Node>? run = null;
        void FlushRun()
        {
            // Inline and text runs contribute their own min and max through FlushIntrinsic before
            // the next block child.
            FlushIntrinsic(run, ref min, ref max);
            run = null;
        }
        foreach (var child in e.Children)
        {
            if (child is TextNode) { (run ??= new()).Add(child); continue; }
            var c = (Element)child;
            if (c.Style == null || c.Style.Display == Display.None || c.Detached) continue;
            if (IsInlineLevel(c)) { (run ??= new()).Add(child); continue; }
            FlushRun();
            var (cmin, cmax) = Intrinsic(c);
            min = Math.Max(min, cmin);
            max = Math.Max(max, cmax);
        }
        FlushRun();
        // The max width is n columns of the widest content, with the gaps between.
        int n = s.ColumnCount > 0 ? s.ColumnCount : 1;
        // A set column-width raises the per-column max width; the min width is left alone.
        if (!s.ColumnWidth.IsAuto) max = Math.Max(max, s.ColumnWidth.Value);
        // For example, 3 columns whose widest content is 100 with a gap of 16 give a max of 3*100
        // + 2*16 = 332; a column-count of zero or less counts as 1.
        return (min, n * max + (n - 1) * gap);
    }

    private void ApplyEffects(Element e, LayerOp layer, float cbW)
    {
        var s = e.Style!;
        // The geometry comes from the _lastBox fields, not from e, so they must still describe
        // this element's border box.
        float bx = _lastBoxX, by = _lastBoxTop, bw = _lastBoxW, bh = _lastBoxH;
        layer.BlendMode = s.BlendMode;
        layer.Isolated = s.Isolate;
        // A basic-shape clip-path takes precedence; a url() clip-path is only looked at when there
        // is no shape.
        if (s.ClipShape != null)
        {
            var (x, y, cw, ch, radii) = ReferenceBox(s, s.ClipShape.Box, bx, by, bw, bh, cbW);
            var (verbs, pts) = s.ClipShape.Resolve(x, y, cw, ch, radii);
            layer.ClipVerbs = verbs;
            layer.ClipPoints = pts;
            layer.ClipEvenOdd = s.ClipShape.EvenOdd;
        }
        else if (s.SvgClipPath is { } cpUrl)
        {
            // Only a <clipPath> element clips; any other target is ignored.
            var cp = FindById(e, cpUrl);
            if (cp != null && cp.Name == "clippath")
            {
                var path = SvgImage.HtmlClipPath(cp, bx, by, bw, bh, out bool evenOdd);
                // A missing path leaves the verbs as an empty array, not null, so the legacy clip
                // below is then skipped.
                layer.ClipVerbs = path?.Verbs.ToArray() ?? [];
                layer.ClipPoints = path?.Points.ToArray() ?? [];
                layer.ClipEvenOdd = evenOdd;
            }
        }
        // Only applies when no clip-path set a path.
        if (s.Clipped && layer.ClipVerbs == null) // the legacy clip:rect(top,right,bottom,left)
        {
            var clip = s.ClipRect;
            // Offsets are measured from the box's top-left. An auto top or left means 0, and an
            // auto right or bottom means the full width or height. For a 200x100 box with
            // rect(10px, 150px, auto, 20px), the clip is 130x90 at (bx+20, by+10).
            float top = clip[0].IsAuto ? 0 : clip[0].Resolve(bh), right = clip[1].IsAuto ? bw : clip[1].Resolve(bw);
            float bottom = clip[2].IsAuto ? bh : clip[2].Resolve(bh), left = clip[3].IsAuto ? 0 : clip[3].Resolve(bw);
            // Inverted edges clamp to an empty clip instead of a negative size.
            float clipW = Math.Max(0, right - left), clipH = Math.Max(0, bottom - top);
            var pb = new PathBuilder();
            pb.MoveTo(bx + left, by + top); pb.LineTo(bx + left + clipW, by + top);
            pb.LineTo(bx + left + clipW, by + top + clipH); pb.LineTo(bx + left, by + top + clipH);
            pb.Close();
            layer.ClipVerbs = pb.Verbs.ToArray(); layer.ClipPoints = pb.Points.ToArray();
            layer.ClipEvenOdd = false;
        }
        if (s.Filters is { } filters) ApplyFilter(layer, filters, s.Color);
        // Mask urls are resolved through FindById, except on svg elements, which get no resolver.
        if (s.MaskImages != null) layer.Mask = BoxPainter.PaintMask(s,
            bx, by, bw, bh, _images, cbW,
            e.Name == "svg" ? null : (url =>
            {
                var mask = FindById(e, url);
                // Only a <mask> element gives a mask image.
                if (mask?.Name != "mask") return null;
                var img = SvgImage.HtmlMask(mask, bw, bh);
                // The flag passed along with the image comes from the mask element's SvgMaskAlpha
                // style and is false when the mask has no style.
                return img == null ? null : ((SvgImage, bool)?)(img, mask.Style?.SvgMaskAlpha ?? false);
            }));
        if (s.BackdropFilters is { } backdrop)
        {
            // The backdrop region is the element's border box with its border-radius corners.
            layer.Backdrop = BackdropFilter(backdrop, s.Color);
            (layer.BackdropX, layer.BackdropY, layer.BackdropW, layer.BackdropH)
                = (bx, by, bw, bh);
            layer.BackdropRadii = BoxPainter.Radii(s, bw, bh);
        }
    }

    private static (float X, float Y, float W, float H, CornerRadii? Radii) ReferenceBox(
        ComputedStyle s, ShapeBox box, float x, float y, float w, float h, float cbW)
    {
        // These are the border-box radii, which the inner boxes shrink and the margin box grows.
        var br = BoxPainter.Radii(s, w, h);
        if (box is ShapeBox.ContentBox or ShapeBox.PaddingBox)
        {
            // The padding box is the border box inset by the border widths; the content box also
            // subtracts padding.
            float l = s.BorderLeft, t = s.BorderTop, r = s.BorderRight, b = s.BorderBottom;
            if (box == ShapeBox.ContentBox)
            {
                // All four paddings resolve against the containing-block width, the top and bottom
                // ones too. For example, border 2 and padding 10 on a 100x50 box give the content
                // box (x+12, y+12, 76, 26).
                l += s.PaddingLeft.Resolve(cbW); t += s.PaddingTop.Resolve(cbW);
                r += s.PaddingRight.Resolve(cbW); b += s.PaddingBottom.Resolve(cbW);
            }
            // The width and height clamp to zero when the insets are larger than the box.
            return (x + l, y + t, Math.Max(0, w - l - r), Math.Max(0, h - t - b),
                BoxPainter.InnerRadii(br, l, t, r, b));
        }
        if (box == ShapeBox.MarginBox)
        {
            // css-shapes-1: the margin box is the border box expanded by the
            // element's margin, with border-radius expanded in parallel.
            float ml = s.MarginLeft.IsAuto ? 0 : s.MarginLeft.Resolve(cbW);
            float mr = s.MarginRight.IsAuto ? 0 : s.MarginRight.Resolve(cbW);
            float mt = s.MarginTop.IsAuto ? 0 : s.MarginTop.Resolve(cbW);
            float mb = s.MarginBottom.IsAuto ? 0 : s.MarginBottom.Resolve(cbW);
            return (x - ml, y - mt, w + ml + mr, h + mt + mb,
                br?.Outset(Math.Max(Math.Max(ml, mr), Math.Max(mt, mb))));
        }
        return (x, y, w, h, br); // border-box
    }

    private Element? FindById(Element e, string url)
    {
        // Only "#id" references with a non-empty id are looked up; any other url gives null.
        if (url.Length < 2 || url[0] != '#') return null;
        if (_idIndex == null)
        {
            // Built once per layout from the document root.
            _idIndex = new(StringComparer.Ordinal);
            var root = e; while (root.Parent != null) root = root.Parent;
            // An explicit stack avoids recursion on deep documents. Children are pushed in
            // reverse, so they pop in document order.
            var stack = new Stack<Element>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var pop = stack.Pop();
                // TryAdd keeps the first element in document order when an id is repeated.
                if (pop.Id != null) _idIndex.TryAdd(pop.Id, pop);
                for (int i = pop.Children.Count - 1; i >= 0; i--)
                    if (pop.Children[i] is Element ce) stack.Push(ce);
            }
        }
        // The lookup is ordinal, so ids are case-sensitive.
        return _idIndex.TryGetValue(url[1..], out var hit) ? hit : null;
    }

    private static void ApplyFilter(LayerOp layer, FilterFunction[] functions, uint currentColor)
    {
        // Opacity functions multiply into the layer opacity: opacity(0.5) opacity(0.5) gives 0.25.
        foreach (var fn in functions)
            if (fn.Kind == FilterFunction.FilterKind.Opacity) layer.Opacity *= fn.Amount;
        // Colour-matrix and drop-shadow need no pixels: the renderer recolours and
        // shadows the vectors directly. Blur goes through a rasterised copy.
        if (functions.Any(f => f.Kind == FilterFunction.FilterKind.Blur && f.Amount > 0))
        {
            // With a positive blur, the whole function list becomes one pixel filter whose output
            // replaces the layer content. The early return skips vector recolouring, and opacity
            // stays on the layer because PixelFilter skips it.
            layer.Raster = PixelFilter(functions, currentColor);
            layer.RasterReplaces = true;
            return;
        }
        var cm = new ColorFilter(functions);
        // All colour functions are folded into one ColorFilter and applied in place to the layer's
        // ops.
        if (!cm.IsIdentity) Recolor(layer.Ops, cm);
        if (functions.Any(f => f.Kind == FilterFunction.FilterKind.DropShadow))
            layer.Raster = ShadowFilter(functions, currentColor);
    }

    /// <summary>backdrop-filter operates on the rendered backdrop, so colour functions
    /// and opacity are applied to the pixels as well.</summary>
    private static SvgFilter BackdropFilter(FilterFunction[] functions, uint currentColor)
        => PixelFilter(functions, currentColor, opacityOnPixels: true);

    private static SvgFilter PixelFilter(FilterFunction[] functions, uint currentColor,
        bool opacityOnPixels = false)
    {
        var filter = new SvgFilter();
        float reachX = 0, reachY = 0;
        foreach (var fn in functions)
        {
            switch (fn.Kind)
            {
                // When opacityOnPixels is set the guard fails, and opacity falls to the default
                // branch as a colour matrix.
                case FilterFunction.FilterKind.Opacity
                    when !opacityOnPixels:
                    break;
                case FilterFunction.FilterKind.Blur:
                    filter.Primitives.Add(new SvgFilter.Primitive
                        { Kind = SvgFilter.Kind.Blur, Sx = fn.Amount, Sy = fn.Amount,
                          Linear = false });
                    // A blur spreads about three sigmas each way; blur(4px) adds 12 to both
                    // reaches.
                    reachX += 3 * fn.Amount; reachY += 3 * fn.Amount;
                    break;
                case FilterFunction.FilterKind.DropShadow:
                    float sigma = fn.Blur;
                    filter.Primitives.Add(new SvgFilter.Primitive
                    {
                        Kind = SvgFilter.Kind.DropShadow, Sx = sigma, Sy = sigma,
                        Dx = fn.X, Dy = fn.Y, Color = fn.Color ?? currentColor,
                        Linear = false,
                    });
                    // Reaches add up across functions, so a chain of shadows gets a region large
                    // enough for all of them.
                    reachX += Math.Abs(fn.X) + ShadowReachSigmas * sigma; reachY += Math.Abs(fn.Y) + ShadowReachSigmas * sigma;
                    break;
                default:
                    filter.Primitives.Add(new SvgFilter.Primitive
                        { Kind = SvgFilter.Kind.ColorMatrix, Matrix = fn.Matrix(),
                          Linear = false });
                    break;
            }
        }
        SetReach(filter, reachX, reachY);
        return filter;
    }

    private static SvgFilter ShadowFilter(FilterFunction[] functions, uint currentColor)
    {
        var f = new SvgFilter();
        // The chain starts from a transparent result.
        AddPrimitive(f, SvgFilter.Kind.Flood, null, "s", p => p.Color = 0);
        float reachX = 0, reachY = 0;
        foreach (var fn in functions)
        {
            if (fn.IsColor)
            {
                AddPrimitive(f, SvgFilter.Kind.ColorMatrix, "s", "s", p => p.Matrix = fn.Matrix());
                continue;
            }
            if (fn.Kind != FilterFunction.FilterKind.DropShadow) continue;
            float sigma = fn.Blur;
            uint color = fn.Color ?? currentColor;
            // Each shadow is cast from the source graphic merged with the earlier shadows, so
            // shadows stack in function order.
            AddPrimitive(f, SvgFilter.Kind.Merge, null, "t", p => p.Inputs =
                ["s", "SourceGraphic"]);
            AddPrimitive(f, SvgFilter.Kind.Blur, "t", "b", p => p.Sx = p.Sy = sigma);
            AddPrimitive(f, SvgFilter.Kind.Offset, "b", "b", p => { p.Dx = fn.X; p.Dy = fn.Y; });
            AddPrimitive(f, SvgFilter.Kind.Flood, null, "f", p => p.Color = color);
            // The "in" composite keeps the flood colour only where the blurred, offset shape has
            // alpha, which gives a shadow in one colour.
            AddPrimitive(f, SvgFilter.Kind.Composite, "f", "sh", p => { p.In2 = "b"; p.Operator = "in"; });
            // The new shadow is merged under the earlier ones.
            AddPrimitive(f, SvgFilter.Kind.Merge, null, "s", p => p.Inputs = ["sh", "s"]);
            reachX += Math.Abs(fn.X) + ShadowReachSigmas * sigma; reachY += Math.Abs(fn.Y) + ShadowReachSigmas * sigma;
        }
        // The final output is "s" alone; the source graphic is not merged into the result.
        AddPrimitive(f, SvgFilter.Kind.Merge, null, "s", p => p.Inputs = ["s"]);
        SetReach(f, reachX, reachY);
        return f;
    }

    /// <summary>SourceAlpha of a blurred primitive spreads beyond the input box – it
    /// must be allowed to, or the shadow is clipped square.</summary>
    private static void SetReach(SvgFilter f, float x, float y)
    {
        // The reach is stored as a negative origin offset and twice the reach as the extra size;
        // zero reach leaves all four at zero.
        f.X = -x; f.Y = -y; f.W = 2 * x; f.H = 2 * y;
    }

    /// <summary>Applies a colour filter to everything in a layer: vector fills, inked
    /// images and inked SVG art.</summary>
    internal static void Recolor(List<DrawOp> ops, ColorFilter filter)
    {
        // Nested layers, fields and groups are reached by recursion through the per-op overload.
        foreach (var op in ops) Recolor(op, filter);
    }

    private static void Recolor(DrawOp op, ColorFilter f)
    {
        // The first matching case wins. Op types not listed are left unchanged.
        switch (op)
        {
            case RectOp r: r.Color = f.Apply(r.Color); break;
            case BorderRectOp r: r.Color = f.Apply(r.Color); break;
            case RoundRectOp r: r.Color = f.Apply(r.Color); break;
            case PathOp p: p.Color = f.Apply(p.Color); break;
            case LineOp l: l.Color = f.Apply(l.Color); break;
            case TextOp t: t.Color = f.Apply(t.Color); break;
            case CircleOp c: c.Color = f.Apply(c.Color); break;
            // Raster images are decoded and recoloured pixel by pixel through FilterImage, which
            // caches the result.
            case ImageOp i: i.Image = FilterImage(i.Image, f); break;
            case SvgOp s: s.Image = s.Image.Recolored(f.Apply); break;
            case BackgroundOp b:
                if (b.Image != null) b.Image = FilterImage(b.Image, f);
                if (b.Svg != null) b.Svg = b.Svg.Recolored(f.Apply);
                if (b.Gradient != null) b.Gradient = b.Gradient.Recolored(f.Apply);
                break;
            // A layer with a mask fill gets only that colour changed, and its nested ops are not
            // visited.
            case LayerOp l when l.MaskFill != null: l.MaskFill = f.Apply(l.MaskFill.Value); break;
            case LayerOp l: // effects on a group recolour its content (not the backdrop filters)
                // Flood and drop-shadow colours inside a raster filter are mapped too, so shadows
                // follow the recolouring; Backdrop is not touched.
                if (l.Raster != null) foreach (var p in l.Raster.Primitives)
                        if (p.Kind is SvgFilter.Kind.Flood or SvgFilter.Kind.DropShadow)
                            p.Color = f.Apply(p.Color);
                Recolor(l.Ops, f);
                break;
            case FieldOp fo: fo.Color = f.Apply(fo.Color); Recolor(fo.Ops, f); break;
            case GroupOp g: Recolor(g.Ops, f); break;
        }
    }

    private static PdfImage FilterImage(PdfImage image, ColorFilter f)
    {
        // The memo holds the filtered copies without keeping the source image alive.
        string key = f.Key;
        Dictionary<string, PdfImage> filtered;
        // The lock guards the shared table, but decoding and filtering run outside it.
        lock (FilteredImages)
        {
            filtered = FilteredImages.GetOrCreateValue(image);
            if (filtered.TryGetValue(key, out var cached))
                return cached;
        }
        var result = image;
        var px = image.DecodeRgb();
        if (px != null)
        {
            var (data, w, h) = px.Value;
            // memoise per colour: an inked logo has a handful of colours
            var memo = new Dictionary<int, int>();
            // Pixels are packed RGB triples; for bytes 12 34 56 in hex, c is 0x123456. The filter
            // sees the colour fully opaque, and the alpha of its result is dropped.
            for (int i = 0; i + 2 < data.Length; i += 3)
            {
                int c = (data[i] << 16) | (data[i + 1] << 8) | data[i + 2];
                if (!memo.TryGetValue(c, out int rgb))
                {
                    rgb = (int)f.Apply((uint)(0xFF000000 | c)) & 0xFFFFFF;
                    // The per-colour memo stops growing at 65536 entries, so photos with many
                    // colours don't build a huge map.
                    if (memo.Count < 65536) memo[c] = rgb;
                }
                data[i] = (byte)(rgb >> 16); data[i + 1] = (byte)(rgb >> 8); data[i + 2] = (byte)rgb;
            }
            // The recoloured copy is stored as 8-bit RGB with Fastest deflate; any soft mask is
            // copied, so transparency is not altered by the filter.
            result = new PdfImage
            {
                Width = w, Height = h, ColorSpace = "/DeviceRGB", BitsPerComponent = 8,
                Data = PdfImage.Deflate(data, System.IO.Compression.CompressionLevel.Fastest),
                SMask = image.SMask?.Copy(),
            };
        }
        lock (FilteredImages)
            if (filtered.Count < 16) filtered[key] = result;
        return result;
    }

    private ComputedStyle AnonymousStyle(ComputedStyle parent)
    {
        // One anonymous block style is kept per parent style.
        if (!_anonStyles.TryGetValue(parent, out var anon))
        {
            // The anonymous style is created as a child of the parent style and then forced to
            // block display.
            anon = parent.CreateChild();
            anon.Display = Display.Block;
            // In a legacy box the anonymous block doesn't shrink and is ordered after its siblings.
            if (parent.LegacyBox) { anon.FlexShrink = 0; anon.Order = 1; }
            _anonStyles[parent] = anon;
        }
        return anon;
    }
}
