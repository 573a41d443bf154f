namespace PdfPecker.Rendering.Html;

internal static partial class PageStructure
{
    /// <summary>
    /// Cuts the lines into runs whose lines follow each other closely, and
    /// hands each run to <see cref="SideBySide"/>.
    /// </summary>
    static void FindAlignedTables(List<FlowLine> lines, double body, List<FlowBlock> blocks, List<FlowLine> plain)
    {
        int i = 0;
        while (i < lines.Count)
        {
            int j = i + 1;
            double bottom = lines[i].Bottom;
            // Lines join the run while the space above each is at most RowGap times the larger of
            // its own size and the body size; bottom keeps the lowest edge so far, so a short line
            // beside a tall one does not end the run early.
            while (j < lines.Count && lines[j].Top - bottom <= RowGap * Math.Max(lines[j].Size, body))
                bottom = Math.Max(bottom, lines[j++].Bottom);
            // A copy, so SideBySide and the calls below it never change the caller's list.
            var block = new List<FlowLine>(lines.GetRange(i, j - i));
            SideBySide(block, body, blocks, plain);
            i = j;
        }
    }

    /// <summary>
    /// Splits off runs of lines that share a wide gap running through every
    /// line of the run as side-by-side columns; the lines in between go to
    /// <see cref="Aligned"/>.
    /// </summary>
    static void SideBySide(List<FlowLine> lines, double body, List<FlowBlock> blocks, List<FlowLine> plain)
    {
        // Columns must be parted by at least SideGap body sizes and never less than 12, so small
        // body text still needs a real gap.
        double width = Math.Max(SideGap * body, 12), minX = lines.Min(l => l.X0), maxX = lines.Max(l => l.X1);
        var table = new List<FlowLine>();
        for (int i = 0; i < lines.Count; )
        {
            var gaps = Gaps(lines[i], minX, maxX, width);
            int j = i + 1, cut = -1;
            (double, double) cutAt = default;
            // keptRight is the leftmost right edge of any first word and keptLeft the rightmost
            // left edge of any last word; a cut is valid only when every line has words on both
            // sides of the gap.
            double keptRight = lines[i].Words.Min(w => w.X1), keptLeft = lines[i].Words.Max(w => w.X0);
            while (gaps.Count > 0)
            {
                // A cut needs two or more lines, a gap strictly inside the run's extent and words
                // on both sides in every line; the last such gap seen wins, so the cut covers the
                // longest run that still shares it.
                foreach (var gap in gaps)
                    if (j - i >= 2 && gap.Item1 > minX && gap.Item2 < maxX
                        && keptRight <= gap.Item1 && keptLeft >= gap.Item2) { (cutAt, cut) = (gap, j); }
                // Test before intersecting, so the run ending at the last line is still checked
                // for a cut.
                if (j >= lines.Count)
                    break;
                // Keeps only the x-ranges that stay open at least width wide in every line so far;
                // once none are left the scan stops.
                gaps = Intersect(gaps, Gaps(lines[j], minX, maxX, width), width);
                keptRight = Math.Min(keptRight, lines[j].Words.Min(w => w.X1));
                keptLeft = Math.Max(keptLeft, lines[j].Words.Max(w => w.X0));
                j++;
            }
            // Lines before a cut first go through Aligned, so blocks keep the order of the page.
            if (cut > 0)
            {
                var side = SplitSide(lines.GetRange(i, cut - i), (cutAt.Item1 + cutAt.Item2) / 2, body);
                if (side != null)
                {
                    Aligned(table, body, blocks, plain);
                    table = [];
                    blocks.Add(side);
                    i = cut;
                    continue;
                }
            }
            // With no usable cut only line i is held back and the scan starts again at the next
            // line.
            table.Add(lines[i++]);
        }
        Aligned(table, body, blocks, plain);
    }

    /// <summary>Horizontal gaps of at least <paramref name="width"/> in one
    /// line, as [start, end) x-extents between consecutive words.</summary>
    static List<(double, double)> Gaps(FlowLine line, double minX, double maxX, double width)
    {
        var gaps = new List<(double, double)>();
        // Starting at minX counts the space before the first word as a gap, so a line that begins
        // to the right of the run has an open left side.
        double start = minX;
        foreach (var word in line.Words.OrderBy(w => w.X0))
        {
            if (word.X0 - start >= width)
                gaps.Add((start, word.X0));
            // Max guards against overlapping words pulling start back left.
            start = Math.Max(start, word.X1);
        }
        if (maxX - start >= width)
            gaps.Add((start, maxX));
        return gaps;
    }

    /// <summary>
    /// Every pair of gaps that overlap by at least width, so one wide gap can give two ranges when
    /// the other list splits it. With (0, 50) and (20, 30) plus (40, 60) at width 5, the result is
    /// (20, 30) and (40, 50).
    /// </summary>
    static List<(double, double)> Intersect(List<(double, double)> a, List<(double, double)> b, double width)
    {
        var gaps = new List<(double, double)>();
        foreach (var g1 in a)
            foreach (var g2 in b)
            {
                double lo = Math.Max(g1.Item1, g2.Item1), hi = Math.Min(g1.Item2, g2.Item2);
                if (hi - lo >= width)
                    gaps.Add((lo, hi));
            }
        return gaps;
    }

    /// <summary>Lines with only the words of <paramref name="lines"/> that
    /// <paramref name="keep"/> accepts, the emptied lines dropped.</summary>
    static List<FlowLine> Split(List<FlowLine> lines, Func<FlowWord, bool> keep)
    {
        var kept = new List<FlowLine>();
        foreach (var line in lines)
        {
            var words = line.Words.Where(keep).ToList();
            // New lines carry the old Id and direction, so a split line can still be traced to its
            // source.
            if (words.Count > 0) kept.Add(new FlowLine(words, line.Id, line.RightToLeft));
        }
        return kept;
    }

    /// <summary>Adds the run of lines between the first and the last line of
    /// two or more cells to <paramref name="blocks"/> as a table; all other
    /// lines go to <paramref name="plain"/>.</summary>
    static void Aligned(List<FlowLine> lines, double body, List<FlowBlock> blocks, List<FlowLine> plain)
    {
        int first = lines.FindIndex(l => CellCount(l) >= 2);
        int last = lines.FindLastIndex(l => CellCount(l) >= 2);
        // A table needs at least two lines of two or more cells; anything less stays text.
        if (first < 0 || last - first < 1)
        {
            plain.AddRange(lines);
            return;
        }
        // Lower-case lines close below the last row carry on its text.
        while (last + 1 < lines.Count
            && lines[last + 1].Words[0].Text is { Length: > 0 } w && char.IsLower(w[0])
            && lines[last + 1].Top - lines[last].Bottom <= 0.6 * lines[last + 1].Size)
            last++;
        // Lines above the first and below the last multi-cell line go to plain text.
        plain.AddRange(lines.GetRange(0, first));
        plain.AddRange(lines.GetRange(last + 1, lines.Count - last - 1));
        var run = lines.GetRange(first, last - first + 1);
        double x0 = run.Min(l => l.X0), x1 = run.Max(l => l.X1);
        // A long single-cell line across most of the run is text between two tables.
        int split = run.FindIndex(l => l.Words.Count >= 6 && CellCount(l) == 1 && l.X1 - l.X0 >= 0.6 * (x1 - x0));
        if (split >= 0)
        {
            Aligned(run.GetRange(0, split), body, blocks, plain);
            plain.Add(run[split]);
            Aligned(run.GetRange(split + 1, run.Count - split - 1), body, blocks, plain);
            return;
        }
        var bands = Columns(run.Where(l => CellCount(l) >= 2).Select(l => l.Words).ToList(), body);
        if (bands != null)
        {
            for (int i = 0; i < run.Count; i++)
            {
                // A line of a single chunk whose cell spans more than one band breaks the table
                // the same way, and each side is tried again on its own.
                if (Chunks(run[i].Words).Count == 1 && RowCells(run[i].Words, bands, 0)[0].ColumnSpan != 1)
                {
                    Aligned(run.GetRange(0, i), body, blocks, plain);
                    plain.Add(run[i]);
                    Aligned(run.GetRange(i + 1, run.Count - i - 1), body, blocks, plain);
                    return;
                }
            }
        }
        FlowBlock? table = bands == null ? null : AlignedTable(run, bands, body);
        if (table == null)
        {
            plain.AddRange(run);
            return;
        }
        blocks.Add(table);
    }

    /// <summary>
    /// The run of lines as a table over <paramref name="bands"/>, as columns of
    /// running text or lists when the cells read that way, or <c>null</c> when
    /// the cells do not line up as a table.
    /// </summary>
    static FlowBlock? AlignedTable(List<FlowLine> run, List<Band> bands, double body)
    {
        List<List<TableCell>> rows = [.. run.Select((line, r) => RowCells(line.Words, bands, r))];
        // At least two rows must have two or more cells; one wide row is no table.
        if (rows.Count(row => row.Count >= 2) < 2)
            return null;
        int words = 0, cells = 0;
        for (int c = 0; c < bands.Count; c++)
        {
            var column = rows.SelectMany(r => r).Where(t => t.Column == c && t.ColumnSpan == 1).ToList();
            // Every band needs two or more single-band cells that line up; only the first band may
            // instead be indented.
            if (column.Count < 2 || !LinedUp(column) && (c != 0 || !Indented(column)))
                return null;
            words += column.Sum(t => t.Lines.Sum(l => l.Words.Count));
            cells += column.Count;
        }
        // Cells that fill their band and go on in lower case in the cell below are wrapped text.
        int wrapped = 0;
        for (int m = 0; m + 1 < rows.Count; m++)
        {
            foreach (var cell in rows[m])
            {
                var below = rows[m + 1].Find(c => c.Column == cell.Column && c.ColumnSpan == cell.ColumnSpan);
                var band = bands[cell.Column];
                if (below != null && cell.ColumnSpan == 1
                    && cell.Lines[^1].X1 - cell.Lines[^1].X0 >= 0.7 * (band.X1 - band.X0)
                    && below.Lines[0].Words[0].Text is { Length: > 0 } text && char.IsLower(text[0]))
                    wrapped++;
            }
        }
        // Few bands over many lines with four or more words per cell on average, or at least two
        // wrapped cells where a quarter or more of row breaks wrap, read as side-by-side text, not
        // a grid.
        if (bands.Count <= 3 && run.Count >= 5 && words >= 4 * cells || wrapped >= 2 && wrapped >= 0.25 * (rows.Count - 1))
        {
            var group = new GroupBlock { Top = run.Min(l => l.Top), Left = bands[0].X0 };
            for (int c = 0; c < bands.Count; c++)
            {
                var lines = rows.SelectMany(r => r).Where(t => t.Column == c).SelectMany(t => t.Lines).ToList();
                group.Parts.Add(Flow(lines, body, false));
            }
            // Words are marked used only once a block is returned, so words of a rejected run stay
            // free.
            foreach (var line in run)
                foreach (var word in line.Words)
                    word.Used = true;
            return group;
        }
        var list = ListColumns(run, rows, bands, body);
        if (list != null)
            return list;
        var table = new TableBlock { Columns = bands.Count, Top = run.Min(l => l.Top), Left = bands[0].X0 };
        var stacked = Stacked(rows, bands);
        if (stacked != null)
        {
            table.Rows = 2;
            table.Cells.AddRange(rows[0]);
            table.Cells.AddRange(stacked);
            foreach (var line in run)
                foreach (var word in line.Words)
                    word.Used = true;
            return Finish(table);
        }
        // Every line shares group 0, so lead and continuing rows may merge anywhere in the run.
        AddRows(table, rows, run.Select(_ => 0).ToList(), bands);
        if (bands.Count == 2)
        {
            var lefts = table.Cells.FindAll(c => c.Column == 0 && c.ColumnSpan == 1 && c.Lines.Count > 0);
            var rights = table.Cells.FindAll(c => c.Column == 1 && c.Lines.Count > 0);
            // Short labels beside long text read as text, not as a table.
            if (lefts.TrueForAll(c => c.Lines.Sum(l => l.Words.Count) <= 2) && rights.Count > 0
                && rights.Average(c => c.Lines.Sum(l => l.Words.Count)) >= 8)
                return null;
        }
        foreach (var line in run)
            foreach (var word in line.Words)
                word.Used = true;
        SpanHeadings(table);
        return Finish(table);
    }

    /// <summary>
    /// The run as side-by-side columns when at least one column is mostly list
    /// items; neighbouring columns that are not lists are flowed together.
    /// <c>null</c> when no column is a list.
    /// </summary>
    static GroupBlock? ListColumns(List<FlowLine> run, List<List<TableCell>> rows, List<Band> bands, double body)
    {
        var lists = new bool[bands.Count];
        for (int c = 0; c < bands.Count; c++)
        {
            var cells = rows.SelectMany(r => r).Where(t => t.Column == c && t.ColumnSpan == 1 && t.Lines.Count > 0).ToList();
            int marked = cells.Count(t => Marker(t.Lines[0], out _) != default);
            // A column is a list when at least two cells, and at least half of them, open with a
            // marker.
            lists[c] = marked >= 2 && marked * 2 >= cells.Count;
        }
        if (!lists.Contains(true))
            return null;
        var group = new GroupBlock { Top = run.Min(l => l.Top), Left = bands[0].X0 };
        for (int start = 0; start < bands.Count; )
        {
            int end = start + 1;
            // A list column stands alone; a stretch of non-list columns is flowed as one part.
            if (!lists[start])
                while (end < bands.Count && !lists[end])
                    end++;
            // Borders sit halfway between bands, and the outer parts stay open, so no word of the
            // run is lost.
            double from = start == 0 ? double.MinValue : (bands[start - 1].X1 + bands[start].X0) / 2;
            double to = end == bands.Count ? double.MaxValue : (bands[end - 1].X1 + bands[end].X0) / 2;
            var lines = Split(run, w => w.CenterX > from && w.CenterX < to);
            if (lines.Count > 0)
                group.Parts.Add(Flow(lines, body, !lists[start]));
            start = end;
        }
        foreach (var line in run)
            foreach (var word in line.Words)
                word.Used = true;
        return group;
    }

    /// <summary>
    /// A header row over one cell per column that stacks all lines below it,
    /// or <c>null</c> when the lines below sit side by side as rows.
    /// </summary>
    static List<TableCell>? Stacked(List<List<TableCell>> rows, List<Band> bands)
    {
        // Needs a full header row with no spanning cell and at least two rows below it.
        if (rows.Count < 3 || rows[0].Count != bands.Count || rows[0].Exists(c => c.ColumnSpan > 1))
            return null;
        var rest = rows.Skip(1).SelectMany(r => r).ToList();
        if (rest.Exists(c => c.ColumnSpan > 1))
            return null;
        var lines = rest.SelectMany(c => c.Lines.Select(l => (Line: l, c.Column))).ToList();
        // When more than 60 percent of the lines have a bottom within a quarter of their size of a
        // line in another column, the lines form rows, not stacks.
        if (lines.Count(a => lines.Exists(b => b.Column != a.Column
            && Math.Abs(b.Line.Bottom - a.Line.Bottom) <= 0.25 * a.Line.Size)) > 0.6 * lines.Count)
            return null;
        var cells = new List<TableCell>();
        for (int c = 0; c < bands.Count; c++)
        {
            var column = lines.Where(x => x.Column == c).Select(x => x.Line).OrderBy(l => l.Top).ToList();
            if (column.Count == 0)
                continue;
            // More than eight lines in one column, or a gap wider than SideGap sizes, is too loose
            // for one stacked cell.
            if (column.Count > 8)
                return null;
            for (int j = 1; j < column.Count; j++)
                if (column[j].Top - column[j - 1].Bottom > SideGap * Math.Min(column[j].Size, column[j - 1].Size))
                    return null;
            var cell = new TableCell { Row = 1, Column = c, X0 = bands[c].X0, X1 = bands[c].X1 };
            cell.Lines.AddRange(column);
            cells.Add(cell);
        }
        // A single stacked column is no table.
        return cells.Count < 2 ? null : cells;
    }

    /// <summary>
    /// Adds the rows to <paramref name="table"/>: a lone lead cell is joined to
    /// the row below it, and a row that continues the one above is merged into it.
    /// </summary>
    static void AddRows(TableBlock table, List<List<TableCell>> rows, List<int> groups, List<Band> bands)
    {
        int row = -1;
        List<TableCell>? previous = null;
        double bottom = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var cells = rows[i];
            // A null groups list turns off both merges; a negative group turns them off for that
            // row.
            if (i + 1 < rows.Count && groups != null && groups[i] >= 0 && groups[i] == groups[i + 1] && Leads(cells, rows[i + 1]))
            {
                var lead = cells.First(c => c.Lines.Count > 0);
                // The lead's lines go in front of the cell below, and the lead row gets no row
                // number of its own.
                rows[i + 1].First(c => c.Column == lead.Column).Lines.InsertRange(0, lead.Lines);
            }
            else
            {
                // Empty cells would make Min and Max throw, so each row is expected to have lines
                // in every cell.
                double top = cells.Min(c => c.Lines.Min(l => l.Top));
                double size = cells.Max(c => c.Lines.Max(l => l.Size));
                if (previous != null && groups != null && groups[i] >= 0 && groups[i] == groups[i - 1]
                    && Continues(cells, previous, bands, top - bottom, size))
                {
                    foreach (var cell in cells)
                        previous.First(p => p.Column == cell.Column).Lines.AddRange(cell.Lines);
                }
                else
                {
                    row++;
                    foreach (var cell in cells)
                    {
                        cell.Row = row;
                        table.Cells.Add(cell);
                    }
                    previous = cells;
                }
                // Set after a merge too, so the next gap is measured from the lowest line merged
                // so far.
                bottom = cells.Max(c => c.Lines.Max(l => l.Bottom));
            }
        }
        table.Rows = row + 1;
    }

    /// <summary>
    /// Whether the row's single filled cell opens the matching cell of the next
    /// row, which goes on in lower case right below it.
    /// </summary>
    static bool Leads(List<TableCell> cells, List<TableCell> next)
    {
        var filled = cells.FindAll(c => c.Lines.Count > 0);
        // The next row must have at least two filled cells, so two lone cells are never joined.
        if (filled.Count != 1 || next.Count(c => c.Lines.Count > 0) < 2)
            return false;
        var lead = filled[0];
        var below = next.Find(c => c.Column == lead.Column && c.ColumnSpan == lead.ColumnSpan && c.Lines.Count > 0);
        if (below == null || below.Lines[0].Words[0].Text is not { Length: > 0 } text || !char.IsLower(text[0]))
            return false;
        var last = lead.Lines[^1];
        // The gap must be at most 0.6 line sizes, and the left edges at most one line size apart.
        return below.Lines[0].Top - last.Bottom <= 0.6 * last.Size
            && Math.Abs(below.Lines[0].X0 - lead.Lines[0].X0) <= last.Size;
    }
}
