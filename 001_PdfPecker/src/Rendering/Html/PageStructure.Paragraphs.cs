using System.Globalization;

namespace PdfPecker.Rendering.Html;

internal static partial class PageStructure
{
    /// <summary>The cells line up on a shared rail — left text, centred titles, or right-aligned
    /// numbers — and a clear majority of them agree.</summary>
    private static bool LinedUp(List<TableCell> cells)
    {
        // Length of the longest run of values that fit within 2.0 of each other. It sorts the list
        // in place and slides a window over it, e.g. 10, 11, 11.5, 14 gives 3.
        int Most(List<double> values)
        {
            values.Sort();
            var best = 0;
            var start = 0;
            for (var end = 0; end < values.Count; end++)
            {
                // The start only moves forward, so each value is visited at most twice.
                while (values[end] - values[start] > 2.0)
                {
                    start++;
                }
                best = Math.Max(best, end - start + 1);
            }
            return best;
        }

        var lefts = cells.Select(c => c.Lines.Min(l => l.X0)).ToList();
        var rights = cells.Select(c => c.Lines.Max(l => l.X1)).ToList();
        var middles = cells.Select(c => (c.Lines.Min(l => l.X0) + c.Lines.Max(l => l.X1)) / 2).ToList();
        // At least two cells, and at least 70% of them, must agree on one rail. For 5 cells that
        // is 4, since 3.5 is rounded up by the >= comparison.
        return Math.Max(Most(lefts), Math.Max(Most(rights), Most(middles))) >= Math.Max(2, 0.7 * cells.Count);
    }

    /// <summary>The cells start on an outer rail and an indented one close beside it, each
    /// holding at least two cells, and the first few rails cover nearly all of them.</summary>
    private static bool Indented(List<TableCell> cells)
    {
        var lefts = cells.Select(c => c.Lines.Min(l => l.X0)).OrderBy(x => x).ToList();
        var size = cells.Max(c => c.Lines.Max(l => l.Size));

        var bins = new List<(double X, int Votes)>();
        foreach (var x in lefts)
        {
            // Each value is compared with the first value of the current rail, not the last one
            // added, so a slow drift cannot stretch one rail past 2.0.
            if (bins.Count > 0 && x - bins[^1].X <= 2.0) bins[^1] = (bins[^1].X, bins[^1].Votes + 1);
            else bins.Add((x, 1));
        }

        // Count the votes of the first three rails, stopping at a wide jump between them.
        var covered = 0;
        for (var i = 0; i < bins.Count && i < 3; i++)
        {
            // The gap between rails is scaled by the largest text size among the cells.
            if (i > 0 && bins[i].X - bins[i - 1].X > SideGap * size)
            {
                break;
            }
            covered += bins[i].Votes;
        }

        // Both of the first two rails need two or more cells, so one odd indent cannot pass as an
        // indented column.
        return bins.Count >= 2 && bins[0].Votes >= 2 && bins[1].Votes >= 2 && covered >= TaggedCoverage * cells.Count;
    }

    /// <summary>A row that carries on the cells of the row above: fewer filled cells, a tight
    /// gap, the same left edges, and, unless the first column is empty, lines above that ran
    /// nearly the full width of their band.</summary>
    private static bool Continues(List<TableCell> cells, List<TableCell> previous, List<Band> bands, double gap, double size)
    {
        // The new row must have strictly fewer filled cells than the row above, and its gap to
        // that row must be under 0.6 of the text size.
        if (gap > 0.6 * size || cells.Count(c => c.Lines.Count > 0) >= previous.Count(c => c.Lines.Count > 0))
        {
            return false;
        }

        // When the row has no cell in the first column, the full-width test below is skipped.
        var overflow = !cells.Exists(c => c.Column == 0);
        foreach (var cell in cells)
        {
            // A matching cell must have the same column and the same span. A split or merged cell
            // breaks the continuation.
            var above = previous.Find(p => p.Column == cell.Column && p.ColumnSpan == cell.ColumnSpan);
            if (above is null || above.Lines.Count == 0)
            {
                return false;
            }
            // The new text must start within 2.0 of where the last line above started.
            if (Math.Abs(cell.Lines.Min(l => l.X0) - above.Lines[^1].X0) > 2.0)
            {
                return false;
            }
            var band = bands[cell.Column];
            // A short last line above ended its cell, so the row below starts something new.
            if (!overflow && above.Lines[^1].X1 - above.Lines[^1].X0 < CellGap * (band.X1 - band.X0))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Builds a page's flow elements: paragraphs, headings, bullets, and, when the
    /// page carries them, the tables drawn by its rules.</summary>
    public static List<FlowBlock> Build(PdfTextPage text, List<PageRule> rules, List<(double Cx, double Top, double Right, double Bottom)>? bullets, List<PageLink> links, CancellationToken cancellationToken)
    {
        var lines = Lines(text, links);
        if (bullets is { Count: > 0 })
        {
            AddBullets(lines, bullets);
        }
        var result = new List<FlowBlock>();
        if (lines.Count == 0)
        {
            return result;
        }
        var body = BodySize(lines);
        // Table detection is skipped on pages with too many lines or words. Such pages go straight
        // to paragraphs.
        var columns = lines.Count <= MaxLines && lines.Sum(l => l.Words.Count) <= MaxWords;
        if (columns && rules is not null)
        {
            var rulesCount = rules.Count;
            // A page with more than 10000 rules skips ruled tables altogether.
            if (rulesCount > 0 && rulesCount <= 10000)
            {
                FindRuledTables(lines, rules, body, result, cancellationToken);
            }
        }
        // Cancellation is checked again here because table search may take long.
        cancellationToken.ThrowIfCancellationRequested();
        result.AddRange(Flow(Remaining(lines), body, columns));
        Sort(result);
        return result;
    }

    private static void Sort(List<FlowBlock> blocks)
    {
        // Blocks are ordered top to bottom, and left to right on the same top.
        blocks.Sort((a, b) => a.Top != b.Top ? a.Top.CompareTo(b.Top) : a.Left.CompareTo(b.Left));
    }

    private static List<FlowLine> Lines(PdfTextPage text, List<PageLink> links)
    {
        var result = new List<FlowLine>(text.Lines.Count);
        foreach (var line in text.Lines)
        {
            var words = new List<FlowWord>(line.Words.Count);
            foreach (var w in line.Words)
            {
                var word = new FlowWord
                {
                    Text = w.Text,
                    X0 = w.X,
                    X1 = w.X + w.Width,
                    Top = w.Y,
                    Bottom = w.Y + w.Height,
                    Size = w.FontSize,
                    Bold = IsBold(w.FontName),
                    Italic = IsItalic(w.FontName),
                    Font = w.FontName,
                    Color = w.Color,
                    ColorRuns = w.ColorRuns,
                    Line = result.Count,
                    Order = words.Count
                };
                // The first link whose box contains the word's centre wins. Later links are not
                // checked.
                foreach (var link in links)
                {
                    if (word.CenterX >= link.X && word.CenterX <= link.X + link.Width &&
                        word.CenterY >= link.Y && word.CenterY <= link.Y + link.Height)
                    {
                        word.Href = link.Uri;
                        // A link with a URI never sets LinkPage. A link without one sets Href to
                        // null and records the target page.
                        if (link.Uri is not null)
                        {
                            break;
                        }
                        word.LinkPage = link.Page;
                        break;
                    }
                }
                words.Add(word);
            }
            // Leaders are dropped before letters are joined, so dot runs never count as
            // single-letter words.
            DropLeaders(words);
            // Right-to-left lines never have their spaced letters joined.
            if (!line.RightToLeft)
            {
                JoinSpacedLetters(words);
            }
            if (words.Count > 0)
            {
                result.Add(new FlowLine(words, result.Count, line.RightToLeft));
            }
        }
        return result;
    }

    /// <summary>Drops runs of leader dots between words and trims leader dots from the ends of words.</summary>
    private static void DropLeaders(List<FlowWord> words)
    {
        // The dots in a word of nothing but dots and spaces; -1 for any other word.
        static int Dots(string text)
        {
            var dots = 0;
            foreach (var c in text)
            {
                // An ellipsis character counts as three dots.
                if (c is '.' or '·' or '\u2026')
                {
                    dots += c == '\u2026' ? 3 : 1;
                }
                else if (c != ' ')
                {
                    return -1;
                }
            }
            return dots;
        }

        var i = 0;
        while (i < words.Count)
        {
            var end = i;
            var dots = 0;
            while (end < words.Count)
            {
                var count = Dots(words[end].Text);
                // A word of only spaces counts 0 and ends a run, just like ordinary text.
                if (count <= 0)
                {
                    break;
                }
                dots += count;
                end++;
            }
            // Fewer than four dots in total stay as text, so ". . ." is kept.
            if (end > i && dots >= 4)
            {
                if (i > 0)
                {
                    // Keep a space between the words the leader separated.
                    var right = words[end - 1].X1;
                    if (end < words.Count)
                    {
                        // The widened word stops 0.85 of a text size short of the next word, so
                        // that a space is still produced between them.
                        right = Math.Min(right, words[end].X0 - 0.85 * words[end].Size);
                    }
                    words[i - 1].X1 = Math.Max(words[i - 1].X1, right);
                }
                // The index is not advanced after a removal. The word that moved into slot i is
                // examined next.
                words.RemoveRange(i, end - i);
            }
            else
            {
                // This skips past a short dot run as a whole, or past one ordinary word.
                i = Math.Max(end, i + 1);
            }
        }

        // Trim leader dots (and stray spaces) from the ends of the remaining words.
        foreach (var word in words)
        {
            var end = word.Text.Length;
            var dots = 0;
            // Trailing spaces are stripped but not counted. Only dots count toward the four
            // needed.
            while (end > 0 && word.Text[end - 1] is ' ' or '.' or '·')
            {
                if (word.Text[end - 1] != ' ')
                {
                    dots++;
                }
                end--;
            }
            // The word is kept whole when its trimmed text would be empty.
            if (dots >= 4 && end > 0)
            {
                word.Text = word.Text[..end];
            }
        }

        // Order is renumbered to match list positions after removals.
        for (var j = 0; j < words.Count; j++)
        {
            words[j].Order = j;
        }
    }

    /// <summary>Rejoins words set one letter apart (letter-spaced titles): when most words are
    /// single letters and the typical gap is small, gaps not much wider than it close up.</summary>
    private static void JoinSpacedLetters(List<FlowWord> words)
    {
        // This needs at least five words, and at least 70% of them must be single letters.
        if (words.Count < 5 || words.Count(w => w.Text.Length == 1 && char.IsLetter(w.Text[0])) < 0.7 * words.Count)
        {
            return;
        }
        var gaps = new List<double>(words.Count - 1);
        for (var i = 1; i < words.Count; i++)
        {
            gaps.Add(words[i].X0 - words[i - 1].X1);
        }
        // Words that overlap by more than 1.0 are not a spaced title, so the line is left alone.
        if (gaps.Exists(g => g < -1.0))
        {
            return;
        }
        gaps.Sort();
        // For an even count this takes the upper middle gap.
        var typical = gaps[gaps.Count / 2];
        // A gap closes when it is within 1.6 times the typical gap and at least 1.0 above it. A
        // typical gap of 2 gives 3.2, and a typical gap of 0.5 gives 1.5.
        var threshold = Math.Max(1.6 * typical, typical + 1.0);
        if (typical > 0.5 * words[0].Size)
        {
            return;
        }
        // The loop walks right to left, so a merge only removes a word that has already been
        // visited. A merged word can then absorb its left neighbour too.
        for (var i = words.Count - 1; i > 0; i--)
        {
            var prev = words[i - 1];
            var word = words[i];
            if (word.X0 - prev.X1 > threshold)
            {
                continue;
            }
            prev.Text += word.Text;
            prev.X1 = word.X1;
            prev.Top = Math.Min(prev.Top, word.Top);
            prev.Bottom = Math.Max(prev.Bottom, word.Bottom);
            words.RemoveAt(i);
        }
        for (var i = 0; i < words.Count; i++)
        {
            words[i].Order = i;
        }
    }

    /// <summary>Gives lines the bullet drawn beside their indent back.</summary>
    private static void AddBullets(List<FlowLine> lines, List<(double Cx, double Top, double Right, double Bottom)> bullets)
    {
        // Keep the list centre-sorted: each line then searches only the bullets
        // near its own height instead of all of them.
        var sorted = bullets.OrderBy(b => (b.Bottom + b.Top) / 2).ToList();
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            // Lines are never added empty, so there is always a first word. This is the leftmost
            // word, not the first in reading order.
            var first = line.Words.MinBy(w => w.X0)!;
            var cy = (first.Top + first.Bottom) / 2;
            var half = (first.Bottom - first.Top) / 2;

            // First bullet whose centre reaches this line's band.
            int start = 0, end = sorted.Count;
            // This is a lower-bound search for the first bullet whose centre is not above the
            // line's band.
            while (start < end)
            {
                var mid = (start + end) / 2;
                if ((sorted[mid].Bottom + sorted[mid].Top) / 2 < cy - half)
                {
                    start = mid + 1;
                }
                else
                {
                    end = mid;
                }
            }

            for (var j = start; j < sorted.Count; j++)
            {
                var (cx, _, right, _) = sorted[j];
                // The list is sorted by centre, so every later bullet lies below the band.
                if ((sorted[j].Bottom + sorted[j].Top) / 2 > cy + half)
                {
                    break;
                }
                // Right minus centre is half the bullet's width.
                var gap = right - cx;
                // The bullet must sit left of the line, close to it, and be small.
                if (right > first.X0 || first.X0 - right > 2.0 * first.Size || gap > 0.6 * first.Size)
                {
                    continue;
                }

                var words = new List<FlowWord>(line.Words.Count + 1)
                {
                    new()
                    {
                        // The bullet gets Order -1 so it sorts ahead of the line's own words,
                        // which start at 0.
                        Text = "•",
                        X0 = cx,
                        X1 = right,
                        Top = first.Top,
                        Bottom = first.Bottom,
                        Size = first.Size,
                        Line = first.Line,
                        Order = -1
                    }
                };
                words.AddRange(line.Words);
                lines[i] = new FlowLine(words, line.Id, line.RightToLeft);
                // Only the first bullet that fits is taken. Bullets are not removed, so one bullet
                // may serve several lines.
                break;
            }
        }
    }

    private static bool IsBold(string font)
    {
        return font.Contains("Bold", StringComparison.OrdinalIgnoreCase) ||
               font.Contains("Black", StringComparison.OrdinalIgnoreCase) ||
               font.Contains("Heavy", StringComparison.OrdinalIgnoreCase) ||
               font.Contains("Semibold", StringComparison.OrdinalIgnoreCase) ||
               font.Contains("Demi", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsItalic(string font)
    {
        return font.Contains("Italic", StringComparison.OrdinalIgnoreCase) ||
               font.Contains("Oblique", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The most-used text size on the page, which is almost certainly body text.</summary>
    private static double BodySize(List<FlowLine> lines)
    {
        var counts = new Dictionary<double, int>();
        foreach (var line in lines)
        {
            foreach (var w in line.Words)
            {
                // Sizes are grouped to the nearest half point, e.g. 10.2 and 9.9 both count as 10.
                var size = Math.Round(w.Size * 2) / 2;
                // The count is weighted by characters, so long runs of body text outweigh short
                // large titles.
                counts[size] = counts.GetValueOrDefault(size) + w.Text.Length;
            }
        }
        var best = 0.0;
        var bestCount = -1;
        foreach (var (size, count) in counts)
        {
            // On a tie, the smaller size wins.
            if (count > bestCount || (count == bestCount && size < best))
            {
                best = size;
                bestCount = count;
            }
        }
        // The floor of 1 keeps later ratios against the body size finite.
        return Math.Max(best, 1);
    }

    private static List<FlowLine> Remaining(List<FlowLine> lines)
    {
        var result = new List<FlowLine>(lines.Count);
        foreach (var line in lines)
        {
            // Lines with no word used by a table are reused as they are.
            if (!line.Words.Exists(w => w.Used))
            {
                result.Add(line);
                continue;
            }
            var left = line.Words.FindAll(w => !w.Used);
            if (left.Count > 0)
            {
                result.Add(new FlowLine(left, line.Id, line.RightToLeft));
            }
        }
        return result;
    }

    /// <summary>Lays out the lines no ruled table took: aligned tables first when allowed,
    /// then paragraphs.</summary>
    private static List<FlowBlock> Flow(List<FlowLine> lines, double body, bool columns)
    {
        // The sort goes by top, then by left edge. Table search and paragraphs both rely on this
        // order.
        lines.Sort((a, b) => a.Top != b.Top ? a.Top.CompareTo(b.Top) : a.X0.CompareTo(b.X0));
        var result = new List<FlowBlock>();
        var rest = new List<FlowLine>();

        if (columns)
        {
            FindAlignedTables(lines, body, result, rest);
        }
        else
        {
            rest.AddRange(lines);
        }

        // The result is sorted again because tables and paragraphs were appended separately.
        result.AddRange(Paragraphs(rest, body));
        Sort(result);
        return result;
    }

    /// <summary>Group consecutive non-table lines into paragraphs, headings and list items.</summary>
    private static List<FlowBlock> Paragraphs(List<FlowLine> lines, double body)
    {
        var result = new List<FlowBlock>();
        if (lines.Count == 0)
        {
            return result;
        }
        lines.Sort((a, b) => a.Top != b.Top ? a.Top.CompareTo(b.Top) : a.X0.CompareTo(b.X0));
        var gap = TypicalGap(lines);

        TextBlock? current = null;
        FlowLine? previous = null;
        var firstLeft = 0.0;
        var right = 0.0;
        var reach = 0.0;

        foreach (var line in lines)
        {
            var marker = Marker(line, out var number);
            var heading = line.Size >= HeadingRatio * body;

            // A line joins the block when it continues it: no marker of its own, the same kind
            // and size, a tight gap and an overlapping span. A bold lead line takes only bold
            // lines after it, and a list item's lines wrap at the text after its marker.
            if (current is not null && previous is not null &&
                marker == TextKind.Paragraph && !Numbered(line) &&
                !(current.Lines.Count == 1 && (previous.Words.TrueForAll(w => w.Bold) && !(line.Words.TrueForAll(w => w.Bold)))) &&
                current.Kind == TextKind.Heading == heading &&
                Math.Abs(line.Size - previous.Size) <= 0.1 * Math.Max(line.Size, previous.Size) &&
                line.Top - previous.Bottom <= gap + 0.35 * Math.Min(line.Size, previous.Size) &&
                line.Top - previous.Bottom > -0.5 * line.Size &&
                line.X0 < reach && line.X1 > right &&
                (current.Kind is not (TextKind.Bullet or TextKind.Numbered) || line.X0 >= firstLeft - 1.0))
            {
                current.Lines.Add(line);
                var newRight = Math.Min(right, line.X0);
                reach = Math.Max(reach, line.X1);
                right = newRight;
                previous = line;
                continue;
            }

            var left = line.X0;
            reach = line.X1;
            right = left;
            current = new TextBlock
            {
                Kind = heading && marker == TextKind.Paragraph ? TextKind.Heading : marker,
                Number = number,
                Top = line.Top,
                Left = line.X0
            };
            if (current.Kind == TextKind.Heading)
            {
                current.Level = HeadingLevel(line.Size, body);
            }
            // A list item's wrapped lines line up with the text after its marker.
            firstLeft = line.Words.Count > 1 && marker != TextKind.Paragraph
                ? line.Words.OrderBy(w => w.X0).ElementAt(1).X0
                : line.X0;
            current.Lines.Add(line);
            result.Add(current);
            previous = line;
        }

        // A heading of more than four lines, or with fewer than two letters, is a paragraph.
        foreach (var block in result)
        {
            if (block is TextBlock { Kind: TextKind.Heading } text &&
                (text.Lines.Count > 4 || Letters(text) < 2))
            {
                text.Kind = TextKind.Paragraph;
            }
        }
        return result;
    }

    // Numbers, dingbats and references aren't letters: "123.4" must not masquerade as a heading.
    private static int Letters(TextBlock block)
    {
        var count = 0;
        foreach (var line in block.Lines)
        {
            foreach (var w in line.Words)
            {
                foreach (var c in w.Text)
                {
                    // Counting stops at two, the most the caller needs.
                    if (char.IsLetter(c) && ++count == 2)
                    {
                        return count;
                    }
                }
            }
        }
        return count;
    }

    private static int HeadingLevel(double size, double body)
    {
        var ratio = size / body;
        // With body text of 10, size 18 is level 1, 14 is level 2, and anything smaller is level
        // 3.
        return ratio >= 1.75 ? 1 : ratio >= 1.4 ? 2 : 3;
    }

    /// <summary>The gap between consecutive lines that all continue one paragraph.</summary>
    private static double TypicalGap(List<FlowLine> lines)
    {
        var gaps = new List<double>();
        for (var i = 1; i < lines.Count; i++)
        {
            var above = lines[i - 1];
            var below = lines[i];
            var gap = below.Top - above.Bottom;
            // Neighbouring lines within a paragraph share a size, sit close without
            // overlapping much, and share some horizontal span.
            if (Math.Abs(above.Size - below.Size) > 0.1 * above.Size || gap < -0.5 * above.Size ||
                gap > SideGap * above.Size || below.X0 >= above.X1 || below.X1 <= above.X0)
            {
                continue;
            }
            gaps.Add(gap);
        }
        if (gaps.Count == 0)
        {
            // With no usable pair, the gap falls back to 0.3 of the first line's size.
            return 0.3 * lines[0].Size;
        }
        gaps.Sort();
        // The lower quartile, so blank lines between paragraphs don't raise it.
        return gaps[gaps.Count / 4];
    }

    // A line opening with an outline number such as "1.2", "3.1.", "(a)" or "(iv)".
    private static bool Numbered(FlowLine line)
    {
        ReadOnlySpan<char> text = line.Words[0].Text;
        if (line.Words.Count < 2 || text.Length > 12)
        {
            return false;
        }
        // Inside parentheses, one letter or digit passes. Longer text passes only when it is made
        // of i, v and x in either case, up to four characters.
        if (text is [var open, .., var close] && text.Length >= 3 && open == '(' && close == ')')
        {
            var inner = text[1..^1];
            if (inner.Length > 4 || !char.IsLetterOrDigit(inner[0]))
            {
                return false;
            }
            if (inner.Length == 1)
            {
                return true;
            }
            foreach (var c in inner)
            {
                if (c is not ('I' or 'V' or 'X' or 'i' or 'v' or 'x'))
                {
                    return false;
                }
            }
            return true;
        }
        // The trailing period is part of the number, so strip it before reading the rest:
        // an unstripped "1." fails on the final dot and demotes bare numbered lists.
        if (text[^1] == '.')
        {
            text = text[..^1];
        }
        var periods = 0;
        var inNumber = true;
        // Digits and single dots must alternate. "1..2" and ".1" fail, and the text must end on a
        // digit.
        foreach (var c in text)
        {
            if (c == '.')
            {
                if (!inNumber)
                {
                    return false;
                }
                periods++;
                inNumber = false;
            }
            else if (char.IsAsciiDigit(c))
            {
                inNumber = true;
            }
            else
            {
                return false;
            }
        }
        // At least one inner dot is needed, e.g. "3.1." passes after its last dot is stripped.
        return periods >= 1 && inNumber;
    }

    private static bool IsBullet(string text)
    {
        return text.Length == 1 && text[0] switch
        {
            '•' or '◦' or '▪' or '‣' or '·' or '-' or '–' or '—' or '*' or '○' or '●' or '■' or '□' or '►' or '➢' or '✓' or '⁃' or '▫' => true,
            _ => false
        };
    }

    private static TextKind Marker(FlowLine line, out int number)
    {
        number = 0;
        var text = line.Words[0].Text;
        // A one-word line is never a list item, because it has no text after the marker.
        if (line.Words.Count < 2)
        {
            return TextKind.Paragraph;
        }
        if (IsBullet(text))
        {
            return TextKind.Bullet;
        }
        // Two to four characters: one to three digits, no leading zero, then ")" or ".".
        // NumberStyles.None admits digits only, so "-1." and "+1)" fail.
        if (text.Length is >= 2 and <= 4 && text[0] is not '0' && text[^1] is ')' or '.' &&
            int.TryParse(text.AsSpan(0, text.Length - 1), NumberStyles.None, CultureInfo.InvariantCulture, out number))
        {
            return TextKind.Numbered;
        }
        return TextKind.Paragraph;
    }
}
