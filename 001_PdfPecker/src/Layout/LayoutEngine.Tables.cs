/*
 * Lays out tables for the layout engine. TableGeometry resolves the frame, the margins and the
 * absolute x-position of every column edge. LayoutTable uses that geometry to place captions, add
 * a group op for the table's own background and border, and walk the rows through LayoutRow,
 * running the whole walk again from the next page when a row asks to move the table. LayoutRow
 * lays the cells, decides whether the row moves to the next page, and repeats footer and header
 * rows around each break. RowExtras, FootReserve and KeptRunHeight lay rows inside Capture with
 * _measuringRows raised, and while it is raised the measuring, keeping and footer-reserve steps
 * switch themselves off; the TableModel fields they fill are reset once the table is done.
 */
using System;
using System.Collections.Generic;
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Rendering;

namespace PdfPecker.Layout;

/// <summary>
/// Tables.
/// </summary>
internal sealed partial class LayoutEngine
{
    /// <summary>
    /// 'fixed' reads the first row: specified widths as they stand (a percentage of the table's own
    /// width, known now), the rest sharing what's left.
    /// </summary>
    static float[] FixedColumns(TableModel m, float avail)
    {
        // A negative width is clamped to zero, so percentage columns never come out negative.
        int n = m.ColCount; var w = new float[n]; var set = new bool[n]; avail = Math.Max(avail, 0);
        for (int c = 0; c < n; c++)
        {
            // Column specs come first, and a percentage spec beats a fixed one: 25% of 400 gives
            // 100. Columns set here can't be changed by first-row cells.
            if (m.ColSpecPct[c] >= 0) { w[c] = m.ColSpecPct[c] * avail / 100; set[c] = true; }
            else if (m.ColSpecFixed[c] >= 0) { w[c] = m.ColSpecFixed[c]; set[c] = true; }
        }
        // A cell's percentage wins over its fixed width, and a negative value means neither was
        // given. A spanning cell is split evenly, but only when none of its columns is already
        // set: width 120 over two columns gives 60 each. b is clamped to n, so a span reaching
        // past the grid stays in range.
        if (m.Rows.Count > 0) foreach (var cell in m.Rows[0].Cells)
        {
            float cw = cell.PercentWidth >= 0 ? cell.PercentWidth * avail / 100 : cell.FixedWidth;
            if (cw < 0) continue;
            int a = cell.Col, b = Math.Min(n, cell.Col + cell.ColSpan); bool free = true;
            for (int c = a; c < b; c++) free &= !set[c];
            if (free) for (int c = a; c < b; c++) { w[c] = cw / (b - a); set[c] = true; }
        }
        // Unset columns share what is left equally, never below zero: avail 500 with 200 used and
        // 2 free columns gives 150 each. When every column is set and room remains, it is added in
        // proportion to the widths, or evenly if they are all zero. When they overflow, the widths
        // are kept as they are.
        float used = 0; int free2 = 0;
        for (int c = 0; c < n; c++) if (set[c]) used += w[c]; else free2++;
        float left = avail - used;
        if (free2 > 0) { for (int c = 0; c < n; c++) if (!set[c]) w[c] = Math.Max(0, left / free2); }
        else if (left > 0 && n > 0) { for (int c = 0; c < n; c++) w[c] += used > 0 ? left * w[c] / used : left / n; }
        return w;
    }

    // x,y,availW are the containing block's; the bottom, past any captions below, is returned.
    // pages!=null gives each kind of page its own columns, computed at that page's width.
    float LayoutTable(Element table, float x, float y, float availW, PageBox pages = null)
    {
        var s = table.Style;
        // Both probes are cleared so caption and cell layout can't pick them up. The child probe
        // is handed on only as the row probe (see below). The outer row probe is put back at the
        // end.
        var probe = _childProbe; _childProbe = null;
        var rowProbe = _rowProbe; _rowProbe = null;
        // Anchors mark the table's top. They are set again after a table move.
        if (table.Id != null) SetAnchor(table.Id, y);
        if (table.LayoutKey != null) SetAnchor(table.LayoutKey, y);

        TableModel m = GetTableModel(table);
        bool collapse = s.BorderCollapse;
        // Collapsed borders use no border spacing.
        float hs = collapse ? 0 : s.BorderSpacingH, vs = collapse ? 0 : s.BorderSpacingV;
        var (outX, boxW, framV, framH, frame, colX, widths) = TableGeometry(table, m, x, availW);
        // Percentage heights resolve against this basis. _cbHeight is cleared so the cells don't
        // resolve against the outer containing block; it is restored after the rows.
        float? basis = HeightBasis(table);
        CbHeights? savedCb = _cbHeight; _cbHeight = null;

        m.Rtl = s.Rtl;

        TableColumns[] pageCols = null;
        PageBox pageOuter = null;
        // Columns are computed for each of the three page kinds at that kind's width. If the outer
        // box doesn't vary, pageCols is dropped and every row uses colX and widths.
        if (pages != null)
        {
            pageCols = new TableColumns[3];
            pageOuter = new PageBox();
            for (int i = 0; i < 3; i++)
            {
                var (px, pw, _, _, _, pcx, ppW) = TableGeometry(table, m, pages.X[i], pages.W[i]);
                pageCols[i] = new TableColumns(pcx, ppW);
                pageOuter.BX[i] = pageOuter.X[i] = px;
                pageOuter.BW[i] = pageOuter.W[i] = pw;
                pageOuter.AW[i] = pages.W[i];
            }
            if (!pageOuter.Varies) pageCols = null;
        }
        int start = _ops.Count;
        float y0 = y;
        // Moving the whole table needs shallow nesting or a grid that isn't a ColumnGrid,
        // pagination, and a table that doesn't already start at a page top.
        bool mayMove = _tableDepth < 8 || _grid is not ColumnGrid;
        m.MayMoveTable = mayMove && _paginate && !AtPageTop(y0);
        _tableDepth++;

        float top, rowTop;
        float? tableH;
        GroupOp group;
        // Normally runs once. When a row sets TableMove, everything laid is truncated and the walk
        // runs again. MayMoveTable is then false, so TableMove can't be set a second time and the
        // loop ends.
        while (true)
        {
            // Captions above it; ones below are laid once the height is known.
            foreach (var c in m.Captions) if (!c.Style.CaptionBottom) y = LayoutCaption(c, outX, y, boxW);

            top = y;
            // The group is added before any row, so the table's background and border paint behind
            // the cells even though they are filled in only after the height is known.
            group = new GroupOp { Reach = outX + boxW };      // Background and border go behind its cells.
            _ops.Add(group);
            // Rows start below the top frame, plus one spacing only when there are rows.
            rowTop = y + framV + (m.Rows.Count > 0 ? vs : 0);

            m.RowExtra = null;
            // Extra row height is only shared out for a table with a style height, outside
            // measurement, within the nesting limit and when a second layout is allowed. The space
            // for the rows excludes the frame and the one leading spacing.
            tableH = TableHeight(s, boxW, frame, framV + framH, basis);
            m.DefiniteHeight = HeightOf(s.Height, basis).HasValue;
            if (tableH is float specH && m.Rows.Count > 0 && _measuringRows == 0 && _tableDepth <= MaxMeasuredTableNesting && MayLayOutAgain)
                m.RowExtra = RowExtras(m, specH - framV - framH - vs, colX, widths, hs, vs, collapse);
            // The footer height is measured once, before the rows are walked.
            m.FootReserve = FootReserve(m, rowTop, colX, widths, hs, vs, collapse);
            // The row probe goes to the rows only when no caption and no column notes come before
            // them.
            _rowProbe = m.Captions.Count == 0 && _columnNotes == null ? probe : null;
            m.TableMove = null;
            m.Breaks.Clear();
            for (int i = 0; i < m.Rows.Count; i++)
            {
                // keepWith is the height of the rows kept with this one. It is measured only at
                // the first row of such a run.
                float keepWith = mayMove && StartsKeptRun(m, i)
                    ? KeptRunHeight(m, i, rowTop, colX, widths, hs, vs, collapse) : 0;
                rowTop = LayoutRow(m, i, rowTop, colX, widths, hs, vs, collapse, mayMove, pageCols, keepWith) + vs;
                // The walk stops early once the probe is done or a row asked to move the table.
                if (probe is { Done: true } || m.TableMove.HasValue) break;
            }
            // A row asked to move the whole table: it is laid again from the next page.
            if (m.TableMove is not float move) break;
            // The captions, the group and all rows of this pass are discarded before the walk
            // starts again on the next page.
            Truncate(start);
            m.MayMoveTable = false;
            _columnNotes?.Break(PageOf(y0), y0, move, false);
            y = NextPage(y0);
            if (table.Id != null) SetAnchor(table.Id, y);
            if (table.LayoutKey != null) SetAnchor(table.LayoutKey, y);
        }
        // Per-table state is reset so an enclosing or later table doesn't inherit it.
        _tableDepth--;
        m.MayMoveTable = false;
        _rowProbe = rowProbe;
        m.RowExtra = null;
        m.FootReserve = 0;
        m.DefiniteHeight = false;
        _cbHeight = savedCb;

        float bottom = rowTop + framH;
        // The box is at least the height the style asks for: rows ending 120 below the top with a
        // height of 200 give a bottom of top + 200.
        if (tableH is float h && bottom - top < h) bottom = top + h;
        float lastBottom = bottom;
        // Captions below go after the box. Their bottom is returned, while the recorded box stops
        // at the table's border.
        foreach (var c in m.Captions) if (c.Style.CaptionBottom) lastBottom = LayoutCaption(c, outX, lastBottom, boxW);

        int sides = collapse && m.Rows.Count > 0 ? m.WholeTableSides : 15;
        // Collapsed tables broken across pages are painted piece by piece. Tables whose outer box
        // differs between the page kinds they span are painted per page. Otherwise one box is
        // painted into the group.
        if (collapse && m.Breaks.Count > 0)
            PaintTablePages(group, s, m, pageCols != null ? pageOuter : null,
                outX, boxW, availW, top, bottom, framH, sides);
        else if (pageCols != null && !SameOnPages(pageOuter, top, bottom))
            PaintOnPages(group, s, pageOuter, top, bottom,
                sides, collapse, null);
        else BoxPainter.Paint(group, s, outX, top, boxW, bottom - top, _images, availW, sides, collapse);
        // Breaks are only needed for the painting above.
        m.Breaks.Clear();

        // The table's outer box is recorded as the last laid box.
        _lastBoxRight = outX + boxW; _lastBoxX = outX; _lastBoxTop = top; _lastBoxW = boxW; _lastBoxH = bottom - top;
        return lastBottom;
    }

    float LayoutCaption(Element caption, float x, float y, float boxW)
    {
        var cs = caption.Style;
        // Caption margins resolve against the table's box width: 5% of 400 gives 20.
        return LayoutBlockBox(caption, x, y + cs.MarginTop.Resolve(boxW), boxW, false) + cs.MarginBottom.Resolve(boxW);
    }

    // colX/widths are absolute.
    (float X, float W, float FramV, float FramH, float Frame, float[] ColX, float[] Widths)
        TableGeometry(Element table, TableModel m, float x, float availW)
    {
        var s = table.Style;
        bool collapse = s.BorderCollapse;
        float hs = collapse ? 0 : s.BorderSpacingH;
        float ml = s.MarginLeft.Resolve(availW), mr = s.MarginRight.Resolve(availW);

        // Geometry the row x-coordinates depend on, so computed it has to be up front; layout is
        // elsewhere. Collapsed, each edge of the frame is half its outer border.
        float fl, fr, framV, framH;
        // Separated borders: each frame edge is the border plus padding. Collapsed: it is half the
        // outer collapsed border, so a 4 wide border gives 2.
        if (!collapse)
        {
            fl = s.BorderLeft + s.PaddingLeft.Resolve(availW);
            fr = s.BorderRight + s.PaddingRight.Resolve(availW);
            framV = s.BorderTop + s.PaddingTop.Resolve(availW);
            framH = s.BorderBottom + s.PaddingBottom.Resolve(availW);
        }
        else
        {
            var (cT, cB, cL, cR) = CollapsedOuterBorders(m, s);
            fl = cL / 2;
            fr = cR / 2;
            framV = cT / 2;
            framH = cB / 2;
        }
        int colCount = m.ColCount;
        // n columns have n + 1 gaps: 3 columns with spacing 2 take 8.
        float hsum = colCount > 0 ? (colCount + 1) * hs : 0;
        bool fixedW = !s.Width.IsAuto;
        float frame = fl + fr, vframe = framV + framH;
        // With an aspect ratio but no width, a known height gives the width; otherwise the ratio
        // limits it.
        float narrow = -1, maxW = float.PositiveInfinity;
        // An auto-width table with an aspect ratio takes its width from a known height, never
        // below its minimum. Without a height the ratio caps the width, or fixes it at the low
        // limit when the content's maximum fits within it.
        if (!fixedW && s.AspectRatio > 0)
        {
            var (min, max) = Intrinsic(table);
            if (ClampedHeight(s, null) is float hw) narrow = Math.Max(RatioWidth(s, hw, frame, vframe) + frame, min);
            else
            {
                var (lo, hi) = TransferredWidthLimits(s, frame, vframe, null);
                maxW = Math.Max(hi + frame, min);
                if (lo > 0 && max <= lo + frame + 0.01f) narrow = lo + frame;
            }
        }
        // The room for the columns: the table's own width, or the containing block's, less the
        // spacing and frame.
        float contribW;
        if (fixedW || narrow >= 0)
        {
            // A content-box width gets the frame added so sw is the border box. Width 300, frame
            // 10 and hsum 8 give sw 310 and 292 for the columns. A width taken from the ratio then
            // counts as fixed.
            float sw = narrow; if (fixedW) { sw = s.Width.Resolve(availW); if (!s.BorderBox) sw += frame; }
            contribW = sw - frame - hsum; fixedW = true;
        }
        else contribW = Math.Min(availW - ml - mr, maxW) - frame - hsum;
        if (!s.MaxWidth.IsAuto) contribW = Math.Min(contribW, s.MaxWidth.Resolve(availW) - fl - fr - hsum);
        bool haveWidth = fixedW;
        // Percentage columns in an auto table cap the room at the columns' maximum width and count
        // it as a known width.
        if (!fixedW && HasPercentColumn(m)) { contribW = Math.Min(contribW, ColumnsMaxWidth(m)); haveWidth = true; }
        // The fixed algorithm is used only when the width is set and table-layout is fixed.
        float[] ws = fixedW && s.TableLayoutFixed ? FixedColumns(m, contribW) : AllocateColumns(m, contribW, haveWidth);
        float tableW = hsum; foreach (float w in ws) tableW += w;
        // A caption wider than the grid widens it.
        if (m.Captions.Count > 0 && (!fixedW || !s.TableLayoutFixed))
        {
            float capW = 0;
            foreach (var c in m.Captions) capW = Math.Max(capW, Intrinsic(c).Item1 + FixedHorizontalMargins(c.Style));
            if (capW > tableW + frame + 0.01f && colCount > 0)
            {
                ws = AllocateColumns(m, capW - frame - hsum, true);
                tableW = hsum; foreach (float w in ws) tableW += w;
            }
        }
        // A table without columns keeps the width it was given.
        if (colCount == 0 && fixedW) tableW = Math.Max(tableW, contribW);
        float outW = tableW + fl + fr;

        // Both margins auto centre the table, and neither margin goes below zero. A left auto
        // margin pushes it right. An in-flow table with a right-to-left parent also goes right.
        // Otherwise an in-flow table may be shifted by LegacyBlockShift.
        if (s.MarginLeft.IsAuto && s.MarginRight.IsAuto) ml = Math.Max(0, (availW - outW) / 2);
        else if (s.MarginLeft.IsAuto) ml = Math.Max(0, availW - outW - mr);
        // In a right-to-left parent an in-flow table sits at the right.
        else if (table.Parent?.Style is { Rtl: true } && !s.Floated && !s.OutOfFlow) ml = Math.Max(0, availW - outW - mr);
        else if (!s.Floated && !s.OutOfFlow) ml += LegacyBlockShift(table, availW - outW - ml - mr);
        float outX = x + ml;
        float startX = outX + fl + hs;
        // colX has one entry more than the columns, the last being the right edge past the final
        // spacing. startX 10, widths 100 and 50, spacing 2 give 10, 112, 164.
        var colX = new float[colCount + 1]; float at = startX;
        for (int c = 0; c < colCount; c++) { colX[c] = at; at += ws[c] + hs; }
        colX[colCount] = at;
        return (outX, outW, framV, framH, frame, colX, ws);
    }

    // Top and bottom are the widest collapsed borders of the first and last rows; the sides are
    // those of the first row's edge cells, swapped right to left.
    static (float T, float B, float L, float R) CollapsedOuterBorders(TableModel m, ComputedStyle s)
    {
        // With no rows the table's own style borders are used.
        if (m.Rows.Count == 0) return (s.BorderTop, s.BorderBottom, s.BorderLeft, s.BorderRight);
        float t = 0, b = 0, l = 0, r = 0;
        foreach (var cell in m.Rows[0].Cells)
        {
            t = Math.Max(t, cell.CollapsedT);
            // A cell counts as first at column 0 and as last when its span reaches ColCount. Right
            // to left, the first cell gives the right edge.
            bool first = cell.Col == 0, last = cell.Col + cell.ColSpan >= m.ColCount;
            if (m.Rtl ? last : first) l = Math.Max(l, cell.CollapsedL);
            if (m.Rtl ? first : last) r = Math.Max(r, cell.CollapsedR);
        }
        // The bottom comes from the cells ending in the last row, so cells spanning into it from
        // above count too.
        foreach (var cell in m.Rows[m.Rows.Count - 1].Ending) b = Math.Max(b, cell.CollapsedB);
        return (t, b, l, r);
    }

    // The border-box height the style asks for, if any: height or aspect ratio, clamped by
    // max-height and min-height.
    static float? TableHeight(ComputedStyle s, float boxW, float frameH, float frameV, float? cbH)
    {
        // For a content-box table the vertical frame is added, so the result is always a
        // border-box height.
        float extra = s.BorderBox ? 0 : frameV;
        float? height = null;
        if (HeightOf(s.Height, cbH) is float specified) height = specified + extra;
        else if (s.AspectRatio > 0)
        {
            float inner = Math.Max(0, boxW - frameH);
            // With the ratio on the border box the whole width is divided. On the content box the
            // width frame comes off the width before dividing, and the height frame is added back.
            height = RatioOnBorderBox(s) ? boxW / s.AspectRatio : inner / s.AspectRatio + frameV;
        }
        // max-height clamps only an existing height. min-height applies even without one, starting
        // from zero.
        if (height is float hv && HeightOf(s.MaxHeight, cbH) is float max) height = Math.Min(hv, max + extra);
        if (MinHeightOf(s, cbH) is float min && min > 0) height = Math.Max(height.GetValueOrDefault(), min + extra);
        return height;
    }

    /// <summary>
    /// For a table whose height is specified: what is left over past its rows, shared among them
    /// in proportion to their measured heights. null when nothing is left over.
    /// </summary>
    float[] RowExtras(TableModel m, float available, float[] colX, float[] widths, float hs, float vs, bool collapse)
    {
        var heights = new float[m.Rows.Count];
        // Every row is laid from y 0 with _measuringRows raised, and each row's own height is
        // kept. The lambda returns the rows' total height plus the spacing after each row.
        var measured = Capture(() =>
        {
            _measuringRows++;
            float y = 0;
            for (int j = 0; j < m.Rows.Count; j++)
            {
                float rowBottom = LayoutRow(m, j, y, colX, widths, hs, vs, collapse, false);
                heights[j] = rowBottom - y;
                y = rowBottom + vs;
            }
            _measuringRows--;
            return y;
        }, false, null);
        float extra = available - measured.Height;
        // Below the tolerance nothing is shared.
        if (extra <= 0.01f) return null;
        float sum = 0;
        foreach (float h in heights) sum += h;
        var shares = new float[heights.Length];
        for (int i = 0; i < heights.Length; i++)
            shares[i] = sum > 0.01f ? extra * heights[i] / sum : extra / heights.Length;
        return shares;
    }

    // Room kept at the bottom of each page for the repeated footer; none when it would take more
    // than half a page.
    float FootReserve(TableModel m, float top, float[] colX, float[] widths, float hs, float vs, bool collapse)
    {
        // No reserve when not paginating, while measuring, without footer rows, or when no body
        // row lies between header and footer.
        if (!_paginate || _measuringRows > 0 || m.FootCount == 0 || m.Rows.Count <= m.HeadCount + m.FootCount) return 0;
        var foot = Capture(() =>
        {
            _measuringRows++;
            float y = 0;
            for (int r = m.Rows.Count - m.FootCount; r < m.Rows.Count; r++)
                y = LayoutRow(m, r, y, colX, widths, hs, vs, collapse, false) + vs;
            _measuringRows--;
            return y;
        }, false, null);
        // Negated so that a NaN height also gives no reserve. A 450 footer on an 800 page is over
        // half and reserves nothing.
        if (!(foot.Height <= _grid.Height(PageOf(top)) / 2)) return 0;
        return foot.Height;
    }

    static bool KeepsWithNext(TableModel m, int r)
    {
        // Header rows never keep, and neither does the last body row, whose next row is a footer
        // or nothing. Otherwise a row keeps with the next through break-after or break-before
        // avoidance, or through a shared group that avoids breaking inside.
        if (r < m.HeadCount || r + 1 >= m.Rows.Count - m.FootCount) return false;
        var row = m.Rows[r]; var next = m.Rows[r + 1];
        return row.Tr.Style.AvoidBreakAfter || next.Tr.Style.AvoidBreakBefore
            || row.Group != null && ReferenceEquals(row.Group, next.Group) && row.Group.Style.AvoidBreakInside;
    }

    bool ForcedBreakBefore(TableModel m, int r)
    {
        static bool Breaks(ComputedStyle s, bool before, bool columns) =>
            columns ? (before ? s.ColumnBreakBefore : s.ColumnBreakAfter)
                    : (before ? s.PageBreakBefore : s.PageBreakAfter);

        // There is never a forced break before the first body row, a header row or a footer row.
        // Inside a ColumnGrid the column break properties are read instead of the page ones.
        if (!_paginate || r <= m.HeadCount || r >= m.Rows.Count - m.FootCount) return false;
        bool columns = _grid is ColumnGrid;
        var row = m.Rows[r]; var prev = m.Rows[r - 1];
        if (Breaks(row.Tr.Style, true, columns) || Breaks(prev.Tr.Style, false, columns)) return true;
        // Group break properties count only where the row starts a new group.
        if (ReferenceEquals(prev.Group, row.Group)) return false;
        var groupStyle = row.Group?.Style;
        if (groupStyle != null && Breaks(groupStyle, true, columns)) return true;
        var prevGroupStyle = prev.Group?.Style;
        return prevGroupStyle != null && Breaks(prevGroupStyle, false, columns);
    }

    /// <summary>
    /// True only at the first row of a run, so each run is measured once.
    /// </summary>
    bool StartsKeptRun(TableModel m, int r) =>
        _paginate && _measuringRows == 0 && MayLayOutAgain && KeepsWithNext(m, r) && (r == 0 || !KeepsWithNext(m, r - 1));

    // Height of the rows kept with row r, measured until they pass a page.
    float KeptRunHeight(TableModel m, int r, float top, float[] colX, float[] widths, float hs, float vs, bool collapse)
    {
        // Rows are measured from 0 and stop once the run passes the next page's height, since a
        // longer run can't be kept anyway.
        float limit = _grid.Height(PageOf(top) + 1);
        return Capture(() =>
        {
            _measuringRows++;
            float h = 0;
            for (int i = r + 1; i < m.Rows.Count && KeepsWithNext(m, i - 1) && h <= limit; i++)
                h = LayoutRow(m, i, h + vs, colX, widths, hs, vs, collapse, false);
            _measuringRows--;
            return h;
        }, false, null).Height;
    }

    float LayoutRow(TableModel m, int r, float rowTop, float[] colX, float[] widths, float hs, float vs, bool collapse,
        bool allowMove, TableColumns[] pageColumns = null, float keepWith = 0)
    {
        var row = m.Rows[r];
        int start = _ops.Count;
        float bottom = 0;
        GroupOp group = null;
        bool mayBreakInside = true;
        // Normally the outer loop runs once. When the row must be split, LayoutSplitRow is tried.
        // If it returns NaN, the row is laid again with breaking inside ruled out.
        while (true)
        {
            // At most two attempts. Moving and repeating the header both need attempt 0, so the
            // second attempt always leaves the loop.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The columns are those of the page kind the row starts on. They are read again
                // after rowTop moves to a new page.
                if (pageColumns != null) (colX, widths) = pageColumns[PageBox.Kind(PageOf(rowTop))];
                group = new GroupOp();
                _ops.Add(group);
                // Percentage heights in the row: laid once to learn its height, then again against it.
                bool remeasure = _measuringRows == 0 && _tableDepth <= MaxMeasuredTableNesting && MayLayOutAgain && PercentCells(m, row);
                // In the first pass of a row with percentage heights, the probe is dropped and
                // measuring is raised, so nested layout skips its own measuring steps.
                if (remeasure) { _rowProbe = null; _measuringRows++; }
                foreach (var cell in row.Cells)
                {
                    var probe = _rowProbe;
                    LayoutCell(cell, rowTop, colX, widths, hs, collapse, m.Rtl, null, probe);
                    if (probe == null) continue;
                    // The probe stops once the first content lands past its kept page, and is
                    // cleared so later cells don't see it. When it is done, the row returns at
                    // once with its ops kept.
                    if (!probe.Stopped && this.FirstContent(probe) is { } first)
                    {
                        probe.Stopped = PageOf(first.Item2) > probe.KeepPage;
                        probe.Answered = !probe.Stopped && probe.StopsOnceAnswered;
                        _rowProbe = null;
                    }
                    if (probe.Done) return rowTop;
                }
                if (remeasure) _measuringRows--;
                float height = RowHeight(m, r, true);
                if (remeasure)
                {
                    // The measured ops are discarded. Single-row definite cells are laid again
                    // against the measured height. The height can only grow.
                    Truncate(start);
                    group = new GroupOp();
                    _ops.Add(group);
                    foreach (var cell in row.Cells)
                        LayoutCell(cell, rowTop, colX, widths, hs, collapse, m.Rtl,
                            cell.RowSpan == 1 && IsDefiniteCell(m, cell) ? height : (float?)null, null);
                    height = Math.Max(height, RowHeight(m, r, false));
                }
                bottom = rowTop + height;
                // While a row is being split, a bottom that is only cell padding past the content
                // is pulled back to the content or to PastSplitRowRoom's result.
                if (_splitRow.HasValue)
                {
                    float contentBottom = rowTop;
                    foreach (var cell in row.Cells)
                        if (cell.RowSpan == 1) contentBottom = Math.Max(contentBottom, cell.Top + cell.ContentH);
                    if (bottom > contentBottom + 0.01f) bottom = Math.Max(contentBottom, PastSplitRowRoom(rowTop, bottom));
                }
                // Cells spanning rows that end here stretch the row to the height they still need.
                foreach (var cell in row.Ending) bottom = Math.Max(bottom, cell.Top + cell.NeededH);

                // The footer reserve applies only to body rows.
                float reserve = r >= m.HeadCount && r < m.Rows.Count - m.FootCount ? m.FootReserve : 0;
                float keptBottom = bottom + keepWith;
                bool mayMove = allowMove && attempt == 0 && !AtPageTop(rowTop);
                // A row moves on a forced break. It also moves when it crosses the page (reserve
                // included), fits on the next page and may not break inside. It moves too when its
                // kept run crosses the page.
                bool move = mayMove && ForcedBreakBefore(m, r)
                    || mayMove && MayLayOutAgain
                       && (CrossesPage(rowTop, bottom + reserve) && bottom - rowTop <= _grid.Height(PageOf(rowTop) + 1)
                               && (!mayBreakInside || !BreaksInside(m, r, rowTop, reserve, collapse))
                           || keepWith > 0 && CrossesPage(rowTop, keptBottom + reserve));
                // When only the kept run crosses, bottom becomes the run's bottom, so the move and
                // the column notes measure the whole run.
                if (move && !CrossesPage(rowTop, bottom + reserve)) bottom = keptBottom;
                // A body row at the top of a later page gets the header above it.
                bool repeatHead = !move && allowMove && attempt == 0 && r > m.HeadCount && m.HeadCount > 0
                    && PageOf(rowTop) > 0 && AtPageTop(rowTop);
                if (!move && !repeatHead) break;

                _rowProbe = null;
                Truncate(start);
                // The first body row moving, when the table may move, moves the whole table.
                // TableMove is how far the row and the reserve reach past the page's flow end.
                if (move && r == m.HeadCount && m.MayMoveTable)
                {
                    m.TableMove = bottom + reserve - FlowEnd(PageOf(rowTop));
                    return rowTop;
                }
                TableBreak? pending = null;
                if (move)
                {
                    // The row goes to the next page: the footer is repeated above the break.
                    _columnNotes?.Break(PageOf(rowTop), rowTop, bottom - FlowEnd(PageOf(rowTop)), false);
                    float breakAt = rowTop, footBottom = rowTop, edge = 0;
                    // The footer rows are laid at the break point. _repeatingFoot and
                    // _rowAboveFoot tell nested layout which table and row it is repeating under.
                    // Repeated copies are untagged.
                    if (reserve > 0)
                    {
                        float y = rowTop;
                        int footOps = _ops.Count;
                        var outerFoot = _repeatingFoot;
                        _repeatingFoot = m;
                        _rowAboveFoot = r - 1;
                        for (int i = m.Rows.Count - m.FootCount; i < m.Rows.Count; i++)
                            y = LayoutRow(m, i, y, colX, widths, hs, vs, collapse, false, pageColumns) + vs;
                        _repeatingFoot = outerFoot;
                        if (Tags != null) Untag(_ops, footOps);
                        footBottom = y - vs;
                    }
                    else if (collapse && _measuringRows == 0) edge = PaintBreakEdge(m, r, rowTop, colX, widths);
                    rowTop = NextPage(rowTop);
                    if (collapse && _measuringRows == 0)
                        pending = new TableBreak(breakAt, footBottom, edge, reserve > 0, rowTop, rowTop);
                }
                else _columnNotes?.Exact(PageOf(rowTop), rowTop, bottom - rowTop, _grid);
                // Body and footer rows get the header repeated above them on the new page.
                if (r >= m.HeadCount)
                {
                    float headTop = rowTop;
                    int headOps = _ops.Count;
                    for (int hr = 0; hr < m.HeadCount; hr++)
                        rowTop = LayoutRow(m, hr, rowTop, colX, widths, hs, vs, collapse, false, pageColumns) + vs;
                    if (Tags != null) Untag(_ops, headOps);
                    // A header taller than half a page is not repeated.
                    if (rowTop - headTop > _grid.Height(PageOf(headTop)) / 2) { Truncate(headOps); rowTop = headTop; }
                }
                if (pending is TableBreak tb) m.Breaks.Add(tb with { Resume = rowTop });
            }
            // Moved rows and rows laid while measuring skip splitting.
            if (!allowMove || !RepeatsAroundSplit(m, r, rowTop, bottom)) break;
            Truncate(start);
            // A split may fall back to moving only when breaking inside is still allowed, the row
            // doesn't start a page and it fits on the next page.
            bool fitsNext = mayBreakInside && !AtPageTop(rowTop) && bottom - rowTop <= _grid.Height(PageOf(rowTop) + 1);
            float split = LayoutSplitRow(m, r, rowTop, bottom, colX, widths, hs, vs, collapse, pageColumns, fitsNext);
            if (!float.IsNaN(split)) return split;
            mayBreakInside = false;
        }
        // Cells ending here are finished against the row's final bottom.
        foreach (var cell in row.Ending) FinishCell(m, cell, bottom, collapse);
        if (row.Cells.Count + row.Ending.Count > 0)
        {
            // Backgrounds go into the row group, which sits before the cells' ops, in this order:
            // column groups, then columns, then the row group, then the row itself.
            EarlierBorders under = collapse ? BordersUnder(m, r, rowTop) : null;
            if (m.ColGroupBackground != null) PaintColumns(m, m.ColGroupBackground, r, group, rowTop, bottom, colX, widths, hs, under);
            if (m.ColBackground != null) PaintColumns(m, m.ColBackground, r, group, rowTop, bottom, colX, widths, hs, under);
            var groupStyle = row.Group?.Style;
            if (groupStyle != null && CssColor.IsVisible(groupStyle.BackgroundColor))
                PaintRowBackground(m, groupStyle.BackgroundColor, group, rowTop, bottom, colX, widths, hs, under);
            var rowStyle = row.Tr.Style;
            if (CssColor.IsVisible(rowStyle.BackgroundColor))
                PaintRowBackground(m, rowStyle.BackgroundColor, group, rowTop, bottom, colX, widths, hs, under);
        }
        return bottom;
    }

    // Whether the row may break inside rather than move: every cell has content before the break.
    bool BreaksInside(TableModel m, int r, float rowTop, float reserve, bool collapse)
    {
        var row = m.Rows[r];
        // Break avoidance on the row or its group forbids breaking inside.
        if (row.Tr.Style.AvoidBreakInside || (row.Group?.Style.AvoidBreakInside ?? false)) return false;
        int page = PageOf(rowTop);
        float limit = FlowEnd(page) - reserve;
        // Any spanning cell, starting here or ending here, forbids it as well, and so does a cell
        // with no content before the limit.
        foreach (var cell in row.Cells)
            if (cell.RowSpan > 1 || !ContentBeforeBreak(cell, page, limit, collapse)) return false;
        foreach (var cell in row.Ending)
            if (cell.RowSpan > 1) return false;
        return true;
    }

    bool ContentBeforeBreak(CellModel cell, int page, float limit, bool collapse)
    {
        // A cell whose content fits above the limit is fine.
        if (cell.Top + cell.ContentH <= limit + 0.01f) return true;
        var s = cell.Td.Style;
        float below = s.PaddingBottom.Resolve(cell.W) + (collapse ? cell.CollapsedB / 2 : s.BorderBottom);
        // When only the bottom padding and border cross the limit, the row isn't broken inside.
        if (cell.Top + cell.ContentH - below <= limit + 0.01f) return false;
        // Otherwise the cell's first content box decides. It must lie on this page and end at or
        // above the limit. A cell with no content box allows the break.
        for (int i = cell.OpsStart; i < cell.OpsEnd && i < _ops.Count; i++)
        {
            if (FirstContentBox(_ops[i]) is { } box)
                return PageOf(box.Item1) == page && box.Item2 <= limit + 0.01f;
        }
        return true;
    }
}
