using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>
    /// Elements currently inside LayoutScaledToFit. FitHeight reads this set to refuse re-entry for
    /// the same element and to refuse nesting deeper than two scalings.
    /// </summary>
    private readonly HashSet<Element> _scaling = [];

    private void LayoutAbsolute(Element e, float staticX, float staticY,
        float cbX, float cbY, float cbW, float cbH)
    {
        Cancellation.ThrowIfCancellationRequested();
        // When the parent establishes the containing block and the box sits in a
        // grid area, that area is the containing block.
        if (_gridAreas != null && _gridAreas.TryGetValue(e, out var area) && e.Parent?.Style is { } cbStyle
            && (cbStyle.Positioned || cbStyle.Transform != null
                || cbStyle.Perspective.HasValue || cbStyle.Filters != null))
        {
            // The grid area's W and H act as right and bottom edge coordinates, not sizes. NaN
            // means that edge falls back to the containing block's own edge. Example: area X=10,
            // W=110 gives cbX=10 and cbW=100.
            float right = float.IsNaN(area.W) ? cbX + cbW : area.W;
            float bottom = float.IsNaN(area.H) ? cbY + cbH : area.H;
            if (!float.IsNaN(area.X)) cbX = area.X;
            if (!float.IsNaN(area.Y)) cbY = area.Y;
            // Clamped at zero so an area edge that lies before its start edge yields an empty
            // block instead of a negative size.
            cbW = Math.Max(0, right - cbX);
            cbH = Math.Max(0, bottom - cbY);
        }

        var s = e.Style;

        // Resolve margins first. Used in the static-position fallback below even
        // with no opposing auto margins to absorb remaining space.
        float ml = s.MarginLeft.IsAuto ? 0 : s.MarginLeft.Resolve(cbW, 0);
        float mr = s.MarginRight.IsAuto ? 0 : s.MarginRight.Resolve(cbW, 0);
        float mt = s.MarginTop.IsAuto ? 0 : s.MarginTop.Resolve(cbW, 0);
        float mb = s.MarginBottom.IsAuto ? 0 : s.MarginBottom.Resolve(cbW, 0);

        bool hasLeft = !s.Left.IsAuto, hasRight = !s.Right.IsAuto;
        bool hasTop = !s.Top.IsAuto, hasBottom = !s.Bottom.IsAuto;
        float leftOff = s.Left.Resolve(cbW, 0), rightOff = s.Right.Resolve(cbW, 0);
        float topOff = s.Top.Resolve(cbH, 0), bottomOff = s.Bottom.Resolve(cbH, 0);

        float hPad = s.PaddingLeft.Resolve(cbW, 0) + s.PaddingRight.Resolve(cbW, 0)
                   + s.BorderLeft + s.BorderRight;
        // Vertical padding percentages also resolve against the width, as with margins.
        float vPad = s.PaddingTop.Resolve(cbW, 0) + s.PaddingBottom.Resolve(cbW, 0)
                   + s.BorderTop + s.BorderBottom;
        bool replaced = e.IsReplaced;

        float? definiteW = null;
        if (!s.Width.IsAuto && !replaced)
        {
            float w = s.Width.Resolve(cbW, 0);   // border-box if set, else content-box
            definiteW = s.BorderBox ? w : w + hPad;
        }
        else if (s.Width.IsAuto && hasLeft && hasRight && !replaced)
            // §10.3.7 last bullet: width auto with both offsets anchors both edges, so the
            // width absorbs the cbW − offsets − margins remainder. Not width-type: no
            // min-content floor below, which would recompute from the offset-reduced space.
            definiteW = Math.Max(0, cbW - leftOff - rightOff - ml - mr);
        // §10.4 / §10.7: the used width is clipped by any max-width/min-width bound,
        // like a normal-flow block's definite width, before it confines the block.
        // min-width's clamp never goes below the border/padding alone, so it can't
        // drag the reservation over a right offset it was about to clear.
        // E2025-350 testcases/margins/045 pins min-width over max-width after both
        // clamps, which the order here encodes.
        if (definiteW is { } dw)
        {
            if (!s.MaxWidth.IsAuto)
                dw = Math.Min(dw, s.MaxWidth.Resolve(cbW, 0)
                    + (s.BorderBox ? 0 : hPad));
            if (!s.MinWidth.IsAuto)
                dw = Math.Max(dw, s.MinWidth.Resolve(cbW, 0)
                    + (s.BorderBox ? 0 : hPad));
            // The box can never be narrower than its own padding and borders, even after
            // max-width.
            definiteW = Math.Max(dw, hPad);
        }
        float available = cbW - (hasLeft ? leftOff : 0) - (hasRight ? rightOff : 0);
        // §10.3.7: with no insets anchored, width auto shrinks to the remaining
        // flow width after reserving x (§10.3.3).
        if (!hasLeft && !hasRight)
            available = Math.Max(0, cbX + cbW - staticX);

        float? definiteH = null;
        if (!s.Height.IsAuto && !replaced)
        {
            // §10.5: a percentage height resolves against the containing block's
            // height; a length converts directly.
            float h = s.Height.IsPercent ? s.Height.Resolve(cbH, 0) : s.Height.Value;
            definiteH = s.BorderBox ? h : h + vPad;
        }
        else if (s.Height.IsAuto && hasTop && hasBottom && !replaced)
            // Same rule as the width case: both edges anchored, so the height absorbs
            // the cbH − offsets − margins remainder.
            definiteH = Math.Max(vPad, cbH - topOff - bottomOff - mt - mb);

        // Percentage heights inside the box resolve against this containing
        // block's height while it is captured.
        var saved = _cbHeight;
        _cbHeight = new CbHeights(cbH);
        var box = CaptureBox(e,
            definiteW.HasValue ? definiteW.Value + ml + mr : Math.Max(0, available),
            shrinkToFit: !definiteW.HasValue,
            borderW: definiteW, borderH: definiteH);
        _cbHeight = saved;
        float boxW = box.BoxW, boxH = box.BoxH;

        // §10.3.7 width: auto margins absorb a fully anchored case's leftover.
        if (hasLeft && hasRight && !s.Width.IsAuto)
        {
            if (s.MarginLeft.IsAuto || s.MarginRight.IsAuto)
            {
                float extra = cbW - leftOff - rightOff - boxW - ml - mr;
                // Only the left margin needs adjusting: x below is computed from the left offset,
                // so a lone auto right margin absorbs the remainder implicitly. Example: cbW=200,
                // offsets 0, boxW=100 with both margins auto gives ml += 50.
                if (s.MarginLeft.IsAuto && s.MarginRight.IsAuto) ml += extra / 2;
                else if (s.MarginLeft.IsAuto) ml += extra;
            }
        }
        // §10.6.4 height counterpart to the width case above. A defined height is
        // already resolved to its final size so no re-measure is needed here.
        if (hasTop && hasBottom && !s.Height.IsAuto)
        {
            if (s.MarginTop.IsAuto || s.MarginBottom.IsAuto)
            {
                float extra = cbH - topOff - bottomOff - boxH - mt - mb;
                if (s.MarginTop.IsAuto && s.MarginBottom.IsAuto) mt += extra / 2;
                else if (s.MarginTop.IsAuto) mt += extra;
            }
        }

        // When both left and right are set, left decides the position and right only affected the
        // width.
        float x = hasLeft ? cbX + leftOff + ml
                : hasRight ? cbX + cbW - rightOff - mr - boxW
                : staticX + ml;
        float y = hasTop ? cbY + topOff + mt
                : hasBottom ? cbY + cbH - bottomOff - mb - boxH
                : staticY + mt;
        // Static-area alignment: an axis without offsets aligns the margin box
        // within the item's static area.
        if (_staticAreas != null && _staticAreas.TryGetValue(e, out var area2))
        {
            // Row and Col are alignment fractions from AlignFactor (0 start, 0.5 centre, 1 end).
            // Example: W=100, boxW=40, no margins, Row=0.5 gives x += 30.
            if (!hasLeft && !hasRight) x += area2.Row * (area2.W - boxW - ml - mr);
            if (!hasTop && !hasBottom) y += area2.Col * (area2.H - boxH - mt - mb);
        }
        int opsStart = _ops.Count;
        Place(box, x - box.BoxX, y - box.BoxY);
        // An absolute box paints as its own layer at z-index auto, unless its
        // output already is a single layer.
        if (_ops.Count > opsStart && !(_ops.Count == opsStart + 1 && _ops[opsStart] is LayerOp))
            WrapLayer(opsStart, LayerOp.PositionedOrder, false);
        // A layer without a tree position takes the element's.
        if (_ops.Count > opsStart && _ops[^1] is LayerOp abLayer && abLayer.TreeOrder < 0)
            abLayer.TreeOrder = TreeOrder(e);
    }

    /// <summary>
    /// Lazily numbers the whole tree in pre-order. Children are pushed in reverse so they pop in
    /// document order. An element not reached from the root gets the next free number on first
    /// request.
    /// </summary>
    private int TreeOrder(Element e)
    {
        if (_treeOrder == null)
        {
            Element root = _treeRoot ?? e;
            if (_treeRoot == null) while (root.Parent != null) root = root.Parent;
            _treeOrder = new Dictionary<Element, int>(ReferenceEqualityComparer.Instance);
            Stack<Element> stack = [];
            stack.Push(root);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                _treeOrder[n] = _treeOrder.Count;
                for (int i = n.Children.Count - 1; i >= 0; i--)
                    if (n.Children[i] is Element child) stack.Push(child);
            }
        }
        if (!_treeOrder.TryGetValue(e, out int order)) _treeOrder[e] = order = _treeOrder.Count;
        return order;
    }

    /// <summary>
    /// §9.4.2 step 3.8 / §9.4.1 step 3.9.1(ii): an absolutely positioned flex
    /// item's static position, toward its container's alignment locus.
    /// </summary>
    private void NoteFlexStaticArea(Element container, float w, float h)
    {
        var style = container.Style;
        foreach (var child in container.Children)
            if (child is Element item && item.Style is { } st && st.OutOfFlow
                && st.Display != Display.None && !item.Detached)
            {
                var align = item.Style.AlignSelf == BoxAlign.Auto ? style.AlignItems : item.Style.AlignSelf;
                float main = AlignFactor(style.JustifyContent);
                float cross = AlignFactor(align);
                if (style.FlexDirection is FlexDirection.RowReverse or FlexDirection.ColumnReverse)
                    main = 1 - main;
                if (style.FlexWrap == FlexWrap.WrapReverse) cross = 1 - cross;
                float row = style.IsRow ? main : cross;
                float col = style.IsRow ? cross : main;
                if (style.Rtl) row = 1 - row;
                // A start/start alignment is the plain static position, so any stale entry from an
                // earlier pass is dropped.
                if (row == 0 && col == 0)
                {
                    _staticAreas?.Remove(item);
                    continue;
                }
                _staticAreas ??= new(ReferenceEqualityComparer.Instance);
                _staticAreas[item] = (w, h, row, col);
            }
    }

    private static float AlignFactor(BoxAlign align) => align switch
    {
        BoxAlign.Center or BoxAlign.SpaceAround or BoxAlign.SpaceEvenly => 0.5f,
        BoxAlign.End => 1,
        _ => 0
    };

    /// <summary>
    /// Groups the subtree just laid out into a stacking layer: z-index auto and 0
    /// share one order, other z-indexes order by their own integer, and
    /// transforms attach their matrix. Opacity and filter effects then apply
    /// around it.
    /// </summary>
    private void FinishLayered(Element e, int opsStart, float cbW)
    {
        var s = e.Style;
        // A box with a backdrop filter but no painted content still gets an empty
        // group, so the filter has a layer to apply to.
        if (_ops.Count == opsStart && s.BackdropFilters != null && _lastBoxW > 0 && _lastBoxH > 0)
            _ops.Add(new GroupOp());
        if (_ops.Count == opsStart) return;

        // Relative offsets move the painted layer without changing flow position
        // (§9.4.3), so siblings are unaffected.
        if (s.Position == Position.Relative)
        {
            float offsetX = s.Left is { IsAuto: false } l ? l.Resolve(cbW, 0)
                          : s.Right is { IsAuto: false } r ? -r.Resolve(cbW, 0)
                          : 0;
            // Percentage top and bottom offsets contribute nothing here; only absolute lengths
            // move the layer vertically.
            float offsetY = s.Top is { IsAuto: false } t ? (t.IsPercent ? 0 : t.Value)
                          : s.Bottom is { IsAuto: false } b2 ? -(b2.IsPercent ? 0 : b2.Value)
                          : 0;
            if (offsetX != 0 || offsetY != 0)
                for (int i = opsStart; i < _ops.Count; i++)
                    _ops[i].Offset(offsetX, offsetY);
            // The recorded box position follows the offset.
            _lastBoxX += offsetX;
            _lastBoxTop += offsetY;
        }
        // z-index auto and 0 share order 0.5, which sorts between negative and positive integers.
        // The flag records whether the box forms its own stacking context.
        var layer = WrapLayer(opsStart, s.ZIndex is int z and not 0 ? z : LayerOp.PositionedOrder,
            s.ZIndex.HasValue || s.Transform != null || s.Perspective.HasValue
            || s.Opacity < 1 || s.HasEffects);
        layer.TreeOrder = TreeOrder(e);
        layer.Opacity = s.Opacity;
        if (s.HasEffects || s.Clipped)
            ApplyEffects(e, layer, cbW);
        if (s.Transform is { } tfs)
        {
            float tw = _lastBoxW, th = _lastBoxH;
            float tox = s.TransformOriginX.Resolve(tw, 0);
            float toy = s.TransformOriginY.Resolve(th, 0);
            layer.Transform = CssTransform.ToMatrix(tfs, tw, th, tox, toy, null)
                ?? Matrix.Scale(0, 0);
            layer.OriginX = _lastBoxX + tox;
            layer.OriginY = _lastBoxTop + toy;
            // §6.3: the 3D decision is the raw list's, decided before the 2D
            // conversion drops it.
            if (CssTransform.Has3D(tfs))
                layer.Transform3D = new(e, tfs, tw, th, tox, toy);
        }
        if (s.Perspective is { } perspective)
        {
            float px = _lastBoxX + s.PerspectiveOriginX.Resolve(_lastBoxW, 0);
            float py = _lastBoxTop + s.PerspectiveOriginY.Resolve(_lastBoxH, 0);
            ApplyPerspective(e, layer.Ops, perspective, px, py);
        }
    }

    /// <summary>
    /// §6.4: an element's perspective gives its 3D-transformed children their
    /// vanishing point, so their matrices are recomputed with it here.
    /// </summary>
    private static void ApplyPerspective(Element parent, List<DrawOp> ops,
        float distance, float px, float py)
    {
        foreach (var op in ops)
            if (op is GroupOp g)
            {
                // Only layers whose 3D transform belongs to a direct child of this element are
                // recomputed. The recursion still walks deeper groups to find those children.
                if (g is LayerOp l && l.Transform3D is { } t3
                    && t3.Owner.Parent == parent)
                    l.Transform = CssTransform.ToMatrix(t3.Functions, t3.W, t3.H,
                            t3.OriginX, t3.OriginY, (distance, px - l.OriginX, py - l.OriginY))
                        ?? Matrix.Scale(0, 0);
                ApplyPerspective(parent, g.Ops, distance, px, py);
            }
    }

    private static float WholePx(float pt) =>
        MathF.Floor(pt / 0.75f + 0.001f) * 0.75f;

    private void FinishRoot(float width)
    {
        // The root frame's absolutes lay out against the first page's area.
        width = WholePx(width);
        LayoutAbsolutes(_frames[0], 0, 0, width, WholePx(_grid.Height(0)));
        if (_fixedFrame.Pending.Count > 0)
        {
            float areaH = WholePx(float.IsNaN(FixedAreaHeight) ? _grid.Height(0) : FixedAreaHeight);
            var list = _fixedFrame.TakePending();
            Captured cap = Capture(() =>
            {
                // The viewport is its own containing block frame for the fixed
                // boxes and their absolute descendants.
                _frames.Add(new CbFrame { Transformed = true });
                foreach (var (f, sx, topPt) in list)
                    LayoutAbsolute(f, sx, topPt - _grid.Start(PageOf(topPt)), 0, 0, width, areaH);
                var vp = _frames[^1];
                LayoutAbsolutes(vp, 0, 0, width, areaH);
                _frames.RemoveAt(_frames.Count - 1);
                return 0;
            });
            FixedOps.AddRange(cap.Ops);
            // Sorts the captured fixed layers by stacking order before they are replayed through
            // their slots.
            LayerOp.SortLayers(FixedOps, 0);
            var viewportOps = _ops;
            foreach (var d in _ops)
                if (d is ClipOp { OfViewport: true } vpClip)
                    viewportOps = vpClip.Ops;
            // Each fixed layer gets a slot in the flow: inside the layer of its
            // nearest ancestor that has one, else among the viewport's ops.
            var flowLayers = new Dictionary<int, LayerOp>();
            CollectTreeLayers(_ops, flowLayers);
            Dictionary<int, Element> elems = [];
            foreach (var (f, _, _) in list)
                elems.TryAdd(TreeOrder(f), f);
            foreach (var d in cap.Ops)
                if (d is LayerOp layer)
                {
                    // The wrapper copies the layer's order and tree position so the slot sorts
                    // where the fixed layer itself would.
                    LayerOp wrap = new() { Order = layer.Order, TreeOrder = layer.TreeOrder };
                    wrap.Ops.Add(new FixedSlotOp(layer));
                    var into = viewportOps;
                    if (elems.TryGetValue(layer.TreeOrder, out var target))
                        for (var el = target.Parent; el != null; el = el.Parent)
                            if (el.Style != null && flowLayers.TryGetValue(TreeOrder(el), out var up))
                            {
                                into = up.Ops;
                                break;
                            }
                    into.Add(wrap);
                    _hasLayers = true;
                }
        }
        if (_hasLayers) LayerOp.SortLayers(_ops, 0);
    }

    private static void CollectTreeLayers(List<DrawOp> ops, Dictionary<int, LayerOp> layers)
    {
        foreach (var d in ops)
            if (d is GroupOp g)
            {
                if (g is LayerOp { TreeOrder: >= 0 } l) layers.TryAdd(l.TreeOrder, l);
                CollectTreeLayers(g.Ops, layers);
            }
    }

    /// <summary>
    /// The content-height target when <c>height</c> is auto, measured only where
    /// a scale would be consumed: not while measuring, not without a finite
    /// target, not for an element already being scaled, and at most two scalings deep.
    /// </summary>
    private float? FitHeight(Element e, float? definiteH, float maxContentH)
    {
        // Null means no fitting is attempted.
        if (_measuring || _scaling.Count >= MaxScaledNesting || _scaling.Contains(e)) return null;
        if (definiteH != null) return definiteH;
        return float.IsPositiveInfinity(maxContentH) ? null : maxContentH;
    }

    /// <summary>
    /// Lays out an overflowing block as one artifact scaled
    /// to fit, shrink-only, reporting the uniform-scale fallback to the caller.
    /// <paramref name="w"/> is the layout width, unclamped; the content span must
    /// fit it, not just the clamped <paramref name="fitH"/>.
    /// </summary>
    private float LayoutScaledToFit(Element e, float x, float y, float w,
        float? definiteH, float minH, float fitH)
    {
        // Horizontal reach of the captured content; zero when unbounded.
        float Reach(Captured s)
        {
            float v = ContentReach.Of(s.Ops);
            return float.IsFinite(v) ? v : 0;
        }
        // The content laid out at 1/scale of the width, so that once scaled it spans w again.
        Captured Capture(float scale) => this.Capture(() =>
        {
            _cbHeight = definiteH is { } d ? new CbHeights(d / scale) : null;
            return LayoutContent(e, 0, 0, w / scale, definiteH / scale, minH / scale);
        });
        // Once scaled, the content must fit the target height and the layout width.
        bool Fits(Captured c, float scale, float span)
            => c.Height * scale <= fitH + 0.01f && span * scale <= w + 0.01f;
        var outerCb = _cbHeight;
        _scaling.Add(e);
        try
        {
            var full = Capture(1);
            float span = Reach(full);
            var capture = full;
            float scale = 1;
            if (!Fits(full, 1, span))
            {
                float lo = 0, hi = 1;
                // The first guess is the smaller of the height ratio and the width ratio, clamped
                // to the range MinFitScale..1. Example: fitH=500 with content 1000 high and
                // fitting width gives 0.5.
                float s0 = Math.Clamp(
                    Math.Min(full.Height > 0 ? fitH / full.Height : 1,
                             span > w ? w / span : 1), MinFitScale, 1);
                Captured? ok = null, best = full;
                // At most seven trial captures.
                for (int i = 1; i < MaxFitLayouts; i++)
                {
                    var c = Capture(s0);
                    if (Fits(c, s0, Reach(c)))
                        { lo = s0; ok = c; scale = s0; }
                    else
                        { best = c; hi = s0; }
                    // Stop once the smallest scale fails too, or the range is narrow.
                    if (s0 <= MinFitScale && ok == null || hi - lo < 0.005f) break;
                    // Until some scale fits, the guess halves toward MinFitScale. After that the
                    // search bisects between the largest fitting and the smallest failing scale.
                    s0 = ok == null ? Math.Max(MinFitScale, s0 / 2) : (lo + hi) / 2;
                }
                if (ok != null) capture = ok;
                else { capture = best; scale = MinFitScale; }
            }
            _cbHeight = outerCb;
            if (scale == 1)
            {
                Place(capture, x, y);
                return y + capture.Height;
            }
            // The scale anchors at the start edge: the right edge in right-to-left
            // content.
            bool rtl = e.Style.Rtl;
            float right = rtl ? x + w : x;
            int opsStart = _ops.Count;
            // In right-to-left content the unscaled content spans w/scale and ends at x+w. Scaling
            // about that right edge keeps it fixed.
            Place(capture, rtl ? right - w / scale : x, y);
            var layer = WrapLayer(opsStart, 0, false);
            layer.Transform = Matrix.Scale(scale, scale);
            layer.OriginX = right;
            layer.OriginY = y;
            _lastBaseline = float.NaN;
            _flowTrailing = default;
            float bottom = y + capture.Height * scale;
            if (_paginate) _lastContentBottom = bottom;
            return bottom;
        }
        finally
        {
            _scaling.Remove(e);
            _cbHeight = outerCb;
        }
    }

    /// <summary>
    /// §4.7: of two overlapping border specs, whether the first is the one to
    /// paint. Width dominates, then border-style precedence, then origin.
    /// </summary>
    private static bool Beats(ComputedStyle a, int aSide, float aw, int aOrigin,
        ComputedStyle b, int bSide, float bw, int bOrigin)
    {
        // A wider border always wins; style and origin only break ties.
        if (aw != bw) return aw > bw;
        int ra = StyleRank(BorderStyleOf(a, aSide)), rb = StyleRank(BorderStyleOf(b, bSide));
        // Origins rank cell 3, row 2, row group 1, table 0; on a full tie the higher origin wins.
        return ra == rb ? aOrigin > bOrigin : ra > rb;
    }

    private static bool IsHidden(ComputedStyle s, int side) =>
        (s.BorderHiddenSides & side) != 0;

    /// <summary>
    /// Sides are bit flags: 1 top, 2 right, 4 bottom, 8 left.
    /// </summary>
    private static float BorderWidth(ComputedStyle s, int side) => side switch
    {
        BoxPainter.Top => s.BorderTop, BoxPainter.Right => s.BorderRight, BoxPainter.Bottom => s.BorderBottom, _ => s.BorderLeft
    };

    private static BorderStyle BorderStyleOf(ComputedStyle s, int side) => side switch
    {
        BoxPainter.Top => s.BorderTopStyle, BoxPainter.Right => s.BorderRightStyle,
        BoxPainter.Bottom => s.BorderBottomStyle, _ => s.BorderLeftStyle
    };

    private static int StyleRank(BorderStyle style) => style switch
    {
        BorderStyle.Double => 8,
        BorderStyle.Solid => 7,
        BorderStyle.Dashed => 6,
        BorderStyle.Dotted => 5,
        BorderStyle.Ridge => 4,
        BorderStyle.Outset => 3,
        BorderStyle.Groove => 2,
        BorderStyle.Inset => 1,
        _ => 0
    };

    private static EdgeWinner ResolveEdge(TableModel m, CellModel cell, int side, int k)
    {
        var own = cell.Td.Style;
        var table = m.TableStyle;
        int rows = m.Rows.Count, cols = m.ColCount;
        // Spans that run past the grid are clipped to its last row and column.
        int rowLo = cell.Row, rowHi = Math.Min(rows, cell.Row + cell.RowSpan) - 1;
        int colLo = cell.Col, colHi = Math.Min(cols, cell.Col + cell.ColSpan) - 1;
        EdgeWinner w = default;
        switch (side)
        {
            case BoxPainter.Top: // T
                if (rowLo > 0) w.Offer(m.Grid[rowLo - 1, k]?.Td.Style, BoxPainter.Bottom, CellOrigin, false);
                w.Offer(own, BoxPainter.Top, CellOrigin, true);
                OfferRows(m, ref w, rowLo - 1, rowLo);
                if (rowLo == 0) w.Offer(table, BoxPainter.Top, TableOrigin, false);
                break;
            case BoxPainter.Bottom: // B
                w.Offer(own, BoxPainter.Bottom, CellOrigin, true);
                if (rowHi < rows - 1) w.Offer(m.Grid[rowHi + 1, k]?.Td.Style, BoxPainter.Top, CellOrigin, false);
                OfferRows(m, ref w, rowHi, rowHi + 1);
                if (rowHi >= rows - 1) w.Offer(table, BoxPainter.Bottom, TableOrigin, false);
                break;
            case BoxPainter.Left: // L in visual order; L runs along the line-left side of each row
                // In right-to-left tables the visual left neighbour lies past the cell's last
                // column.
                int neighbor = m.Rtl ? colHi + 1 : colLo - 1;
                if (neighbor >= 0 && neighbor < cols)
                    w.Offer(m.Grid[k, neighbor]?.Td.Style, BoxPainter.Right, CellOrigin, false);
                w.Offer(own, BoxPainter.Left, CellOrigin, true);
                if (neighbor < 0 || neighbor >= cols) OfferOuter(m, ref w, k, BoxPainter.Left);
                break;
            default: // R: the line-right end of each row
                int neighborR = m.Rtl ? colLo - 1 : colHi + 1;
                w.Offer(own, BoxPainter.Right, CellOrigin, true);
                if (neighborR >= 0 && neighborR < cols)
                    w.Offer(m.Grid[k, neighborR]?.Td.Style, BoxPainter.Left, CellOrigin, false);
                else OfferOuter(m, ref w, k, BoxPainter.Right);
                break;
        }
        return w;
    }

    /// <summary>Rows and groups at a horizontal edge's two sides; out-of-range
    /// indices are the outer boundary, which yields nothing.</summary>
    private static void OfferRows(TableModel m, ref EdgeWinner edge, int above, int below)
    {
        int rows = m.Rows.Count;
        var ra = above >= 0 && above < rows ? m.Rows[above] : null;
        var rb = below >= 0 && below < rows ? m.Rows[below] : null;
        edge.Offer(ra?.Tr.Style, BoxPainter.Bottom, RowOrigin, false);
        edge.Offer(rb?.Tr.Style, BoxPainter.Top, RowOrigin, false);
        // Group borders only take part where the edge separates two different groups, or a group
        // and the table boundary.
        if (!ReferenceEquals(ra?.Group, rb?.Group))
        {
            edge.Offer(ra?.Group?.Style, BoxPainter.Bottom, GroupOrigin, false);
            edge.Offer(rb?.Group?.Style, BoxPainter.Top, GroupOrigin, false);
        }
    }

    private static void OfferOuter(TableModel m, ref EdgeWinner edge, int r, int side)
    {
        var row = m.Rows[r];
        edge.Offer(row.Tr.Style, side, RowOrigin, false);
        edge.Offer(row.Group?.Style, side, GroupOrigin, false);
        edge.Offer(m.TableStyle, side, TableOrigin, false);
    }

    /// <summary>
    /// §4.7: resolves every cell's four collapsed
    /// widths and records its self/foreign per-side origins.
    /// </summary>
    private static void ResolveCollapsedBorders(TableModel m)
    {
        int rows = m.Rows.Count, cols = m.ColCount;
        foreach (var row in m.Rows)
            foreach (var cell in row.Cells)
            {
                int r1 = Math.Min(rows, cell.Row + cell.RowSpan) - 1;
                int c1 = Math.Min(cols, cell.Col + cell.ColSpan) - 1;
                float t = 0, b = 0, l = 0, r = 0;
                cell.SelfSides = cell.ForeignSides = 0;
                for (int j = cell.Col; j <= c1; j++)
                {
                    t = Math.Max(t, Resolved(m, cell, BoxPainter.Top, j));
                    b = Math.Max(b, Resolved(m, cell, BoxPainter.Bottom, j));
                }
                for (int i = cell.Row; i <= r1; i++)
                {
                    l = Math.Max(l, Resolved(m, cell, BoxPainter.Left, i));
                    r = Math.Max(r, Resolved(m, cell, BoxPainter.Right, i));
                }
                cell.CollapsedT = t;
                cell.CollapsedB = b;
                cell.CollapsedL = l;
                cell.CollapsedR = r;
            }
    }

    /// <summary>One edge's resolved width at line index <paramref name="k"/>
    /// (a column for T/B, a row for L/R), recording the self/foreign provenance
    /// of each side at the cell's own ends of its range.</summary>
    private static float Resolved(TableModel m, CellModel cell, int side, int k)
    {
        var winner = ResolveEdge(m, cell, side, k);
        // Provenance is recorded only at the first column or row of the cell's span, so each side
        // is recorded once.
        bool atEnd = k == (side is BoxPainter.Top or BoxPainter.Bottom ? cell.Col : cell.Row);
        if (atEnd)
        {
            if (winner.Self) cell.SelfSides |= side;
            // A foreign side is won by a row, group or table border rather than by any cell.
            if (winner.Style != null && winner.Origin != CellOrigin) cell.ForeignSides |= side;
        }
        return winner.Width;
    }

    /// <summary>
    /// Which sides of the table element produce its own border spec (§4.7
    /// step 3.14): a side counts when the table's own spec wins at every
    /// neighbor along its extent; a side with no extent does not count.
    /// </summary>
    private static int TableSides(TableModel m)
    {
        int rows = m.Rows.Count, cols = m.ColCount;
        int sides = 0;
        foreach (int side in new[] { BoxPainter.Top, BoxPainter.Bottom, BoxPainter.Left, BoxPainter.Right })
        {
            bool horizontal = side is BoxPainter.Top or BoxPainter.Bottom;
            int extent = rows == 0 || cols == 0 ? 0 : horizontal ? cols : rows;
            // An empty table produces no table-owned side.
            bool hidden = extent > 0;
            for (int k = 0; k < extent && hidden; k++)
            {
                var c = side switch
                {
                    BoxPainter.Top => m.Grid[0, k],
                    BoxPainter.Bottom => m.Grid[rows - 1, k],
                    BoxPainter.Left => m.Grid[k, m.Rtl ? cols - 1 : 0],
                    _ => m.Grid[k, m.Rtl ? 0 : cols - 1]
                };
                // Empty grid slots do not disqualify the side.
                if (c != null)
                {
                    var w = ResolveEdge(m, c, side, k);
                    hidden = w.Style != null && w.Origin == TableOrigin;
                }
            }
            if (hidden) sides |= side;
        }
        return sides;
    }

    /// <summary>
    /// §4.7 step 6.2.6: the sides a cell paints itself; a cell at the top of a
    /// page also paints its top.
    /// </summary>
    private static int CollapsedSides(CellModel cell, bool atPageTop) =>
        cell.SelfSides | (atPageTop ? BoxPainter.Top : 0);

    /// <summary>
    /// Builds the accumulator populated by row <paramref name="r"/>: the table's
    /// side halves, and for the last row only its
    /// bottom half.
    /// </summary>
    private EarlierBorders? BordersUnder(TableModel m, int r, float rowTop)
    {
        var table = m.TableStyle;
        int sides = m.WholeTableSides;
        var h = new EarlierBorders(
            (sides & BoxPainter.Left) != 0 ? table.BorderLeft / 2 : 0,
            (sides & BoxPainter.Right) != 0 ? table.BorderRight / 2 : 0,
            (r == m.Rows.Count - 1 && (sides & BoxPainter.Bottom) != 0) ? table.BorderBottom / 2 : 0);
        // A page-top row paints no interior top borders (§4.7 step 6.2.6).
        if (!AtPageTop(rowTop))
            foreach (var cell in m.Rows[r].Cells)
            {
                float top = TopInset(m, cell);
                if (top > 0) h.Tops.Add((cell.Col, cell.ColSpan, top));
            }
        // Null signals that the row contributes nothing to the accumulator.
        if (h.Tops.Count == 0 && h.Left == 0 && h.Right == 0 && h.Bottom == 0) return null;
        h.Tops.Sort((a, b) => a.Col.CompareTo(b.Col));
        return h;
    }

    /// <summary>
    /// The cell's half-width top inset (§4.7.2.1 step 2.3), zero when its top
    /// border wins from the row; the first row also stands in for a painting
    /// table element's top edge.
    /// </summary>
    private static float TopInset(TableModel m, CellModel cell)
    {
        if (cell.Row == 0) return (m.WholeTableSides & BoxPainter.Top) == 0 ? 0 : m.TableStyle.BorderTop / 2;
        int mask = cell.SelfSides | cell.ForeignSides;
        // A cell contributes half its collapsed top width, since the collapsed border straddles
        // the shared edge. It contributes nothing if a cell or an outer element already paints
        // that side.
        return (mask & BoxPainter.Top) != 0 ? 0 : cell.CollapsedT / 2;
    }
}
