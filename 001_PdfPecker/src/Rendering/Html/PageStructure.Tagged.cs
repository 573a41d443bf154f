using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace PdfPecker.Rendering.Html;

/// <summary>
/// Builds a page's blocks from its tag structure and its layout, and
/// settles the header rows and direction of the tables found there.
/// </summary>
internal static partial class PageStructure
{
    /// <summary>
    /// How much of the page's text the tags have to account for before
    /// the tagged structure is used at all.
    /// </summary>
    private const double TaggedCoverage = 0.9;

    /// <summary>
    /// Where a column of a header begins and ends.
    /// </summary>
    private readonly record struct Band(double X0, double X1);

    private readonly record struct Segment(double Pos, double Start, double End);

    /// <summary>
    /// Splits a header row whose text stands on more than one line.
    ///
    /// A line splits off when it holds a short caption that spans two or
    /// more columns with text beneath it. The caption becomes a row of its
    /// own, the text under it moves to the next row, and text beside it
    /// spans both. Every later row moves down one. Returns false and
    /// leaves the table as it is when no line qualifies or when the text
    /// beside or under a caption does not fit around it.
    /// </summary>
    private static bool SplitHeader(TableBlock table, List<Band> bands, int row)
    {
        var words = table.Cells.Where(c => c.Row == row)
            .SelectMany(c => c.Lines).SelectMany(l => l.Words).ToList();
        var rows = BaselineRows(words);
        if (rows.Count < 2) return false;

        for (var r = 0; r + 1 < rows.Count; r++)
        {
            // The text on the lines below this one.
            var below = rows.Skip(r + 1).SelectMany(l => l).ToList();
            var groups = new List<(int First, int Last)>();

            int Group(FlowWord w) => groups.FindIndex(g => w.CenterX >= Left(g.First) && w.CenterX <= Right(g.Last));

            foreach (var chunk in Chunks(rows[r]))
            {
                // More than this in one chunk is a sentence, not a caption.
                if (chunk.Count > 4) continue;
                var chunkLeft = chunk.Min(w => w.X0);
                var chunkRight = chunk.Max(w => w.X1);
                var chunkCentre = (chunkLeft + chunkRight) / 2;

                for (var first = 0; first < bands.Count; first++)
                for (var last = first + 1; last < bands.Count; last++)
                {
                    // The chunk must fit between the midpoint boundaries of its first and last
                    // column.
                    if (chunkLeft < Left(first) || chunkRight > Right(last)) continue;
                    // A column range overlapping a group already taken is skipped, so groups never
                    // share a column and Group finds at most one match.
                    if (groups.Exists(g => g.First <= last && first <= g.Last)) continue;
                    // A chunk reaching into two neighbouring columns spans them.
                    var spans = chunkLeft < bands[first].X1 && chunkRight > bands[last].X0
                        && last == first + 1;
                    // Centred means the chunk's midpoint lies within 3 pt of the midpoint of the
                    // spanned columns' outer edges.
                    var centred = Math.Abs((bands[first].X0 + bands[last].X1) / 2 - chunkCentre) <= 3;
                    if (!spans && !centred) continue;
                    // At least two of the columns have text beneath it.
                    if (Enumerable.Range(first, last - first + 1)
                            .Count(k => below.Exists(w => w.CenterX >= bands[k].X0 && w.CenterX <= bands[k].X1)) < 2) continue;

                    groups.Add((first, last));
                }
            }
            if (groups.Count == 0) continue;

            // Half a point below the lowest word of the caption line, so words of that line land
            // above the cut despite small baseline jitter.
            var cut = rows[r].Max(w => w.Bottom) + 0.5;
            var lines = groups.Select(_ => new List<FlowWord>()).ToList();
            var upper = new List<FlowWord>();
            var lower = new List<FlowWord>();
            foreach (var word in words)
            {
                // A word belongs to the first group whose range holds its centre; words on or
                // above the cut go into the caption, lower ones go under it.
                var p = Group(word);
                if (p < 0) { lower.Add(word); continue; }
                if (word.Bottom <= cut) lines[p].Add(word);
                else upper.Add(word);
            }

            var cells = new List<TableCell>();
            for (var k = 0; k < groups.Count; k++)
            {
                var (first, last) = groups[k];
                var cell = new TableCell
                {
                    Row = row,
                    Column = first,
                    ColumnSpan = last - first + 1,
                    X0 = bands[first].X0,
                    X1 = bands[last].X1,
                };
                cell.Lines.AddRange(CellLines(lines[k]));
                cells.Add(cell);
            }

            // Lower holds words outside every caption group, whatever their height; they become
            // cells of the caption's row that span both new rows.
            foreach (var c in RowCells(lower, bands, row))
            {
                // Text beside a caption may not reach into its columns.
                if (groups.Exists(g => g.First < c.Column + c.ColumnSpan && c.Column <= g.Last)) return false;
                // It spans the caption's row and the row under it.
                c.RowSpan = 2;
                cells.Add(c);
            }
            var under = RowCells(upper, bands, row + 1);
            // Every cell under a caption has to lie wholly within one caption's columns; a cell
            // straddling two captions, or reaching outside them, gives up the split before the
            // table is touched.
            if (under.Exists(c => !groups.Exists(g => g.First <= c.Column && c.Column + c.ColumnSpan - 1 <= g.Last))) return false;
            cells.AddRange(under);

            // Every later heading row and every body row moves down.
            table.Cells.RemoveAll(c => c.Row == row);
            // Rows below the split shift down before the new cells are added, so the new under row
            // at row + 1 collides with nothing.
            foreach (var c in table.Cells) if (c.Row > row) c.Row++;
            table.Cells.AddRange(cells);
            table.Cells.Sort((a, b) => a.Row != b.Row ? a.Row.CompareTo(b.Row) : a.Column.CompareTo(b.Column));
            table.Rows++;
            // The header now ends after the caption row and the row under it.
            table.HeaderRows = row + 2;
            return true;
        }
        return false;

        // Left edge of column k is the midpoint of the gap between it and the column before; the
        // first column is open to the left. With bands ending at 100 and starting at 110, the
        // boundary is 105.
        double Left(int k) => k == 0 ? double.NegativeInfinity : (bands[k - 1].X1 + bands[k].X0) / 2;
        double Right(int k) => k == bands.Count - 1 ? double.PositiveInfinity : (bands[k].X1 + bands[k + 1].X0) / 2;
    }

    /// <summary>
    /// Settles how many header rows the finished table has.
    ///
    /// The header grows to take in every row its cells span into. It is
    /// kept only when all of its text is bold, the body holds text that
    /// is not, and no header cell reaches into the body; otherwise the
    /// table has no header rows. The table's direction is set last.
    /// </summary>
    private static TableBlock Finish(TableBlock table)
    {
        // At least one header row is assumed even when none was set.
        var rows = Math.Max(1, table.HeaderRows);
        // Repeat until no header cell reaches past the current bottom, since taking in a row can
        // bring in cells that span further. Empty header gives bottom = rows and stops at once.
        while (true)
        {
            var bottom = table.Cells.Where(c => c.Row < rows)
                .Select(c => c.Row + c.RowSpan).DefaultIfEmpty(rows).Max();
            var grew = bottom > rows;
            rows = Math.Max(rows, bottom);
            if (!grew) break;
        }

        var last = table.Cells.Where(c => c.Row < rows && c.Lines.Count > 0).ToList();
        var body = table.Cells.Where(c => c.Row >= rows)
            .SelectMany(c => c.Lines).SelectMany(l => l.Words).ToList();
        // Header rows are kept only if the table has a body row, all header text is bold, some
        // body word is not, and no header cell spans into the body.
        var read = last.Count > 0 && table.Rows > rows
                    && last.TrueForAll(c => c.Lines.TrueForAll(l => l.Words.TrueForAll(w => w.Bold)))
                    && body.Exists(w => !w.Bold)
                    && !table.Cells.Exists(c => c.Row < rows && c.Row + c.RowSpan > rows);
        table.HeaderRows = read ? rows : 0;
        SetDirection(table);
        return table;
    }

    /// <summary>
    /// Marks a table right to left when more than half of its lines hold
    /// right-to-left text, and then marks each of its lines the same way.
    /// </summary>
    private static void SetDirection(TableBlock table)
    {
        var lines = table.Cells.SelectMany(c => c.Lines).ToList();
        // Strict majority: with 5 lines, 3 must hold right-to-left text, since 5 / 2 is 2.
        table.RightToLeft = lines.Count > 0
            && lines.Count(l => l.Words.Exists(w => IsRightToLeft(w.Text))) > lines.Count / 2;
        if (!table.RightToLeft) return;
        foreach (var cell in table.Cells)
            for (var k = 0; k < cell.Lines.Count; k++)
                cell.Lines[k] = new FlowLine(cell.Lines[k].Words, cell.Lines[k].Id, true);
    }

    /// <summary>
    /// True when the string contains a character from the Hebrew, Arabic
    /// or neighbouring right-to-left blocks, or from their presentation
    /// forms.
    /// </summary>
    private static bool IsRightToLeft(string text)
    {
        foreach (var c in text)
            if (c is (>= (char)0xFB1D and <= (char)0xFB4F)
                or (>= (char)0xFB50 and <= (char)0xFDFF)
                or (>= (char)0xFE70 and <= (char)0xFEFF)
                or (>= (char)0x0590 and <= (char)0x08FF))
                return true;
        return false;
    }

    /// <summary>
    /// Builds a page from its structure tree. Returns null when the tags
    /// account for too little of the page's text to be trusted; text the
    /// tags left out is laid out on its own and inserted by position.
    /// </summary>
    public static List<FlowBlock> BuildTagged(StructureTree tree, int page, List<TextGlyph> glyphs,
        double width, double height, List<PageLink> links, CancellationToken cancellationToken)
    {
        var state = new TaggedPage(tree, page, glyphs, width, height, links, cancellationToken);
        state.Container(tree.Root);

        var tagged = 0;
        var untagged = 0;
        var rest = new List<TextGlyph>();
        var read = new HashSet<(string, int, int)>();
        for (var i = 0; i < glyphs.Count; i++)
        {
            if (!state.Taken[i] || string.IsNullOrWhiteSpace(glyphs[i].Text)) continue;
            tagged += glyphs[i].Text.Length;
            // Taken glyphs are keyed by text and a 2 pt grid cell so untagged replacement glyphs
            // at the same spot can be matched later.
            read.Add((glyphs[i].Text, (int)Math.Floor(glyphs[i].X / CopyCell), (int)Math.Floor(glyphs[i].Y / CopyCell)));
        }
        for (var i = 0; i < glyphs.Count; i++)
        {
            var glyph = glyphs[i];
            if (state.Taken[i] || string.IsNullOrWhiteSpace(glyph.Text)) continue;
            // Replacement text already read at the same spot is not read again.
            if (glyph.Mcid == -2 && WasRead(in glyph)) continue;
            rest.Add(glyph);
            // Glyphs with Mcid -2 are still laid out but never count against coverage.
            if (glyph.Mcid != -2) untagged += glyph.Text.Length;
        }

        // Tags must cover at least 90 % of the counted characters, otherwise null lets the caller
        // lay the page out itself. With 900 tagged and 100 untagged, 900 >= 0.9 * 1000 passes.
        if (tagged == 0 || tagged < TaggedCoverage * (tagged + untagged)) return null;
        if (rest.Count == 0) return state.Blocks;

        var blocks = state.Blocks;
        foreach (var block in Build(TextLayout.Build(rest, page + 1, width, height, true, cancellationToken),
                     null, null, links, cancellationToken))
        {
            // Each laid-out block goes before the first block whose top is below its own, or at
            // the end when none is.
            var at = blocks.FindIndex(b => b.Top > block.Top);
            blocks.Insert(at < 0 ? blocks.Count : at, block);
        }
        return blocks;

        // The same text in this glyph's cell of a 2 pt grid or next to it.
        bool WasRead(in TextGlyph g)
        {
            var x = (int)Math.Floor(g.X / CopyCell);
            var y = (int)Math.Floor(g.Y / CopyCell);
            for (var dx = -1; dx <= 1; dx++)
                for (var dy = -1; dy <= 1; dy++)
                    if (read.Contains((g.Text, x + dx, y + dy)))
                        return true;
            return false;
        }
    }

    /// <summary>
    /// Puts the layout analysis's tables in place of tagged text.
    ///
    /// A layout table replaces the tagged blocks that hold its text when
    /// at least two blocks do, every one of them is a text block lying
    /// wholly within the table, and together they hold exactly the
    /// table's words.
    /// </summary>
    public static List<FlowBlock> AddLayoutTables(List<FlowBlock> tagged, List<FlowBlock> layout)
    {
        var untagged = layout.SelectMany(Tables).ToList();
        foreach (var tagless in untagged)
        {
            var words = tagless.Cells.SelectMany(c => c.Lines).SelectMany(l => l.Words).ToList();
            if (words.Count == 0) continue;

            // A little outside the table's own bounding box.
            var left = words.Min(w => w.X0) - 1;
            var right = words.Max(w => w.X1) + 1;
            var top = words.Min(w => w.Top) - 1;
            var bottom = words.Max(w => w.Bottom) + 1;

            var covered = new List<int>();
            var partial = false;
            var claimed = 0;
            for (var k = 0; k < tagged.Count && !partial; k++)
            {
                var inside = Words(tagged[k]).ToList();
                var within = inside.Count(w => w.CenterX > left && w.CenterX < right
                                               && w.CenterY > top && w.CenterY < bottom);
                if (within == 0) continue;

                // A block only partly inside, or not plain text, stays.
                if (within < inside.Count || tagged[k] is not TextBlock) partial = true;
                covered.Add(k);
                claimed += within;
            }
            // The table must replace at least two blocks and their inside words must add up
            // exactly to the table's word count.
            if (partial || covered.Count < 2 || claimed != words.Count) continue;

            // Keep the first of the consumed blocks' position.
            for (var j = covered.Count - 1; j > 0; j--) tagged.RemoveAt(covered[j]);
            tagged[covered[0]] = tagless;
        }
        return tagged;

        static IEnumerable<TableBlock> Tables(FlowBlock block) => block switch
        {
            TableBlock t => [t],
            GroupBlock g => g.Parts.SelectMany(p => p).SelectMany(Tables),
            _ => [],
        };
    }

    /// <summary>Inline roles whose text flows on without a break.</summary>
    private static readonly HashSet<string> InlineTypes = new(StringComparer.Ordinal)
    {
        "Span", "Quote", "Note", "Reference", "BibEntry", "Code", "Link",
        "Annot", "Ruby", "RB", "RT", "RP", "Warichu", "WT", "WP",
        "Em", "Strong", "Sub", "Lbl",
    };

    /// <summary>Block roles that hold text of their own.</summary>
    private static readonly HashSet<string> ParagraphTypes = new(StringComparer.Ordinal)
    {
        "P", "Caption", "Title", "Figure", "Formula", "Form", "FENote",
    };

    /// <summary>
    /// Splits a run of lines at an absolute x into two side-by-side parts.
    /// Returns null when the narrower side mostly continues lines of the
    /// wider one, unless both sides hold at least two marked lines.
    /// </summary>
    private static GroupBlock SplitSide(List<FlowLine> run, double cut, double body)
    {
        // A word whose centre lies exactly on the cut goes to neither side.
        var left = Split(run, w => w.CenterX < cut);
        var right = Split(run, w => w.CenterX > cut);
        List<FlowLine> many;
        List<FlowLine> few;
        // On a tie the right side counts as the wider one.
        if (left.Count > right.Count) { many = left; few = right; }
        else { many = right; few = left; }

        // Lines of the narrower side that share a baseline and a size
        // with a line of the wider one.
        var shared = few.Count(l => many.Exists(o =>
            Math.Abs(BaseOf(o) - BaseOf(l)) <= 0.25 * Math.Max(l.Size, o.Size)
            && Math.Abs(o.Size - l.Size) <= 0.1 * Math.Max(l.Size, o.Size)));
        bool Marked(FlowLine l) => Marker(l, out _) != TextKind.Paragraph;
        var marked = few.Count(Marked) >= 2 && many.Count(Marked) >= 2;
        // More than 30 % of the narrower side's lines continuing the wider one means one column,
        // not two; marked lines on both sides override this.
        if (shared > 0.3 * few.Count && !marked) return null;

        var pair = new GroupBlock
        {
            Top = run.Min(l => l.Top),
            Left = run.Min(l => l.X0),
        };
        pair.Parts.Add(Flow(left, body, true));
        pair.Parts.Add(Flow(right, body, true));
        // All words of the run are marked used once the pair is built.
        foreach (var l in run) foreach (var w in l.Words) w.Used = true;
        return pair;
    }

    /// <summary>
    /// Baseline of a line -- near its bottom, above the descenders.
    /// </summary>
    internal static double BaseOf(FlowLine l) => l.Bottom - 0.2 * l.Size;

    /// <summary>
    /// The words a block holds, through a table's cells and a group's parts.
    /// </summary>
    internal static IEnumerable<FlowWord> Words(FlowBlock block) => block switch
    {
        TextBlock t => t.Lines.SelectMany(l => l.Words),
        TableBlock t => t.Cells.SelectMany(c => c.Lines).SelectMany(l => l.Words),
        GroupBlock g => g.Parts.SelectMany(p => p).SelectMany(Words),
        _ => [],
    };
}
