using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
  // a column-group top edge heavier than the cell's own is painted over the
  // cell's top, unless every column of the rank above closes with its own
  // bottom edge there.
  private static void PaintBorrowedTop(
    TableModel m, CellModel cell, int above)
  {
    // A cell in the first row has no rank above it to borrow from.
    if (!m.TableStyle.Visible || cell.Row == 0)
      return;
    EdgeWinner best = default;
    // A negative rank index means there is no upper rank, so the junction never stays with it.
    bool continues = above >= 0;

    for (int c = cell.Col, end = Math.Min(m.ColCount, cell.Col + cell.ColSpan);
      c < end; c++)
    {
      EdgeWinner w = ResolveEdge(m, cell, BoxPainter.Top, c);
      if (w.Width > best.Width)
        best = w;
      // the junction stays with the upper rank only while each column above
      // ends on this boundary with its own bottom edge.
      continues = continues
        && m.Grid[above, c] is { } prev
        && prev.Row + prev.RowSpan - 1 == above
        && (prev.SelfSides & BoxPainter.Bottom) != 0;
    }
    // Only a heavier column-group edge that is not the cell's own is painted. PaintForeignEdges
    // skips that origin, so it is painted only here.
    if (continues || best.Style is not { } s || best.Self
      || best.Origin != EdgeOrigin.ColGroup)
      return;
    float bw = best.Width;
    BoxPainter.PaintCollapsedBand(cell.Group, s, best.Side, BoxPainter.Top,
      cell.X, cell.Top - bw / 2, cell.W, bw);
  }

  private void PaintForeignEdges(
    TableModel m, CellModel cell, float rowBottom, GroupOp? into = null)
  {
    if (!m.TableStyle.Visible)
      return;

    int rows = m.Rows.Count;
    int cols = m.ColCount;
    bool firstRow = cell.Row == 0;
    bool lastRow = cell.Row + cell.RowSpan >= rows;
    bool leftMost = cell.Col == 0;
    bool rightMost = cell.Col + cell.ColSpan >= cols;

    // these drawn at the cell's left resp. right edge.
    // in an rtl table the painted left edge holds the LAST column
    // (the table model is logical, the paint mirrors).
    bool offLeft = m.Rtl ? rightMost : leftMost;
    bool offRight = m.Rtl ? leftMost : rightMost;
    // Outer edges widen the band by half the collapsed width, so corners meet the outer frame.
    float left = cell.X - (offLeft ? cell.CollapsedL / 2 : 0);
    float right = cell.X + cell.W + (offRight ? cell.CollapsedR / 2 : 0);
    // the page-top edge stays centred on the page boundary.
    float top = cell.Top
      - (firstRow && !AtPageTop(cell.Top) ? cell.CollapsedT / 2 : 0);
    float bottom = rowBottom + (lastRow ? cell.CollapsedB / 2 : 0);

    GroupOp target = into ?? cell.Group;
    ReadOnlySpan<int> sides =
    [
      BoxPainter.Top, BoxPainter.Bottom,
      BoxPainter.Left, BoxPainter.Right,
    ];
    for (int i = 0; i < sides.Length; i++)
    {
      int side = sides[i];
      bool outer = side switch
      {
        BoxPainter.Top => firstRow,
        BoxPainter.Bottom => lastRow,
        BoxPainter.Left => offLeft,
        _ => offRight,
      };
      // Non-top interior edges are skipped here. Tops are always considered, since the cell above
      // may not paint them.
      if (side != BoxPainter.Top && !outer)
        // an interior edge with its own repair defers to it
        continue;
      if (outer && (m.WholeTableSides & side) != 0)
        // closed against the wholetable band
        continue;
      if ((cell.ForeignSides & side) == 0)
        continue;

      EdgeWinner w = ResolveEdge(m, cell, side,
        side is BoxPainter.Top or BoxPainter.Bottom ? cell.Col : cell.Row);
      if (w.Style is not { } s || w.Origin == EdgeOrigin.ColGroup)
        continue;

      float bw = w.Width;
      switch (side)
      {
        case BoxPainter.Top:
          // at the page top the band starts at the page line itself
          BoxPainter.PaintCollapsedBand(target, s, w.Side, BoxPainter.Top, left,
            AtPageTop(cell.Top) ? cell.Top : cell.Top - bw / 2,
            right - left, bw);
          break;
        case BoxPainter.Bottom:
          BoxPainter.PaintCollapsedBand(target, s, w.Side, BoxPainter.Bottom,
            left, rowBottom - bw / 2, right - left, bw);
          break;
        default:
          float vx = side == BoxPainter.Left
            ? cell.X - bw / 2 : cell.X + cell.W - bw / 2;
          BoxPainter.PaintCollapsedBand(target, s, w.Side, side, vx, top, bw,
            bottom - top);
          break;
      }
    }
  }

  // whether a table break's body end lies strictly between top and bottom.
  private static bool CrossesBreak(TableModel m, float top, float bottom)
  {
    foreach (TableBreak b in m.Breaks)
      if (b.BodyEnd > top + 0.01f && b.BodyEnd < bottom - 0.01f)
        return true;
    return false;
  }

  /// <summary>Paints the edge between row <paramref name="below"/> and the row
  /// above it at a page break, skipping columns whose upper cell closes with
  /// its own bottom edge there. Returns the largest half border width so a
  /// repaired cell clears it.</summary>
  private float PaintBreakEdge(
    TableModel m, int below, float y, float[] colX, float[] widths)
  {
    float halfMax = 0;
    if (below == 0 || !m.TableStyle.Visible)
      return halfMax;
    GroupOp? target = null;
    // Row above the break boundary, whose bottom edge is checked before painting.
    int between = below - 1;
    foreach (CellModel right in m.Rows[below].Cells)
    {
      for (int c = right.Col, end = Math.Min(m.ColCount, right.Col + right.ColSpan);
        c < end; c++)
      {
        EdgeWinner w = ResolveEdge(m, right, BoxPainter.Top, c);
        if (w.Style is not { } s)
          continue;
        float bw = w.Width;
        halfMax = Math.Max(halfMax, bw / 2);
        // the upper cell already paints its own bottom edge here; do not
        // paint the band a second time on top of it.
        CellModel? above = m.Grid[between, c];
        // Columns whose upper cell closes here with its own bottom edge are skipped, so the band
        // is not painted twice.
        if (above is not null && above.Row + above.RowSpan - 1 == between
          && (above.SelfSides & BoxPainter.Bottom) != 0)
          continue;
        // The group op is added only once a band is really painted, so a break with no painted
        // edge adds no empty op.
        if (target is null)
        {
          target = new GroupOp();
          _ops.Add(target);
        }
        // In RTL the column is mirrored within the table's horizontal extent.
        float left = m.Rtl
          ? colX[0] + colX[^1] - colX[c] - widths[c]
          : colX[c];
        BoxPainter.PaintCollapsedBand(target, s, w.Side, BoxPainter.Bottom,
          left, y - bw / 2, widths[c], bw);
      }
    }
    return halfMax;
  }

  private void PaintTablePages(GroupOp group, ComputedStyle s, TableModel m,
    PageBox? box, float bx, float boxW, float availW,
    float top, float bottom, float frameB, int sides)
  {
    // one fragment per segment between table breaks
    for (int b = 0; b <= m.Breaks.Count; b++)
    {
      // Only the first fragment keeps the top frame edge. Later fragments open at a page break.
      int f = b == 0 ? sides : sides & ~BoxPainter.Top;
      float segBottom = bottom;
      if (b < m.Breaks.Count)
      {
        TableBreak brk = m.Breaks[b];
        if (brk.Footer)
        {
          // a segment closed by a footer keeps its bottom frame edge
          segBottom = brk.End + frameB;
        }
        else
        {
          f &= ~BoxPainter.Bottom;
          // A body break drops the bottom frame edge and extends to cover half the break edge
          // instead.
          segBottom = brk.End + brk.EdgeHalf;
        }
      }
      // A segment of zero or negative height paints nothing.
      if (segBottom > top)
      {
        if (box != null && !SameOnPages(box, top, segBottom))
          // the segment spans pages with different boxes: paint it per page
          PaintOnPages(
            group, s, box, top, segBottom, f, true, null);
        else
        {
          int pg = PageBox.Kind(PageOf(top));
          BoxPainter.Paint(group, s,
            box != null ? box.BX[pg] : bx, top,
            box != null ? box.BW[pg] : boxW,
            segBottom - top, _images, box != null ? box.AW[pg] : availW, f);
        }
      }
      // The next fragment starts at the top of the next page's part of the table.
      if (b < m.Breaks.Count)
        top = m.Breaks[b].PageTop;
    }
  }

  /// <summary>Where body material starts on the page: below the fragment's
  /// repeated head child and the header slot.</summary>
  private float FlowStart(int page)
  {
    // The repeated head is reserved only on pages after the one where the split row began.
    if (_splitRow is { } s && page > s.FirstPage)
      return _grid.Start(page) + s.Head;
    return _grid.Start(page);
  }

  /// <summary>The repeated foot child's height, zero off the frame pages.</summary>
  private float SplitRowFoot(int page)
  {
    if (_splitRow is { } s && page >= s.FirstPage)
      return s.Foot;
    return 0;
  }

  /// <summary>Adds the repeated head height and the skipped page gap for each
  /// page the range crosses while a split row is open.</summary>
  private float PastSplitRowRoom(float top, float bottom)
  {
    if (!_paginate || _splitRow is not { } s)
      return bottom;
    // Each page boundary the range crosses adds the gap to the next page's flow start plus the
    // repeated head, until the bottom fits on a page.
    for (int pg = Math.Max(PageOf(top), s.FirstPage);
      bottom > FlowEnd(pg) + .01f; pg++)
      bottom += _grid.Start(pg + 1) - FlowEnd(pg) + s.Head;
    return bottom;
  }

  private TableModel GetTableModel(Element table)
  {
    if (_tables.TryGetValue(table, out TableModel? m))
      return m;
    m = new TableModel();

    var head = new List<Element>();
    var body = new List<Element>();
    var foot = new List<Element>();
    var cols = new List<Element>();
    CollectTableParts(table, m, head, body, foot, cols);
    m.HeadCount = head.Count;
    m.FootCount = foot.Count;

    // group order is header, body, footer; the footer reorder is visual only
    var trs = new List<Element>(
      head.Count + body.Count + foot.Count);
    trs.AddRange(head);
    trs.AddRange(body);
    trs.AddRange(foot);

    var occupied = new List<List<bool>>();
    bool IsOccupied(int r, int c) =>
      r < occupied.Count && c < occupied[r].Count && occupied[r][c];
    void Occupy(int r, int c)
    {
      while (occupied.Count <= r)
        occupied.Add([]);
      List<bool> row = occupied[r];
      while (row.Count <= c)
        row.Add(false);
      row[c] = true;
    }

    for (int i = 0; i < trs.Count; i++)
      m.Rows.Add(new RowModel
      {
        Tr = trs[i],
        // a row straight under a row group belongs to that group
        Group = trs[i].Parent is { Style.Display:
          Display.TableRowGroup
          or Display.TableHeaderGroup or Display.TableFooterGroup } groupParent
          ? groupParent : null
      });

    for (int i = 0; i < trs.Count; i++)
    {
      int colIdx = 0;
      foreach (Node n in trs[i].Children)
      {
        if (n is not Element td || td.Style?.Display != Display.TableCell)
          continue;
        if (td.Style.WritingModeTurn != trs[i].Style!.WritingModeTurn)
          WrapOrthogonalCell(td, trs[i].Style!);
        // Slots already taken by rowspans from earlier rows are skipped, so a cell lands in the
        // first free column of its row.
        while (IsOccupied(i, colIdx))
          colIdx++;
        // Colspan is clamped to 1..1000, so a zero, negative or huge attribute still yields a
        // bounded grid and occupancy lists.
        int colSpan = Math.Clamp(ParseInt(td.GetAttribute("colspan"), 1), 1, 1000);
        // rowspan stays inside the row's own group; zero spans to its end
        int groupEnd = i < head.Count ? head.Count
          : i < head.Count + body.Count ? head.Count + body.Count
          : trs.Count;
        int rowSpan = ParseInt(td.GetAttribute("rowspan"), 1);
        // A zero or negative rowspan, or one running past the end of the row's group, is cut to
        // the group end. Example: in a body of rows 2..5, rowspan 9 on row 4 becomes 2.
        if (rowSpan <= 0 || i + rowSpan > groupEnd)
          rowSpan = groupEnd - i;
        var c = new CellModel
        {
          Td = td,
          Row = i,
          Col = colIdx,
          ColSpan = colSpan,
          RowSpan = Math.Max(1, rowSpan)
        };
        for (int rr = i; rr < i + c.RowSpan; rr++)
          for (int cc = colIdx; cc < colIdx + colSpan; cc++)
            Occupy(rr, cc);
        m.Rows[i].Cells.Add(c);
        // Ending lists each cell under the row where its span closes, which can differ from the
        // row it starts in.
        m.Rows[i + c.RowSpan - 1].Ending.Add(c);
        colIdx += colSpan;
        if (colIdx > m.ColCount)
          m.ColCount = colIdx;
      }
    }

    m.TableStyle = table.Style!;
    m.Grid = new CellGrid(m.Rows.Count, m.ColCount);
    foreach (RowModel row in m.Rows)
      foreach (CellModel c in row.Cells)
        for (int r = c.Row; r < c.Row + c.RowSpan && r < m.Rows.Count; r++)
          for (int col = c.Col; col < c.Col + c.ColSpan && col < m.ColCount; col++)
            m.Grid[r, col] = c;
    m.Rtl = table.Style.Rtl;
    // 17.6.2: width and edges of a collapsing cell come from the border
    // resolution, not the cell's own box
    if (table.Style.BorderCollapse)
    {
      // Collapsed border widths must be resolved before the intrinsic widths below, because those
      // widths read CollapsedL and CollapsedR.
      ResolveCollapsedBorders(m);
      m.WholeTableSides = TableSides(m);
    }

    // auto table layout: column min/max from the cells themselves.
    // colMin/colMax are the raw auto widths; the allocator folds in the
    // fixed and percent constraints from col and colgroup elements.
    int colCount = m.ColCount;
    m.ColMin = new float[colCount];
    m.ColMax = new float[colCount];
    m.ColFixed = new float[colCount];
    m.ColPct = new float[colCount];
    for (int i = 0; i < colCount; i++)
    {
      // -1 marks a column with no declared fixed or percentage width. Zero is a real declared
      // value, so tests use >= 0.
      m.ColFixed[i] = -1f;
      m.ColPct[i] = -1f;
    }

    int colAt = 0;
    foreach (Element col in cols)
    {
      int span = Math.Max(1, ParseInt(col.GetAttribute("span"), 1));
      // a col inside a colgroup also carries the group's background
      // (spec 17.5.1); a colgroup with no cols of its own is itself the column.
      ComputedStyle? cs = col.Style;
      // The group's background is taken only when the col sits inside a colgroup. A colgroup
      // standing for its own column gets 0 here and uses its own background through cs.
      uint gbg = col.Parent?.Style?.Display == Display.TableColumnGroup
        && !ReferenceEquals(col.Parent, col)
        ? (uint)col.Parent!.Style!.BackgroundColor
        : 0;
      // Columns declared past ColCount are dropped, because colAt stops at colCount.
      for (int rep = 0; rep < span && colAt < colCount; rep++, colAt++)
      {
        // background is painted under the cells (spec 17.5.1)
        if (CssColor.IsVisible(cs!.BackgroundColor))
          (m.ColBackground ??= new uint[colCount])[colAt] = cs.BackgroundColor;
        if (CssColor.IsVisible(gbg))
          (m.ColGroupBackground ??= new uint[colCount])[colAt] = gbg;
        if (cs.Width.Unit == LengthUnit.Percent)
          m.ColPct[colAt] = cs.Width.Value;
        else if (!cs.Width.IsAuto && cs.Width.Unit != LengthUnit.Calc)
          m.ColFixed[colAt] = cs.Width.Value;
      }
    }

    // These are copies of the declared col widths, taken before cell widths and spanners change
    // ColFixed and ColPct.
    m.ColSpecFixed = (float[])m.ColFixed.Clone();
    m.ColSpecPct = (float[])m.ColPct.Clone();

    // With collapsed borders there is no spacing between columns, so spanning cells spread their
    // width without it.
    float hs = table.Style.BorderCollapse ? 0 : table.Style.BorderSpacingH;
    List<CellModel> spanners = [];
    foreach (RowModel row in m.Rows)
    {
      foreach (CellModel c2 in row.Cells)
      {
        ComputedStyle s = c2.Td.Style!;
        (float cMin, float cMax) = ContentIntrinsic(c2.Td);
        // In the collapsed model a cell owns half of each shared edge. That is why the sum of the
        // two sides is halved.
        float edges = table.Style.BorderCollapse
          ? (c2.CollapsedL + c2.CollapsedR) / 2
          : s.BorderLeft + s.BorderRight;
        float pad = s.PaddingLeft.Resolve(0, 0)
          + s.PaddingRight.Resolve(0, 0) + edges;
        float maxExtra = float.PositiveInfinity;
        float minExtra = 0f;
        if (!s.MaxWidth.IsAuto && !s.MaxWidth.IsPercent
          && s.MaxWidth.Unit != LengthUnit.Calc)
          maxExtra = s.MaxWidth.Value + (s.BorderBox ? 0 : pad);
        // percentage mins resolve against the unknown containing block
        // (they stay at the auto cell minimum)
        // content box semantics: the box sizing property decides whether the
        // bare length is the content box, as on width
        if (!s.MinWidth.IsAuto && !s.MinWidth.IsPercent
          && s.MinWidth.Unit != LengthUnit.Calc)
          minExtra = s.MinWidth.Value + (s.BorderBox ? 0 : pad);
        // an author min wider than the max floors the cell
        c2.Min = Math.Max(
          Math.Min(cMin + pad, maxExtra), minExtra);
        c2.Max = Math.Max(Math.Min(cMax + pad, maxExtra), c2.Min);
        if (s.Width.Unit == LengthUnit.Percent)
          c2.PercentWidth = s.Width.Value;
        else if (!s.Width.IsAuto && s.Width.Unit != LengthUnit.Calc)
        {
          // css 2.1 10.2: the cell's own specified width counts (auto
          // table layout) as a constraint on its column
          c2.FixedWidth = Math.Max(
            Math.Min(s.Width.Value + (s.BorderBox ? 0 : pad), maxExtra),
            minExtra);
          // A fixed width can lower Max only down to Min. Content minima are never undercut.
          c2.Max = Math.Max(c2.Min, c2.FixedWidth);
        }
        if (c2.ColSpan == 1)
        {
          int idx = c2.Col;
          m.ColMin[idx] = Math.Max(m.ColMin[idx], c2.Min);
          m.ColMax[idx] = Math.Max(m.ColMax[idx], c2.Max);
          if (c2.FixedWidth >= 0)
            m.ColFixed[idx] = Math.Max(m.ColFixed[idx], c2.FixedWidth);
          if (c2.PercentWidth >= 0)
            m.ColPct[idx] = Math.Max(m.ColPct[idx], c2.PercentWidth);
        }
        else
        {
          spanners.Add(c2);
        }
      }
    }

    for (int i = 0; i < colCount; i++)
    {
      // a column constrained by a fixed width reports that width as its
      // maximum, so a table of specified widths reports the specified
      // total
      if (m.ColFixed[i] >= 0)
        m.ColMax[i] = Math.Max(m.ColMin[i], m.ColFixed[i]);
      // A column's maximum is never below its minimum, so later growth terms (max - min) are never
      // negative.
      if (m.ColMax[i] < m.ColMin[i])
        m.ColMax[i] = m.ColMin[i];
    }

    // Spanning cells go in ascending colspan so a wide span sees the column minima and maxima
    // already raised by the narrower spans inside it.
    spanners.Sort((a, b) => a.ColSpan.CompareTo(b.ColSpan));
    foreach (CellModel c in spanners)
      SpreadSpanningCell(m, c, hs);

    // resolve percentages (css-tables: at most 100 percent total,
    // in document order, later columns are cut down to what is left)
    float colPctBudget = 100f;
    for (int pc = 0; pc < colCount; pc++)
    {
      if (m.ColPct[pc] < 0)
        continue;
      // Percentages are granted left to right from a budget of 100. Example: 60, 50, 20 become 60,
      // 40, 0.
      m.ColPct[pc] = Math.Min(m.ColPct[pc], colPctBudget);
      colPctBudget -= m.ColPct[pc];
    }

    _tables[table] = m;
    return m;
  }

  private static void CollectTableParts(Element parent, TableModel m,
    List<Element> head, List<Element> body, List<Element> foot,
    List<Element> cols)
  {
    static void AddRows(Element group, List<Element> rows)
    {
      foreach (Node child in group.Children)
        if (child is Element row && row.Style?.Display == Display.TableRow)
          rows.Add(row);
    }

    foreach (Node n in parent.Children)
    {
      if (n is not Element e || e.Style is null)
        continue;
      switch (e.Style.Display)
      {
        case Display.None:
          break;
        case Display.TableCaption:
          m.Captions.Add(e);
          break;
        case Display.TableRow:
          body.Add(e);
          break;
        case Display.TableHeaderGroup:
          AddRows(e, head);
          break;
        case Display.TableFooterGroup:
          AddRows(e, foot);
          break;
        case Display.TableRowGroup:
          AddRows(e, body);
          break;
        case Display.TableColumn:
          cols.Add(e);
          break;
        case Display.TableColumnGroup:
          // the group's col children are the columns; a group without
          // any is itself one column
          bool hasCols = false;
          foreach (Node c2 in e.Children)
          {
            if (c2 is Element ce && ce.Style?.Display == Display.TableColumn)
            {
              cols.Add(ce);
              hasCols = true;
            }
          }
          if (!hasCols)
            cols.Add(e);
          break;
        default:
          // generated wrapper boxes around the table children
          CollectTableParts(e, m, head, body, foot, cols);
          break;
      }
    }
  }

  /// <summary>Distributes a spanning cell's min/max content over the columns it
  /// covers (css-tables-3). Requirements can grow beyond the cell's width, so
  /// each span is done exactly once in order of ascending colspan.</summary>
  private static void SpreadSpanningCell(TableModel m, CellModel cell, float hs)
  {
    int c0 = cell.Col;
    int c1 = Math.Min(m.ColCount, cell.Col + cell.ColSpan);
    if (c1 <= c0)
      return;

    // the inter-column spacing this span traverses; a percentage cell hands
    // its unclaimed share to the spanned columns without a percentage.
    float hsTotal = (c1 - c0 - 1) * hs;

    if (cell.PercentWidth >= 0)
    {
      float pctSum = 0, auxSum = 0;
      int unspec = 0;
      for (int col = c0; col < c1; col++)
      {
        if (m.ColPct[col] >= 0)
          pctSum += m.ColPct[col];
        else
        {
          auxSum += m.ColMax[col];
          unspec++;
        }
      }
      // Only the part of the cell's percentage not already claimed by spanned percentage columns
      // is shared out. It goes by the columns' max widths, or evenly when all maxima are zero.
      float pool = cell.PercentWidth - pctSum;
      if (pool > 0 && unspec > 0)
        for (int col = c0; col < c1; col++)
          if (m.ColPct[col] < 0)
            m.ColPct[col] = auxSum > 0
              ? pool * m.ColMax[col] / auxSum
              : pool / unspec;
    }

    float[] minSpan = SpreadWidth(m, c0, c1,
      Math.Max(0, cell.Min - hsTotal), true);
    for (int col = c0; col < c1; col++)
      m.ColMin[col] = Math.Max(m.ColMin[col], minSpan[col - c0]);

    float[] maxSpan = SpreadWidth(m, c0, c1,
      Math.Max(0, cell.Max - hsTotal), cell.FixedWidth >= 0);
    for (int col = c0; col < c1; col++)
      m.ColMax[col] = Math.Max(Math.Max(m.ColMin[col], m.ColMax[col]), maxSpan[col - c0]);
  }

  /// <summary>css-tables-3: allocates a target width over the columns
  /// [first, end): percentage columns grow first, then fixed columns, then
  /// auto columns up to their maxima; the excess goes to the auto columns,
  /// else (when not constrained) to the fixed ones, else to the percentage
  /// columns.</summary>
  private static float[] SpreadWidth(
    TableModel m, int first, int end, float target, bool constrained)
  {
    var w = new float[end - first];
    float minSum = 0, prefSum = 0, fixedMaxSum = 0, maxSum = 0;
    float growPref = 0, growMinFixed = 0, growMax = 0;
    float maxUnbounded = 0;
    float maxFixed = 0, pctOfTotal = 0;
    int nPct = 0, nFixed = 0, nUnbounded = 0;

    for (int col = first; col < end; col++)
    {
      float min = m.ColMin[col];
      float max = m.ColMax[col];
      minSum += min;
      if (m.ColPct[col] >= 0)
      {
        float pct = PercentWidth(m, col, target);
        nPct++;
        pctOfTotal += m.ColPct[col];
        prefSum += pct;
        fixedMaxSum += pct;
        maxSum += pct;
        growPref += pct - min;
      }
      else if (m.ColFixed[col] >= 0)
      {
        nFixed++;
        maxFixed += max;
        prefSum += min;
        fixedMaxSum += max;
        maxSum += max;
        growMinFixed += max - min;
      }
      else
      {
        nUnbounded++;
        maxUnbounded += max;
        prefSum += min;
        fixedMaxSum += min;
        maxSum += max;
        growMax += max - min;
      }
    }
    // The target is never below the columns' minima, so the first band below gives every column
    // exactly its minimum.
    target = Math.Max(target, minSum);

    for (int col = first; col < end; col++)
    {
      int i = col - first;
      float min = m.ColMin[col];
      float max = m.ColMax[col];
      bool pctD = m.ColPct[col] >= 0;
      bool fixD = !pctD && m.ColFixed[col] >= 0;

      // The bands run min, then percentage preferred, then fixed max, then all max, then excess.
      // Each band grows one kind of column while the kinds before it sit at their band limits.
      if (target <= minSum)
        w[i] = min;
      else if (target <= prefSum)
        w[i] = pctD
          ? (growPref > 0
              ? min + (target - minSum)
                * (PercentWidth(m, col, target) - min) / growPref
              : min + (target - minSum) / nPct)
          : min;
      else if (target <= fixedMaxSum)
        w[i] = pctD ? PercentWidth(m, col, target)
          : fixD
          ? min + (growMinFixed > 0
            ? (target - prefSum) * (max - min) / growMinFixed
            : (target - prefSum) / nFixed)
          : min;
      else if (target <= maxSum)
        w[i] = pctD ? PercentWidth(m, col, target)
          : (fixD || target == maxSum) ? max
          : min + (growMax > 0
            ? (target - fixedMaxSum) * (max - min) / growMax
            : (target - fixedMaxSum) / nUnbounded);
      else
      {
        float excess = target - maxSum;
        w[i] = pctD ? PercentWidth(m, col, target) : max;
        // Excess over all maxima goes first to auto columns by their max, else to fixed columns
        // when unconstrained, else to percentage columns by their share.
        if (nUnbounded > 0)
        {
          if (!pctD && !fixD)
            w[i] += maxUnbounded > 0
              ? excess * max / maxUnbounded
              : excess / nUnbounded;
        }
        else if (nFixed > 0 && !constrained)
        {
          if (fixD)
            w[i] += maxFixed > 0
              ? excess * max / maxFixed
              : excess / nFixed;
        }
        else if (pctD)
          w[i] += pctOfTotal > 0
            ? excess * m.ColPct[col] / pctOfTotal
            : excess / nPct;
      }
    }
    return w;
  }

  private static float ColumnsMaxWidth(TableModel m)
  {
    float sum = 0;
    float fromPct = 0;
    float pctOnly = 0;
    float pctRemaining = 100f;

    for (int c = 0; c < m.ColCount; c++)
    {
      sum += m.ColMax[c];
      if (m.ColPct[c] > 0)
      {
        // A percentage column implies a table width at which its share covers its max. Example:
        // max 50 at 25 percent implies 200.
        fromPct = Math.Max(fromPct, m.ColMax[c] * 100 / m.ColPct[c]);
        pctRemaining -= m.ColPct[c];
      }
      else
        pctOnly += m.ColMax[c];
    }

    if (pctOnly > 0)
    {
      // css-tables-3: the non-percentage columns fill what the percentages
      // leave; with nothing left the width goes to the cap
      pctOnly = pctRemaining > .01f
        ? pctOnly * 100f / pctRemaining
        : MaxColumnsWidth;
    }
    // the total max width is capped
    return Math.Min(
      MaxColumnsWidth,
      Math.Max(sum, Math.Max(fromPct, pctOnly)));
  }

  private static bool HasPercentColumn(TableModel m)
  {
    for (int c = 0; c < m.ColCount; c++)
      if (m.ColPct[c] >= 0)
        return true;
    return false;
  }

  /// <summary>css-tables-3: a percentage column over at least
  /// its own content.</summary>
  private static float PercentWidth(TableModel m, int c, float basis) =>
    Math.Max(m.ColMin[c], m.ColPct[c] * basis / 100f);

  private static int ParseInt(string? s, int fallback) =>
    Invariant.TryParseInt(s, out int n) ? n : fallback;

  private static float[] AllocateColumns(TableModel m, float avail, bool widthSpecified)
  {
    var w = new float[m.ColCount];
    float percentD = 0;
    float sumMin = 0, sumMax = 0;
    float maxFixed = 0;
    int nAutoFixed = 0, nAuto = 0;

    for (int c = 0; c < m.ColCount; c++)
    {
      if (m.ColPct[c] < 0)
        continue;
      w[c] = Math.Max(m.ColMin[c],
        m.ColPct[c] * Math.Max(avail, 0) / 100);
      percentD += w[c];
    }
    float distribute = avail - percentD;

    for (int c = 0; c < m.ColCount; c++)
    {
      if (m.ColPct[c] >= 0)
        continue;
      nAuto++;
      sumMin += m.ColMin[c];
      sumMax += m.ColMax[c];
      if (m.ColFixed[c] < 0)
      {
        maxFixed += m.ColMax[c];
        nAutoFixed++;
      }
    }

    // css-tables-3: percentage columns take their share first, the other
    // columns then get at least their minimums. if even the minimums do
    // not fit, the percentage columns shrink proportionally.
    if (percentD > 0 && distribute < sumMin)
    {
      ShrinkPercentColumns(m, w, avail);
      return w;
    }

    if (nAuto == 0)
    {
      // only percentage columns: a specified table width is apportioned
      // over them by their declared shares
      float fracSum = 0;
      for (int c = 0; c < m.ColCount; c++)
        fracSum += m.ColPct[c];
      if (widthSpecified && distribute > .01f && fracSum > 0)
        for (int c = 0; c < m.ColCount; c++)
          w[c] += distribute * m.ColPct[c] / fracSum;
      return w;
    }

    // Without a specified width an auto table takes no more than the sum of the maxima, so no
    // surplus appears.
    float distribute2 = widthSpecified || sumMax > distribute
      ? distribute : sumMax;

    if (distribute2 >= sumMax)
    {
      // maximum needs fit: every column gets its maximum, the surplus goes
      // to the columns without a fixed width, else to all of them.
      float surplus = distribute2 - sumMax;
      for (int c = 0; c < m.ColCount; c++)
      {
        if (m.ColPct[c] >= 0)
          continue;
        w[c] = m.ColMax[c];
        if (surplus <= 0)
          continue;
        // Surplus goes to columns without a fixed width, weighted by their max. Only when every
        // column is fixed does it spread over all of them.
        if (nAutoFixed > 0)
        {
          if (m.ColFixed[c] < 0)
            w[c] += maxFixed > 0
              ? surplus * m.ColMax[c] / maxFixed
              : surplus / nAutoFixed;
        }
        else
          w[c] += sumMax > 0
            ? surplus * m.ColMax[c] / sumMax
            : surplus / nAuto;
      }
      return w;
    }

    if (distribute2 >= sumMin)
    {
      // css-tables-3: the fixed columns are filled first; the remainder
      // grows the other columns from their minimums towards their maximums.
      float sumFixMin = 0;
      for (int c = 0; c < m.ColCount; c++)
      {
        if (m.ColPct[c] >= 0)
          continue;
        sumFixMin += m.ColFixed[c] >= 0 ? m.ColMax[c] : m.ColMin[c];
      }
      // If even the fixed columns at full width do not fit, the fixed columns become the ones that
      // grow from their minima instead.
      bool fillFixed = distribute2 >= sumFixMin;
      float fixGrant = fillFixed ? sumFixMin : sumMin;
      float refillAdaptive = (fillFixed ? sumMax : sumFixMin) - fixGrant;
      for (int c = 0; c < m.ColCount; c++)
      {
        if (m.ColPct[c] >= 0)
          continue;
        bool fixed_ = m.ColFixed[c] >= 0;
        // A column is adaptive when it is in the group currently growing: non-fixed columns after
        // the fixed ones are filled, fixed columns otherwise.
        bool adaptive = fixed_ != fillFixed;

        if (fixed_ && fillFixed)
          w[c] = m.ColMax[c];
        else
          w[c] = m.ColMin[c] +
            ((adaptive && refillAdaptive > 0)
              ? (m.ColMax[c] - m.ColMin[c])
                * (distribute2 - fixGrant) / refillAdaptive
              : 0);
      }
    }
    else
    {
      // shortfall below the minimum needs: the non-percentage columns sit
      // at their minimums and the table grows past the available width.
      for (int c = 0; c < m.ColCount; c++)
      {
        if (m.ColPct[c] < 0)
          w[c] = m.ColMin[c];
      }
    }
    return w;
  }

  private static void ShrinkPercentColumns(TableModel m, float[] w, float avail)
  {
    int n = m.ColCount;
    float sumMin = 0, percentExcess = 0;

    for (int c = 0; c < n; c++)
    {
      sumMin += m.ColMin[c];

      if (m.ColPct[c] >= 0)
        percentExcess += w[c] - m.ColMin[c];
    }

    // shrink the percentages towards their minima only: the other
    // columns stay at their content minimum
    float pctD = Math.Max(0, avail - sumMin);
    for (int c = 0; c < n; c++)
    {
      w[c] = m.ColMin[c]
        + (m.ColPct[c] >= 0 && percentExcess > 0
        ? pctD * (w[c] - m.ColMin[c]) / percentExcess : 0);
    }
  }
}
