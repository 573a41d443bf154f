using System.Text;
using PdfPecker.Text;

namespace PdfPecker.Rendering;

/// <summary>
/// Reads a page's glyphs in reading order.
/// </summary>
/// <remarks>
/// Content-stream order is the order of <i>drawing</i>, which is not the
/// order of <i>reading</i> for lots of real-world PDFs: letters may be placed
/// independently and end in arbitrary slots.
///
/// Reading order is therefore inferred geometrically by cutting the glyphs
/// of each direction into lines. Gaps within a line decide word boundaries.
/// Combining marks are folded into their base characters.
/// </remarks>
internal static class TextLayout
{
    /// <summary>
    /// How many items before a mark's position on its line are checked for
    /// the letter the mark sits on.
    /// </summary>
    private const int MarkWindow = 32;

    /// <summary>Builds the <see cref="PdfTextPage"/> for <paramref name="glyphs"/>.</summary>
    /// <param name="glyphs">The page's glyphs in content-stream order. Marks are
    /// folded into their base glyph's text in place.</param>
    public static PdfTextPage Build(List<TextGlyph> glyphs, int pageNumber,
                                     double width, double height,
                                     bool expandLigatures,
                                     CancellationToken cancellationToken = default)
    {
        var byAngle = new Dictionary<int, List<int>>();
        for (int i = 0; i < glyphs.Count; i++)
        {
            TextGlyph g = glyphs[i];
            // Rounding to whole degrees lets glyphs whose direction differs only by a tiny float
            // error share one bucket. Atan2 gives -180 to 180, so the sum and the modulo map it to
            // 0 to 359, with -180 ending up as 180.
            int angle = (int)Math.Round(Math.Atan2(g.DirY, g.DirX) * 180.0 / Math.PI);
            if (angle < 0) { angle += 360; }
            angle %= 360;
            if (!byAngle.TryGetValue(angle, out List<int>? bucket))
            {
                byAngle[angle] = bucket = new List<int>();
            }
            bucket.Add(i);
        }

        var lines = new List<PdfTextLine>();
        var sb = new StringBuilder();
        var attached = new MarkTargets(glyphs);
        // Directions are processed in ascending angle, so horizontal text (0) comes first on the
        // page.
        foreach (int angle in byAngle.Keys.OrderBy(a => a))
        {
            double radians = angle * Math.PI / 180.0;
            double cx = Math.Cos(radians), cy = Math.Sin(radians);

            var rows = BuildLines(glyphs, byAngle[angle], cx, cy, attached, cancellationToken);
            Line? previous = null;
            foreach (Line line in rows)
            {
                cancellationToken.ThrowIfCancellationRequested();
                PdfTextLine? built = MakeLine(glyphs, line, cx, cy, angle, expandLigatures);
                if (built == null) { continue; }
                if (sb.Length > 0)
                {
                    // Newline, and another one for a paragraph gap or a
                    // change of direction.
                    sb.Append('\n');
                    // The paragraph gap is 1.75 times the smaller of the two sizes: with sizes 12
                    // and 10, a V step over 17.5 adds the blank line. A null previous means this
                    // is the first line of a new direction, so it is always separated by a blank
                    // line.
                    if (previous == null || line.V - previous.V > 1.75 * Math.Min(line.Size, previous.Size))
                    {
                        sb.Append('\n');
                    }
                }
                sb.Append(built.Text);
                lines.Add(built);
                previous = line;
            }
        }

        return new PdfTextPage(pageNumber, width, height, sb.ToString(), lines);
    }

    /// <summary>
    /// A group of items sharing a baseline.
    /// </summary>
    private sealed class Line
    {
        public double V, Size;
        public readonly List<Item> Items = new();
    }

    #region Lines

    /// <summary>
    /// Groups the glyphs of one direction into lines and attaches combining
    /// marks to their base glyphs.
    /// </summary>
    /// <remarks>
    /// Marks are set aside while the lines are cut, so that a mark drawn
    /// between two letters doesn't hold them apart, and are attached once
    /// the lines are built.
    /// </remarks>
    private static List<Line> BuildLines(List<TextGlyph> glyphs, List<int> indices,
                                          double cx, double cy, MarkTargets attached,
                                          CancellationToken cancellationToken)
    {
        var items = new List<Item>(indices.Count);
        foreach (int i in indices)
        {
            TextGlyph g = glyphs[i];
            // Projects the glyph onto the direction: U runs along the text and V across it. For
            // angle 0 these are just X and Y, and for 90 U is Y and V is -X.
            double u0 = g.X * cx + g.Y * cy;
            double u1 = g.EndX * cx + g.EndY * cy;
            double v = -g.X * cy + g.Y * cx;
            // A glyph drawn backwards along the direction still gets U0 <= U1, so the overlap and
            // gap tests can rely on that order.
            if (u1 < u0) { (u0, u1) = (u1, u0); }
            // Size is kept above zero, because the cut and mark tolerances scale with it and would
            // collapse to nothing at size 0.
            items.Add(new Item { Glyph = i, U0 = u0, U1 = u1, V = v, Size = Math.Max(g.Size, 0.001) });
        }

        // The marks are set aside for now; a run of nothing but marks keeps them.
        var marks = items.Where(it => IsMark(glyphs[it.Glyph].Text)).ToList();
        // Marks are only set aside when there are letters left in the run. If every item is a
        // mark, or there are none, nothing is removed and the marks are laid out as ordinary
        // items.
        if (marks.Count > 0 && marks.Count < items.Count)
        {
            items.RemoveAll(it => IsMark(glyphs[it.Glyph].Text));
        }
        else
        {
            marks.Clear();
        }

        // Items are sorted by V first, so the line cut below sees baselines in order, and by U0 to
        // break ties.
        items.Sort((a, b) => a.V != b.V ? a.V.CompareTo(b.V) : a.U0.CompareTo(b.U0));

        // Cut where the line ends. The distance is measured from the line's
        // baseline, taken from its largest item, not from the item before.
        var lines = new List<Line>();
        Line? line = null;
        foreach (Item it in items)
        {
            // Joins the current line while the item's V is within a quarter of the mean of the
            // line's and the item's sizes. With sizes 10 and 10 that allows 2.5 units below the
            // line's baseline. Items arrive sorted by V, so the difference is never negative.
            if (line != null && it.V - line.V <= 0.5 * (line.Size + it.Size) / 2)
            {
                line.Items.Add(it);
                // Moves the line's baseline to its largest item, so small raised or lowered glyphs
                // don't drag the cut point along with them.
                if (it.Size > line.Size) { line.Size = it.Size; line.V = it.V; }
                continue;
            }
            lines.Add(line = new Line { V = it.V, Size = it.Size });
            line.Items.Add(it);
        }

        // A line may hold items on several baselines that the rule above
        // packed together; split those apart.
        lines = SeparateBaselines(lines);

        foreach (Line line2 in lines)
        {
            // The glyph index breaks U0 ties, so the order is the same from run to run. MakeLine
            // relies on this order when it drops duplicates and finds gaps.
            line2.Items.Sort((a, b) => a.U0 != b.U0 ? a.U0.CompareTo(b.U0) : a.Glyph.CompareTo(b.Glyph));
        }

        // A mark goes to a neighbouring letter in content-stream order when
        // one is close enough, otherwise to the nearest letter on the
        // nearest line.
        marks.Sort((a, b) => a.Glyph.CompareTo(b.Glyph));
        for (int i = 0; i < marks.Count; i++)
        {
            // Cancellation is checked only once every 4096 marks, which keeps the check off the
            // hot path.
            if ((i & 0xFFF) == 0) { cancellationToken.ThrowIfCancellationRequested(); }
            if (!AttachToNeighbour(glyphs, marks[i], cx, cy, attached))
            {
                AttachMark(glyphs, lines, marks[i], attached);
            }
        }
        // Write the attached marks back to the glyphs.
        attached.Flush();

        return lines;
    }

    /// <summary>
    /// Splits lines whose items sit on several distinct baselines, merging
    /// groups that don't overlap horizontally back into one row.
    /// </summary>
    private static List<Line> SeparateBaselines(List<Line> lines)
    {
        List<Line>? rows = null;
        for (int i = 0; i < lines.Count; i++)
        {
            Line line = lines[i];

            List<List<Item>>? groups = null;
            double lowest = double.MaxValue, highest = double.MinValue;
            foreach (Item it in line.Items)
            {
                lowest = Math.Min(lowest, it.V);
                highest = Math.Max(highest, it.V);
            }
            // Only a line whose baselines spread more than a tenth of its
            // size is split.
            if (highest - lowest > 0.1 * line.Size)
            {
                var items = line.Items.OrderBy(it => it.V).ToList();
                groups = new List<List<Item>> { new List<Item> { items[0] } };
                for (int k = 1; k < items.Count; k++)
                {
                    // A new group starts at a V jump of more than a fifth of the smaller size:
                    // with sizes 10 and 8, any jump over 1.6.
                    if (items[k].V - items[k - 1].V > 0.2 * Math.Min(items[k].Size, items[k - 1].Size))
                    {
                        groups.Add(new List<Item>());
                    }
                    groups[groups.Count - 1].Add(items[k]);
                }
            }

            if (groups == null || groups.Count < 2)
            {
                rows?.Add(line);
                continue;
            }

            if (rows == null)
            {
                // The lines list is copied only once the first split happens. The earlier lines go
                // in unchanged, and when no line splits the input list itself is returned.
                rows = lines.GetRange(0, i);
            }

            // Bigger letters first, then the longer group.
            groups.Sort((a, b) =>
            {
                int bySize = b.Max(it => it.Size).CompareTo(a.Max(it => it.Size));
                return bySize != 0 ? bySize : b.Count.CompareTo(a.Count);
            });
            // Each pass takes out the first remaining group and everything that fits beside it, so
            // the loop always ends. Groups that overlap become rows of their own.
            while (groups.Count > 0)
            {
                // The first group takes every group it doesn't overlap; the
                // others wait for a later pass.
                var left = new List<Item>(groups[0]);
                left.Sort((a, b) => a.U0.CompareTo(b.U0));

                var rest = new List<List<Item>>();
                for (int k = 1; k < groups.Count; k++)
                {
                    if (Overlaps(left, groups[k])) { rest.Add(groups[k]); }
                    else { left.AddRange(groups[k]); left.Sort((a, b) => a.U0.CompareTo(b.U0)); }
                }
                groups = rest;

                var row = new Line();
                double rowSize = 0;
                foreach (Item it in left)
                {
                    row.Items.Add(it);
                    if (it.Size > rowSize) { rowSize = it.Size; row.V = it.V; }
                }
                row.Size = rowSize;
                rows.Add(row);
            }
        }

        if (rows == null) { return lines; }

        // Down the page.
        rows.Sort((a, b) => a.V.CompareTo(b.V));
        return rows;

        // Whether an item of the group overlaps an item of the line by more
        // than a third of the narrower one. Items of the line are looked at
        // back to four sizes before the group item's start.
        bool Overlaps(List<Item> line, List<Item> group)
        {
            foreach (Item b in group)
            {
                int i = 0, j = line.Count;
                // Binary search for the first item of the line whose U0 is at or past the group
                // item's U1. Only items before it can overlap.
                while (i < j) { int m = (i + j) / 2; if (line[m].U0 < b.U1) { i = m + 1; } else { j = m; } }
                // The backward scan stops at items starting more than four sizes before the group
                // item, which keeps each check short. A very wide earlier item may therefore be
                // missed.
                for (int k = i - 1; k >= 0 && line[k].U0 > b.U0 - 4 * Math.Max(b.Size, line[k].Size); k--)
                {
                    // Overlap has to exceed a third of the narrower width: for widths 6 and 9,
                    // that means more than 2 units of overlap.
                    if (Math.Min(b.U1, line[k].U1) - Math.Max(b.U0, line[k].U0) > Math.Min(b.U1 - b.U0, line[k].U1 - line[k].U0) / 3)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Attaches <paramref name="mark"/> to a neighbouring letter in
    /// content-stream order: the following one first when it is
    /// right-to-left, otherwise the preceding one first. False when neither
    /// is close enough.
    /// </summary>
    private static bool AttachToNeighbour(List<TextGlyph> glyphs, Item mark,
                                           double cx, double cy, MarkTargets attached)
    {
        int before = attached.PreviousLetter(mark.Glyph);
        int after  = attached.NextLetter(mark.Glyph);
        // Only the following letter's class decides the order. A right-to-left letter after the
        // mark is tried first, because RTL text is often drawn with the base letter after its
        // mark.
        bool forward = after < glyphs.Count
            && attached.ClassOf(after) is BidiClass.R or BidiClass.AL;

        foreach (int g in forward ? new[] { after, before } : new[] { before, after })
        {
            // PreviousLetter returns -1 and NextLetter returns the glyph count when there is no
            // letter, so both ends are skipped here.
            if (g < 0 || g >= glyphs.Count) { continue; }
            var tg = glyphs[g];

            double u0 = tg.X * cx + tg.Y * cy;
            double u1 = tg.EndX * cx + tg.EndY * cy;
            double v = -tg.X * cy + tg.Y * cx;
            if (u1 < u0) { (u0, u1) = (u1, u0); }

            double mu = (mark.U0 + mark.U1) / 2;
            double u_dist = mu < u0 ? u0 - mu : mu > u1 ? mu - u1 : 0;
            // Vertically the mark may be up to 1.2 times the larger size away, which allows marks
            // set above or below the letter. Horizontally, its centre must lie within half the
            // mark's size of the letter's span.
            if (Math.Abs(v - mark.V) <= 1.2 * Math.Max(tg.Size, mark.Size)
                && u_dist <= 0.5 * mark.Size && !attached.IsSpace(g))
            {
                attached.Append(g, mark.Glyph);
                return true;
            }
        }
        return false;
    }

    /// <summary>Attaches a mark to the nearest glyph on the nearest line, or
    /// places it on its own if nothing is close enough.</summary>
    private static void AttachMark(List<TextGlyph> glyphs, List<Line> lines, Item mark,
                                    MarkTargets attached)
    {
        // The line it sits closest to; lines are sorted by V.
        int j = 0, hi = lines.Count - 1;
        // Finds the first line whose V is not below the mark's V. The lines on both sides of it
        // are then compared to find the nearest.
        while (j < hi)
        {
            int m = (j + hi) / 2;
            if (lines[m].V < mark.V) { j = m + 1; } else { hi = m; }
        }

        Line? owner = null;
        for (int k = Math.Max(0, j - 1); k <= Math.Min(lines.Count - 1, j); k++)
        {
            if (owner == null || Math.Abs(lines[k].V - mark.V) < Math.Abs(owner.V - mark.V)) { owner = lines[k]; }
        }

        int target = -1;
        // The letter it sits on, taken by the horizontal distance from the
        // mark's centre, among the items before its position on the line.
        if (owner != null && Math.Abs(owner.V - mark.V) <= 1.2 * Math.Max(owner.Size, mark.Size))
        {
            double mu = (mark.U0 + mark.U1) / 2;
            double distance = double.MaxValue;
            var letters = owner.Items;
            int start = FirstAfter(letters, mu);
            // Only up to MarkWindow items before the mark's position are examined, so the cost
            // stays bounded on long lines. A mark whose letter lies further back is not attached.
            for (int k = Math.Max(0, start - MarkWindow); k <= start && k < letters.Count; k++)
            {
                Item it = letters[k];
                double d = mu < it.U0 ? it.U0 - mu : mu > it.U1 ? mu - it.U1 : 0;
                if (d < distance) { distance = d; target = it.Glyph; }
            }
            // A mark more than its own size away from every candidate is not attached to any of
            // them.
            if (distance > mark.Size) { target = -1; }
        }

        if (target < 0)
        {
            if (owner == null)
            {
                // Only happens when there are no lines at all. The mark then becomes a line of its
                // own, added at the end and not in V order.
                owner = new Line { V = mark.V, Size = mark.Size };
                lines.Add(owner);
            }
            // An unattached mark stays in the line as a visible item, at its U0 position.
            owner.Items.Insert(FirstAfter(owner.Items, mark.U0), mark);
            return;
        }
        attached.Append(target, mark.Glyph);
    }

    /// <summary>Finds the insertion, in <see cref="Line.Items"/>, of an
    /// item of the given <c>U0</c>.</summary>
    private static int FirstAfter(List<Item> items, double u)
    {
        int i = 0, j = items.Count;
        while (i < j) { int m = (i + j) / 2; if (items[m].U0 > u) { j = m; } else { i = m + 1; } }
        return i;
    }

    private static bool IsMark(string text)
    {
        foreach (char c in text)
        {
            if (!UnicodeTables.IsMark(c)) { return false; }
        }
        // An empty text is not a mark, even though the loop accepts it.
        return text.Length > 0;
    }

    private static bool IsSpace(string s)
    {
        foreach (char c in s)
        {
            if (!char.IsWhiteSpace(c)) { return false; }
        }
        // IsSpace returns true for an empty text, so empty glyphs count as whitespace and end a
        // word.
        return true;
    }

    #endregion

    #region Words

    /// <summary>Reorders a line's glyphs to reading order and collects the
    /// gaps into words and spaces.</summary>
    private static PdfTextLine? MakeLine(List<TextGlyph> glyphs, Line line,
                                          double cx, double cy, int angle,
                                          bool expandLigatures)
    {
        var items = new List<Item>(line.Items.Count + 8);
        Item? previous = null;
        foreach (Item it in line.Items)
        {
            TextGlyph g = glyphs[it.Glyph];
            if (previous is { } prev)
            {
                TextGlyph pg = glyphs[prev.Glyph];
                bool samePosition =
                    pg.Text == g.Text
                    && Math.Abs(it.U0 - prev.U0) < 0.1 * it.Size
                    && Math.Abs(it.V - prev.V) < 0.1 * it.Size;
                // Drops a glyph drawn again at almost the same spot with the same text, as happens
                // with faked bold or shadow text, so it is not doubled in the output.
                if (samePosition) { continue; }
                bool whitespace = IsSpace(pg.Text) || IsSpace(g.Text);
                double size = Math.Min(it.Size, prev.Size);
                double spaceWidth = Math.Min(
                    pg.SpaceWidth > 0 ? pg.SpaceWidth : double.MaxValue,
                    g.SpaceWidth > 0 ? g.SpaceWidth : double.MaxValue);
                // Half the font's space width, kept within 8% to 20% of the
                // size; 15% of the size when no font gives a space width.
                double threshold = spaceWidth < double.MaxValue
                    ? Math.Clamp(0.5 * spaceWidth, 0.08 * size, 0.20 * size)
                    : 0.15 * size;
                // A glyph placed by an explicit move splits at a smaller gap.
                if (g.Moved) { threshold = Math.Min(threshold, 0.10 * size); }
                // No gap item is added next to a real space glyph, because that space already ends
                // the word.
                if (!whitespace && it.U0 - prev.U1 > threshold)
                {
                    // Glyph -1 marks a synthetic gap. LogicalOrder treats it as whitespace, and
                    // the word loop flushes on it.
                    items.Add(new Item { Glyph = -1, U0 = prev.U1, U1 = it.U0, V = it.V, Size = size });
                }
            }
            items.Add(it);
            previous = it;
        }

        // Reading order of the items, and whether the line is right-to-left.
        int[] order = LogicalOrder(glyphs, items, out bool rtl);

        var words = new List<PdfTextWord>();
        var lineText = new StringBuilder();
        var word = new StringBuilder();
        // MaxValue and MinValue mean the word is empty. The first Min and Max updates replace
        // them.
        double wu0 = double.MaxValue, wu1 = double.MinValue, wv = 0, wsize = 0;
        string font = "";
        uint color = 0;
        List<(int, uint)>? colors = null;

        // Bounds of the line.
        double lu0 = double.MaxValue, lu1 = double.MinValue, lsize = 0;

        void FlushWord()
        {
            if (word.Length == 0) { return; }
            (double x, double y, double w, double h) = Box(wu0, wu1, wv, wsize, cx, cy);
            words.Add(new PdfTextWord(word.ToString(), x, y, w, h, wsize, font)
            {
                OriginX = wu0 * cx - wv * cy,
                OriginY = wu0 * cy + wv * cx,
                Advance = wu1 - wu0,
                Color = color,
                ColorRuns = colors?.ToArray(),
            });
            colors = null;
            if (lineText.Length > 0) { lineText.Append(' '); }
            lineText.Append(word);
            word.Clear();
            wu0 = double.MaxValue;
            wu1 = double.MinValue;
            wsize = 0;
        }

        foreach (int idx in order)
        {
            Item it = items[idx];
            if (it.Glyph < 0 || IsSpace(glyphs[it.Glyph].Text)) { FlushWord(); continue; }
            TextGlyph g = glyphs[it.Glyph];

            if (word.Length == 0)
            {
                font = g.Font;
                color = g.Color;
                wv = it.V;
            }
            else if (g.Color != (colors is { Count: > 0 } ? colors[^1].Item2 : color)
                  && (colors?.Count ?? 0) < 64)
            {
                (colors ??= new List<(int, uint)>()).Add((word.Length, g.Color));
            }
            AppendText(word, g.Text, expandLigatures);
            wu0 = Math.Min(wu0, it.U0);
            wu1 = Math.Max(wu1, it.U1);
            // The word's baseline is that of its largest glyph.
            if (it.Size > wsize) { wsize = it.Size; wv = it.V; }

            lu0 = Math.Min(lu0, it.U0);
            lu1 = Math.Max(lu1, it.U1);
            lsize = Math.Max(lsize, it.Size);
        }
        FlushWord();
        if (words.Count == 0) { return null; }

        (double x, double y, double w, double h) = Box(lu0, lu1, line.V, lsize, cx, cy);
        return new PdfTextLine(
            lineText.ToString(), words, x, y, w, h,
            angle == 0 ? 0 : 360 - angle, rtl);
    }

    /// <summary>Axis-aligned bounding box of a run given along the
    /// direction (<paramref name="cx"/>, <paramref name="cy"/>).</summary>
    private static (double X, double Y, double W, double H) Box(double u0, double u1,
                                                                 double v, double size,
                                                                 double cx, double cy)
    {
        // The box spans 0.8 of the size above the baseline and 0.2 below it. For a size of 10 at V
        // = 100, that is V 92 to 102.
        double top = v - 0.8 * size, bottom = v + 0.2 * size;
        double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
        foreach ((double u, double wv) in new[] { (u0, top), (u1, top), (u0, bottom), (u1, bottom) })
        {
            double x = u * cx - wv * cy;
            double y = u * cy + wv * cx;
            x0 = Math.Min(x0, x);
            y0 = Math.Min(y0, y);
            x1 = Math.Max(x1, x);
            y1 = Math.Max(y1, y);
        }
        return (x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>Appends text to the builder, expanding ligatures if asked and
    /// dropping soft hyphens and NUL characters.</summary>
    private static void AppendText(StringBuilder sb, string text, bool expandLigatures)
    {
        foreach (char c in text)
        {
            string? ligature = expandLigatures ? c switch
            {
                'ﬀ' => "ff", 'ﬁ' => "fi", 'ﬂ' => "fl",
                'ﬃ' => "ffi", 'ﬄ' => "ffl", 'ﬅ' => "ſt", 'ﬆ' => "st",
                _ => null,
            } : null;
            if (ligature != null) { sb.Append(ligature); continue; }
            // Soft hyphens and NUL characters are dropped, so they never show up in the text.
            if (c != '\u00AD' && c != 0) { sb.Append(c); }
        }
    }
    /// <summary>Reorders a line's items from visual to reading order with a
    /// simplified bidi resolution.</summary>
    private static int[] LogicalOrder(List<TextGlyph> glyphs, List<Item> visual,
                                       out bool rtl)
    {
        int n = visual.Count;
        var classes = new BidiClass[n];
        int rightToLeft = 0, leftToRight = 0;
        for (int i = 0; i < n; i++)
        {
            // Gap items count as whitespace.
            BidiClass c = visual[i].Glyph < 0 ? BidiClass.WS : ClassOf(glyphs[visual[i].Glyph].Text);
            classes[i] = c;
            if (c is BidiClass.R or BidiClass.AL) { rightToLeft++; }
            else if (c == BidiClass.L) { leftToRight++; }
        }
        rtl = rightToLeft > leftToRight;

        var order = new int[n];
        for (int i = 0; i < n; i++) { order[i] = i; }
        // A line without any right-to-left glyph keeps its visual order.
        if (rightToLeft == 0) { return order; }

        // 1 = left-to-right, 2 = right-to-left, 3 = number, 0 = neutral.
        var levels = new byte[n];
        var strong = new int[n];
        for (int i = 0; i < n; i++)
        {
            strong[i] = classes[i] switch
            {
                BidiClass.L => 1,
                BidiClass.R or BidiClass.AL => 2,
                BidiClass.EN or BidiClass.AN => 3,
                _ => 0,
            };
        }

        // The nearest non-neutral and the nearest directional item on each side.
        var lastBefore = new int[n];
        var numberBefore = new int[n];
        var lastAfter = new int[n];
        var numberAfter = new int[n];
        int last = 0, number = 0;
        for (int i = 0; i < n; i++)
        {
            lastBefore[i] = last;
            numberBefore[i] = number;
            if (strong[i] != 0) { last = strong[i]; }
            // number tracks only strong directions (1 or 2) and skips numbers, so a digit looks at
            // the text around it.
            if (strong[i] is 1 or 2) { number = strong[i]; }
        }
        last = 0;
        number = 0;
        for (int i = n - 1; i >= 0; i--)
        {
            lastAfter[i] = last;
            numberAfter[i] = number;
            if (strong[i] != 0) { last = strong[i]; }
            if (strong[i] is 1 or 2) { number = strong[i]; }
        }

        // Neutrals take the direction of their surroundings when both sides
        // agree, otherwise the line's; numbers stay numbers in right-to-left
        // context.
        for (int i = 0; i < n; i++)
        {
            int r = strong[i];
            if (r == 0)
            {
                int before = lastBefore[i], after = lastAfter[i];
                r = before == 1 && after == 1 ? 1
                    : before is 2 or 3 && after is 2 or 3 ? 2
                    : rtl ? 2 : 1;
            }
            else if (r == 3)
            {
                int before = numberBefore[i], after = numberAfter[i];
                // In a left-to-right line, a number with no RTL neighbour on either side is
                // treated as plain left-to-right text.
                r = rtl || before == 2 || after == 2 ? 3 : 1;
            }
            levels[i] = (byte)(r switch { 1 => rtl ? 2 : 0, 2 => 1, _ => 2 });
        }
        return Bidi.VisualOrder(levels);
    }

    /// <summary>The first strong bidi class in <paramref name="text"/>, else
    /// the first number class, else whitespace, else
    /// <paramref name="result"/>. A strong <paramref name="result"/> is
    /// returned as it is.</summary>
    private static BidiClass ClassOf(string text, BidiClass result = BidiClass.ON)
    {
        // Once the class is strong, later marks can't change it, so Append keeps the base letter's
        // direction.
        if (result is BidiClass.L or BidiClass.R or BidiClass.AL) { return result; }
        for (int i = 0; i < text.Length; i++)
        {
            int cp = char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
            // A surrogate pair counts as one code point, so the extra index is skipped.
            if (cp > 0xFFFF) { i++; }
            BidiClass c = UnicodeTables.Bidi(cp);
            if (c is BidiClass.L or BidiClass.R or BidiClass.AL) { return c; }
            if (c is BidiClass.EN or BidiClass.AN) { if (result == BidiClass.ON) { result = c; } }
            else if (c == BidiClass.WS && result == BidiClass.ON) { result = BidiClass.WS; }
        }
        return result;
    }

    /// <summary>
    /// Glyph texts with marks attached, copy-on-write: a glyph's text is
    /// rewritten only when a mark is attached to it.
    /// </summary>
    private sealed class MarkTargets
    {
        private readonly List<TextGlyph> _glyphs;
        private readonly StringBuilder?[] _text;
        private readonly BidiClass?[] _class;
        private readonly bool?[] _space;
        private int[]? _previous, _next;
        private readonly List<int> _pending = new();

        public MarkTargets(List<TextGlyph> glyphs)
        {
            _glyphs = glyphs;
            _text = new StringBuilder?[glyphs.Count];
            _class = new BidiClass?[glyphs.Count];
            _space = new bool?[glyphs.Count];
        }

        /// <summary>The nearest non-mark glyph before <paramref name="i"/>, or -1 if none.</summary>
        public int PreviousLetter(int i)
        {
            if (_previous == null) { FindLetters(); }
            return _previous![i];
        }

        /// <summary>The nearest non-mark glyph after <paramref name="i"/>, or the
        /// glyph count if none.</summary>
        public int NextLetter(int i)
        {
            if (_next == null) { FindLetters(); }
            return _next![i];
        }

        private void FindLetters()
        {
            int n = _glyphs.Count;
            var mark = new bool[n];
            for (int i = 0; i < n; i++) { mark[i] = IsMark(_glyphs[i].Text); }

            _previous = new int[n];
            _next = new int[n];
            for (int i = 0, last = -1; i < n; i++)
            {
                _previous[i] = last;
                if (!mark[i]) { last = i; }
            }
            for (int i = n - 1, last = n; i >= 0; i--)
            {
                _next[i] = last;
                if (!mark[i]) { last = i; }
            }
        }

        /// <summary>Bidi class of the glyph's text.</summary>
        /// <remarks>
        /// Cached; <see cref="Append"/> updates it when a mark is attached.
        /// </remarks>
        public BidiClass ClassOf(int i) => _class[i] ??= TextLayout.ClassOf(Text(i));

        public bool IsSpace(int i) => _space[i] ??= TextLayout.IsSpace(Text(i));

        /// <summary>Attaches a mark to a glyph's text and updates the cached
        /// bidi class and whitespace state.</summary>
        public void Append(int target, int mark)
        {
            string text = Text(mark);
            BidiClass cls = ClassOf(target);
            bool space = IsSpace(target);
            StringBuilder? sb = _text[target];
            if (sb == null)
            {
                _text[target] = sb = new StringBuilder(_glyphs[target].Text);
                _pending.Add(target);
            }
            sb.Append(text);
            // Passing the earlier class as the default means an attached mark only changes the
            // class when the base had no strong class.
            _class[target] = TextLayout.ClassOf(text, cls);
            _space[target] = space && TextLayout.IsSpace(text);

            // Modified glyphs are written back to _glyphs on Flush.
        }

        /// <summary>Writes the modified glyphs back to <see cref="TextGlyph"/>s.</summary>
        public void Flush()
        {
            foreach (int i in _pending)
            {
                TextGlyph g = _glyphs[i];
                // TextGlyph is treated as a value: it is copied, changed, and stored back into the
                // list.
                g.Text = _text[i]!.ToString();
                _glyphs[i] = g;
                _text[i] = null;
            }
            _pending.Clear();
        }

        private string Text(int i) => _text[i]?.ToString() ?? _glyphs[i].Text;
    }

    private struct Item
    {
        public int Glyph;
        // U0 along the cut direction, V orthogonal to it.
        public double U0, U1, V;
        public double Size;
    }

    #endregion
}
