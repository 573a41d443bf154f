using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;
using PdfPecker.Text;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>The vertical extent of an op's first content: a <see cref="TextOp"/>'s line
    /// band down to a rough descender guess past its baseline, an <see cref="ImageOp"/>/<see cref="SvgOp"/>'s
    /// own box, or the first such extent inside a group.</summary>
    private static (float Top, float Bottom)? FirstContentBox(DrawOp op) => op switch
    {
        TextOp t => (t.LineTop, t.Baseline + (t.Baseline - t.LineTop) * 0.25f),
        ImageOp im => (im.Y, im.Y + im.H),
        SvgOp sv => (sv.Y, sv.Y + sv.H),
        GroupOp g => g.Ops.Select(FirstContentBox).FirstOrDefault(b => b is not null),
        _ => null,
    };

    /// <summary>Whether a body row that crosses a page is laid out with the table's
    /// head and foot repeated at its page breaks: only while paginating, outside
    /// row measurements, split rows and column grids, only for tables with a head
    /// or a foot, and only for rows without row-spanning cells.</summary>
    private bool RepeatsAroundSplit(TableModel m, int r, float rowTop, float rowBottom) =>
        _paginate && _measuringRows == 0 && _splitRow is null && _grid is not ColumnGrid && MayLayOutAgain &&
        r >= m.HeadCount && r < m.Rows.Count - m.FootCount &&
        (m.HeadCount > 0 || m.FootReserve != 0f) &&
        CrossesPage(rowTop, rowBottom + m.FootReserve) && !m.Rows[r].Cells.Any(c => c.RowSpan > 1) &&
        !m.Rows[r].Ending.Any(c => c.RowSpan > 1);

    /// <summary>Lays out a body row that crosses pages, repeating the table's foot and
    /// head at every page break inside it. When <paramref name="mayMove"/> is set and
    /// some cell does not start on the row's first page, the row is rolled back and
    /// <see cref="float.NaN"/> returned.</summary>
    private float LayoutSplitRow(TableModel m, int r, float rowTop, float firstBottom, float[] colX, float[] widths, float hs, float vs,
        bool collapse, TableColumns[] pageColumns, bool mayMove)
    {
        var startLen = _ops.Count;
        var page = PageOf(rowTop);
        var head = 0f;
        if (m.HeadCount > 0)
        {
            // The head is measured by laying it into a capture with the row-measuring depth
            // raised, so nothing is drawn and no nested row takes the split path; each head row
            // adds the vertical spacing after it.
            var c = Capture(() => { _measuringRows++; var b = 0f; for (var h = 0; h < m.HeadCount; h++) b = LayoutRow(m, h, b, colX, widths, hs, vs, collapse, false, null, 0f) + vs; _measuringRows--; return b; }, false, null);
            // Only heads up to half a page tall are repeated.
            if (c.Height <= _grid.Height(page + 1) / 2f) head = c.Height;
        }
        var foot = m.FootReserve;
        var firstBreak = m.Breaks.Count;

        // Collapsed borders need the breaks before the row is laid: one per page the
        // row may cross, with extra pages for the repeated head and foot.
        if (collapse)
        {
            // Page count the row's first layout spans: the half-point pull-back keeps a row ending
            // exactly on a page start from counting the next page. The estimate then adds pages
            // for the repeated head and foot, e.g. 3 pages crossed with head plus foot of 60 over
            // a smallest page of 500 gives ceil(180/500) = 1 extra page.
            var crossed = PageOf(firstBottom - 0.5f) - page + 1;
            var estimate = (int)Math.Ceiling(crossed * (head + foot) / Math.Max(1f, _grid.MinHeight));
            // Breaks go in before the row is laid because the collapsed borders of its cells are
            // cut at these breaks; too few breaks would leave a fragment unclipped on a later
            // page.
            for (int p = page, later = PageOf(firstBottom - 0.5f) + 1 + estimate; p < later; p++)
                m.Breaks.Add(SplitBreak(p, head, foot, vs));
        }
        var saved = _splitRow;
        // The split room is restored in the finally block so an exception inside the row cannot
        // leave later rows thinking they are inside a split row.
        _splitRow = new SplitRowRoom(page, head, foot);
        float rowBottom;
        try { rowBottom = LayoutRow(m, r, rowTop, colX, widths, hs, vs, collapse, false, pageColumns, 0f); }
        finally { _splitRow = saved; }
        // With moving allowed, a cell whose first content lands on a later page means the row
        // should start on a fresh page instead; everything drawn and every break added since entry
        // is removed so the caller can lay the row again.
        if (mayMove && !EveryCellStartsOn(m.Rows[r], page))
        {
            Truncate(startLen, false);
            if (collapse) m.Breaks.RemoveRange(firstBreak, m.Breaks.Count - firstBreak);
            return float.NaN;
        }

        // The half-point pull-back keeps a row whose bottom sits exactly on a page boundary on the
        // page above.
        var lastPage = PageOf(rowBottom - 0.5f);

        // Drop the estimated breaks past the page the row actually ends on.
        if (collapse) for (var j = m.Breaks.Count - 1; j >= firstBreak; j--)
            if (PageOf(m.Breaks[j].PageTop) > lastPage) m.Breaks.RemoveAt(j);
        // One foot and one head are drawn for each page boundary inside the row, the foot at the
        // bottom of the earlier page and the head at the top of the next.
        for (var q = page; q < lastPage; q++)
        {
            var b = SplitBreak(q, head, foot, vs);
            if (foot > 0f)
            {
                var from = _ops.Count;
                // The foot rows are told which table and body row they follow so the first foot
                // row can borrow that row's top border; the previous foot is restored afterwards
                // for nested tables.
                var savedFoot = _repeatingFoot; _repeatingFoot = m; _rowAboveFoot = r;
                var y = b.BodyEnd;
                // The foot is the tail of the rows.
                for (var k = m.Rows.Count - m.FootCount; k < m.Rows.Count; k++) y = LayoutRow(m, k, y, colX, widths, hs, vs, collapse, false, pageColumns, 0f) + vs;
                _repeatingFoot = savedFoot;
                // Repeated head and foot ops are untagged so tagged output keeps only the first
                // copy in the structure tree.
                if (Tags is not null) Untag(_ops, from);
            }

            if (head > 0f)
            {
                var from = _ops.Count;
                var y = b.PageTop;
                // The head is the first HeadCount rows.
                for (var k = 0; k < m.HeadCount; k++) y = LayoutRow(m, k, y, colX, widths, hs, vs, collapse, false, pageColumns, 0f) + vs;
                if (Tags is not null) Untag(_ops, from);
            }
        }
        return rowBottom;
    }

    /// <summary>Whether every cell of the row has its first content on
    /// <paramref name="page"/>; cells without content are ignored.</summary>
    private bool EveryCellStartsOn(RowModel row, int page)
    {
        foreach (var cell in row.Cells)
        {
            for (var i = cell.OpsStart; i < cell.OpsEnd && i < _ops.Count; i++)
            {
                // Ops with no text, image or SVG content are skipped, so a cell holding only
                // backgrounds or empty groups never decides the result.
                if (FirstContentBox(_ops[i]) is not (var y, _))
                {
                    continue;
                }
                if (PageOf(y) != page)
                {
                    return false;
                }
                break; // a cell's first content decides
            }
        }
        return true;
    }

    private TableBreak SplitBreak(int page, float head, float foot, float vs)
    {
        // The body ends above the next page's start by the page's footnote room and the foot
        // height; when there is a foot, the foot ends one vertical spacing short of that, and the
        // next page's body resumes below the repeated head.
        var bodyEnd = _grid.Start(page + 1) - FootnoteReserve(page) - foot;
        var split = _grid.Start(page + 1);
        return new TableBreak(bodyEnd, foot > 0f ? bodyEnd + foot - vs : bodyEnd, 0f, foot > 0f, split, split + head);
    }

    /// <summary>Fills a row's background. Without earlier borders it is one rectangle;
    /// otherwise it is cut into runs, each inset from the top by the border an earlier
    /// fragment left over the columns it covers (<see cref="EarlierBorders.Tops"/>).</summary>
    private static void PaintRowBackground(TableModel m, uint color, GroupOp into, float top, float bottom, float[] colX, float[] widths, float hs, EarlierBorders under)
    {
        var n = m.ColCount;
        if (under is null)
        {
            // The right edge stops one horizontal spacing short of the last grid line, since each
            // column position includes the spacing after it.
            into.Ops.Add(new RectOp(colX[0], top, colX[n] - hs - colX[0], bottom - top, color));
            return;
        }
        var left = colX[0] + under.Left;
        var right = colX[n] - hs - under.Right;
        var bottomCut = bottom - under.Bottom;
        var runX = left;
        var runInset = 0f;
        // Ends the current run at x when the inset changes and starts a new one.
        void Switch(float x, float inset)
        {
            // Equal insets keep the current run going, so neighbouring columns with the same
            // leftover border share one rectangle.
            if (inset == runInset) return;
            if (x > runX) into.Ops.Add(new RectOp(runX, top + runInset, x - runX, bottomCut - top - runInset, color));
            // The run start never moves left, so overlapping column ranges cannot paint the same
            // area twice.
            runX = Math.Max(runX, x);
            runInset = inset;
        }
        // Adjacent entries with the same inset continue one run.
        var tops = under.Tops;
        for (var ti = 0; ti < tops.Count; ti++)
        {
            // In right-to-left tables the entries are walked in reverse so runs still advance from
            // left to right in paint coordinates.
            var (i, span, inset) = tops[m.Rtl ? tops.Count - 1 - ti : ti];
            var L = m.Rtl ? ColumnX(m, i + span - 1, colX, widths, hs) : colX[i];
            var R = m.Rtl ? (i > 0 ? ColumnX(m, i - 1, colX, widths, hs) : colX[n] - hs) : (i + span < n ? colX[i + span] : colX[n] - hs);
            Switch(Math.Max(L, left), inset);
            if (ti + 1 < tops.Count)
            {
                var (ni, nspan, ninset) = tops[m.Rtl ? tops.Count - 1 - (ti + 1) : ti + 1];
                // The run stays open only when the next entry touches this one and has the same
                // inset; a gap or a new inset closes it at this entry's right edge.
                if (ninset == inset && (m.Rtl ? ni + nspan == i : ni == i + span)) continue;
            }
            Switch(Math.Min(R, right), 0f);
        }
        // Whatever is left after the last entry is painted with the inset still open, out to the
        // right edge inside the earlier borders.
        if (right > runX) into.Ops.Add(new RectOp(runX, top + runInset, right - runX, bottomCut - top - runInset, color));
    }

    // Column backgrounds under the row's cells, trimmed where an earlier
    // fragment's borders remain (<see cref="EarlierBorders"/>).
    private void PaintColumns(TableModel m, uint[] colors, int r, GroupOp into, float top, float bottom,
        float[] colX, float[] widths, float hs, EarlierBorders under)
    {
        for (var i = 0; i < m.ColCount; i++)
        {
            if (!CssColor.IsVisible(colors[i])) continue;
            var cell = m.Grid[r, i];
            if (cell is null) continue;
            var x = ColumnX(m, i, colX, widths, hs);
            var w = widths[i];
            var top2 = top;
            var bottom2 = bottom;
            if (under is not null)
            {
                var onLeft = m.Rtl ? i == m.ColCount - 1 : i == 0;
                var onRight = m.Rtl ? i == 0 : i == m.ColCount - 1;
                if (onLeft) { x += under.Left; w -= under.Left; }
                if (onRight) w -= under.Right;
                // Only a cell that starts in this row is inset by its top border, and not at the
                // top of a page, where the border was not carried over.
                if (cell.Row == r && !AtPageTop(top)) top2 += TopInset(m, cell);
                bottom2 -= under.Bottom;
            }
            into.Ops.Add(new RectOp(x, top2, w, bottom2 - top2, colors[i]));
        }
    }

    /// <summary>The left edge of column <paramref name="c"/> in paint direction.</summary>
    private static float ColumnX(TableModel m, int c, float[] colX, float[] widths, float hs) =>
        m.Rtl ? colX[0] + colX[colX.Length - 1] - hs - colX[c] - widths[c] : colX[c];

    /// <summary>A row's height: its tallest single-row cell, floored at the row's declared
    /// height, plus the row's share of the table's extra height when asked for.</summary>
    private static float RowHeight(TableModel m, int r, bool shareOfTable)
    {
        var row = m.Rows[r];
        var need = 0f;
        foreach (var c in row.Cells)
        {
            // Row-spanning cells are left out; their height is shared across rows elsewhere.
            if (c.RowSpan == 1) need = Math.Max(need, c.NeededH);
        }
        // A row's declared height is a floor.
        var trS = row.Tr.Style;
        if (!trS.Height.IsAuto && !trS.Height.IsPercent) need = Math.Max(need, trS.Height.Value);
        // The extra share is added on top of the content height, and the outer maximum keeps a
        // negative share from shrinking the row.
        if (shareOfTable && m.RowExtra is not null) need = Math.Max(need, need + m.RowExtra[r]);
        return need;
    }

    /// <summary>Whether the row holds a single-row cell of definite height with a child
    /// whose height is a percentage.</summary>
    private static bool PercentCells(TableModel m, RowModel row) => row.Cells.Any(c =>
        c.RowSpan == 1 && IsDefiniteCell(m, c) && HasPercentHeightChild(c.Td));

    /// <summary><see cref="TableModel.DefiniteHeight"/>, or the cell's own height is definite.</summary>
    private static bool IsDefiniteCell(TableModel m, CellModel cell) =>
        m.DefiniteHeight || HeightOf(cell.Td.Style.Height, null) is not null;

    /// <summary>Lays a cell's block content inside its border box, keeps its ops in the
    /// cell's range and records the height its content needs (<c>NeededH</c>).</summary>
    /// <param name="rowHeight">The row's height when already known: the cell's
    /// percentage heights resolve against it.</param>
    private void LayoutCell(CellModel cell, float rowTop, float[] colX, float[] widths, float hs, bool collapse, bool rtl,
        float? rowHeight = null, KeepProbe probe = null)
    {
        _boxLayouts++;
        var td = cell.Td;
        var s = td.Style;
        if (td.Id is not null) SetAnchor(td.Id, rowTop);
        // A spanning cell also covers the spacing between the columns it joins: three columns of
        // 100 with 4 spacing make 308.
        var w = (cell.ColSpan - 1) * hs;
        for (var c = cell.Col; c < cell.Col + cell.ColSpan; c++) w += widths[c];
        cell.X = rtl ? colX[0] + colX[colX.Length - 1] - hs - colX[cell.Col] - w : colX[cell.Col];
        cell.W = w;
        cell.Top = rowTop;
        // With collapsed borders each cell owns half of each shared border; the other half belongs
        // to its neighbour.
        var bl = collapse ? cell.CollapsedL / 2f : s.BorderLeft;
        var br = collapse ? cell.CollapsedR / 2f : s.BorderRight;
        var bt = collapse ? cell.CollapsedT / 2f : s.BorderTop;
        var bb = collapse ? cell.CollapsedB / 2f : s.BorderBottom;
        var pl = s.PaddingLeft.Resolve(w, 0f);
        var pr = s.PaddingRight.Resolve(w, 0f);
        var pt = s.PaddingTop.Resolve(w, 0f);
        var pb = s.PaddingBottom.Resolve(w, 0f);
        cell.Group = new GroupOp();
        _ops.Add(cell.Group);
        // The cell group sits just before the cell's range, so its backgrounds and borders draw
        // under the cell content added afterwards.
        cell.OpsStart = _ops.Count;
        var contentTop = rowTop + bt + pt;
        var context = EnterFormattingContext();
        var savedCb = _cbHeight;
        // Percentage heights inside the cell resolve only once the row height is known, against
        // the row height less the cell's vertical borders and padding; with no row height they
        // stay unresolved.
        _cbHeight = rowHeight is { } rh ? new CbHeights(Math.Max(0f, rh - bt - pt - pb - bb)) : (CbHeights?)null;
        _flowProbe = probe;
        cell.Frame = s.Positioned || s.Transform is not null ? new CbFrame { Transformed = s.Transform is not null } : null;
        if (cell.Frame is not null) _frames.Add(cell.Frame);
        var x = cell.X + bl + pl;
        var innerW = Math.Max(0f, w - bl - br - pl - pr);
        var vFrame = bt + pt + pb + bb;
        float? fit = s.ScaleToFit
            ? FitHeight(td,
                rowHeight is { } avail ? Math.Max(0f, avail - vFrame) : (float?)null,
                HeightOf(s.Height, null) is { } own ? Math.Max(0f, own - (s.BorderBox ? vFrame : 0f)) : float.PositiveInfinity)
            : null;
        var bottom = fit is { } scale
            ? LayoutScaledToFit(td, x, contentTop, innerW, null, 0f, scale)
            : LayoutFlow(td, x, contentTop, innerW);
        if (cell.Frame is not null) _frames.Remove(cell.Frame);
        _cbHeight = savedCb;
        // Leaving the formatting context may push the bottom down, for example past floats, so the
        // height is measured after it.
        bottom = LeaveFormattingContext(context, bottom);
        cell.OpsEnd = _ops.Count;
        cell.NeededH = cell.ContentH = bt + pt + (bottom - contentTop) + pb + bb;
        // A cell's declared height is a floor.
        if (!s.Height.IsAuto && !s.Height.IsPercent)
            cell.NeededH = Math.Max(cell.NeededH, s.Height.Value + (s.BorderBox ? 0f : vFrame));
    }

    /// <summary>Applies the row's common height to a laid-out cell: vertical alignment,
    /// clipping and its positioned descendants, then its background and borders — per
    /// page fragment when collapsed borders cross a table break — and its outline.</summary>
    private void FinishCell(TableModel m, CellModel cell, float rowBottom, bool collapse)
    {
        var bs = cell.Td.Style;
        var cellH = rowBottom - cell.Top;
        // A cell crossing a page is not aligned.
        var align = CrossesPage(cell.Top, rowBottom) ? 0f : bs.VerticalAlign switch
        {
            VerticalAlign.Middle => (cellH - cell.ContentH) / 2f,
            VerticalAlign.Bottom or VerticalAlign.TextBottom => cellH - cell.ContentH,
            _ => 0f,
        };
        // Shifts under a hundredth of a point are skipped to avoid touching every op for nothing.
        if (align > 0.01f)
            for (var i = cell.OpsStart; i < cell.OpsEnd && i < _ops.Count; i++) _ops[i].Offset(0f, align);
        if (bs.ClipsX || bs.ClipsY)
        {
            // A cell with no ops of its own has nothing to clip.
            if (cell.OpsEnd > cell.OpsStart && cell.OpsEnd <= _ops.Count)
                ClipCell(cell, cellH, collapse);
        }

        // Positioned descendants lay out once the cell's height is settled.
        if (cell.Frame is { Pending.Count: > 0 }) LayoutCellAbsolutes(cell, cell.Frame, cellH, align, collapse);

        var cellX = cell.X;
        var cellTop = cell.Top;
        var cellW = cell.W;
        // All four sides painted; collapsed cells drop sides a neighbour or an earlier fragment
        // paints.
        var sides = BoxPainter.AllSides; // bitmask: top 1, right 2, bottom 4, left 8
        (float X, float Y, float W, float H)? collapsedBackground = null;
        if (collapse)
        {
            sides = CollapsedSides(cell, AtPageTop(cellTop));
            if (sides != BoxPainter.AllSides && (CssColor.IsVisible(bs.BackgroundColor) || bs.BackgroundImages is not null))
                collapsedBackground = CollapsedBackground(cell, cellH, sides);
            // Collapsed borders straddle the grid lines.
            cellX -= bs.BorderLeft / 2f;
            cellW += (bs.BorderLeft + bs.BorderRight) / 2f;
            cellH += bs.BorderBottom / 2f;
            // At the top of a page the top half border is not moved above the cell, so it stays on
            // the page.
            if (!AtPageTop(cellTop))
            {
                cellTop -= bs.BorderTop / 2f;
                cellH += bs.BorderTop / 2f;
            }
        }

        // Empty cells having no content.
        if (bs.EmptyCellsHide && !collapse && IsEmptyCell(cell.Td)) return;

        // A collapsed cell crossing a table break is painted once per fragment, each copy clipped
        // vertically between one page's start and the next break.
        if (collapse && CrossesBreak(m, cell.Top, rowBottom))
        {
            // One clipped copy of the box per page fragment the cell spans.
            var pageStart = _grid.Start(PageOf(cell.Top));
            for (var b = 0; b <= m.Breaks.Count; b++)
            {
                var pageEnd = MaxColumnsWidth;
                if (b < m.Breaks.Count)
                {
                    // Breaks outside the cell's own vertical range are ignored, within a hundredth
                    // of a point.
                    if (m.Breaks[b].BodyEnd <= cell.Top + 0.01f) continue;
                    if (m.Breaks[b].BodyEnd >= rowBottom - 0.01f) continue;
                    pageEnd = m.Breaks[b].BodyEnd;
                }
                var wrap = new ClipOp(-1e6f, pageStart, 2e6f, pageEnd - pageStart, null);
                BoxPainter.Paint(wrap, bs, cellX, cellTop, cellW, cellH, _images, cellW, sides, true, collapsedBackground, null);
                PaintForeignEdges(m, cell, rowBottom, wrap);
                if (wrap.Ops.Count > 0) cell.Group.Ops.Add(wrap);
                if (b < m.Breaks.Count) pageStart = m.Breaks[b].Resume;
            }
        }
        else
        {
            BoxPainter.Paint(cell.Group, bs, cellX, cellTop, cellW, cellH, _images, cellW, sides, collapse, collapsedBackground, null);
            if (collapse) PaintForeignEdges(m, cell, rowBottom, null);
        }

        // A repeated foot's first row borrows the top border of the row above it.
        if (collapse && _repeatingFoot == m && cell.Row == m.Rows.Count - m.FootCount && !AtPageTop(cell.Top))
            PaintBorrowedTop(m, cell, _rowAboveFoot);

        if (collapse && bs.OutlineStyle is not PdfPecker.Css.BorderStyle.None && bs.Visible)
        {
            var so = _ops.Count;
            var toGroup = new GroupOp();
            _ops.Add(toGroup);
            BoxPainter.PaintOutline(toGroup, bs, cellX, cellTop, cellW, cellH, null);
            // The outline is wrapped in a separate layer so it paints above the cell boxes around
            // it.
            WrapLayer(so, .125f, false);
        }
    }

    /// <summary>Lays out the positioned descendants a cell's flow queued, against the
    /// cell's padding box, moved down by the cell's vertical alignment and clipped
    /// with the cell.</summary>
    private void LayoutCellAbsolutes(CellModel cell, CbFrame frame, float h, float shift, bool collapse)
    {
        var s = cell.Td.Style;
        var bl = collapse ? cell.CollapsedL / 2f : s.BorderLeft;
        var br = collapse ? cell.CollapsedR / 2f : s.BorderRight;
        var bt = collapse ? cell.CollapsedT / 2f : s.BorderTop;
        var bb = collapse ? cell.CollapsedB / 2f : s.BorderBottom;
        if (shift > 0.01f)
        {
            // Queued positions were taken before the cell was aligned, so they move down by the
            // same shift as the cell's content.
            foreach (var (element, x, y) in frame.TakePending()) frame.Add(element, x, y + shift);
        }
        var from = _ops.Count;
        LayoutAbsolutes(frame, cell.X + bl, cell.Top + bt, Math.Max(0f, cell.W - bl - br), Math.Max(0f, h - bt - bb));
        if ((s.ClipsX || s.ClipsY) && _ops.Count > from)
        {
            var clipX = cell.X + bl;
            var clipY = cell.Top + bt;
            var clipW = Math.Max(0f, cell.W - bl - br);
            var clipH = Math.Max(0f, h - bt - bb);
            // An axis that does not clip gets a huge extent, so only the other axis cuts.
            if (!s.ClipsX) { clipX -= MaxColumnsWidth; clipW += 2e6f; }
            if (!s.ClipsY) { clipY -= MaxColumnsWidth; clipH += 2e6f; }
            var clip = new ClipOp(clipX, clipY, clipW, clipH, null);
            for (var i = from; i < _ops.Count; i++) clip.Ops.Add(_ops[i]);
            // The moved ops are removed from the list and replaced by the one clip that now holds
            // them.
            Truncate(from, true);
            _ops.Add(clip);
        }
    }

    /// <summary>Whether a cell has no content: only whitespace text and hidden elements.</summary>
    private static bool IsEmptyCell(Element td)
    {
        foreach (var child in td.Children)
        {
            if (child is TextNode text && string.IsNullOrWhiteSpace(text.Text)) continue;
            if (child is Element { Style.Display: Display.None }) continue;
            return false;
        }
        return true;
    }

    /// <summary>The background rectangle of a collapsed-border cell: out to the middle of
    /// the borders on the <paramref name="sides"/> given, inside the half borders elsewhere.</summary>
    private static (float X, float Y, float W, float H) CollapsedBackground(CellModel cell, float h, int sides)
    {
        var s = cell.Td.Style;
        var left = (sides & BoxPainter.Left) != 0 ? cell.X - s.BorderLeft / 2f : cell.X + cell.CollapsedL / 2f;
        var right = (sides & BoxPainter.Right) != 0 ? cell.X + cell.W + s.BorderRight / 2f : cell.X + cell.W - cell.CollapsedR / 2f;
        var top = (sides & BoxPainter.Top) != 0 ? cell.Top - s.BorderTop / 2f : cell.Top + cell.CollapsedT / 2f;
        var bottom = (sides & BoxPainter.Bottom) != 0 ? cell.Top + h + s.BorderBottom / 2f : cell.Top + h - cell.CollapsedB / 2f;
        return (left, top, right - left, bottom - top);
    }

    /// <summary>Moves a cell's ops into one clip at its padding box, unbounded along an
    /// axis that does not clip; rounded when both axes clip and borders are separate.</summary>
    private void ClipCell(CellModel cell, float h, bool collapse)
    {
        var s = cell.Td.Style;
        var bl = collapse ? cell.CollapsedL / 2f : s.BorderLeft;
        var br = collapse ? cell.CollapsedR / 2f : s.BorderRight;
        var bt = collapse ? cell.CollapsedT / 2f : s.BorderTop;
        var bb = collapse ? cell.CollapsedB / 2f : s.BorderBottom;
        var x = cell.X + bl;
        var y = cell.Top + bt;
        var w = Math.Max(0f, cell.W - bl - br);
        var ch = Math.Max(0f, h - bt - bb);
        // Rounded clip corners come only when both axes clip with separate borders; with collapsed
        // borders the corners stay square.
        CornerRadii? radii = !s.ClipsX || !s.ClipsY || collapse
            ? null
            : BoxPainter.InnerRadii(BoxPainter.Radii(s, cell.W, h), bl, bt, br, bb);
        if (!s.ClipsX) { x -= MaxColumnsWidth; w += 2e6f; }
        if (!s.ClipsY) { y -= MaxColumnsWidth; ch += 2e6f; }
        var clip = new ClipOp(x, y, w, ch, radii);
        for (var i = cell.OpsStart; i < cell.OpsEnd; i++)
        {
            clip.Ops.Add(_ops[i]);
            // Slots in the cell range are replaced with empty groups instead of removed, so the
            // cell's op indices and those after it stay valid.
            _ops[i] = new GroupOp();
        }
        _ops[cell.OpsStart] = clip;
    }

    private (float Min, float Max) Intrinsic(Element e)
    {
        // Results are cached per element, so every path below must store its size before
        // returning.
        if (_intrinsicCache.TryGetValue(e, out var hit)) return hit;
        var s = e.Style;
        var hpad = s.PaddingLeft.Resolve(0f, 0f) + s.PaddingRight.Resolve(0f, 0f) + s.BorderLeft + s.BorderRight;

        (float Min, float Max) size;
        // A box in an orthogonal writing mode is measured along its own axis.
        int turn = OrthogonalTurn(e);
        if (turn != 0) { size = OrthogonalIntrinsic(e, turn); _intrinsicCache[e] = size; return size; }
        if (e.IsReplaced)
        {
            // An image's own size is measured ignoring min/max (the constraints
            // clamp the result afterwards, below).
            var savedM = _measuring;
            _measuring = true;
            float w, h;
            if (e.IsPicture) ImageSize(e, UnboundedColumn, out w, out h);
            else SvgSize(e, UnboundedColumn, out w, out h, float.NaN);
            _measuring = savedM;
            // A percent width follows its container, so its minimum is zero.
            size = s.Width.IsPercent ? (0f, w + hpad) : (w + hpad, w + hpad);
        }
        else if (s.Display == Display.Table)
        {
            var m = GetTableModel(e);
            var h = s.BorderCollapse ? 0f : s.BorderSpacingH;
            // Separate borders put spacing at each of the column count plus one grid lines.
            var edges = m.ColCount > 0 ? (m.ColCount + 1) * h : 0f;
            var min = edges + hpad;
            var max = min;
            for (var c = 0; c < m.ColCount; c++) min += m.ColMin[c];
            size = (min, Math.Max(min, max + ColumnsMaxWidth(m)));
        }
        else if (e.Control is { Kind: ControlKind.TextField } tf)
        {
            // A text field is as wide as its character count, 20 by default.
            var chars = FormControls.FieldChars(e) ?? 20;
            var fixedW = FormControls.FieldWidthEm(chars) * s.FontSize;
            size = (fixedW + hpad, fixedW + hpad);
        }
        else if (HasSizeContainment(s))
        {
            size = (hpad, hpad);
        }
        else
        {
            (float Min, float Max) kids = ContentIntrinsic(e);
            size = (kids.Min + hpad, kids.Max + hpad);
        }

        // A definite width wins; a table keeps its column minimum as a floor.
        if (!s.Width.IsAuto && !s.Width.IsPercent && !e.IsReplaced)
        {
            var fixedW = s.Width.Value + (s.BorderBox ? 0f : hpad);
            // The table minimum stays a floor, so a fixed width smaller than its columns still
            // fits them.
            size = (Math.Max(fixedW, s.Display == Display.Table ? size.Min : 0f), Math.Max(fixedW, s.Display == Display.Table ? size.Min : 0f));
        }
        // A size keyword names the box's own extent.
        else if (s.WidthKeyword is SizeKeyword.MinContent or SizeKeyword.MaxContent && !e.IsReplaced)
        {
            var word = s.WidthKeyword == SizeKeyword.MinContent ? size.Min : size.Max;
            size = (word, word);
        }
        else if (s.Width.IsAuto && s.AspectRatio > 0f && !e.IsReplaced)
        {
            // An aspect ratio transfers a definite height into a width, or its
            // limits onto the measured widths.
            var vPad = s.PaddingTop.Resolve(0f, 0f) + s.PaddingBottom.Resolve(0f, 0f) + s.BorderTop + s.BorderBottom;
            var table = s.Display == Display.Table;
            if (ClampedHeight(s, null) is { } mayH)
            {
                var resolved = RatioWidth(s, mayH, hpad, vPad) + hpad;
                // A non-table keeps its content minimum as a floor only when its minimum width is
                // auto and it does not clip horizontally.
                var floor = table || s.MinWidth.IsAuto && !s.ClipsX ? size.Min : 0f;
                size = (Math.Max(resolved, floor), Math.Max(resolved, floor));
            }
            else
            {
                var (minT, maxT) = TransferredWidthLimits(s, hpad, vPad, null);
                // Measured widths are clamped into the limits the ratio transfers from the height
                // limits, each widened by the horizontal padding and borders.
                var scaledMin = Math.Max(Math.Min(size.Min, maxT + hpad), minT + hpad);
                var scaledMax = Math.Max(Math.Min(size.Max, maxT + hpad), minT + hpad);
                size = table
                    ? (Math.Max(scaledMin, size.Min), Math.Max(scaledMax, size.Min))
                    : (scaledMin, scaledMax);
            }
        }

        if (!s.MaxWidth.IsAuto && !s.MaxWidth.IsPercent)
        {
            var capW = s.MaxWidth.Value + (s.BorderBox ? 0f : hpad);
            size = (Math.Min(size.Min, capW), Math.Min(size.Max, capW));
        }

        // A form control with a percent width does not force its minimum past its
        // own padding and borders.
        if (e.Control is { Kind: ControlKind.TextField or ControlKind.Checkbox or ControlKind.Radio } && s.Width.IsPercent)
            size = (Math.Min(size.Min, hpad), size.Max);

        _intrinsicCache[e] = size;
        return size;
    }

    private (float Min, float Max) RunIntrinsic(List<Node> nodes)
    {
        var saved = _measuring;
        _measuring = true; // anchors and table rows must not move to get measured
        // A nested run draws its own items from the pool, so the pool rewinds only
        // once the outermost measurement is done.
        _inlineDepth++;
        try
        {
            var cs = CollectInline(nodes, UnboundedColumn, null);
            var r = ItemsIntrinsic(cs.Items);
            ReturnState(cs);
            return r;
        }
        finally
        {
            _measuring = saved;
            // The shared item pool is reset only once the outermost measurement ends, since nested
            // runs still hold items from it.
            if (--_inlineDepth == 0) _itemPoolUsed = 0;
        }
    }
}
