using System;
using System.Collections.Generic;
using System.Linq;
using PdfPecker.Css;
using PdfPecker.Html;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    private List<BoxItem> CollectBoxItems(Element container, float basisW)
    {
        var items = new List<BoxItem>();
        List<Node>? run = null;
        void Flush()
        {
            if (run == null) return;
            // The run becomes an anonymous block item in the container's anonymous style. The
            // items created here have no El, so their margins stay at zero below.
            FlushBoxRun(run, items, container);
            run = null;
        }
        foreach (var n in container.Children)
        {
            if (n is TextNode)
            {
                (run ??= new List<Node>()).Add(n);
                continue;
            }
            var e = (Element)n;
            if (e.Style == null || e.Style.Display == Display.None || e.Detached) continue;
            // A box-level <br> does not become a block item of its own: it is a forced line break that
            // stays inline content of the surrounding run.
            if (e.Name == "br" && !e.Style.OutOfFlow && !e.Style.Floated)
            {
                (run ??= new List<Node>()).Add(n);
                continue;
            }
            // Inside a legacy box, in-flow inline-level content is gathered into anonymous blocks as well.
            if (container.Style.LegacyBox && !e.Style.IsBlockLevel && !e.Style.OutOfFlow)
            {
                (run ??= new List<Node>()).Add(n);
                continue;
            }
            Flush();
            // Out-of-flow children break the run but do not become items. QueueAbsoluteChildren
            // places them.
            if (!e.Style.OutOfFlow) items.Add(new BoxItem { El = e, Style = e.Style });
        }
        Flush();
        // `order` rearranges painting and lines; equal values keep document order.
        if (items.Exists(i => i.Style.Order != 0))
            items = items.Select((it, i) => (it, i)).OrderBy(p => p.it.Style.Order).ThenBy(p => p.i).Select(p => p.it).ToList();
        foreach (var it in items)
        {
            if (it.El == null) continue;
            var s = it.Style;
            it.AutoMl = s.MarginLeft.IsAuto; it.AutoMr = s.MarginRight.IsAuto;
            it.AutoMt = s.MarginTop.IsAuto; it.AutoMb = s.MarginBottom.IsAuto;
            // Auto margins resolve to zero here. The Auto flags let the free space be shared among
            // them later.
            it.Ml = it.AutoMl ? 0 : s.MarginLeft.Resolve(basisW);
            it.Mr = it.AutoMr ? 0 : s.MarginRight.Resolve(basisW);
            it.Mt = it.AutoMt ? 0 : s.MarginTop.Resolve(basisW);
            it.Mb = it.AutoMb ? 0 : s.MarginBottom.Resolve(basisW);
        }
        return items;
    }

    private void QueueAbsoluteChildren(Element container, float x, float y)
    {
        foreach (var n in container.Children)
            if (n is Element { Style.OutOfFlow: true, Style.Display: not Display.None, Detached: false } c)
                QueueAbsolute(c, x, y);
    }

    private (float Min, float Pref) ItemIntrinsic(BoxItem it)
        => it.El == null ? RunIntrinsic(it.Run!) : Intrinsic(it.El);

    private static float HorizontalFrame(ComputedStyle s, float basis)
        => s.PaddingLeft.Resolve(basis) + s.PaddingRight.Resolve(basis) + s.BorderLeft + s.BorderRight;

    private static float VerticalFrame(ComputedStyle s, float basis)
        => s.PaddingTop.Resolve(basis) + s.PaddingBottom.Resolve(basis) + s.BorderTop + s.BorderBottom;

    private static float GapOf(Length? gap, float basis)
        => gap is { } g ? Math.Max(0, g.Resolve(basis)) : 0;

    private static bool ForcedBreakBetween(List<BoxItem> above, List<BoxItem> below)
    {
        foreach (var it in above)
            if (it.El is { } e && e.Style.PageBreakAfter) return true;
        foreach (var it in below)
            if (it.El is { } e && e.Style.PageBreakBefore) return true;
        return false;
    }

    /// <summary>Does a stretched item resolve a stretch-size height back into its own layout
    /// (replaced, definite height, percentage height), so its box must be captured a second time?</summary>
    private static bool NeedsRelayoutWhenStretched(BoxItem it)
    {
        if (it.El == null) return false;
        if (it.IsReplaced) return true;
        var s = it.Style;
        if (!CssColor.IsVisible(s.BackgroundColor) && s.BackgroundImages == null && !s.HasBorder
            && s.BorderImageSource == null && !s.IsFlex && !s.IsGrid && !s.Positioned && s.Transform == null && !s.HasEffects && s.BoxShadows == null
            && (s.OutlineStyle == BorderStyle.None || s.OutlineWidth <= 0)) return HasPercentHeightChild(it.El);
        return true;
    }

    /// <summary>Does a forced stretched height leave the layout of a box without replaced, table or
    /// percentage-height modes untouched (its lines fit the content box, its children resolve the
    /// percentages in it the same way)? Then the capture is kept and only the bottom edge moved.</summary>
    private static bool ForcedHeightKeepsLayout(BoxItem it, float borderH)
    {
        var b = it.Box!;
        if (it.IsReplaced || it.Style.Display == Display.Table || it.Style.AspectRatio > 0) return false;
        float ch = Math.Max(0, borderH - b.FrameV);
        // The capture is reused only when its content height already equals the forced content
        // height and its children resolved percentages against that same height.
        return b.ContentH == ch && b.ChildCb is { Uniform: true } cb && cb.First == ch;
    }

    private static BoxAlign SelfAlign(BoxItem it, BoxAlign containerValue, bool grid = false)
    {
        var a = it.Style.AlignSelf == BoxAlign.Auto ? containerValue : it.Style.AlignSelf;
        // Normal and auto fall back to stretch on a flex line and, for replaced boxes on a grid
        // area, to start.
        if (a is BoxAlign.Normal or BoxAlign.Auto) a = grid && it.IsReplaced ? BoxAlign.Start : BoxAlign.Stretch;
        return a;
    }

    private static void Distribute(BoxAlign align, float free, int count, out float before, out float between)
    {
        before = 0; between = 0;
        switch (align)
        {
            case BoxAlign.End: before = free; break;
            case BoxAlign.Center: before = free / 2; break;
            // space-between and space-around with a single item or negative free space fall back
            // to their plain cases: start, or centering for space-around.
            case BoxAlign.SpaceBetween when free > 0 && count > 1: between = free / (count - 1); break;
            case BoxAlign.SpaceAround when free > 0 && count > 0: between = free / count; before = between / 2; break;
            case BoxAlign.SpaceAround: before = free / 2; break;
            case BoxAlign.SpaceEvenly when free > 0 && count > 0: between = free / (count + 1); before = between; break;
            case BoxAlign.SpaceEvenly: before = free / 2; break;
        }
    }

    /// <summary>Absolute values look again at the direction for left versus right: on a rtl line
    /// they switch sides, everything else is side independent.</summary>
    private static BoxAlign Mirror(BoxAlign a) => a switch
    {
        BoxAlign.Normal or BoxAlign.Start or BoxAlign.Stretch => BoxAlign.End,
        BoxAlign.End => BoxAlign.Start,
        _ => a
    };

    private float LayoutFlex(Element e, float x, float y, float w, float? definiteH, float minH)
    {
        var s = e.Style;
        var items = CollectBoxItems(e, w);
        QueueAbsoluteChildren(e, x, y);
        if (items.Count == 0) return y;
        return s.IsRow
            ? LayoutFlexRow(e, items, x, y, w, definiteH, minH)
            : LayoutFlexColumn(e, items, x, y, w, definiteH, minH);
    }

    private float LayoutFlexRow(Element e, List<BoxItem> items, float x, float y, float w, float? definiteH, float minH)
    {
        var s = e.Style;
        // Reverse direction and rtl cancel each other out. row-reverse on a rtl container lays out
        // left to right again.
        bool reversed = (s.FlexDirection == FlexDirection.RowReverse) != s.Rtl;
        var justify = s.JustifyContent;
        // Reversing the items lets the rest of the code always place them left to right. Start and
        // end justification therefore swap sides through Mirror.
        if (reversed) justify = Mirror(justify);
        float cgap = GapOf(s.ColumnGap, w), rgap = GapOf(s.RowGap, w);

        // Flex base sizes and hypothetical main sizes of every item.
        foreach (var it in items)
        {
            var cs = it.Style;
            var (min, pref) = ItemIntrinsic(it);
            float frame = it.El != null ? HorizontalFrame(cs, w) : 0;
            // A replaced item with a percentage height yields a definite height from its
            // preferred aspect ratio, which becomes its flex base size (replaced elements,
            // min-width/height 5.4).
            if (it.IsReplaced && (cs.Height.IsPercent || cs.MaxHeight.IsPercent)
                && HeightBasis(it.El!) != null) pref = min = ReplacedWidth(it.El!, w) + frame;
            float? widthSpecified = null;
            if (it.El != null && !it.IsReplaced && !cs.Width.IsAuto)
                widthSpecified = (cs.Width.Resolve(w) + (cs.BorderBox ? 0 : frame));
            float basis;
            if (it.El != null && !cs.FlexBasis.IsAuto)
                basis = cs.FlexBasis.Resolve(w) + (cs.BorderBox ? 0 : frame);
            else basis = widthSpecified ?? pref;
            it.Base = basis;
            it.Frame = frame;
            // An automatic minimum width is the smaller of the content-based minimum and the
            // definite width.
            if (widthSpecified.HasValue && it.El != null && cs.Display != Display.Table)
                min = ContentIntrinsic(it.El).Item1 + frame;
            float minSpec = !cs.MinWidth.IsAuto
                ? cs.MinWidth.Resolve(w) + (cs.BorderBox ? 0 : frame)
                : Math.Min(min, widthSpecified ?? min);
            float maxSpec = !cs.MaxWidth.IsAuto
                ? cs.MaxWidth.Resolve(w) + (cs.BorderBox ? 0 : frame)
                : float.PositiveInfinity;
            it.MinMain = minSpec;
            it.MaxMain = Math.Max(minSpec, maxSpec);
            // MaxMain is raised to at least MinMain, so min wins over max as in CSS. The clamp
            // therefore never sees reversed bounds.
            it.Hypo = Math.Clamp(basis, it.MinMain, it.MaxMain);
        }

        // Collect the lines: one line without wrapping, lines that no longer fit otherwise.
        var lines = new List<List<BoxItem>>();
        if (s.FlexWrap == FlexWrap.Nowrap) lines.Add(items);
        else
        {
            var line = new List<BoxItem>();
            float lineSize = 0;
            foreach (var it in items)
            {
                float outer = it.Hypo + it.Ml + it.Mr;
                // The 0.01 tolerance keeps float rounding from pushing an item that exactly fits
                // onto a new line. The first item of a line is always kept, even when it alone is
                // wider than w.
                if (line.Count > 0 && lineSize + cgap + outer > w + 0.01f)
                {
                    lines.Add(line); line = new List<BoxItem>(); lineSize = 0;
                }
                lineSize += (line.Count > 0 ? cgap : 0) + outer;
                line.Add(it);
            }
            if (line.Count > 0) lines.Add(line);
            if (s.FlexWrap == FlexWrap.WrapReverse) lines.Reverse();
        }

        // Flexible lengths resolve per line against the line's own available space (algorithm
        // 9.7).
        if (reversed) foreach (var line in lines) line.Reverse();
        foreach (var line in lines) ResolveFlexibleLengths(line, w, cgap);

        // Capture every item once at its resolved main size: the cross size of a line derives from
        // this capture, and heading, paragraph and replaced contents are only final at their width.
        foreach (var it in items)
            it.Box = it.El != null ? CaptureBox(it.El, it.OuterMain, false, it.Main, null, true, null) : CaptureRun(it.Run!, e, it.Main);

        // Cross size per line: the tallest outer cross size and, on a line with a common
        // baseline, the farthest baseline distances above and below it outer the tallest
        // contribution.
        var lineCross = new float[lines.Count];
        var beforeBaseline = new float[lines.Count];
        for (int li = 0; li < lines.Count; li++)
        {
            float size = 0, extBefore = 0, extAfter = 0;
            foreach (var it in lines[li])
            {
                float cross = it.Box!.Height;
                if (SelfAlign(it, s.AlignItems) == BoxAlign.Baseline)
                {
                    float dist = BaselineOf(it);
                    extBefore = Math.Max(extBefore, dist);
                    extAfter = Math.Max(extAfter, cross - dist);
                }
                size = Math.Max(size, cross);
            }
            // The line must hold both the tallest item and the baseline-aligned items' span above
            // and below their shared baseline. For example, extents of 30 above and 20 below need
            // 50, even if no item is taller than 40.
            lineCross[li] = Math.Max(size, extBefore + extAfter);
            beforeBaseline[li] = extBefore;
        }

        // A definite cross size of a single-line box is the line's cross size.
        if (lines.Count == 1)
        {
            // A definite height replaces the measured line size even if that is smaller than the
            // content.
            if (definiteH != null) lineCross[0] = definiteH.Value;
            else lineCross[0] = Math.Max(lineCross[0], minH);
        }

        // Pack the lines along the cross axis, with align-content on definite sizes.
        float total = 0;
        foreach (var c in lineCross) total += c;
        total += rgap * (lines.Count - 1);
        float packBefore = 0, packBetween = 0;
        // Without a definite height, the container's cross size is the packed lines but at least
        // minH. Extra space can then only come from minH.
        float cross2 = definiteH ?? Math.Max(minH, total);
        if (lines.Count > 1 && cross2 > total + 0.01f)
        {
            var ac = s.AlignContent;
            if (ac is BoxAlign.Normal or BoxAlign.Stretch)
                for (int li = 0; li < lines.Count; li++) lineCross[li] += (cross2 - total) / lines.Count;
            else Distribute(ac, cross2 - total, lines.Count, out packBefore, out packBetween);
        }

        float cur = y + packBefore;
        float rowBaseline = float.NaN;
        for (int li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            float lineH = lineCross[li];
            // These snapshots hold everything placing a line mutates, so that a redo of the line
            // starts from exactly the state before it.
            int restartMark = _ops.Count;
            var restartMarker = _marker;
            int restartListIndex = _currentListIndex;
            float restartLastBoxRight = _lastBoxRight;
            float restartRowBaseline = rowBaseline;
            // A preserved break before a line is taken before any of its items is placed.
            if (_paginate && li > 0 && ForcedBreakBetween(lines[li - 1], line))
                cur = NextPage(cur);
            float rowBottom;
            bool finalSizing = false;
            while (true)
            {
            // Stretched items take the line cross size, unless an automatic margin makes the
            // cross size flexible and keeps the items at their outer cross size. The forced size
            // flows into the one final capture.
            foreach (var it in line)
            {
                if (it.El == null) continue;
                var cs = it.Style;
                float itemOuter = it.Box!.Height - it.Mt - it.Mb;
                float? forcedInner = null;
                // A definite cross size of the flex container resolves an item height percentage
                // against the line cross size, with the box-sizing adjustment of a border box.
                if (cs.Height.IsPercent && definiteH.HasValue)
                    forcedInner = cs.Height.Resolve(definiteH.Value) + (cs.BorderBox ? 0 : VerticalFrame(cs, w));
                else if (SelfAlign(it, s.AlignItems) == BoxAlign.Stretch && cs.Height.IsAuto && !it.AutoMt && !it.AutoMb)
                    forcedInner = Math.Max(lineH - it.Mt - it.Mb, VerticalFrame(cs, w));
                // A capture is redone only when the forced height differs by more than the
                // tolerance and the item's own layout depends on it. On the final pass every
                // mismatch is recaptured so the stretched boxes reach the grown row bottom.
                if (forcedInner is { } fi && Math.Abs(fi - itemOuter) > 0.01f && (finalSizing || NeedsRelayoutWhenStretched(it) || cs.Height.IsPercent)
                    && !ForcedHeightKeepsLayout(it, fi))
                    it.Box = CaptureBox(it.El, it.OuterMain, false, it.Main, fi, true, it.Box!.Known);
            }
            // Pagination may move the line to the next page only on the first pass. On the redo,
            // cur must stay where the first pass put it, because lineH then measures from that
            // position.
            if (_paginate && !finalSizing) cur = FitOnPage(cur, lineH);
            float inner = cgap * (line.Count - 1), autos = 0;
            foreach (var it in line)
            {
                inner += it.OuterMain;
                if (it.AutoMl) autos++;
                if (it.AutoMr) autos++;
            }
            float free = w - inner;
            float before = 0, between = 0, mainAutoMargin = 0;
            // Automatic main-axis margins absorb all positive free space, and justify-content then
            // has no effect on the line.
            if (autos > 0 && free > 0) mainAutoMargin = free / autos;
            else Distribute(justify, free, line.Count, out before, out between);
            float cx = x + before;
            rowBottom = cur + lineH;
            float firstBaseline = float.PositiveInfinity;
            foreach (var it in line)
            {
                if (it.AutoMl) cx += mainAutoMargin;
                var b = it.Box!;
                float outerH = b.Height;
                float topOff;
                if (it.AutoMt && it.AutoMb) topOff = (lineH - outerH) / 2;
                else if (it.AutoMt) topOff = lineH - outerH;
                else if (!it.AutoMb) switch (SelfAlign(it, s.AlignItems))
                {
                    case BoxAlign.End: topOff = lineH - outerH; break;
                    case BoxAlign.Center: topOff = (lineH - outerH) / 2; break;
                    // Baseline items are offset so that all their baselines meet at the line's
                    // largest before-baseline distance.
                    case BoxAlign.Baseline: topOff = beforeBaseline[li] - BaselineOf(it); break;
                    default: topOff = 0; break;
                }
                else topOff = 0;
                float replacementBottom = PlaceOnPages(b, cx, cur + topOff);
                rowBottom = Math.Max(rowBottom, replacementBottom);
                if (it.El != null && SelfAlign(it, s.AlignItems) == BoxAlign.Stretch)
                    firstBaseline = Math.Min(firstBaseline, b.Source is { BorderH: null } ? replacementBottom : float.NegativeInfinity);
                if (float.IsNaN(rowBaseline) && !float.IsNaN(b.Baseline)) rowBaseline = cur + topOff + b.Baseline;
                cx += it.Main + it.Ml + it.Mr + between + cgap;
                if (it.AutoMr) cx += mainAutoMargin;
                _lastBoxRight = Math.Max(_lastBoxRight, cx);
            }
            // Without wrapping to a new page, the line is finished here. Otherwise, an item that
            // overflowed onto a following page grew the row beyond its line cross size, unless
            // every stretched item is unsplit and already reaches the row bottom. The line's
            // operations and the marker, list index, right edge and baseline state are rolled
            // back, and the line is redone once at the grown height. finalSizing guarantees there
            // is at most one redo.
            if (finalSizing || rowBottom - cur <= lineH + 0.01f || firstBaseline >= rowBottom - 0.01f || !MayRepeatOnPages()) break;
            Truncate(restartMark, false);
            _marker = restartMarker;
            _currentListIndex = restartListIndex;
            _lastBoxRight = restartLastBoxRight;
            rowBaseline = restartRowBaseline;
            lineH = rowBottom - cur;
            finalSizing = true;
            }
            cur = rowBottom + rgap + packBetween;
        }
        if (!float.IsNaN(rowBaseline)) _lastBaseline = rowBaseline;
        // The trailing gap and packing space added after the last line are removed again, so the
        // result is the bottom of the last line.
        return cur - rgap - packBetween;
    }

    /// <summary>The baseline of a bare item measures from its margin box.</summary>
    private static float BaselineOf(BoxItem it) => it.Box!.Baseline is var b && !float.IsNaN(b) ? b : it.Box!.Height - it.Mb;
    private static float InnerBase(BoxItem it) => Math.Max(0, it.Base - it.Frame);

    /// <summary>Resolve the flexible lengths of one line against its available space (9.7): grow
    /// items in proportion to their grow factor, shrink items weighted by their shrink factor and inner
    /// flex base size, one pass through the loop per shift-state change, ending when no item is
    /// left to play against.</summary>
    private static void ResolveFlexibleLengths(List<BoxItem> line, float avail, float gap)
    {
        float sum = gap * (line.Count - 1);
        foreach (var it in line) sum += it.Hypo + it.Ml + it.Mr;
        bool grow = sum < avail;
        float Factor(BoxItem it) => grow ? it.Style.FlexGrow : it.Style.FlexShrink;
        foreach (var it in line)
        {
            it.Main = it.Hypo;
            // An item is frozen from the start when its factor is zero. It is also frozen when its
            // base already lies on the far side of its clamped hypothetical size in the flex
            // direction, for example a base of 50 with a min of 80 while shrinking.
            it.Frozen = Factor(it) == 0 || (grow && it.Base > it.Hypo) || (!grow && it.Base < it.Hypo);
        }
        float orig = float.NaN;
        var violation = new float[line.Count];
        // Every round either ends the loop or freezes at least one more item, so line.Count + 1
        // rounds are always enough.
        for (int round = 0; round <= line.Count; round++)
        {
            float frozen = gap * (line.Count - 1);
            float totalFactor = 0, totalScaled = 0;
            int unfrozen = 0;
            foreach (var it in line)
            {
                frozen += it.Ml + it.Mr + (it.Frozen ? it.Main : it.Base);
                if (!it.Frozen)
                {
                    unfrozen++;
                    totalFactor += Factor(it);
                    // Shrink weights use the inner base, so an item's border and padding never
                    // count toward how much it shrinks.
                    totalScaled += it.Style.FlexShrink * InnerBase(it);
                }
            }
            if (unfrozen == 0) break;
            float space = avail - frozen;
            if (float.IsNaN(orig)) orig = space;
            // The division by a factor below one keeps the packed line never beyond its available space.
            if (totalFactor < 1 && Math.Abs(orig * totalFactor) < Math.Abs(space)) space = orig * totalFactor;
            float totalViol = 0;
            for (int i = 0; i < line.Count; i++)
            {
                var it = line[i];
                violation[i] = 0;
                if (it.Frozen) continue;
                float scaled = grow
                    ? it.Base + (totalFactor > 0 ? space * it.Style.FlexGrow / totalFactor : 0)
                    : it.Base + (totalScaled > 0 ? space * it.Style.FlexShrink * InnerBase(it) / totalScaled : 0);
                // Clamping to at least Frame keeps a shrunk item from going below its border and
                // padding, even when MinMain is smaller than that.
                float adjusted = Math.Max(Math.Clamp(scaled, it.MinMain, it.MaxMain), it.Frame);
                violation[i] = adjusted - scaled;
                totalViol += violation[i];
                it.Main = adjusted;
            }
            // When the violations cancel out within the tolerance, every item takes its adjusted
            // size and the line is done.
            if (Math.Abs(totalViol) < 0.01f) { foreach (var it in line) it.Frozen = true; break; }
            for (int i = 0; i < line.Count; i++)
            {
                var it = line[i];
                if (it.Frozen) continue;
                // Only items clamped in the direction of the total violation are frozen, as in the
                // flex algorithm. The others are distributed again next round against the
                // remaining space.
                if ((totalViol > 0 && violation[i] > 0) || (totalViol < 0 && violation[i] < 0)) it.Frozen = true;
            }
        }
    }

    /// <summary>A flex container flows its column block as a line grid whose track is its height:
    /// single-line columns wrap at their height into a nowrap row, and a wrapped grid into a
    /// wrapping row (column-gap becomes the gap between columns, row-gap the gap within one).</summary>
    private float LayoutFlexColumn(Element e, List<BoxItem> items, float x, float y, float w, float? definiteH, float minH)
    {
        // Wrapping into several columns needs a definite height. The depth limit of 4 stops nested
        // wrapped columns from recursing without bound.
        if (e.Style.FlexWrap != FlexWrap.Nowrap && definiteH is { } trackH
            && items.Count >= 2 && _wrappedColumnDepth < MaxWrappedColumnDepth)
        {
            _wrappedColumnDepth++;
            try
            {
                var lines = FlexColumnLines(e, items, w, trackH);
                return lines != null
                    ? LayoutFlexColumnLines(e, lines, x, y, w, definiteH, minH)
                    : LayoutFlexColumnLine(e, items, x, y, w, definiteH, minH);
            }
            finally { _wrappedColumnDepth--; }
        }
        return LayoutFlexColumnLine(e, items, x, y, w, definiteH, minH);
    }

    private float LayoutFlexColumnLines(Element e, List<List<BoxItem>> lines, float x, float y, float w, float? definiteH, float minH)
    {
        var s = e.Style;
        float cgap = GapOf(s.ColumnGap, w);
        var widths = new float[lines.Count];
        float total = cgap * (lines.Count - 1);
        for (int li = 0; li < lines.Count; li++)
        {
            foreach (var it in lines[li]) widths[li] = Math.Max(widths[li], it.Hypo);
            total += widths[li];
        }
        float packBefore = 0, packBetween = 0;
        if (w > total + 0.01f)
        {
            float free = w - total;
            if (s.AlignContent is BoxAlign.Normal or BoxAlign.Stretch)
                for (int li = 0; li < lines.Count; li++) widths[li] += free / lines.Count;
            else Distribute(s.AlignContent, free, lines.Count, out packBefore, out packBetween);
        }
        bool reversed = (s.FlexWrap == FlexWrap.WrapReverse) != s.Rtl;
        float cur = packBefore;
        float y2 = y;
        float rowBaseline = float.NaN;
        for (int li = 0; li < lines.Count; li++)
        {
            // Under wrap-reverse or rtl, columns are placed from the right edge inward.
            float lineX = reversed ? x + w - cur - widths[li] : x + cur;
            y2 = Math.Max(y2, LayoutFlexColumnLine(e, lines[li], lineX, y, widths[li], definiteH, minH));
            // The grid's baseline is the first line's.
            if (float.IsNaN(rowBaseline)) rowBaseline = _lastBaseline;
            cur += widths[li] + cgap + packBetween;
        }
        if (!float.IsNaN(rowBaseline)) _lastBaseline = rowBaseline;
        return y2;
    }

    /// <summary>Greedy flow of the column items into wrapped columns by the container track height;
    /// null when all items fit into a single column.</summary>
    private List<List<BoxItem>>? FlexColumnLines(Element e, List<BoxItem> items, float w, float height)
    {
        float gap = GapOf(e.Style.RowGap, w);
        var lines = new List<List<BoxItem>>();
        var cur = new List<BoxItem>();
        float curH = 0;
        foreach (var it in items)
        {
            var s = it.Style;
            float width;
            float? percentWidth = null;
            if (it.El != null && !s.Width.IsAuto && !it.IsReplaced && s.Width.IsPercent)
            {
                percentWidth = PercentBorderWidth(s, w);
                width = percentWidth.Value;
            }
            else if (it.El != null && !s.Width.IsAuto && !it.IsReplaced)
                width = s.Width.Resolve(w) + (s.BorderBox ? 0 : HorizontalFrame(s, w));
            else
            {
                var (min, pref) = ItemIntrinsic(it);
                // An auto width is the preferred width capped at the space left beside the
                // margins, but never below the minimum content width.
                width = s.WidthKeyword == SizeKeyword.MaxContent ? pref : Math.Min(pref, Math.Max(min, w - it.Ml - it.Mr));
            }
            it.Hypo = width + it.Ml + it.Mr;
            float h = Measure(it, e, it.Hypo, false, percentWidth).Height;
            if (it.El != null && !s.FlexBasis.IsAuto)
                h = Math.Max(h, s.FlexBasis.Resolve(height) + (s.BorderBox ? 0 : VerticalFrame(s, w)) + it.Mt + it.Mb);
            // The greedy break always keeps at least one item per column, even when that item is
            // taller than the track.
            if (cur.Count > 0 && curH + gap + h > height + 0.01f)
            {
                lines.Add(cur);
                cur = new List<BoxItem>();
                curH = 0;
            }
            curH += (cur.Count > 0 ? gap : 0) + h;
            cur.Add(it);
        }
        lines.Add(cur);
        // A single column returns null, which sends the caller back to plain single-line column
        // layout.
        return lines.Count > 1 ? lines : null;
    }
}
