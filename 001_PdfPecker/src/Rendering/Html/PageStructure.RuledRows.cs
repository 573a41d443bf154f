namespace PdfPecker.Rendering.Html;

internal static partial class PageStructure
{
    /// <summary>
    /// Whether a word is a figure: digits with currency, sign and punctuation marks around them,
    /// or a lone dash or X.
    /// </summary>
    private static bool IsFigure(string text)
    {
        bool digit = false;
        foreach (char letter in text)
        {
            if (char.IsDigit(letter))
            {
                digit = true;
            }
            else if (letter is not ('$' or '%' or '(' or ')' or '+' or ',' or '-' or '.' or 'X' or '£' or '–' or '—' or '€'))
            {
                return false;
            }
        }

        // A lone dash, dash pair or X holds no digit but still counts, so empty cells marked that
        // way line up as figures.
        return digit || text is "–" or "—" or "-" or "(X)" or "X";
    }

    /// <summary>
    /// The column a position falls in, or the last one when it is beyond all of them.
    /// </summary>
    private static int Index(List<GridLine> lines, double pos)
    {
        var i = 0;
        // Stops at Count - 2, so a position past every edge lands in the last column, not past it.
        // With edges 0, 100, 200, a position of 250 gives 1.
        while (i < lines.Count - 2 && pos >= lines[i + 1].Pos)
        {
            i++;
        }

        return i;
    }

    /// <summary>
    /// A block split at the given column edges: a table when the columns' lines mostly share
    /// baselines, otherwise each column flowed on its own, or null when fewer than two columns
    /// hold any text.
    /// </summary>
    private static FlowBlock? ColumnsTable(List<GridLine> xs, (double, double, double, double) box, List<FlowWord> words, double body)
    {
        var parts = new List<List<FlowWord>>();
        for (var i = 0; i + 1 < xs.Count; i++)
        {
            var pair = (i, xs);
            // The closure copies the loop index into a tuple so each predicate keeps its own
            // column. A word goes to the column whose left edge is at or left of its centre and
            // whose right edge is strictly right of it, so a centre on an edge joins the
            // right-hand column.
            parts.Add(words.FindAll(w => w.CenterX >= pair.xs[pair.i].Pos && w.CenterX < pair.xs[pair.i + 1].Pos));
        }

        var columns = parts.Select(CellLines).ToList();
        if (columns.Count(l => l.Count > 0) < 2)
        {
            return null;
        }

        // A line counts as aligned when another column has a line within a quarter of its size
        // of the same baseline. Fewer than four lines, or fewer than four in five aligned, and the
        // columns are flowed one after another.
        var aligned = 0;
        var total = 0;
        for (var i = 0; i < columns.Count; i++)
        {
            foreach (var line in columns[i])
            {
                total++;
                // Alignment is checked against all other columns, so one line lined up with any
                // neighbour counts.
                if (columns.Where((_, j) => j != i).Any(o => o.Exists(other => Math.Abs(other.Bottom - line.Bottom) <= 0.25 * line.Size)))
                {
                    aligned++;
                }
            }
        }

        // With 10 lines, 8 must be aligned; three lines or fewer never make a table.
        if (total < 4 || aligned < 0.8 * total)
        {
            var rest = new GroupBlock { Top = box.Item2, Left = box.Item1 };
            foreach (var column in columns)
            {
                if (column.Count > 0)
                {
                    rest.Parts.Add(Flow(column, body, false));
                }
            }

            return rest;
        }

        // One table row per baseline row, one cell per column.
        var rows = BaselineRows(words);
        var table = new TableBlock
        {
            Columns = xs.Count - 1,
            Top = box.Item2,
            Left = box.Item1
        };

        for (var r = 0; r < rows.Count; r++)
        {
            for (var i = 0; i + 1 < xs.Count; i++)
            {
                var column = i;
                var cell = new TableCell { Row = r, Column = column, X0 = xs[column].Pos, X1 = xs[column + 1].Pos };
                cell.Lines.AddRange(CellLines(rows[r].FindAll(w => w.CenterX >= xs[column].Pos && w.CenterX < xs[column + 1].Pos)));
                table.Cells.Add(cell);
            }
        }

        table.Rows = rows.Count;
        return Finish(table);
    }

    /// <summary>
    /// The rows a set of words makes, ordered by the baseline of each line's largest word. A new
    /// row starts where the baseline drops by more than a quarter of the size.
    /// </summary>
    private static List<List<FlowWord>> BaselineRows(List<FlowWord> words)
    {
        var baseline = new Dictionary<int, FlowWord>();
        foreach (var word in words)
        {
            if (!baseline.TryGetValue(word.Line, out var best) || word.Size > best.Size)
            {
                baseline[word.Line] = word;
            }
        }

        // Ordering by each line's largest word keeps a small superscript or footnote mark on the
        // same row as the text it sits beside.
        var ordered = words.OrderBy(w => baseline[w.Line].Bottom).ToList();
        var rows = new List<List<FlowWord>>();
        var previous = double.MinValue;
        var size = 0d;
        foreach (var word in ordered)
        {
            var b = baseline[word.Line];
            // The test compares against the previous baseline, not the row's first, so a slow
            // drift of baselines can chain into one long row. With sizes 10 and 12 the limit is 3
            // points.
            if (rows.Count == 0 || b.Bottom - previous > 0.25 * Math.Max(size, b.Size))
            {
                rows.Add(new List<FlowWord>());
                // Size restarts with each row so one large row does not widen the tolerance for
                // the next.
                size = 0;
            }

            rows[^1].Add(word);
            previous = b.Bottom;
            size = Math.Max(size, b.Size);
        }

        return rows;
    }

    /// <summary>
    /// One column's words as the lines they make, read in order, for a cell. A tight column wraps
    /// its text by itself, so the lines it already made are the lines to keep.
    /// </summary>
    private static List<FlowLine> CellLines(List<FlowWord> words)
    {
        var lines = new List<FlowLine>();
        foreach (var line in words.GroupBy(w => w.Line))
        {
            var ordered = line.OrderBy(w => w.Order).ToList();
            lines.Add(new FlowLine(ordered, line.Key, false));
        }

        lines.Sort((a, b) => a.Top != b.Top ? a.Top.CompareTo(b.Top) : a.X0.CompareTo(b.X0));
        return lines;
    }

    /// <summary>
    /// The rules stacked one above another: rules running between the same two edges, each 4 to
    /// 100 points below the last. A stack is cut into runs of at least three rules.
    /// </summary>
    private static List<List<Segment>> Stacks(List<Segment> rules)
    {
        var stacks = new List<List<Segment>>();
        foreach (var rule in rules)
        {
            // Each rule joins the first stack whose last rule matches its ends within 3 points, so
            // rules must arrive top to bottom for the gap test to hold.
            var stack = stacks.Find(s => Math.Abs(s[^1].Start - rule.Start) <= 3
                && Math.Abs(s[^1].End - rule.End) <= 3
                && rule.Pos - s[^1].Pos is >= 4d and <= 100d);
            if (stack == null)
            {
                stacks.Add(stack = new List<Segment>());
            }

            stack.Add(rule);
        }

        var closes = new List<List<Segment>>();
        foreach (var stack in stacks)
        {
            if (stack.Count < 3)
            {
                continue;
            }

            // The median gap between consecutive rules is the row height; a gap of more than
            // three rows ends a run.
            var gaps = stack.Zip(stack.Skip(1), (a, b) => b.Pos - a.Pos).OrderBy(d => d).ToList();
            // The upper median; with gaps 10, 12, 30 the row height is 12 and a gap over 36 breaks
            // the run.
            var row = gaps[gaps.Count / 2];
            var run = new List<Segment> { stack[0] };
            for (var i = 1; i < stack.Count; i++)
            {
                if (stack[i].Pos - stack[i - 1].Pos > 3 * row)
                {
                    if (run.Count >= 3)
                    {
                        closes.Add(run);
                    }

                    // The rule that opens a wide gap starts the next run instead of closing the
                    // last.
                    run = new List<Segment>();
                }

                run.Add(stack[i]);
            }

            if (run.Count >= 3)
            {
                closes.Add(run);
            }
        }

        return closes;
    }

    /// <summary>
    /// How far a word may reach past the ends of a stack's rules and still belong to its rows,
    /// and how far above the first rule or below the last one a fitting line is looked for.
    /// </summary>
    private const double LineStart = 2, LineStep = 20;

    /// <summary>
    /// Whether the words of a gap stand apart from the rules around it: no word touches either
    /// rule, so the rules divide rows rather than underline text, and the gap is no more than
    /// three times the usual gap height, so it holds a row rather than running text.
    /// </summary>
    private static bool StandsApart(List<FlowWord> band, Segment above, Segment below, double height) =>
        band.Min(w => w.Top) > above.Pos && band.Max(w => w.Bottom) < below.Pos
        && below.Pos - above.Pos <= 3 * height;

    /// <summary>
    /// The rows between the rules of one stack as tables, each with a fitting line just above its
    /// first rule or just below its last one, added to the blocks.
    /// </summary>
    private static void RuledRows(List<Segment> stack, List<FlowWord> words, double body, List<FlowBlock> blocks)
    {
        var x0 = stack.Min(s => s.Start);
        var x1 = stack.Max(s => s.End);
        var bands = new List<List<FlowWord>>();
        for (var i = 0; i + 1 < stack.Count; i++)
        {
            // Both bounds are inclusive, so a word centred exactly on a rule falls into the bands
            // on either side of it.
            bands.Add(words.FindAll(w => !w.Used && w.CenterY >= stack[i].Pos && w.CenterY <= stack[i + 1].Pos
                && w.X0 >= x0 - LineStart && w.X1 <= x1 + LineStart));
        }

        if (!bands.Exists(b => b.Count > 0))
        {
            return;
        }

        // What a gap with lines in it leaves above its first line and below its last one, and the
        // usual space, height and size over all such gaps.
        var above = new double[bands.Count];
        var below = new double[bands.Count];
        for (var i = 0; i < bands.Count; i++)
        {
            if (bands[i].Count > 0)
            {
                above[i] = bands[i].Min(w => w.Top) - stack[i].Pos;
                below[i] = stack[i + 1].Pos - bands[i].Max(w => w.Bottom);
            }
        }

        var filled = Enumerable.Range(0, bands.Count).Where(i => bands[i].Count > 0).ToList();
        // Each usual value is the upper median over filled gaps only; empty gaps would drag it to
        // zero.
        var usualAbove = filled.Select(i => above[i]).OrderBy(d => d).ElementAt(filled.Count / 2);
        var usualBelow = filled.Select(i => below[i]).OrderBy(d => d).ElementAt(filled.Count / 2);
        var height = filled.Select(i => stack[i + 1].Pos - stack[i].Pos).OrderBy(d => d).ElementAt(filled.Count / 2);
        // Sizes are floored at 1 so the 1.1 times size limits below never collapse to zero.
        var usualSize = filled.Select(i => Math.Max(1d, bands[i].Max(w => w.Size))).OrderBy(d => d).ElementAt(filled.Count / 2);
        for (var i = 0; i < bands.Count; i++)
        {
            if (bands[i].Count == 0 || !StandsApart(bands[i], stack[i], stack[i + 1], height))
            {
                continue;
            }

            // A run of gaps that stand apart, with thin empty gaps between them. A gap holding at
            // least two lines of two chunks each that are not wrapped text gives a row per line.
            var k = i;
            var run = new List<List<FlowWord>>();
            var owners = new List<int>();
            // Empty gaps of 4 points or less, such as double rules, do not end the run.
            while (k < bands.Count && (bands[k].Count > 0 && StandsApart(bands[k], stack[k], stack[k + 1], height)
                || bands[k].Count == 0 && stack[k + 1].Pos - stack[k].Pos <= 4))
            {
                if (bands[k].Count > 0)
                {
                    var lines = BaselineRows(bands[k]);
                    if (lines.Count(l => Chunks(l).Count >= 2) >= 2 && !Wraps(lines))
                    {
                        foreach (var line in lines)
                        {
                            run.Add(line);
                            owners.Add(k);
                        }
                    }
                    else
                    {
                        run.Add(bands[k]);
                        // -1 marks a row that was not split from a gap, so it has no gap to group
                        // by.
                        owners.Add(-1);
                    }
                }

                k++;
            }

            var first = stack[i].Pos;
            // k is one past the last gap in the run, so stack[k] is the rule closing it.
            var last = stack[k].Pos;

            // The line just above the first rule joins as the first row when it sits the usual
            // space above the rule, is no larger than the rows and fills at least two columns.
            var head = BaselineRows(words.FindAll(w => w.CenterY > first - LineStep && w.CenterY < first
                && w.X0 >= x0 - LineStart && w.X1 <= x1 + LineStart));
            if (head.Count > 0)
            {
                var gap = first - head[^1].Max(w => w.Bottom);
                // The gap above the first rule must match the usual space under a line within 3
                // points; gap > -1 allows only a hair of overlap with the rule.
                if (Math.Abs(gap - usualBelow) <= 3 && gap > -1)
                {
                    if (head[^1].Max(w => w.Size) <= 1.1 * usualSize)
                    {
                        var band = head[^1];

                        // Lines above it that sit close enough join it.
                        for (var j = head.Count - 2; j >= 0; j--)
                        {
                            var next = head[j];
                            // A line joins when the gap to it is at most 0.6 of its own size, so 6
                            // points for 10 point text.
                            if (band.Min(w => w.Top) - next.Max(w => w.Bottom) > 0.6 * next.Max(w => w.Size))
                            {
                                break;
                            }

                            band = next.Concat(band).ToList();
                        }

                        var heading = Columns([band, .. run], body);
                        var titled = heading == null ? null : RowCells(band, heading, 0);
                        // Only a head line that lands in at least two columns of the run's layout
                        // is kept, so a lone caption stays out.
                        if (titled != null && titled.Count(c => c.Lines.Count > 0) >= 2)
                        {
                            run.Insert(0, band);
                            owners.Insert(0, -1);
                        }
                    }
                }
            }

            // And one line just below the last rule, by the same tests.
            var row = words.FindAll(w => w.CenterY > last && w.CenterY < last + LineStep
                && w.X0 >= x0 - LineStart && w.X1 <= x1 + LineStart);
            if (row.Count > 0 && Math.Abs(Enumerable.Min(row, w => w.Top) - last - usualAbove) <= 3
                && BaselineRows(row).Count == 1)
            {
                if (row.Max(w => w.Size) <= 1.1 * usualSize)
                {
                    var tails = Columns([.. run, row], body);
                    var tail = tails == null ? null : RowCells(row, tails, 0);
                    if (tail != null && tail.Count(c => c.Lines.Count > 0) >= 2)
                    {
                        run.Add(row);
                        owners.Add(-1);
                    }
                }
            }

            var table = RowsTable(run, owners, body, x0);
            if (table != null)
            {
                blocks.Add(table);
            }

            // Skips the gaps this run used; the loop's i++ then resumes at k.
            i = k - 1;
        }
    }

    /// <summary>
    /// Whether lines look like wrapped text: at least two positions where a chunk is followed on
    /// the next line by one starting at the same place with a lowercase letter.
    /// </summary>
    private static bool Wraps(List<List<FlowWord>> lines)
    {
        var tops = new List<double>();
        for (var i = 0; i + 1 < lines.Count; i++)
        {
            var following = Chunks(lines[i + 1]);
            foreach (var chunk in Chunks(lines[i]))
            {
                // Each chunk start is counted once, within 2 points, so one column wrapping many
                // times still gives one position.
                if (following.Exists(n => Math.Abs(n[0].X0 - chunk[0].X0) <= 2 && n[0].Text is [var first, ..] && char.IsLower(first))
                    && !tops.Exists(x => Math.Abs(x - chunk[0].X0) <= 2))
                {
                    tops.Add(chunk[0].X0);
                }
            }
        }

        return tops.Count >= 2;
    }

    /// <summary>
    /// Rows of words as a table, or null when they do not make one: fewer than two rows, no
    /// columns, fewer than three filled cells, two rows of running text, or a column whose cells
    /// do not line up.
    /// </summary>
    private static TableBlock? RowsTable(List<List<FlowWord>> rows, List<int>? groups, double body, double x0)
    {
        if (groups != null)
        {
            // Groups are filtered with the rows' indexes before the rows are, so the two lists
            // stay paired.
            groups = groups.Where((_, i) => rows[i].Count > 0).ToList();
        }

        rows = rows.Where(r => r.Count > 0).ToList();
        if (rows.Count < 2)
        {
            return null;
        }

        var bands = Columns(rows, body);
        if (bands == null)
        {
            return null;
        }

        var table = new TableBlock
        {
            Columns = bands.Count,
            Top = rows.Min(r => r.Min(w => w.Top)),
            Left = x0
        };
        var cells = rows.Select((r, i) => RowCells(r, bands, i)).ToList();
        var head = Stacked(cells, bands);

        // A stacked head under the first row makes a table of those two rows.
        if (head != null)
        {
            // A stacked head gives a two-row table and the other rows are dropped from it, though
            // all rows are marked used.
            table.Rows = 2;
            table.Cells.AddRange(cells[0]);
            table.Cells.AddRange(head);

            foreach (var row in rows)
            {
                foreach (var word in row)
                {
                    word.Used = true;
                }
            }

            return Finish(table);
        }

        AddRows(table, cells, groups, bands);
        if (table.Cells.Count(c => c.Lines.Count > 0) < 3)
        {
            return null;
        }

        // Two rows whose filled cells average eight words or more are running text.
        if (table.Rows <= 2 && table.Cells.Where(c => c.Lines.Count > 0).Average(c => c.Lines.Sum(l => l.Words.Count))
            >= 8)
        {
            return null;
        }

        // A column of three or more cells whose lines do not line up is not a column.
        for (var c = 0; c < bands.Count; c++)
        {
            // Spanning cells are left out, since they do not sit within one column's edges.
            var column = table.Cells.FindAll(t => t.Column == c && t.ColumnSpan == 1 && t.Lines.Count > 0);
            if (column.Count >= 3 && !LinedUp(column))
            {
                return null;
            }
        }

        foreach (var row in rows)
        {
            foreach (var word in row)
            {
                word.Used = true;
            }
        }

        SplitHeader(table, bands);
        SpanHeadings(table);
        return Finish(table);
    }

    /// <summary>
    /// Tries the first and then the second row as a split header, stopping at the first that
    /// takes, when there are at least three columns.
    /// </summary>
    private static void SplitHeader(TableBlock table, List<Band> bands)
    {
        if (bands.Count < 3)
        {
            return;
        }

        // At most two header rows are tried, and never the last row, so a two-row table tries only
        // its first.
        for (var heads = 0; heads < Math.Min(2, table.Rows - 1); heads++)
        {
            if (SplitHeader(table, bands, heads))
            {
                return;
            }
        }
    }
}
