/*
 * Sizes, paginates and places CSS grid rows and items, measures a grid's intrinsic column widths
 * including nested subgrids, and records the decoration boxes of inline elements on a line so they
 * can be painted later. For grids, AlignGridContent hands out spare height first, PositionGridRows
 * then fills g.RowY with row tops, and PlaceGridItemsInAreas aligns each item inside the area
 * those tops define. While paginating, PositionGridRows may call RowStartsOnPage, which lays items
 * out as a trial and then rolls the engine state back. For inline content, FindDecoRuns groups
 * line items into nested runs, NoteInlineFragments turns the runs into fragments that each own a
 * GroupOp, NoteFragmentText records their text op range, and PaintInlineFragments paints them,
 * merging outlines per element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Pdf;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>
    /// Shares spare height among the rows when targetH exceeds the row total by more than 0.01.
    /// With default or stretch align-content, rows whose max sizing is auto grow equally. For
    /// example, 300 against 200 with two auto rows gives each row 50 more. If no row is auto, the
    /// loop never runs, so nothing grows and nothing is divided by zero. Other alignments leave the
    /// rows as they are and return an offset before the first row and extra space between rows.
    /// </summary>
    private static void AlignGridContent(ref GridPass g, float targetH, float rowsTotal, out float rowBefore, out float rowBetween)
    {
        rowBefore = rowBetween = 0f;
        if (targetH > rowsTotal + 0.01f)
        {
            float free = targetH - rowsTotal;
            BoxAlign align = g.S.AlignContent;
            if (align == default || align == BoxAlign.Stretch)
            {
                List<GridTrack> autoRows = g.Rows.Where(r => r.Def.Max.Kind == TrackSizeKind.Auto).ToList();
                foreach (GridTrack row in autoRows)
                    row.Base += free / autoRows.Count;
            }
            else
            {
                Distribute(g.S.AlignContent, free, g.RowCount, out rowBefore, out rowBetween);
            }
        }
    }

    /// <summary>
    /// Writes the top of each row into rowY and the bottom of the last row into rowY[count], so
    /// rowY needs count + 1 slots. When paginating, a row may be pushed down to the next page
    /// before its top is recorded.
    /// </summary>
    private void PositionGridRows(ref GridPass g, float rowBefore, float rowBetween)
    {
        GridTrack[] rows = g.Rows;
        float[] rowY = g.RowY;
        int count = g.RowCount;
        float gap = g.RowGap;
        float y = g.Y + rowBefore;
        for (int r = 0; r < count; r++)
        {
            // The gap and any align-content spacing go before every row except the first.
            if (r > 0)
                y += gap + rowBetween;
            float h = rows[r].Base;
            if (_paginate)
            {
                // Height that must fit on one page: the row itself, or the full height of a taller
                // item spanning several rows. For bases 40 and 60 with a gap of 10, a two-row span
                // needs 10 + 40 + 60 = 110.
                float need = h;
                bool unbreakable = false;
                foreach (BoxItem it in g.Items)
                {
                    if (it.Row != r)
                        continue;
                    unbreakable |= !BreaksInside(it);
                    if (it.RowSpan > 1)
                    {
                        float span = gap * (it.RowSpan - 1);
                        // The bound is clamped to count so a span reaching past the last row does
                        // not index outside rows.
                        for (int k = r; k < Math.Min(count, r + it.RowSpan); k++)
                            span += rows[k].Base;
                        need = Math.Max(need, span);
                    }
                }
                // Since && binds tighter than ||, an unbreakable item in this row always moves the
                // row. Otherwise the row moves only if it crosses a page boundary, is not already
                // at a page top, fits within the next page's height, and the trial layout shows
                // some item's content would not start on the current page.
                if (unbreakable || CrossesPage(y, y + need) && !AtPageTop(y) && need <= _grid.Height(PageOf(y) + 1) && !RowStartsOnPage(ref g, r, y))
                    y = FitOnPage(y, need);
            }
            rowY[r] = y;
            // y advances by the row's own base, not by need, so spanning items do not push the
            // next row down.
            y += h;
        }
        rowY[count] = y;
    }

    /// <summary>
    /// Returns false, meaning the item is kept whole, for anonymous, replaced and subgrid items and
    /// for items without a captured source. The column-only avoid rule counts only when the page
    /// grid is a ColumnGrid.
    /// </summary>
    private bool BreaksInside(BoxItem it)
    {
        if (it.El == null || it.IsReplaced || it.Box?.Source == null || IsSubgrid(it, true) || IsSubgrid(it, false))
            return false;
        ComputedStyle s = it.Style;
        return !s.AvoidBreakInside && (!s.AvoidColumnBreakInside || _grid is not ColumnGrid);
    }

    /// <summary>
    /// Lays out each item starting in row r as a trial at y and returns false at the first item
    /// whose content would not begin on the page that contains y. The early true exits cover three
    /// cases: a trial is already running, content may not repeat across pages, or column notes are
    /// active. Every trial is undone, so calling this leaves ops, list numbering, forced-break
    /// count, marker, known boxes, width overrides and anchors as they were.
    /// </summary>
    private bool RowStartsOnPage(ref GridPass g, int r, float y)
    {
        if (_probingGridRow || !MayRepeatOnPages() || _columnNotes != null)
            return true;
        int page = PageOf(y);
        foreach (BoxItem it in g.Items)
        {
            if (it.Row != r)
                continue;
            Captured box = it.Box;
            BoxSource src = box.Source;
            Element el = src.El;
            // An auto top margin counts as 0. Otherwise the margin resolves against the item's
            // outer width.
            float mt = el.Style.MarginTop.IsAuto ? 0f : el.Style.MarginTop.Resolve(src.OuterW, 0f);
            int mark = _ops.Count;
            int listIndex = _currentListIndex;
            int forcedBreaks = _forcedBreaks;
            ListMarker? marker = _marker;
            Dictionary<BoxSource, Captured>? known = _knownBoxes;
            // Pins the trial layout to the captured border width, if there is one.
            if (src.BorderW is float borderW)
                _widthOverride[el] = borderW;
            KeepProbe? probe = CanProbe(el) ? new KeepProbe(mark, page) { StopsOnceAnswered = true } : null;
            _childProbe = probe;
            // Cached child boxes are offered to the trial only when the source has no recorded
            // border height.
            _knownBoxes = src.BorderH.HasValue ? null : box.Known;
            _probingGridRow = true;
            _placingOnPages++;
            // Anchor positions are saved before the trial. NaN marks an id that had no entry, so
            // the restore step removes it instead of writing a value back.
            List<float>? anchorYs = box.AnchorIds?.ConvertAll(id => Anchors.TryGetValue(id, out float anchorY) ? anchorY : float.NaN);
            bool startsHere;
            try
            {
                LayoutBlockBox(el, g.ColX[it.Col], y + mt, src.OuterW, src.ShrinkToFit);
                // If the probe stopped the layout, the item is treated as not starting on this
                // page.
                startsHere = (probe == null || !probe.Stopped) && FirstContentPage(mark, y) <= page;
            }
            finally
            {
                // The restore runs in finally, so an exception during the trial still leaves the
                // engine state intact.
                _placingOnPages--;
                _probingGridRow = false;
                _knownBoxes = known;
                _childProbe = null;
                if (src.BorderW.HasValue)
                    _widthOverride.Remove(el);
                // Throws away every op the trial layout emitted after mark.
                Truncate(mark, false);
                _currentListIndex = listIndex;
                _forcedBreaks = forcedBreaks;
                _marker = marker;
                for (int k = 0; anchorYs != null && k < anchorYs.Count; k++)
                {
                    if (float.IsNaN(anchorYs[k]))
                        Anchors.Remove(box.AnchorIds![k]);
                    else
                        Anchors[box.AnchorIds![k]] = anchorYs[k];
                }
            }
            if (!startsHere)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Places each item in its grid area and returns per-line growth, or null if no item
    /// overflowed. When an item ends below its area, the overflow is added to every later row line,
    /// and items processed afterwards in list order are moved down by it. The first baseline found
    /// in row 0 becomes _lastBaseline.
    /// </summary>
    private float[]? PlaceGridItemsInAreas(ref GridPass g)
    {
        ComputedStyle s = g.S;
        List<BoxItem> items = g.Items;
        int rowCount = g.RowCount;
        float firstBaseline = float.NaN;
        float[]? growth = null;
        for (int i = 0; i < items.Count; i++)
        {
            BoxItem it = items[i];
            ComputedStyle st = it.Style;
            int lastRow = Math.Min(rowCount, it.Row + it.RowSpan) - 1;
            float x = g.ColX[it.Col];
            float areaW = g.AreaWidth(it);
            if (s.Rtl)
            {
                if (g.ColCtx?.Edges == null)
                {
                    // Mirrors the area inside the container for right-to-left. For example, with X
                    // = 0, W = 300, x = 20 and areaW = 100, the area moves to 180.
                    x = g.X + g.X + g.W - x - areaW;
                }
                else
                {
                    float[] edges = g.ColCtx.Edges;
                    // When column context edges exist, the area is mirrored against the last edge
                    // instead.
                    x = edges[edges.Length - 1] - x - areaW;
                }
            }
            // Growth is indexed by row line. The top shifts by the growth at the first row, and
            // the area height gains the extra growth reached by its last row.
            float shiftTop = growth != null ? growth[it.Row] : 0f;
            float shiftBottom = growth != null ? growth[lastRow] : 0f;
            float areaY = g.RowY[it.Row] + shiftTop;
            float areaH = g.RowY[lastRow] - g.RowY[it.Row] + (shiftBottom - shiftTop) + g.Rows[lastRow].Base;
            BoxAlign align = SelfAlign(it, s.AlignItems, true);
            Captured box = FitGridItemHeight(ref g, it, i, align, areaY, areaW, areaH, out bool rowSub);
            bool stretchX = g.StretchX[i];
            float h = box.Height;
            float w = stretchX ? areaW : box.Width;
            float dx = 0f;
            float dy;
            // Auto margins win over alignment: both auto centres the item, and a lone auto left
            // margin pushes it to the end. A non-stretched item without them uses justify-self,
            // falling back to the container's justify-items.
            if (it.AutoMl && it.AutoMr)
                dx = (areaW - w) / 2f;
            else if (it.AutoMl)
                dx = areaW - w;
            else if (!stretchX)
                dx = (st.JustifySelf == BoxAlign.Auto ? s.JustifyItems : st.JustifySelf) switch
                {
                    BoxAlign.End => areaW - w,
                    BoxAlign.Center => (areaW - w) / 2f,
                    _ => 0f,
                };
            // A row subgrid was already sized to fill its area, so it gets no vertical offset.
            if (rowSub)
                dy = 0f;
            else if (it.AutoMt && it.AutoMb)
                dy = (areaH - h) / 2f;
            else if (it.AutoMt)
                dy = areaH - h;
            else
                dy = align switch
                {
                    BoxAlign.End => areaH - h,
                    BoxAlign.Center => (areaH - h) / 2f,
                    _ => 0f,
                };
            // Grid items with subgrids, and row subgrids, are placed directly. Everything else
            // goes through PlaceOnPages, whose result is compared with the area bottom.
            if ((it.El != null && it.Style.IsGrid && _subgrids.ContainsKey(it.El)) || rowSub)
            {
                Place(box, x + dx, areaY + dy);
            }
            else
            {
                float over = PlaceOnPages(box, x + dx, areaY + dy) - (areaY + areaH);
                if (over > 0.01f)
                {
                    // For example, an area ending at 100 whose item ends at 130 gives over = 30,
                    // so each later line gets at least shiftBottom + 30. Math.Max keeps the
                    // largest push.
                    growth ??= new float[rowCount + 1];
                    for (int k = lastRow + 1; k <= rowCount; k++)
                        growth[k] = Math.Max(growth[k], shiftBottom + over);
                }
            }
            // Only the first row-0 item that has a baseline sets the grid's baseline.
            if (float.IsNaN(firstBaseline) && it.Row == 0 && !float.IsNaN(box.Baseline))
                firstBaseline = areaY + dy + box.Baseline;
        }
        if (!float.IsNaN(firstBaseline))
            _lastBaseline = firstBaseline;
        return growth;
    }

    /// <summary>
    /// Recaptures the item's box at a target height when its area requires one, and otherwise
    /// returns the existing box. Anonymous items come back unchanged. rowSub reports whether the
    /// item is a row subgrid.
    /// </summary>
    private Captured FitGridItemHeight(ref GridPass g, BoxItem it, int i, BoxAlign align, float areaY, float areaW, float areaH, out bool rowSub)
    {
        ComputedStyle s = it.Style;
        Captured box = it.Box;
        rowSub = false;
        if (it.El == null)
            return box;
        float contentH = box.Height - it.Mt - it.Mb;
        float? target = null;
        SubgridAxis? rows = g.HasSubgrids && IsSubgrid(it, false) ? _subgrids[it.El].Rows : null;
        if (rows != null)
        {
            rowSub = true;
            // Holds the start and end of each spanned row, measured from the area top. Rows at 100
            // and 160 with bases 50 and 40 and areaY = 100 give [0, 50, 60, 100].
            float[] edges = new float[2 * rows.Count];
            for (int j = 0; j < rows.Count; j++)
            {
                edges[2 * j] = g.RowY[it.Row + j] - areaY;
                edges[2 * j + 1] = g.RowY[it.Row + j] + g.Rows[it.Row + j].Base - areaY;
            }
            rows.Edges = edges;
            target = Math.Max(0f, areaH - it.Mt - it.Mb);
        }
        else if (s.Height.IsPercent)
        {
            // A percentage height resolves against the area height. Content-box items add their
            // vertical padding and border.
            target = s.Height.Resolve(areaH, 0f) + (s.BorderBox ? 0f : VerticalFrame(s, areaW));
        }
        else if (align == BoxAlign.Stretch && s.Height.IsAuto && !it.AutoMt && !it.AutoMb)
        {
            // Stretch never shrinks the item below its current content height.
            target = Math.Max(contentH, areaH - it.Mt - it.Mb);
        }
        // Row subgrids are always recaptured. Other items are recaptured only when the height
        // changes by more than 0.01 and the item needs relayout when stretched or has a percentage
        // height.
        if (target is float height && (rowSub || Math.Abs(height - contentH) > 0.01f && (NeedsRelayoutWhenStretched(it) || s.Height.IsPercent)))
        {
            // Keeps the current width, without margins, when the item is not stretched or is
            // replaced. Otherwise the width is left free.
            float? width = !g.StretchX[i] || it.IsReplaced ? box.Width - it.Ml - it.Mr : null;
            box = it.Box = CaptureBox(it.El, areaW, !g.StretchX[i], width, height, true, box.Known);
        }
        return box;
    }

    private static float SubgridBottomInset(ComputedStyle s, float basis)
    {
        // Margin, border and padding below the box. An auto margin counts as 0, and percentages
        // resolve against basis.
        return (s.MarginBottom.IsAuto ? 0f : s.MarginBottom.Resolve(basis, 0f)) + s.BorderBottom + s.PaddingBottom.Resolve(basis, 0f);
    }

    /// <summary>
    /// Returns the grid's (min, max) content widths. A grid with no items reports the sum of its
    /// fixed track minimums, with negatives clamped to 0, for both values. Otherwise items are
    /// auto-placed and their contributions sized through the column tracks. The min result is
    /// capped at the max.
    /// </summary>
    private (float, float) GridIntrinsic(Element e)
    {
        ComputedStyle s = e.Style;
        List<BoxItem> items = CollectBoxItems(e, 0f);
        float gap = GapOf(s.ColumnGap, 0f);
        var colDefs = ExpandTracks(s.GridTemplateColumns, 0f, gap, out _, out int nameShift);
        if (items.Count == 0)
        {
            float fixedW = 0f;
            foreach (Track t in colDefs)
                fixedW += Math.Max(0f, FixedSize(t.Min, 0f, false));
            return (fixedW, fixedW);
        }
        GridAreas? areas = s.GridTemplateAreas;
        Dictionary<string, List<int>> colNames = LineNames(s.GridTemplateColumns, nameShift, areas, true, null, 0, 0);
        Dictionary<string, List<int>> rowNames = LineNames(s.GridTemplateRows, 0, areas, false, null, 0, 0);
        PlaceGridItems(items, s, Math.Max(colDefs.Count, areas != null ? areas.Columns : 0), areas != null ? areas.Rows : 0, colNames, rowNames, out int colCount, out _, 0, 0);
        foreach (BoxItem it in items)
        {
            // Column subgrids are clamped to the placed column count before their spans are used.
            if (IsSubgrid(it, true))
                ClampSubgridSpan(it, true, colCount);
        }
        var max = new List<(int, int, float, float)>(items.Count);
        var min = new List<(int, int, float, float)>(items.Count);
        ColumnContributions(items, 0f, gap, colNames, rowNames, max, min, 0);
        float maxW = ColumnsWidth(max, colDefs, s, colCount, gap);
        return (Math.Min(ColumnsWidth(min, colDefs, s, colCount, gap), maxW), maxW);
    }

    /// <summary>
    /// True only for a grid element whose track list on the chosen axis is marked subgrid.
    /// </summary>
    private static bool IsSubgrid(BoxItem it, bool columns)
    {
        if (it.El != null && it.Style.IsGrid)
        {
            TrackList tracks = columns ? it.Style.GridTemplateColumns : it.Style.GridTemplateRows;
            return tracks != null && tracks.Subgrid;
        }
        return false;
    }

    private static SubgridAxis SubgridAxisOf(BoxItem it, bool columns, float gap, Dictionary<string, List<int>> names)
    {
        int start = columns ? it.Col : it.Row;
        int span = columns ? it.ColSpan : it.RowSpan;
        TrackList tracks = columns ? it.Style.GridTemplateColumns : it.Style.GridTemplateRows;
        // Line names come from the parent's names, offset by the item's start line and limited to
        // its span.
        return new SubgridAxis { Count = span, Gap = gap, Names = LineNames(tracks, 0, it.Style.GridTemplateAreas, columns, names, start, span) };
    }

    private static void ClampSubgridSpan(BoxItem it, bool columns, int count)
    {
        if (columns)
        {
            // Shortens the span so it does not pass count, keeping at least 1. For example, start
            // 3 with span 4 and count 5 gives 2.
            it.ColSpan = Math.Max(1, Math.Min(count, it.Col + it.ColSpan) - it.Col);
            return;
        }
        it.RowSpan = Math.Max(1, Math.Min(count, it.Row + it.RowSpan) - it.Row);
    }

    /// <summary>
    /// Margin, border and padding on the chosen side. Padding percentages resolve against basis.
    /// </summary>
    private static float SubgridInset(BoxItem it, bool columns, bool start, float basis)
    {
        ComputedStyle s = it.Style;
        if (columns)
        {
            if (!start)
                return it.Mr + s.BorderRight + s.PaddingRight.Resolve(basis, 0f);
            return it.Ml + s.BorderLeft + s.PaddingLeft.Resolve(basis, 0f);
        }
        if (!start)
            return it.Mb + s.BorderBottom + s.PaddingBottom.Resolve(basis, 0f);
        return it.Mt + s.BorderTop + s.PaddingTop.Resolve(basis, 0f);
    }

    /// <summary>
    /// Moves subgrid width contributions into the parent's lines. A contribution touching the
    /// subgrid's outer edge carries that side's inset, and an interior edge carries half the
    /// difference between the two gaps. For example, a subgrid gap of 20 inside a parent gap of 10
    /// adds 5 per interior side. If no contribution touches an edge, a single-track entry holding
    /// just the inset is added, so the insets always count.
    /// </summary>
    private static void MapSubgridContributions(List<(int, int, float, float)> from, List<(int, int, float, float)> to, int start, int count, float insetStart, float insetEnd, float halfGapDiff)
    {
        bool coversStart = false;
        bool coversEnd = false;
        foreach (var (line, span, lo, hi) in from)
        {
            bool atStart = line == 0;
            bool atEnd = line + span >= count;
            float extra = (atStart ? insetStart : halfGapDiff) + (atEnd ? insetEnd : halfGapDiff);
            to.Add((start + line, span, lo + extra, hi + extra));
            coversStart |= atStart;
            coversEnd |= atEnd;
        }
        if (!coversStart)
            to.Add((start, 1, insetStart, insetStart));
        if (!coversEnd)
            to.Add((start + count - 1, 1, insetEnd, insetEnd));
    }

    /// <summary>
    /// Appends (column, span, low, high) width tuples that include horizontal margins. max receives
    /// (min, max) content widths, and min receives (min, min). Nesting deeper than MaxSubgridDepth
    /// treats a subgrid as a plain item.
    /// </summary>
    private void ColumnContributions(List<BoxItem> items, float basisW, float gap, Dictionary<string, List<int>> colNames, Dictionary<string, List<int>> rowNames, List<(int, int, float, float)> max, List<(int, int, float, float)>? min, int depth)
    {
        foreach (BoxItem it in items)
        {
            if (depth < MaxSubgridDepth && IsSubgrid(it, true))
            {
                var subMax = new List<(int, int, float, float)>();
                var subMin = min != null ? new List<(int, int, float, float)>() : null;
                float subGap = SubgridColumnContributions(it, basisW, gap, colNames, rowNames, subMax, subMin, depth + 1);
                float insetStart = SubgridInset(it, true, true, basisW);
                float insetEnd = SubgridInset(it, true, false, basisW);
                MapSubgridContributions(subMax, max, it.Col, it.ColSpan, insetStart, insetEnd, (subGap - gap) / 2f);
                if (min != null)
                    MapSubgridContributions(subMin!, min, it.Col, it.ColSpan, insetStart, insetEnd, (subGap - gap) / 2f);
            }
            else
            {
                (float minW, float maxW) = ItemIntrinsic(it);
                max.Add((it.Col, it.ColSpan, minW + it.Ml + it.Mr, maxW + it.Ml + it.Mr));
                min?.Add((it.Col, it.ColSpan, minW + it.Ml + it.Mr, minW + it.Ml + it.Mr));
            }
        }
    }

    /// <summary>
    /// Places a column subgrid's children across its own ColSpan columns and collects their
    /// contributions in subgrid-local lines. Row subgrids take their row count and names from the
    /// parent span. An unset column gap falls back to the parent's, and the gap used is returned so
    /// the caller can work out the gap difference.
    /// </summary>
    private float SubgridColumnContributions(BoxItem sub, float basisW, float parentGap, Dictionary<string, List<int>> parentColNames, Dictionary<string, List<int>> parentRowNames, List<(int, int, float, float)> max, List<(int, int, float, float)>? min, int depth)
    {
        Element el = sub.El;
        ComputedStyle s = el.Style;
        List<BoxItem> items = CollectBoxItems(el, basisW);
        float gap = !s.ColumnGap.HasValue ? parentGap : GapOf(s.ColumnGap, basisW);
        GridAreas? areas = s.GridTemplateAreas;
        Dictionary<string, List<int>> colNames = LineNames(s.GridTemplateColumns, 0, areas, true, parentColNames, sub.Col, sub.ColSpan);
        bool rowSub = IsSubgrid(sub, false);
        int rowCount;
        Dictionary<string, List<int>> rowNames;
        if (rowSub)
        {
            rowCount = sub.RowSpan;
            rowNames = LineNames(s.GridTemplateRows, 0, areas, false, parentRowNames, sub.Row, sub.RowSpan);
        }
        else
        {
            rowCount = Math.Max(ExpandTracks(s.GridTemplateRows, 0f, GapOf(s.RowGap, 0f), out _, out int nameShift).Count, areas != null ? areas.Rows : 0);
            rowNames = LineNames(s.GridTemplateRows, nameShift, areas, false, null, 0, 0);
        }
        PlaceGridItems(items, s, sub.ColSpan, rowCount, colNames, rowNames, out _, out _, sub.ColSpan, rowSub ? sub.RowSpan : 0);
        ColumnContributions(items, basisW, gap, colNames, rowNames, max, min, depth);
        return gap;
    }

    /// <summary>
    /// Turns parent edges (a start and end per track) into subgrid tracks. Inner boundaries sit at
    /// the middle of each parent gap, moved in by half the subgrid gap. For example, edges [0, 50,
    /// 60, 100] with count 2, gap 20 and no insets give bases 45 and 35 and positions [0, 65, 100].
    /// count must be at least 1 and positions must hold count + 1 entries.
    /// </summary>
    private static GridTrack[] SubgridTracks(float[] edges, int count, float gap, float insetStart, float insetEnd, float[] positions)
    {
        GridTrack[] tracks = new GridTrack[count];
        float end = edges[edges.Length - 1];
        for (int i = 0; i < count; i++)
        {
            float from = i == 0 ? insetStart : (edges[2 * i - 1] + edges[2 * i]) / 2f + gap / 2f;
            float to = i == count - 1 ? end - insetEnd : (edges[2 * i + 1] + edges[2 * i + 2]) / 2f - gap / 2f;
            positions[i] = from;
            tracks[i] = new GridTrack { Def = AutoTrack, Base = Math.Max(0f, to - from) };
        }
        positions[count] = positions[count - 1] + tracks[count - 1].Base;
        return tracks;
    }

    /// <summary>
    /// Builds fragments for the inline decorations on one line and returns the index of the first
    /// new fragment, or -1. Runs are ordered by start, then outer decorations first. A run is
    /// skipped unless it paints (depth below 16 and within the fragment budget) or holds absolutely
    /// positioned boxes.
    /// </summary>
    private int NoteInlineFragments(List<Item> items, float[] xs, float baseline, float lineA, float lineD)
    {
        if (!FindDecoRuns(items))
            return -1;
        List<DecoRun> runs = _decoRuns;
        runs.Sort((a, b) => a.Start == b.Start ? a.Deco.Depth.CompareTo(b.Deco.Depth) : a.Start.CompareTo(b.Start));
        List<InlineFragment> fragments = _inlineFragments ??= new List<InlineFragment>();
        int first = fragments.Count;
        foreach (DecoRun run in runs)
        {
            InlineDeco deco = run.Deco;
            bool paints = deco.Paints && deco.Depth < 16 && _inlineFragmentCount < MaxInlineFragments;
            if (!paints && !deco.HoldsAbsolutes)
                continue;
            ComputedStyle s = deco.Style;
            Item startItem = items[run.Start];
            s.Font.LineMetrics(s.TextSize, out float ascent, out float descent);
            float top = ascent + s.PaddingTop.Resolve(0f, 0f) + s.BorderTop;
            float bottom = descent + s.PaddingBottom.Resolve(0f, 0f) + s.BorderBottom;
            float x = xs[run.Start] + startItem.RelX;
            float w = xs[run.End] - xs[run.Start];
            // The box reaches from the text top, shifted for the line, up through top padding and
            // border. Its height is ascent plus descent plus vertical padding and borders.
            float y = baseline + TextShift(s, lineA, lineD) - top + startItem.RelY;
            float h = top + bottom;
            if (deco.HoldsAbsolutes)
                NoteInlineCb(deco.Element, baseline, x, y, w, h);
            if (paints)
            {
                _inlineFragmentCount++;
                // The GroupOp is added to _ops at this point in the sequence, and painting for the
                // fragment later goes into this group.
                var group = new GroupOp();
                _ops.Add(group);
                fragments.Add(new InlineFragment { Deco = deco, X = x, W = w, Y = y, H = h, Group = group, Ops = _ops });
            }
        }
        return fragments.Count > first ? first : -1;
    }

    /// <summary>
    /// Registers containing boxes for decorated absolute items that have no placed entry yet, as
    /// zero-width boxes at the item's x. Nothing is recorded while measuring.
    /// </summary>
    private void NoteEmptyInlineCbs(List<Item> items, float[] xs, float baseline, float lineA, float lineD)
    {
        if (_measuring)
            return;
        for (int i = 0; i < items.Count; i++)
        {
            Item item = items[i];
            if (item.Kind != ItemKind.Absolute)
                continue;
            InlineDeco? deco = item.Deco;
            if (deco == null)
                continue;
            if (_inlineCbIndex == null || !_inlineCbIndex.TryGetValue(deco.Element, out InlineCb? cb) || !cb.Placed)
            {
                ComputedStyle s = deco.Style;
                s.Font.LineMetrics(s.TextSize, out float ascent, out float descent);
                float top = ascent + s.PaddingTop.Resolve(0f, 0f) + s.BorderTop;
                float bottom = descent + s.PaddingBottom.Resolve(0f, 0f) + s.BorderBottom;
                NoteInlineCb(deco.Element, baseline, xs[i] + item.RelX, baseline + TextShift(s, lineA, lineD) - top + item.RelY, 0f, top + bottom);
            }
        }
    }

    /// <summary>
    /// Fills _decoRuns with nested runs of items sharing an inline decoration, and reports whether
    /// any run was found. open is a stack of still-open decorations, outermost at the bottom.
    /// Markers, floats and items with the current decoration are skipped. An item without a
    /// decoration closes every open run.
    /// </summary>
    private bool FindDecoRuns(List<Item> items)
    {
        List<DecoRun> runs = _decoRuns;
        List<(InlineDeco Deco, int Start)> open = _openDecos;
        runs.Clear();
        open.Clear();
        InlineDeco? current = null;
        for (int i = 0; i < items.Count; i++)
        {
            Item item = items[i];
            if (item.IsMarker || item.Kind == ItemKind.Float || ReferenceEquals(item.Deco, current))
                continue;
            InlineDeco? common = CommonDeco(current, item.Deco);
            // Closes every open decoration not shared with the new item. Its run ends at i.
            while (open.Count > 0 && !ReferenceEquals(open[open.Count - 1].Deco, common))
            {
                runs.Add(new DecoRun(open[open.Count - 1].Deco, open[open.Count - 1].Start, i));
                open.RemoveAt(open.Count - 1);
            }
            int depth = open.Count;
            for (InlineDeco? d = item.Deco; d != null && !ReferenceEquals(d, common); d = d.Parent)
                open.Add((d, i));
            // The chain was pushed innermost first, so it is reversed to keep outer decorations
            // below inner ones.
            open.Reverse(depth, open.Count - depth);
            current = item.Deco;
        }
        // Runs still open at the end of the line close at items.Count, innermost first.
        for (int k = open.Count - 1; k >= 0; k--)
            runs.Add(new DecoRun(open[k].Deco, open[k].Start, items.Count));
        open.Clear();
        return runs.Count > 0;
    }

    /// <summary>
    /// Climbs the deeper chain (a on ties) until both refer to the same element, then returns a's
    /// node, or null if either runs out.
    /// </summary>
    private static InlineDeco? CommonDeco(InlineDeco? a, InlineDeco? b)
    {
        while (a != null && b != null && !ReferenceEquals(a.Element, b.Element))
        {
            if (a.Depth >= b.Depth)
                a = a.Parent;
            else
                b = b.Parent;
        }
        if (a == null || b == null)
            return null;
        return a;
    }

    private void NoteFragmentText(int first, int textFrom)
    {
        // Records the text op range from textFrom to the current op count on each fragment from
        // first onward. The span writes into the list in place.
        Span<InlineFragment> fragments = CollectionsMarshal.AsSpan(_inlineFragments);
        for (int i = first; i < fragments.Length; i++)
        {
            fragments[i].TextFrom = textFrom;
            fragments[i].TextTo = _ops.Count;
        }
    }

    /// <summary>
    /// Paints fragments in two passes. The first totals width and count per element by reference
    /// identity. The second paints each fragment with the width already painted before it and,
    /// after an element's last fragment, may add one merged outline.
    /// </summary>
    private void PaintInlineFragments(List<InlineFragment> fragments)
    {
        var progress = new Dictionary<Element, FragmentProgress>(ReferenceEqualityComparer.Instance);
        foreach (InlineFragment fragment in fragments)
        {
            // Accessing the entry by ref makes the updates land in the dictionary itself.
            ref FragmentProgress p = ref CollectionsMarshal.GetValueRefOrAddDefault(progress, fragment.Deco.Element, out _);
            p.Total += fragment.W;
            p.Count++;
        }
        foreach (InlineFragment fragment in fragments)
        {
            ref FragmentProgress p = ref CollectionsMarshal.GetValueRefOrNullRef(progress, fragment.Deco.Element);
            PaintInlineFragment(in fragment, in p);
            p.Before += fragment.W;
            p.Seen++;
            if (p.Seen == p.Count && MergesOutline(fragment.Deco.Style, in p))
                PaintMergedOutline(fragments, in fragment);
        }
    }

    private static bool MergesOutline(ComputedStyle s, in FragmentProgress p)
    {
        // Merging applies only when an outline style is set and the element has between 2 and
        // BoxPainter.MaxMergedOutlineFragments fragments.
        if (s.OutlineStyle != default)
            return p.Count > 1 && p.Count <= BoxPainter.MaxMergedOutlineFragments;
        return false;
    }

    /// <summary>
    /// Skipped for invisible elements or once the paint work budget is used up. The element's
    /// non-empty fragments become rectangles, with corner radii taken from the first one. Their
    /// count is added to the budget, and the outline is painted into the last fragment's group.
    /// </summary>
    private void PaintMergedOutline(List<InlineFragment> fragments, in InlineFragment last)
    {
        ComputedStyle s = last.Deco.Style;
        if (!s.Visible || _inlinePaintWork >= MaxInlinePaintWork)
            return;
        var rects = new List<(float, float, float, float)>();
        CornerRadii? radii = null;
        foreach (InlineFragment fragment in fragments)
        {
            if (ReferenceEquals(fragment.Deco.Element, last.Deco.Element) && fragment.W > 0f && fragment.H > 0f)
            {
                rects.Add((fragment.X, fragment.Y, fragment.W, fragment.H));
                if (!radii.HasValue)
                    radii = BoxPainter.Radii(s, fragment.W, fragment.H);
            }
        }
        _inlinePaintWork += rects.Count;
        BoxPainter.PaintMergedOutline(last.Group, s, CollectionsMarshal.AsSpan(rects), radii);
    }
}
