namespace PdfPecker.Rendering.Html;

/// <summary>Finds the table-like structure in a page. Lines of words are cut into cells at wide gaps,
/// and the column bands those cells fall in are found, so the rows can be written as HTML tables.</summary>
internal static partial class PageStructure
{
    private const double CellGap = 0.75;
    private const double RowGap = 2.2;
    private const double AlignTolerance = 2;
    private const double SideGap = 1.5;
    private const int MaxLines = 1500, MaxWords = 20000;
    private const double HeadingRatio = 1.2, SameLine = 1, Join = 2, Reach = 2, Close = 4, Gutter = 15;
    private const long MaxCrossings = 4000000;
    private const double CopyCell = 2;
    private const int MaxTaggedCells = 100000, MaxPlacedColumns = 100;

    private static List<List<FlowWord>> Chunks(List<FlowWord> row)
    {
        var words = row.OrderBy(w => w.X0).ToList();
        var chunks = new List<List<FlowWord>>();
        FlowWord? last = null;
        foreach (var w in words)
        {
            // A single bullet chunk pulls in the next word when it sits within SideGap times that
            // word's size, so a bullet stays in the same cell as its text. Here `last` is already
            // set, because one chunk exists.
            var aside = chunks.Count == 1 && chunks[0].Count == 1 && IsBullet(chunks[0][0].Text) && w.X0 - last!.X1 <= SideGap * w.Size;
            // A new cell starts where the gap exceeds CellGap times the larger of the two sizes.
            // At size 10, a gap over 7.5 splits.
            if (last == null || !aside && w.X0 - last.X1 > CellGap * Math.Max(w.Size, last.Size)) chunks.Add([]);
            chunks[^1].Add(w);
            // `last` stays on the word that reaches furthest right, so a word lying inside a wider
            // one never shortens the measured gap.
            if (last == null || w.X1 > last.X1) last = w;
        }
        return chunks;
    }

    private static int CellCount(FlowLine line)
    {
        // A negative count marks the value as not yet computed, and the result is cached on the
        // line.
        if (line.Cells < 0) line.Cells = Chunks(line.Words).Count;
        return line.Cells;
    }

    /// <summary>The column bands a set of rows fill, or null where fewer than two are found.</summary>
    private static List<Band>? Columns(List<List<FlowWord>> rows, double body)
    {
        var list = rows.Select(Chunks).ToList();
        var minGap = 0.4 * body;
        // This is the median cell count per row, taking the upper one when the count is even.
        var mostRows = list.Select(c => c.Count).OrderBy(n => n).ElementAt(list.Count / 2);
        // Only rows cut at least that finely define the columns. When that gives fewer than two,
        // rows with two or more cells are used instead.
        var columns = Coverage(list.Where(c => c.Count >= mostRows).ToList(), minGap);
        if (columns.Count < 2)
        {
            var deep = list.Where(c => c.Count >= 2).ToList();
            if (deep.Count < 2) return null;
            columns = Coverage(deep, minGap);
        }
        // Order matters: splitting happens before lone bands are joined, and word-level channels
        // are searched last on the settled bands.
        columns = SplitBands(list, columns, body);
        columns = JoinLoneBands(list, columns);
        columns = SplitAtChannels(rows, columns);
        return columns.Count >= 2 ? columns : null;
    }

    /// <summary>Splits bands at gaps between the words where a row has one cell ending before the gap and
    /// the next starting after it, and at least two rows carry text on each side.</summary>
    private static List<Band> SplitBands(List<List<List<FlowWord>>> rows, List<Band> bands, double body)
    {
        var gaps = rows.SelectMany(r => r).SelectMany(c => c).OrderBy(w => w.X0).ToList();
        var cut = new List<(double L, double R)>();
        var far = double.MaxValue;
        foreach (var w in gaps)
        {
            var left = far;
            var right = w.X0;
            far = far == double.MaxValue ? w.X1 : Math.Max(far, w.X1);
            // The sweep tracks the furthest right end seen so far, so the gap between `left` and
            // `right` is empty in every row. It must be at least 0.4 of the body size and lie
            // strictly inside one band.
            if (left == double.MaxValue || right - left < 0.4 * body || !bands.Exists(b => b.X0 < left && b.X1 > right)) continue;
            int onLeft = 0, onRight = 0;
            var across = false;
            foreach (var r in rows)
            {
                for (var i = 1; i < r.Count && !across; i++)
                    across = r[i - 1].Max(w => w.X1) <= right && r[i].Min(w => w.X0) >= left;
                if (r.Exists(c => c.Exists(w => w.X1 <= left))) onLeft++;
                if (r.Exists(c => c.Exists(w => w.X0 >= right))) onRight++;
            }
            if (across && onLeft >= 2 && onRight >= 2) cut.Add((left, right));
        }
        if (cut.Count == 0) return bands;
        var split = new List<Band>();
        foreach (var b in bands)
        {
            var start = b.X0;
            // Cuts come from a left-to-right sweep, so they arrive in ascending order and `start`
            // only moves right.
            foreach (var c in cut)
                if (c.L > b.X0 && c.R < b.X1)
                {
                    split.Add(new Band(start, c.L));
                    start = c.R;
                }
            split.Add(new Band(start, b.X1));
        }
        return split;
    }

    /// <summary>Splits a band at a gap wider than the spaces inside cells where nearly every row has text
    /// on both sides of it, the text sits close to the gap, and the two sides name different things.</summary>
    private static List<Band> SplitAtChannels(List<List<FlowWord>> rows, List<Band> bands)
    {
        // The median space between words inside a cell.
        var seams = new List<double>();
        foreach (var line in rows.SelectMany(r => r).GroupBy(w => w.Line))
        {
            var ws = line.OrderBy(w => w.X0).ToList();
            for (var i = 1; i < ws.Count; i++)
            {
                var gap = ws[i].X0 - ws[i - 1].X1;
                if (gap > 0 && gap < CellGap * ws[i].Size) seams.Add(gap);
            }
        }
        if (seams.Count == 0) return bands;
        seams.Sort();
        var median = seams[seams.Count / 2];
        var split = new List<Band>();
        // The stack is filled in reverse so bands pop left to right. A split pushes its right half
        // first so the left half is tried next, which keeps the output in X order.
        var pending = new Stack<Band>(Enumerable.Reverse(bands));
        while (pending.Count > 0)
        {
            var band = pending.Pop();
            var within = rows.Select(r => r.Where(w => w.CenterX > band.X0 - 0.5 && w.CenterX < band.X1 + 0.5).OrderBy(w => w.X0).ToList())
                .Where(r => r.Count > 0).ToList();
            // Bands with fewer than four rows of text are never split here.
            if (within.Count < 4) { split.Add(band); continue; }
            var big = within.SelectMany(r => r).Select(w => w.Size).OrderBy(x => x).ElementAt(within.Sum(r => r.Count) / 2);
            // The first row takes no part in finding gaps. A gap crossed by one of its words is
            // skipped, so a heading over several columns keeps them together.
            var head = within[0];
            var after = within.Skip(1).SelectMany(r => r).Select(w => (l: w.X0, r: w.X1)).OrderBy(x => x.l).ToList();
            var done = false;
            var far = after[0].r;
            for (var i = 1; i < after.Count && !done; i++)
            {
                var l = far;
                var r = after[i].l;
                far = Math.Max(far, after[i].r);
                // The gap must beat both a quarter of the median word size and 1.3 times the
                // median word space. Size 10 with median space 3 needs more than 3.9.
                if (r - l < Math.Max(0.25 * big, median * 1.3)) continue;
                if (head.Exists(w => w.X0 < (l + r) / 2 && w.X1 > (l + r) / 2)) continue;
                int right = 0, left = 0, ceiling = 0;
                var reach = new HashSet<string>(StringComparer.Ordinal);
                var rowEnds = new HashSet<string>(StringComparer.Ordinal);
                foreach (var cells in within)
                {
                    var atL = cells.FindAll(w => w.X1 <= l);
                    var atR = cells.FindAll(w => w.X0 >= r);
                    if (atL.Count == 0 || atR.Count == 0) continue;
                    right++;
                    reach.Add(string.Join(" ", atL.Select(w => w.Text)));
                    rowEnds.Add(string.Join(" ", atR.Select(w => w.Text)));
                    if (l - atL.Max(w => w.X1) <= Reach) left++;
                    if (atR.Min(w => w.X0) - r <= Reach) ceiling++;
                }
                // At least 80% of rows must have text on both sides.
                if (right < 0.8 * within.Count) continue;
                // On at least one side, 70% of those rows must have text within Reach of the gap.
                if (Math.Max(left, ceiling) < 0.7 * right) continue;
                // Each side needs two or more distinct texts, and one side must vary across at
                // least half the rows. This keeps repeated labels from forming a column.
                if (Math.Min(reach.Count, rowEnds.Count) < 2 || Math.Max(reach.Count, rowEnds.Count) < 0.5 * right) continue;
                pending.Push(new Band(r, band.X1));
                pending.Push(new Band(band.X0, l));
                done = true;
            }
            if (!done) split.Add(band);
        }
        return split;
    }

    /// <summary>Joins a band whose cells come from a single row into the nearest neighbouring band that
    /// holds cells from at least two other rows.</summary>
    private static List<Band> JoinLoneBands(List<List<List<FlowWord>>> rows, List<Band> bands)
    {
        // Joining stops at two bands, so a table is never reduced below two columns here.
        while (bands.Count > 2)
        {
            // The rows that have a cell reaching into each band.
            var lines = bands.Select(_ => new HashSet<int>()).ToList();
            for (var r = 0; r < rows.Count; r++)
                foreach (var row in rows[r])
                {
                    var l = row.Min(w => w.X0);
                    var rr = row.Max(w => w.X1);
                    for (var b = 0; b < bands.Count; b++)
                        if (rr > bands[b].X0 && l < bands[b].X1) lines[b].Add(r);
                }
            var at = -1;
            var next = -1;
            var gap = double.MaxValue;
            for (var b = 0; b < bands.Count; b++)
            {
                if (lines[b].Count != 1) continue;
                foreach (var n in new[] { b - 1, b + 1 })
                {
                    // The neighbour must hold cells from at least two rows, and none of them may
                    // be the lone band's row.
                    if (n < 0 || n >= bands.Count || lines[n].Count < 2 || lines[n].Overlaps(lines[b])) continue;
                    var g = n < b ? bands[b].X0 - bands[n].X1 : bands[n].X0 - bands[b].X1;
                    if (g >= gap) continue;
                    gap = g;
                    at = b;
                    next = n;
                }
            }
            if (at < 0) break;
            var joined = new Band(Math.Min(bands[at].X0, bands[next].X0), Math.Max(bands[at].X1, bands[next].X1));
            // The lower index receives the joined band and the higher one is removed, so the
            // remaining indices stay valid.
            bands[Math.Min(at, next)] = joined;
            bands.RemoveAt(Math.Max(at, next));
        }
        return bands;
    }

    private static List<Band> Coverage(List<List<List<FlowWord>>> rows, double minGap)
    {
        var extents = rows.SelectMany(r => r).Select(c => new Band(c.Min(w => w.X0), c.Max(w => w.X1))).OrderBy(b => b.X0).ToList();
        // Where the cells' extents meet within the gap, they belong to the one column.
        var merged = new List<Band>();
        foreach (var b in extents)
            if (merged.Count > 0 && b.X0 < merged[^1].X1 + minGap) merged[^1] = new Band(merged[^1].X0, Math.Max(merged[^1].X1, b.X1));
            else merged.Add(b);
        // With fewer than eight rows, overlap depth means little, so the merged extents are used
        // as they are.
        if (rows.Count < 8) return merged;
        // Depth of overlapping extents along the line, the ends counted before the starts. The runs at
        // least two deep are columns.
        var marks = new List<(double X, int D)>();
        foreach (var b in extents)
        {
            marks.Add((b.X0, 1));
            marks.Add((b.X1, -1));
        }
        // At equal X, ends sort before starts, so extents that only touch never count as two deep.
        marks.Sort((a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.D.CompareTo(b.D));
        var deep = new List<Band>();
        var depth = 0;
        var start = 0.0;
        foreach (var (x, d) in marks)
        {
            var was = depth;
            depth += d;
            if (was <= 1 && depth > 1) start = x;
            else if (was > 1 && depth <= 1)
            {
                // Deep runs closer than `minGap` to the previous one extend it rather than forming
                // a new column.
                if (deep.Count > 0 && start < deep[^1].X1 + minGap) deep[^1] = new Band(deep[^1].X0, x);
                else deep.Add(new Band(start, x));
            }
        }
        var clipped = new List<Band>();
        foreach (var band in merged)
        {
            var parts = deep.FindAll(c => c.X0 >= band.X0 && c.X1 <= band.X1);
            if (parts.Count < 2) clipped.Add(band);
            else
            {
                // A merged band holding several deep runs is split into them, the outer ones stretched
                // to the band's own edges.
                parts[0] = new Band(band.X0, parts[0].X1);
                parts[^1] = new Band(parts[^1].X0, band.X1);
                clipped.AddRange(parts);
            }
        }
        return clipped;
    }

    /// <summary>The cells of one row, placed in the bands their words fall in; pieces whose bands
    /// overlap become one cell spanning them.</summary>
    private static List<TableCell> RowCells(List<FlowWord> row, List<Band> bands, int r)
    {
        int Column(FlowWord w, bool end)
        {
            var x = end ? w.X1 : w.X0;
            var at = 0;
            // A word takes the last band whose left edge it reaches. Anything left of every band
            // falls in band 0.
            for (var b = 1; b < bands.Count; b++)
                if (x >= bands[b].X0) at = b;
            return at;
        }
        var pieces = new List<(List<FlowWord> Words, int First, int Last)>();
        foreach (var chunk in Chunks(row))
        {
            var start = 0;
            for (var i = 1; i <= chunk.Count; i++)
            {
                // Words stay in one piece while they share a column or sit closer than 0.4 of the
                // larger size.
                if (i < chunk.Count && (Column(chunk[i], false) == Column(chunk[i - 1], true) ||
                        chunk[i].X0 - chunk[i - 1].X1 < 0.4 * Math.Max(chunk[i].Size, chunk[i - 1].Size))) continue;
                var words = chunk.GetRange(start, i - start);
                pieces.Add((words, words.Min(w => Column(w, false)), words.Max(w => Column(w, true))));
                start = i;
            }
        }
        // Sorted by first column, pieces whose columns overlap can be merged in one forward pass
        // into a spanning cell.
        pieces.Sort((a, b) => a.First.CompareTo(b.First));
        var cells = new List<TableCell>();
        var at = 0;
        while (at < pieces.Count)
        {
            var first = pieces[at].First;
            var last = pieces[at].Last;
            var next = at + 1;
            while (next < pieces.Count && pieces[next].First <= last) last = Math.Max(last, pieces[next++].Last);
            var cell = new TableCell { Row = r, Column = first, ColumnSpan = last - first + 1, X0 = bands[first].X0, X1 = bands[last].X1 };
            cell.Lines.AddRange(CellLines(pieces.GetRange(at, next - at).SelectMany(p => p.Words).ToList()));
            cells.Add(cell);
            at = next;
        }
        return cells;
    }

    /// <summary>A row below the first whose only filled cell is bold text with letters in it is a
    /// heading: it takes the whole width of the table.</summary>
    private static void SpanHeadings(TableBlock table)
    {
        // Tables with fewer than three columns keep their rows as they are.
        if (table.Columns < 3) return;
        foreach (var row in table.Cells.GroupBy(c => c.Row))
        {
            var filled = row.Where(c => c.Lines.Count > 0).ToList();
            // The first row is never treated as a heading.
            if (filled.Count != 1 || row.Key == 0) continue;
            var cell = filled[0];
            var words = cell.Lines.SelectMany(l => l.Words).ToList();
            if (!words.TrueForAll(w => w.Bold) || !words.Exists(w => w.Text.Any(char.IsLetter))) continue;
            // Only the cell itself is kept, so after this the row holds one cell across every
            // column.
            table.Cells.RemoveAll(c => c.Row == row.Key && !ReferenceEquals(c, cell));
            cell.Column = 0;
            cell.ColumnSpan = table.Columns;
        }
    }
}
