/*
 * Turns one page's structure tree into flow blocks by collecting glyph indices through
 * marked-content ids and laying them out as paragraphs, headings, list items or tables. The
 * constructor indexes the page's glyphs by id and marks repeated runs as already used. Callers
 * then hand nodes to Container, which sends each block element to Block and on to the list, table
 * or text builders. Every builder reaches glyphs through Gather and Add, which share the Taken
 * flags, so each glyph lands in at most one block. Lines sorts the collected indices back into
 * page order and runs the text layout over them before each block is appended to Blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PdfPecker.Rendering.Html;

internal static partial class PageStructure
{
    private sealed class GridLine
    {
        public double Pos;
        public bool Edge;
        public readonly List<Segment> Rules = [];
    }

    /// <summary>Walks one page of the structure tree and turns the glyphs its marked content
    /// covers into paragraphs, headings, list items and tables.</summary>
    private sealed class TaggedPage
    {
        /// <summary>
        /// One flag per glyph, parallel to _glyphs. Add sets it when an element claims a glyph, and
        /// DropCopies sets it for repeated runs. It can be read from outside the class to find
        /// glyphs that no element claimed.
        /// </summary>
        public readonly bool[] Taken;
        private readonly int _page;
        private readonly List<TextGlyph> _glyphs;
        private readonly double _width;
        private readonly double _height;
        private readonly List<PageLink> _links;
        private readonly CancellationToken _cancel;
        public readonly List<FlowBlock> Blocks = [];
        /// <summary>
        /// Each list holds glyph indices in ascending order, because the constructor loop appends
        /// them as i increases. Glyphs with a negative id are never indexed, so no element can
        /// claim them.
        /// </summary>
        private readonly Dictionary<int, List<int>> _byMcid = [];

        public TaggedPage(StructureTree tree, int page, List<TextGlyph> glyphs, double width, double height, List<PageLink> links, CancellationToken cancel)
        {
            _page = page;
            _glyphs = glyphs;
            _width = width;
            _height = height;
            _links = links;
            _cancel = cancel;
            // Allocated before DropCopies runs, because that method writes to it.
            Taken = new bool[glyphs.Count];
            for (int i = 0; i < glyphs.Count; i++)
            {
                if (glyphs[i].Mcid < 0)
                    continue;
                if (!_byMcid.TryGetValue(glyphs[i].Mcid, out var indices))
                    _byMcid[glyphs[i].Mcid] = indices = [];
                indices.Add(i);
            }
            // Must run after the id index is complete, since it walks _byMcid.
            DropCopies();
        }

        /// <summary>Marks as taken every marked-content run that repeats the text of an earlier
        /// run at nearly the same position and size.</summary>
        private void DropCopies()
        {
            var seen = new Dictionary<string, List<(double X, double Y, double Size)>>(StringComparer.Ordinal);
            // Runs are visited in order of their first glyph index, so the earliest run in the
            // glyph stream is the one kept and later repeats are dropped. Value[0] always exists
            // because a list is only created when an index is added to it.
            foreach (var (_, indices) in _byMcid.OrderBy(entry => entry.Value[0]))
            {
                var first = _glyphs[indices[0]];
                var text = string.Concat(indices.Select(i => _glyphs[i].Text));
                if (string.IsNullOrWhiteSpace(text))
                    continue;
                if (!seen.TryGetValue(text, out var places))
                    seen[text] = places = [];
                // The position tolerance grows with font size. At size 10 the reach is 3, so a run
                // at (100, 200) is a copy of one at (102, 201) if the sizes differ by at most 0.1.
                var reach = 0.3 * first.Size;
                if (places.Exists(p => Math.Abs(p.X - first.X) <= reach && Math.Abs(p.Y - first.Y) <= reach && Math.Abs(p.Size - first.Size) <= 0.01 * first.Size))
                {
                    foreach (var i in indices)
                        Taken[i] = true;
                    continue;
                }
                // Only kept runs are recorded, so a copy is compared against the originals and not
                // against other copies.
                places.Add((first.X, first.Y, first.Size));
            }
        }

        /// <summary>
        /// Direct content and inline children are pooled into one pending paragraph. A block child
        /// first flushes that paragraph, so text before and after the block keeps its order.
        /// Children not on this page are ignored.
        /// </summary>
        public void Container(StructureTree.Node node)
        {
            var pending = new List<int>();
            foreach (var kid in node.Kids)
            {
                if (kid is StructureTree.Content content)
                {
                    Add(content, pending);
                }
                else if (kid is StructureTree.Node child && child.OnPage(_page))
                {
                    if (InlineTypes.Contains(child.Type))
                    {
                        Gather(child, pending, null);
                    }
                    else
                    {
                        // Text returns without adding anything when pending is empty, so
                        // back-to-back blocks produce no empty paragraphs.
                        Text(pending, TextKind.Paragraph, 0);
                        pending = [];
                        Block(child);
                    }
                }
            }
            Text(pending, TextKind.Paragraph, 0);
        }

        private void Block(StructureTree.Node node)
        {
            // Checked once for each block element, so deep or wide trees stay responsive to
            // cancellation.
            _cancel.ThrowIfCancellationRequested();
            switch (node.Type)
            {
                case "Table":
                    Table(node);
                    return;
                case "L":
                    List(node);
                    return;
                case "LI":
                {
                    string? type = null;
                    // An LI outside any L is treated as the first item of a new list with no list
                    // type carried over.
                    Item(node, ref type, true);
                    return;
                }
                case "H":
                    // A level-less heading is given level 2.
                    Text(Gather(node), TextKind.Heading, 2);
                    return;
                case "H1":
                case "H2":
                case "H3":
                case "H4":
                case "H5":
                case "H6":
                    // The level is taken from the digit, so "H3" yields 3.
                    Text(Gather(node), TextKind.Heading, node.Type[1] - '0');
                    return;
                default:
                    if (ParagraphTypes.Contains(node.Type))
                    {
                        Text(Gather(node), TextKind.Paragraph, 0);
                        return;
                    }
                    // Unknown element types are walked as containers, so their text still ends up
                    // in paragraphs.
                    Container(node);
                    return;
            }
        }

        /// <summary>
        /// The list type is passed by reference from item to item, so a label read in one item
        /// tells the next how to read an ambiguous letter such as "i". Only the first LI starts a
        /// new list. Other element children go through Block, and loose content becomes its own
        /// paragraph.
        /// </summary>
        private void List(StructureTree.Node list)
        {
            string? type = null;
            var first = true;
            foreach (var kid in list.Kids)
            {
                if (kid is StructureTree.Node child && child.OnPage(_page))
                {
                    if (child.Type == "LI")
                    {
                        Item(child, ref type, first);
                        first = false;
                    }
                    else
                    {
                        Block(child);
                    }
                }
                else if (kid is StructureTree.Content content)
                {
                    var glyphs = new List<int>();
                    Add(content, glyphs);
                    Text(glyphs, TextKind.Paragraph, 0);
                }
            }
        }

        /// <summary>
        /// Glyphs of direct Lbl children are claimed first. The body gather then skips those labels
        /// and any nested L, which are emitted after the item as lists of their own so their blocks
        /// follow the item's block.
        /// </summary>
        private void Item(StructureTree.Node item, ref string? type, bool first)
        {
            var label = new List<int>();
            var nested = new List<StructureTree.Node>();
            foreach (var kid in item.Kids)
            {
                if (kid is StructureTree.Node child && child.Type == "Lbl")
                    Gather(child, label, null);
            }
            var body = new List<int>();
            Gather(item, body, n =>
            {
                // Only direct labels are skipped, so an Lbl nested deeper in the item is gathered
                // as body text.
                if (n.Type == "Lbl" && item.Kids.Contains(n))
                    return true;
                if (n.Type != "L")
                    return false;
                nested.Add(n);
                return true;
            });
            // An item whose body has no text emits no block, even if it has a label, but its
            // nested lists are still processed.
            var lines = Lines(body);
            if (lines.Count > 0)
            {
                var block = new TextBlock { Kind = TextKind.Bullet, MarkerWords = 0, NewList = first };
                if (label.Count > 0)
                {
                    var text = string.Concat(label.Select(i => _glyphs[i].Text)).Trim();
                    // A label that reads as a number turns the item into a numbered entry and
                    // records the list type for later items.
                    if (Label(text, first, ref type, out var number))
                    {
                        block.Kind = TextKind.Numbered;
                        block.Number = number;
                        block.ListType = type;
                    }
                    else if (text.Length > 0 && !IsBullet(text))
                    {
                        // A label that is neither a number nor a bullet symbol is kept as text.
                        // Lines sorts the indices, so the label glyphs return to their page
                        // position ahead of the body, and the item becomes a plain paragraph.
                        lines = Lines(body.Concat(label).ToList());
                        block.Kind = TextKind.Paragraph;
                    }
                }
                else
                {
                    // With no Lbl element, the marker is read from the first line's text, and
                    // MarkerWords = 1 marks its first word as that marker. A heading result is not
                    // used for list items.
                    var kind = Marker(lines[0], out var number);
                    if (kind != default && kind != TextKind.Heading)
                    {
                        block.Kind = kind;
                        block.Number = number;
                        block.MarkerWords = 1;
                    }
                }
                block.Top = lines.Min(l => l.Top);
                block.Left = lines.Min(l => l.X0);
                block.Lines.AddRange(lines);
                Blocks.Add(block);
            }
            foreach (var list in nested)
                List(list);
        }

        /// <summary>
        /// Rows are ordered as header rows, then body and direct TR rows, then footer rows.
        /// Captions are emitted before the table and other children after it.
        /// </summary>
        private void Table(StructureTree.Node node)
        {
            var rows = new List<(StructureTree.Node Row, bool Head)>();
            var footer = new List<(StructureTree.Node Row, bool Head)>();
            var others = new List<StructureTree.Node>();
            var headRows = 0;
            foreach (var kid in node.Kids)
            {
                if (kid is not StructureTree.Node child || !child.OnPage(_page))
                    continue;
                if (child.Type == "TR")
                {
                    rows.Add((child, false));
                    continue;
                }
                if (child.Type is "THead" or "TBody" or "TFoot")
                {
                    foreach (var grandKid in child.Kids)
                    {
                        if (grandKid is not StructureTree.Node row || row.Type != "TR" || !row.OnPage(_page))
                            continue;
                        if (child.Type == "TFoot")
                            footer.Add((row, false));
                        else if (child.Type == "THead")
                            rows.Insert(headRows++, (row, true));
                        else
                            rows.Add((row, false));
                    }
                    continue;
                }
                others.Add(child);
            }
            rows.AddRange(footer);

            // Estimated grid size, with row spans clipped to the rows that remain. It is kept in a
            // long so that large span values cannot overflow. An empty table or one above
            // MaxTaggedCells is read as ordinary containers instead.
            long area = 0;
            for (int r = 0; r < rows.Count; r++)
            {
                foreach (var kid in rows[r].Row.Kids)
                {
                    if (kid is StructureTree.Node cellNode)
                        area += (long)Math.Min(cellNode.RowSpan, rows.Count - r) * cellNode.ColumnSpan;
                }
            }
            if (rows.Count == 0 || area > MaxTaggedCells)
            {
                Container(node);
                return;
            }

            foreach (var caption in others.Where(n => n.Type == "Caption"))
                Block(caption);

            var table = new TableBlock { Rows = rows.Count };
            // Grid slots already taken by row-spanning cells from earlier rows. A later cell moves
            // right past them.
            var covered = new HashSet<(int Row, int Column)>();
            int header = 0;
            var leading = true;
            for (int r = 0; r < rows.Count; r++)
            {
                var column = 0;
                var allHeads = true;
                var any = false;
                foreach (var kid in rows[r].Row.Kids)
                {
                    if (kid is not StructureTree.Node cellNode)
                        continue;
                    // If row 0 has a cell at column 0 with RowSpan 2, the first cell of row 1
                    // starts at column 1.
                    while (covered.Contains((r, column)))
                        column++;
                    var rowSpan = Math.Min(cellNode.RowSpan, rows.Count - r);
                    var columnSpan = cellNode.ColumnSpan;
                    var cell = new TableCell { Row = r, Column = column, RowSpan = rowSpan, ColumnSpan = columnSpan };
                    // A cell on another page still keeps its grid slot, so its neighbours stay in
                    // place, but it has no lines.
                    if (cellNode.OnPage(_page))
                        cell.Lines.AddRange(Lines(Gather(cellNode)));
                    table.Cells.Add(cell);
                    for (int y = r; y < r + rowSpan; y++)
                    {
                        for (int x = column; x < column + columnSpan; x++)
                            covered.Add((y, x));
                    }
                    column += columnSpan;
                    allHeads &= cellNode.Type == "TH";
                    any = true;
                }
                // The header is the unbroken run of top rows that come from THead or hold only TH
                // cells. Once one row fails, leading stays false.
                leading &= rows[r].Head || (any && allHeads);
                if (leading)
                    header = r + 1;
            }

            table.Columns = covered.Count == 0 ? 0 : covered.Max(c => c.Column) + 1;
            var all = table.Cells.SelectMany(c => c.Lines).ToList();
            // A table with no text emits no table block.
            if (all.Count == 0 || table.Columns == 0)
                return;

            // Must run before column extents are measured, because it changes cell columns.
            PlaceShortRows(table, covered);

            // The header grows until no header cell spans below it. With header 1 and a row-0 cell
            // of RowSpan 2, reach is 2 and the header becomes 2. The loop repeats in case row-1
            // cells reach further.
            var growing = true;
            while (growing && header > 0)
            {
                var reach = table.Cells.Where(c => c.Row < header).Select(c => c.Row + c.RowSpan).DefaultIfEmpty(header).Max();
                growing = reach > header;
                header = Math.Max(header, reach);
            }
            // If every row would be a header, no header rows are marked.
            table.HeaderRows = header < table.Rows ? header : 0;

            // Column extents come only from single-column cells. The MaxValue and MinValue fills
            // mark columns without such a cell.
            var spans = new (double X0, double X1)[table.Columns];
            Array.Fill(spans, (double.MaxValue, double.MinValue));
            foreach (var cell in table.Cells.Where(c => c.ColumnSpan == 1 && c.Lines.Count > 0))
            {
                spans[cell.Column] = (Math.Min(spans[cell.Column].X0, cell.Lines.Min(l => l.X0)),
                                      Math.Max(spans[cell.Column].X1, cell.Lines.Max(l => l.X1)));
            }
            foreach (var cell in table.Cells)
            {
                var left = spans[cell.Column];
                var right = spans[cell.Column + cell.ColumnSpan - 1];
                // The left edge comes from the cell's first column, or else from its own text, or
                // else 0. The right edge comes from its last column, and it is then widened so it
                // never cuts into the cell's own text.
                cell.X0 = left.X0 != double.MaxValue ? left.X0 : cell.Lines.Count > 0 ? cell.Lines.Min(l => l.X0) : 0;
                cell.X1 = right.X1 != double.MinValue ? right.X1 : cell.Lines.Count > 0 ? cell.Lines.Max(l => l.X1) : 0;
                if (cell.Lines.Count > 0)
                    cell.X1 = Math.Max(cell.X1, cell.Lines.Max(l => l.X1));
            }
            table.Top = all.Min(l => l.Top);
            table.Left = all.Min(l => l.X0);
            SetDirection(table);
            Blocks.Add(table);

            // Non-caption children such as notes follow the table block.
            foreach (var other in others.Where(n => n.Type != "Caption"))
                Block(other);
        }

        /// <summary>Reads a list label as a decimal, alphabetic or roman number and reports the
        /// list type it implies.</summary>
        private static bool Label(string text, bool first, ref string? type, out int number)
        {
            number = 0;
            // Brackets and trailing punctuation are stripped, so "(iv)." becomes "iv". Labels
            // longer than 9 characters are rejected.
            var label = text.Trim().TrimStart('(').TrimEnd('.', ')', ':').Trim();
            if (label.Length is 0 or > 9)
                return false;
            if (label.All(char.IsAsciiDigit))
            {
                // The decimal type is set before parsing, so it is updated even if parsing fails.
                type = "1";
                return Invariant.TryParseInt(label.AsSpan(), out number);
            }
            var lower = label.All(char.IsAsciiLetterLower);
            if (!lower && !label.All(char.IsAsciiLetterUpper))
                return false;
            var romanType = lower ? "i" : "I";
            var roman = Roman(label, out var value);
            // A single letter is read as alphabetic unless it is a valid roman digit and either
            // the list is already roman in the same case or it is the first item and is "i" or
            // "I". In a list a…h, "i" gives 9. In a list starting "i", "ii", it gives roman 1.
            if (label.Length == 1 && !(roman && (type == romanType || (first && label is "i" or "I"))))
            {
                type = lower ? "a" : "A";
                // "c" gives 3 and "C" gives 3.
                number = char.ToLowerInvariant(label[0]) - 'a' + 1;
                return true;
            }
            if (!roman)
                return false;
            type = romanType;
            number = value;
            return true;
        }

        /// <summary>
        /// Reads right to left, subtracting any digit smaller than the largest seen so far. For
        /// "xiv": v adds 5, i is below 5 so it subtracts 1 (total 4), and x adds 10 for 14. Any
        /// character that is not a roman digit rejects the whole label.
        /// </summary>
        private static bool Roman(string text, out int value)
        {
            value = 0;
            var largest = 0;
            for (int i = text.Length - 1; i >= 0; i--)
            {
                var digit = char.ToLowerInvariant(text[i]) switch
                {
                    'i' => 1,
                    'v' => 5,
                    'x' => 10,
                    'l' => 50,
                    'c' => 100,
                    'd' => 500,
                    'm' => 1000,
                    _ => 0,
                };
                if (digit == 0)
                    return false;
                value += digit < largest ? -digit : digit;
                largest = Math.Max(largest, digit);
            }
            // Only values from 1 to 3999 count.
            return value is > 0 and < 4000;
        }

        /// <summary>Moves the cells of rows that do not fill every column to the columns whose
        /// extent, taken from the complete rows, they line up with best.</summary>
        private static void PlaceShortRows(TableBlock table, HashSet<(int Row, int Column)> covered)
        {
            var byRow = table.Cells.GroupBy(c => c.Row).ToDictionary(g => g.Key, g => g.OrderBy(c => c.Column).ToList());
            var full = byRow.Values.Where(r => r.Count == table.Columns && r.TrueForAll(c => c.RowSpan == 1 && c.ColumnSpan == 1)).ToList();
            var shortRows = byRow.Values.Where(r => !Enumerable.Range(0, table.Columns).All(x => covered.Contains((r[0].Row, x)))).ToList();
            // Placement needs a reference: at least one full row of single 1×1 cells, and every
            // column must get a measured extent from those rows. Tables with any row span, or with
            // more than MaxPlacedColumns columns, are left as built.
            if (table.Columns > MaxPlacedColumns || full.Count == 0 || shortRows.Count == 0 || table.Cells.Exists(c => c.RowSpan > 1))
                return;

            var spans = new (double X0, double X1)[table.Columns];
            Array.Fill(spans, (double.MaxValue, double.MinValue));
            foreach (var cell in full.SelectMany(r => r).Where(c => c.Lines.Count > 0))
            {
                spans[cell.Column] = (Math.Min(spans[cell.Column].X0, cell.Lines.Min(l => l.X0)),
                                      Math.Max(spans[cell.Column].X1, cell.Lines.Max(l => l.X1)));
            }
            if (Array.Exists(spans, s => s.X0 == double.MaxValue))
                return;

            // Dynamic programming over each short row. cost[p, t] is the least total misalignment
            // for placing cells 0…p in order, without overlap, with cell p starting at column t.
            // from[p, t] stores the column chosen for cell p−1, for backtracking. The work is
            // about count × columns².
            foreach (var row in shortRows)
            {
                int count = row.Count;
                int columns = table.Columns;
                var cost = new double[count, columns];
                var from = new int[count, columns];
                for (int p = 0; p < count; p++)
                {
                    var cell = row[p];
                    for (int t = 0; t < columns; t++)
                    {
                        cost[p, t] = double.MaxValue;
                        // A cell that would run past the last column cannot start here.
                        if (t + cell.ColumnSpan > columns)
                            continue;
                        var before = 0.0;
                        from[p, t] = -1;
                        if (p > 0)
                        {
                            before = double.MaxValue;
                            // The previous cell must end at or before column t, which keeps cells
                            // in order and stops them overlapping.
                            for (int v = 0; v + row[p - 1].ColumnSpan <= t; v++)
                            {
                                if (cost[p - 1, v] < before)
                                {
                                    before = cost[p - 1, v];
                                    from[p, t] = v;
                                }
                            }
                            // No valid placement for the earlier cells ends before t, so this
                            // start stays impossible.
                            if (before == double.MaxValue)
                                continue;
                        }
                        cost[p, t] = before + Misalignment(cell, spans[t], spans[t + cell.ColumnSpan - 1]);
                    }
                }
                // Picks the cheapest valid start for the last cell, then walks the from links back
                // to assign every cell. Only Column changes, so spans and rows are kept.
                var best = -1;
                for (int y = 0; y < columns; y++)
                {
                    if (cost[count - 1, y] < double.MaxValue && (best < 0 || cost[count - 1, y] < cost[count - 1, best]))
                        best = y;
                }
                if (best >= 0)
                {
                    for (int z = count - 1; z >= 0; z--)
                    {
                        row[z].Column = best;
                        best = from[z, best];
                    }
                }
            }
        }

        /// <summary>
        /// Scores how far a cell's text sits from a column range. The score is the smallest of the
        /// left-edge gap, the right-edge gap and the gap between centres, which allows for
        /// left-aligned, right-aligned and centred text. Text from 100 to 140 against a column from
        /// 100 to 200 scores 0. Empty cells score 0 and may sit in any column the order allows.
        /// </summary>
        private static double Misalignment(TableCell cell, (double X0, double X1) first, (double X0, double X1) last)
        {
            if (cell.Lines.Count == 0)
                return 0;
            var left = cell.Lines.Min(l => l.X0);
            var right = cell.Lines.Max(l => l.X1);
            return Math.Min(Math.Min(Math.Abs(left - first.X0), Math.Abs(right - last.X1)),
                            Math.Abs(left + right - first.X0 - last.X1) / 2);
        }

        private void Text(List<int> glyphs, TextKind kind, int level)
        {
            var lines = Lines(glyphs);
            if (lines.Count == 0)
                return;
            var block = new TextBlock
            {
                Kind = kind,
                Level = Math.Clamp(level, 1, 6),
                Top = lines.Min(l => l.Top),
                Left = lines.Min(l => l.X0),
            };
            block.Lines.AddRange(lines);
            Blocks.Add(block);
        }

        /// <summary>
        /// Sorts the caller's list in place and skips repeated indices, so glyphs reach the layout
        /// in page order whatever order they were gathered in. The page number is passed one-based.
        /// </summary>
        private List<FlowLine> Lines(List<int> glyphs)
        {
            if (glyphs.Count == 0)
                return [];
            glyphs.Sort();
            var picked = new List<TextGlyph>(glyphs.Count);
            var last = -1;
            foreach (var index in glyphs)
            {
                if (index != last)
                    picked.Add(_glyphs[last = index]);
            }
            return PageStructure.Lines(TextLayout.Build(picked, _page + 1, _width, _height, true, _cancel), _links);
        }

        private List<int> Gather(StructureTree.Node node)
        {
            var glyphs = new List<int>();
            Gather(node, glyphs, null);
            return glyphs;
        }

        /// <summary>
        /// Depth-first walk in child order. A child for which skip returns true is pruned with its
        /// whole subtree, and children not on this page are never entered.
        /// </summary>
        private void Gather(StructureTree.Node node, List<int> into, Func<StructureTree.Node, bool>? skip)
        {
            foreach (var kid in node.Kids)
            {
                if (kid is StructureTree.Content content)
                {
                    Add(content, into);
                }
                else if (kid is StructureTree.Node child && child.OnPage(_page))
                {
                    if (skip == null || !skip(child))
                        Gather(child, into, skip);
                }
            }
        }

        /// <summary>
        /// Content on another page, or with an id that has no glyphs, is ignored. A glyph that is
        /// already taken is never added again, so the first element to reach a run owns it and
        /// copies dropped in the constructor are never emitted.
        /// </summary>
        private void Add(StructureTree.Content content, List<int> into)
        {
            if (content.Page != _page || !_byMcid.TryGetValue(content.Mcid, out var indices))
                return;
            foreach (var index in indices)
            {
                if (!Taken[index])
                {
                    Taken[index] = true;
                    into.Add(index);
                }
            }
        }
    }
}
