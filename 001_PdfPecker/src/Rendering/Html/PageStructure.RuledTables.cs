namespace PdfPecker.Rendering.Html;

/// <summary>Tables whose cell boundaries the page draws: ruled financial statements.</summary>
internal static partial class PageStructure
{
    /// <summary>Tables whose cells the page's drawn rules enclose.</summary>
    static void FindRuledTables(List<FlowLine> lines, List<PageRule> rules, double body, List<FlowBlock> blocks, CancellationToken cancellationToken)
    {
        // The grid lines the page draws; edge rules stay out of the horizontals.
        var horizontal = Merge(rules.Where(r => r.Horizontal && !r.Edge).Select(r => new Segment(r.Position, r.Start, r.End)));
        var vertical = Merge(rules.Where(r => !r.Horizontal).Select(r => new Segment(r.Position, r.Start, r.End)));
        // The crossing test below is quadratic; the product is taken in long so large rule counts
        // cannot overflow before the limit check.
        if ((long)horizontal.Count * vertical.Count > MaxCrossings)
        {
            return;
        }

        var byLine = lines.SelectMany(l => l.Words).ToList();

        // Lines that cross are one grid: connect them.
        var parent = new int[horizontal.Count + vertical.Count];
        int Find(int a)
        {
            // Path halving points each visited node at its grandparent, so repeated lookups on
            // long chains stay short.
            while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; }
            return a;
        }
        for (int i = 0; i < parent.Length; i++) { parent[i] = i; }
        for (int h = 0; h < horizontal.Count; h++)
        {
            // Cancellation is checked once every 256 horizontals, which keeps the token cheap
            // inside the quadratic loop.
            if ((h & 0xff) == 0) { cancellationToken.ThrowIfCancellationRequested(); }
            for (int v = 0; v < vertical.Count; v++)
            {
                // A vertical and a horizontal count as crossing only when each lies within 2 units
                // of the other's extent, so rules that stop just short of a meeting still join one
                // grid.
                if (vertical[v].Pos < horizontal[h].Start - 2 || vertical[v].Pos > horizontal[h].End + 2)
                {
                    continue;
                }
                if (horizontal[h].Pos < vertical[v].Start - 2 || horizontal[h].Pos > vertical[v].End + 2)
                {
                    continue;
                }
                int a = Find(h), b = Find(horizontal.Count + v);
                if (a != b) { parent[a] = b; }
            }
        }

        var groups = new Dictionary<int, (List<Segment>, List<Segment>)>();
        for (int i = 0; i < parent.Length; i++)
        {
            int root = Find(i);
            if (!groups.TryGetValue(root, out var g))
            {
                groups[root] = g = ([], []);
            }
            if (i < horizontal.Count) { g.Item1.Add(horizontal[i]); } else { g.Item2.Add(vertical[i - horizontal.Count]); }
        }

        // Smallest first, and a grid around one already taken is skipped.
        var tables = groups.Values
            .Where(g => g.Item1.Count > 0 && g.Item2.Count > 0)
            .Select(g => (g.Item1, g.Item2, Bounds(g.Item1, g.Item2)))
            .OrderBy(g => (g.Item3.right - g.Item3.left) * (g.Item3.bottom - g.Item3.top))
            .ToList();
        var claimed = new List<(double left, double top, double right, double bottom)>();
        foreach (var (h, v, box) in tables)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Tables are taken smallest first, so a larger box that holds one already claimed
            // (with 2 units of slack) is an outer frame and is skipped.
            if (claimed.Exists(f => f.left >= box.left - 2 && f.right <= box.right + 2 && f.top >= box.top - 2 && f.bottom <= box.bottom + 2))
            {
                continue;
            }
            // Only words no earlier table used are counted, and a grid with none inside produces
            // no block.
            var inside = byLine.FindAll(w => !w.Used && Inside(w, box));
            if (inside.Count == 0)
            {
                continue;
            }
            // Divisions the rules imply where no vertical is drawn.
            var pageBreaks = Breaks(rules, h, v, box, inside);
            var made = Grid(h, [.. v, .. pageBreaks], box, inside, body);
            if (pageBreaks.Count > 0 && made is TableBlock spanned)
            {
                SpanHeadings(spanned);
            }
            if (made is not null)
            {
                // Words are marked used only when a block is made, so a grid that gives up leaves
                // its words free for the ruled rows and later tables.
                foreach (var word in inside) { word.Used = true; }
                blocks.Add(made);
                claimed.Add(box);
            }
        }

        // Horizontal rules no vertical crosses, and the edge rules, are read as ruled rows.
        var alone = Merge(groups.Values
            .Where(g => g.Item2.Count == 0)
            .SelectMany(g => g.Item1)
            .Concat(rules.Where(r => r.Edge).Select(r => new Segment(r.Position, r.Start, r.End))));
        foreach (var run in Stacks(alone))
        {
            cancellationToken.ThrowIfCancellationRequested();
            RuledRows(run, byLine, body, blocks);
        }
    }

    /// <summary>
    /// Column divisions that horizontal rules ending inside the grid imply, row by row,
    /// wherever no word runs across them.
    /// </summary>
    static List<Segment> Breaks(List<PageRule> rules, List<Segment> h, List<Segment> v, (double left, double top, double right, double bottom) box, List<FlowWord> words)
    {
        // Only rules whose both ends fall at least 4 units inside the box can imply a division;
        // rules reaching the frame are ordinary row rules.
        var inBox = rules.FindAll(r => r.Horizontal
            && r.Start > box.left + 4 && r.Start < box.right - 4 && r.End > box.left + 4 && r.End < box.right - 4);
        // A rule end comes free when no vertical rule passes within a unit of it.
        bool Com(double x, double y) => !v.Exists(g => Math.Abs(g.Pos - x) <= 1 && y >= g.Start - 1 && y <= g.End + 1);
        var ds = new List<(double x, double y)>();
        foreach (var r in inBox)
        {
            if (r.Start > box.left + 4 && r.Start < box.right - 4 && Com(r.Start, r.Position))
            {
                ds.Add((r.Start, r.Position));
            }
            if (r.End > box.left + 4 && r.End < box.right - 4 && Com(r.End, r.Position))
            {
                ds.Add((r.End, r.Position));
            }
        }
        var breaks = new List<Segment>();
        // Divisions are guessed only with at least three horizontals and when no vertical is
        // zero-length in both ends, and an empty list means none are added.
        if (ds.Count == 0 || h.Count < 3 || v.Exists(g => Com(g.Pos, g.Start) && Com(g.Pos, g.End)))
        {
            return breaks;
        }
        ds.Sort((a, b) => a.x.CompareTo(b.x));
        // Here "columns" counts the interior horizontal rules, those more than 4 units from the
        // box's top and bottom.
        int columns = h.Count(s => Math.Abs(s.Pos - box.top) > 4 && Math.Abs(s.Pos - box.bottom) > 4);
        // Row bands from the horizontal rules and the box's own top and bottom.
        var rows = new List<double>();
        foreach (double y in h.Select(s => s.Pos).Append(box.top).Append(box.bottom).OrderBy(y => y))
        {
            // Positions within 4 units merge into one row boundary, so a double rule does not make
            // an empty band.
            if (rows.Count == 0 || y - rows[^1] > 4)
            {
                rows.Add(y);
            }
        }
        for (int i = 0; i < ds.Count;)
        {
            int j = i + 1;
            // Rule ends within 1 unit of the run's first x are one candidate division; the run
            // then restarts past them.
            while (j < ds.Count && ds[j].x - ds[i].x <= 1)
            {
                j++;
            }
            var run = ds.GetRange(i, j - i);
            // Rule ends at one x must recur on enough distinct rows.
            int ys = run.Select(e => Math.Round(e.y)).Distinct().Count();
            // A candidate needs at least three interior rules, ends on at least three distinct
            // rows, and ends on at least half as many rows as there are interior rules; for 8
            // interior rules, 4 distinct rows suffice.
            if (!(columns < 3 || ys < 3 || ys * 2 < columns))
            {
                // The division sits at the mean x of its rule ends, and is then tested band by
                // band.
                double left = run.Average(e => e.x);
                for (int r = 0; r + 1 < rows.Count; r++)
                {
                    // A division holds where no word crosses it and no two words on one
                    // baseline sit closer than a cell gap across it.
                    double top = rows[r], bottom = rows[r + 1];
                    var band = words.FindAll(w => w.CenterY > top && w.CenterY < bottom);
                    // The second test refuses a division between two same-baseline words whose gap
                    // is under CellGap times the font size, since they read as one phrase.
                    bool gap = !band.Exists(w => w.X0 < left - 1 && w.X1 > left + 1)
                        && !band.Exists(a => a.X1 <= left + 1 && band.Exists(b => b.X0 >= left - 1 && b.X0 >= a.X1 - 1 && b.X0 - a.X1 < CellGap * a.Size && Math.Abs(b.Bottom - a.Bottom) <= 0.3 * a.Size));
                    if (gap)
                    {
                        breaks.Add(new Segment(left, top, bottom));
                    }
                }
            }
            i = j;
        }
        return breaks;
    }

    static bool Inside(FlowWord w, (double left, double top, double right, double bottom) box)
    {
        return w.CenterX > box.left && w.CenterX < box.right && w.CenterY > box.top && w.CenterY < box.bottom;
    }

    static (double left, double top, double right, double bottom) Bounds(List<Segment> h, List<Segment> v)
    {
        // Starting from the extreme values means the first segment always replaces them; with both
        // lists empty the box stays inverted, so callers pass groups holding at least one
        // horizontal and one vertical.
        double l = double.MaxValue, t = double.MaxValue, r = double.MinValue, b = double.MinValue;
        foreach (var s in h) { l = Math.Min(l, s.Start); r = Math.Max(r, s.End); t = Math.Min(t, s.Pos); b = Math.Max(b, s.Pos); }
        foreach (var s in v) { t = Math.Min(t, s.Start); b = Math.Max(b, s.End); l = Math.Min(l, s.Pos); r = Math.Max(r, s.Pos); }
        return (l, t, r, b);
    }

    /// <summary>Rules on the same line joined where they touch or overlap.</summary>
    static List<Segment> Merge(IEnumerable<Segment> rules)
    {
        var ruled = rules.ToList();
        ruled.Sort((a, b) => a.Pos.CompareTo(b.Pos));
        var merged = new List<Segment>();
        for (int i = 0; i < ruled.Count;)
        {
            int j = i + 1;
            // Chaining compares each rule with the previous one, so positions 0, 0.9 and 1.8 all
            // merge even though the ends are 1.8 apart.
            while (j < ruled.Count && ruled[j].Pos - ruled[j - 1].Pos <= 1)
            {
                j++;
            }
            var group = ruled.GetRange(i, j - i);
            double pos = group.Average(s => s.Pos);
            group.Sort((a, b) => a.Start.CompareTo(b.Start));
            double start = group[0].Start, end = group[0].End;
            foreach (var s in group)
            {
                // Pieces along the line join when the next starts within 2 units of the current
                // end; a wider gap closes the current segment.
                if (s.Start <= end + 2) { if (s.End > end) { end = s.End; } }
                else { merged.Add(new Segment(pos, start, end)); start = s.Start; end = s.End; }
            }
            merged.Add(new Segment(pos, start, end));
            i = j;
        }
        return merged;
    }

    /// <summary>
    /// Grid lines for one axis: the rules and the box's edges, with lines a gutter apart
    /// joined when no word lies between them.
    /// </summary>
    static List<GridLine> Boundaries(List<Segment> across, double min, double max, Func<FlowWord, double> centre, List<FlowWord> words)
    {
        var cuts = across.Select(s => (pos: s.Pos, s: (Segment?)s)).ToList();
        // Null marks the box edges, which set Edge instead of adding a rule.
        cuts.Add((min, null));
        cuts.Add((max, null));
        cuts.Sort((a, b) => a.pos.CompareTo(b.pos));
        var lines = new List<GridLine>();
        foreach (var (pos, segment) in cuts)
        {
            if (lines.Count == 0 || pos - lines[^1].Pos > 4)
            {
                lines.Add(new GridLine { Pos = pos });
            }
            if (segment is { } s) { lines[^1].Rules.Add(s); } else { lines[^1].Edge = true; }
        }
        // Close boundaries with no word between them are one.
        for (int i = 1; i < lines.Count; i++)
        {
            var a = lines[i - 1];
            var b = lines[i];
            // Two boundaries within Gutter with no word centre between them collapse to their
            // midpoint, keeping both lines' rules; i steps back so the merged line is compared
            // with the next.
            if (b.Pos - a.Pos <= Gutter && !words.Exists(w => centre(w) > a.Pos && centre(w) < b.Pos))
            {
                a.Pos = (a.Pos + b.Pos) / 2;
                a.Rules.AddRange(b.Rules);
                a.Edge |= b.Edge;
                lines.RemoveAt(i--);
            }
        }
        // Only the outermost lines are edges.
        foreach (var line in lines)
        {
            if (line.Edge && line != lines[0] && line != lines[^1])
            {
                line.Edge = false;
            }
        }
        // The outer lines are edges even when no box edge landed on them, so Drawn always treats
        // the frame as closed.
        lines[0].Edge = lines[^1].Edge = true;
        return lines;
    }

    /// <summary>Whether the line's rules cover at least half of this stretch; an edge always counts.</summary>
    static bool Drawn(GridLine line, double from, double to)
    {
        if (line.Edge)
        {
            return true;
        }
        // The length the rules cover.
        double covered = 0;
        foreach (var rule in line.Rules)
        {
            covered += Math.Max(0, Math.Min(to, rule.End) - Math.Max(from, rule.Start));
        }
        // A stretch counts as ruled when rules cover at least half of it; for a 20-unit side, 10
        // units of rule suffice.
        return covered >= (to - from) * 0.5;
    }

    static FlowBlock? Grid(List<Segment> h, List<Segment> v, (double left, double top, double right, double bottom) box, List<FlowWord> words, double body)
    {
        var columns = Boundaries(v, box.left, box.right, (FlowWord w) => w.CenterX, words);
        var rows = Boundaries(h, box.top, box.bottom, (FlowWord w) => w.CenterY, words);
        int cols = columns.Count - 1, rws = rows.Count - 1;
        // A single cell, an empty axis, or more than 100,000 cells yields no table.
        if (cols < 1 || rws < 1 || (cols == 1 && rws == 1) || (long)cols * rws > 100_000)
        {
            return null;
        }
        // Neighbouring cells join across any side no rule draws.
        var cell = new int[rws * cols];
        for (int i = 0; i < cell.Length; i++) { cell[i] = i; }
        // The recursive Find compresses fully; its depth is bounded by the cell count checked
        // above.
        int Find(int a) => cell[a] == a ? a : cell[a] = Find(cell[a]);
        void Join(int a, int b)
        {
            int x = Find(a), y = Find(b);
            if (x != y) { cell[x] = y; }
        }
        for (int r = 0; r < rws; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Only the right and lower neighbours are joined, which reaches every shared side
                // once.
                if (c + 1 < cols && !Drawn(columns[c + 1], rows[r].Pos, rows[r + 1].Pos)) { Join(r * cols + c, r * cols + c + 1); }
                if (r + 1 < rws && !Drawn(rows[r + 1], columns[c].Pos, columns[c + 1].Pos)) { Join(r * cols + c, (r + 1) * cols + c); }
            }
        }
        var made = new Dictionary<int, TableCell>();
        var accounted = new Dictionary<int, int>();
        for (int r = 0; r < rws; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                int id = Find(r * cols + c);
                accounted[id] = accounted.GetValueOrDefault(id) + 1;
                if (!made.TryGetValue(id, out var made1))
                {
                    // The first cell of a region in row-major order is its top-left corner, so Row
                    // and Column are fixed there and spans grow from it.
                    made[id] = new TableCell { Row = r, Column = c, X0 = columns[c].Pos, X1 = columns[c + 1].Pos };
                }
                else
                {
                    made1.RowSpan = Math.Max(made1.RowSpan, r - made1.Row + 1);
                    made1.ColumnSpan = Math.Max(made1.ColumnSpan, c - made1.Column + 1);
                    made1.X1 = Math.Max(made1.X1, columns[c + 1].Pos);
                }
            }
        }
        // A joined region that is not a rectangle is no table cell: give up on the grid.
        foreach (var pair in made)
        {
            int id = pair.Key;
            var e = pair.Value;
            // Cells counted into a region must equal its bounding rectangle's area; an L-shaped
            // region fails, and the whole grid is refused.
            if (accounted[id] != e.RowSpan * e.ColumnSpan)
            {
                return null;
            }
        }
        // A single column reads as rows, a single row as columns.
        if (cols == 1 || rws == 1)
        {
            var split = new List<List<FlowWord>>();
            if (cols == 1)
            {
                for (int r = 0; r < rws; r++)
                {
                    split.Add(words.FindAll(w => w.CenterY > rows[r].Pos && w.CenterY < rows[r + 1].Pos));
                }
                return RowsTable(split, null, body, box.left);
            }
            return ColumnsTable(columns, box, words, body);
        }
        var byCell = new Dictionary<int, List<FlowWord>>();
        foreach (var word in words)
        {
            // Index places each word by its centre, and Find maps it to the region that owns its
            // cell.
            int c = Index(columns, word.CenterX), r = Index(rows, word.CenterY);
            int id = Find(r * cols + c);
            if (!byCell.TryGetValue(id, out var group))
            {
                byCell[id] = group = [];
            }
            group.Add(word);
        }
        // Words in fewer than two regions do not make a table.
        if (byCell.Count < 2)
        {
            return null;
        }
        // Deep cells whose lines share baselines across the grid are ruled rows, not a grid.
        if (UnderRuled(byCell.Values))
        {
            var tall = rows.Select(l => new Segment(l.Pos, box.left, box.right)).ToList();
            var rulesAlone = new List<FlowBlock>();
            RuledRows(tall, words, body, rulesAlone);
            // The row rebuild is kept only when it yields exactly one block; otherwise the grid
            // yields nothing.
            return rulesAlone.Count == 1 ? rulesAlone[0] : null;
        }
        var table = new TableBlock { Rows = rws, Columns = cols, Top = box.top, Left = box.left };
        foreach (var pair in made)
        {
            int id = pair.Key;
            var e = pair.Value;
            if (byCell.TryGetValue(id, out var group))
            {
                e.Lines.AddRange(CellLines(group));
            }
            table.Cells.Add(e);
        }
        return Finish(table);
    }

    /// <summary>Whether cells four or more lines deep, mostly figures, line up with one another.</summary>
    static bool UnderRuled(IEnumerable<List<FlowWord>> cells)
    {
        var tall = cells.Select(CellLines).Where(l => l.Count >= 4).ToList();
        if (tall.Count < 2)
        {
            return false;
        }
        // A deep cell of figures whose lines mostly share baselines with another deep cell.
        foreach (var lines in tall)
        {
            // A deep cell qualifies only if at least 70% of its lines are wholly figures.
            if (lines.Count(l => l.Words.TrueForAll(w => IsFigure(w.Text))) < lines.Count * 0.7)
            {
                continue;
            }
            // At least 80% of its lines must share a baseline, within a quarter of the font size,
            // with a line of another deep cell.
            if (lines.Count(l => tall.Exists(o => o != lines && o.Exists(x => Math.Abs(x.Bottom - l.Bottom) <= 0.25 * l.Size))) >= lines.Count * 0.8)
            {
                return true;
            }
        }
        return false;
    }
}
