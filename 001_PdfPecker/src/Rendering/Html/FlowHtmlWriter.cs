/*
 * Turns a page's flow blocks (text, tables, image rows and column groups) into HTML appended to a
 * StringBuilder. It works in two modes: without a FlowStyles it writes structural tags for the
 * fixed sheet from WriteStyles, and with one it asks that instance for a class for each set of CSS
 * declarations derived from page geometry. WritePage drives WriteBlocks, which gathers list items
 * into ul/ol elements and hands each block to WriteText, WriteTable or WriteImages. Text from
 * paragraphs and cells passes through WriteLines, which chooses spaces, line breaks and hyphen
 * joins, and then WriteWords, which merges words into runs of equal formatting. A text style
 * worked out per block or cell is passed down, so inner spans only state what differs from it.
 */
using System.Globalization;
using System.Text;
using PdfPecker.Text;

namespace PdfPecker.Rendering.Html;

internal static class FlowHtmlWriter
{
    /// <summary>
    /// The styled sheet leaves out the fixed font, text colour and cell borders of the plain sheet,
    /// because in styled mode the classes written per element supply them.
    /// </summary>
    public static void WriteStyles(StringBuilder sb, bool styled = false)
    {
        if (styled)
        {
            sb.Append("body{margin:0;padding:16px;line-height:1.3;background:#fff}\n");
            sb.Append(".pdf-page{margin:0 auto}\n");
            sb.Append(".pdf-page+.pdf-page{border-top:1px solid #ccc;margin-top:2em;padding-top:1em}\n");
            sb.Append("p,h1,h2,h3,h4,h5,h6,ul,ol{margin:.4em 0}\n");
            sb.Append("table{border-collapse:collapse;margin:.6em 0}\n");
            sb.Append("th,td{padding:.2em .4em;text-align:start;vertical-align:top}\n");
            sb.Append("img{max-width:100%;height:auto}\n");
            sb.Append(".pdf-columns{display:flex;flex-wrap:wrap;gap:0 2em}\n");
            sb.Append(".pdf-columns>div{flex:1 1 15em;min-width:0}\n");
            return;
        }

        sb.Append("body{max-width:60em;margin:0 auto;padding:16px;font-family:system-ui,sans-serif;line-height:1.45;color:#111;background:#fff}\n");
        sb.Append(".pdf-page+.pdf-page{border-top:1px solid #ccc;margin-top:2em}\n");
        sb.Append("table{border-collapse:collapse;margin:1em 0}\n");
        sb.Append("th,td{border:1px solid #bbb;padding:.2em .5em;text-align:start;vertical-align:top}\n");
        sb.Append("th{background:#f2f2f2}\n");
        sb.Append(".pdf-columns{display:flex;flex-wrap:wrap;gap:0 2em}\n");
        sb.Append(".pdf-columns>div{flex:1 1 15em;min-width:0}\n");
    }

    /// <summary>
    /// A pageNumber above zero becomes the section id "page-N", which is the target WriteWords
    /// builds for links into the document; zero or less writes no id.
    /// </summary>
    public static void WritePage(StringBuilder sb, int pageNumber, List<FlowBlock> blocks, Func<int, int> pageIds, FlowStyles? styles = null)
    {
        StringBuilder? style = null;
        // Blocks are rendered into a separate builder first, so every class they request already
        // exists when WriteStyleElement is called ahead of the section markup.
        if (styles is not null)
        {
            style = new StringBuilder();
            WriteBlocks(style, blocks, pageIds, styles);
        }

        // The section's own class comes from styles.Section() and is written after pdf-page in the
        // same class attribute.
        var footer = styles?.Class(styles.Section());
        styles?.WriteStyleElement(sb);
        sb.Append("<section class=\"pdf-page");
        if (footer is not null) sb.Append(' ').Append(footer);
        sb.Append('"');
        if (pageNumber > 0)
            sb.Append(" id=\"page-").Append(pageNumber.ToString(CultureInfo.InvariantCulture)).Append('"');
        sb.Append(">\n");
        if (style is not null) sb.Append(style); else WriteBlocks(sb, blocks, pageIds, null);
        sb.Append("</section>\n");
    }

    private static void WriteBlocks(StringBuilder sb, List<FlowBlock> blocks, Func<int, int> pageIds, FlowStyles? styles)
    {
        // openList and openListType hold the list element now open and its type attribute, so
        // consecutive items of the same kind share one list.
        string? openList = null;
        string? openListType = null;
        for (var b = 0; b < blocks.Count; b++)
        {
            var block = blocks[b];
            TextBlock? firstRun = block is TextBlock { Kind: TextKind.Bullet } ? null : block as TextBlock;
            var wanted = block is TextBlock { Kind: TextKind.Bullet } ? "ul" : block is TextBlock { Kind: TextKind.Numbered } ? "ol" : null;
            // A type is taken only for ordered lists and only for the four letters shown; any
            // other ListType leaves the attribute off.
            var listType = wanted == "ol" && firstRun?.ListType is "a" or "A" or "i" or "I" ? firstRun.ListType : null;
            // Example: Bullet, Bullet, then Numbered with ListType "a" writes a ul with two items,
            // closes it and opens <ol type="a">. A paragraph, table, image or group has wanted
            // null and so closes any open list. NewList forces a fresh list even when kind and
            // type match.
            if (openList is not null && (openList != wanted || openListType != listType || block is TextBlock { NewList: true }))
            {
                sb.Append("</").Append(openList).Append(">\n");
                openList = null;
            }
            if (wanted is not null && openList is null)
            {
                sb.Append('<').Append(wanted);
                if (listType is not null) sb.Append(" type=\"").Append(listType).Append('"');
                sb.Append(">\n");
                openList = wanted;
                openListType = listType;
            }
            switch (block)
            {
                case TextBlock text:
                    WriteText(sb, text, pageIds, styles);
                    break;
                case TableBlock table:
                    WriteTable(sb, table, pageIds, styles);
                    break;
                case ImageBlock image:
                {
                    // Images right after it on the same band are written as one row.
                    var row = new List<ImageBlock> { image };
                    // Each candidate is compared with the first image of the row, not the previous
                    // one, within 4 units. Advancing b here keeps the merged images from being
                    // visited again.
                    while (b + 1 < blocks.Count && blocks[b + 1] is ImageBlock next
                        && Math.Abs(next.Y0 - image.Y0) < 4)
                    {
                        row.Add(next);
                        b++;
                    }
                    // Sorting by X0 writes the pictures left to right and lets WriteImages take
                    // row[0] and row[^1] as the row's outer edges.
                    row.Sort(static (a, b) => a.X0.CompareTo(b.X0));
                    WriteImages(sb, row, styles);
                    break;
                }
                case GroupBlock group:
                    // Each part is written by a recursive call with its own list state, so a list
                    // inside a column is closed at the end of that column.
                    sb.Append("<div class=\"pdf-columns\">\n");
                    foreach (var part in group.Parts)
                    {
                        sb.Append("<div>\n");
                        WriteBlocks(sb, part, pageIds, styles);
                        sb.Append("</div>\n");
                    }
                    sb.Append("</div>\n");
                    break;
            }
        }
        // A list still open after the last block is closed here, so the section never ends inside
        // a list.
        if (openList is not null)
            sb.Append("</").Append(openList).Append(">\n");
    }

    private static void WriteText(StringBuilder sb, TextBlock block, Func<int, int> pageIds, FlowStyles? styles)
    {
        // The heading level is used as it stands, so Level 2 gives h2.
        var tag = block.Kind switch
        {
            TextKind.Heading => "h" + block.Level.ToString(CultureInfo.InvariantCulture),
            TextKind.Bullet or TextKind.Numbered => "li",
            _ => "p",
        };
        // Lines that start at different places but end at the same right edge are right-aligned.
        var justified = block.Lines.Count >= 2
            && block.Lines.Max(l => l.X0) - block.Lines.Min(l => l.X0) > 4
            && block.Lines.Max(l => l.X1) - block.Lines.Min(l => l.X1) <= 2;
        // Lines that start at different places but share a midpoint are centred.
        var firstIndented = block.Lines.Count >= 2
            && block.Lines.Max(l => l.X0) - block.Lines.Min(l => l.X0) > 4
            && block.Lines.Max(l => l.X0 + l.X1) - block.Lines.Min(l => l.X0 + l.X1) <= 4;
        // In this method justified means right-aligned and firstIndented means centred. Lines
        // starting at 72 and 110 and ending at 500 and 501 have a start spread of 38 (above 4) and
        // an end spread of 1 (within 2), so they are right-aligned. Where both tests hold,
        // text-align:right wins below.
        TextStyle? around = null;
        sb.Append('<').Append(tag);
        if (styles is not null)
        {
            var declarations = new StringBuilder();
            // around becomes the block's usual text style, and WriteLines later writes words that
            // match it without a span.
            around = TextDeclarations(declarations, styles, block.Lines, styles.Base, block.Kind == TextKind.Heading);
            // left and right are the outer edges of all lines. With a column from 72 to 540
            // (middle 306), a lone line from 400 to 536 starts past the middle and ends 4 short of
            // the margin, so it becomes right-aligned.
            var left = block.Lines.Min(l => l.X0);
            var right = block.Lines.Max(l => l.X1);
            // A single line in the right half that ends at the right margin is right-aligned.
            if (!justified && !firstIndented && block.Lines.Count == 1
                && left > (styles.Left + styles.Right) / 2 && styles.Right - right < 6)
                justified = true;
            // A single indented line centred on the column is centred.
            if (!justified && !firstIndented && block.Lines.Count == 1
                && left - styles.Left > 24 && Math.Abs((left + right) / 2 - (styles.Left + styles.Right) / 2) < 6)
                firstIndented = true;
            var top = block.Lines.Min(l => l.Top);
            var bottom = block.Lines.Max(l => l.Bottom);
            // When styles reports a fill behind the block's box, the block takes the fill's
            // colour, plus padding that reproduces the space between the fill's edges and the
            // text.
            if (styles.Background(left, top, right, bottom) is { } fill)
            {
                declarations.Append("background:").Append(FlowStyles.Hex(fill.Color)).Append(';');
                // A fill much narrower than the column hugs its text rather than spanning the width.
                var narrow = fill.X1 - fill.X0 < (styles.Right - styles.Left) * 0.7;
                // start is the fill's inset to the left of the text. A fill spanning the column
                // repeats that inset on the right, while a narrow one keeps its own right gap.
                // With a 468-wide column, a fill counts as narrow below 327.6.
                var start = Math.Max(0, left - fill.X0);
                var end = narrow ? Math.Max(0, fill.X1 - right) : start;
                // A single line takes the fill's height as its line-height and gets horizontal
                // padding only; several lines get top and bottom padding from the fill's edges
                // instead.
                if (block.Lines.Count == 1)
                    declarations.Append("line-height:").Append(FlowStyles.Pt(fill.Y1 - fill.Y0))
                        .Append(";padding:0 ").Append(FlowStyles.Pt(end)).Append(" 0 ").Append(FlowStyles.Pt(start)).Append(';');
                else
                    declarations.Append("padding:").Append(FlowStyles.Pt(Math.Max(0, top - fill.Y0))).Append(' ')
                        .Append(FlowStyles.Pt(end)).Append(' ').Append(FlowStyles.Pt(Math.Max(0, fill.Y1 - bottom))).Append(' ')
                        .Append(FlowStyles.Pt(start)).Append(';');
                // A radius below 1 writes no border-radius.
                if (fill.Radius >= 1) declarations.Append("border-radius:").Append(FlowStyles.Pt(fill.Radius)).Append(';');
                if (narrow)
                {
                    declarations.Append("width:fit-content;");
                    // A narrow fill that starts past the column middle is pushed to the right with
                    // margin-left:auto.
                    if (fill.X0 > (styles.Left + styles.Right) / 2) declarations.Append("margin-left:auto;");
                    // The fill's own position decides the placement instead of the text alignment.
                    justified = firstIndented = false;
                }
            }
            if (justified) declarations.Append("text-align:right;");
            else if (firstIndented) declarations.Append("text-align:center;");
            // A rule drawn just above the first line becomes the block's top border.
            if (styles.Border(true, (top, top - 2.2 * block.Lines[0].Size, top - 0.1 * block.Lines[0].Size),
                              block.Lines.Min(l => l.X0), block.Lines.Max(l => l.X1)) is { } rule)
                declarations.Append("border-top:").Append(FlowStyles.BorderValue(rule))
                    .Append(";padding-top:").Append(FlowStyles.Pt(Math.Max(0, top - rule.Position))).Append(';');
            // With no declarations the element gets no class attribute at all.
            if (declarations.Length > 0)
                sb.Append(" class=\"").Append(styles.Class(declarations.ToString())).Append('"');
        }
        // The value attribute makes each item show block.Number, even where the list was closed
        // and reopened. The dir test below needs strictly more than half: 2 right-to-left lines of
        // 4 leave it off, 3 of 5 set it.
        if (block.Kind == TextKind.Numbered)
            sb.Append(" value=\"").Append(block.Number.ToString(CultureInfo.InvariantCulture)).Append('"');
        // A block whose lines are mostly right-to-left is written right-to-left.
        if (block.Lines.Count(l => l.RightToLeft) * 2 > block.Lines.Count) sb.Append(" dir=\"rtl\"");
        sb.Append('>');
        // List markers counted in MarkerWords are skipped from the first line, so the li does not
        // repeat the bullet or number the browser draws.
        var marked = block.Kind is TextKind.Bullet or TextKind.Numbered ? block.MarkerWords : 0;
        // Right-aligned and centred lines never count as ending short of the margin.
        WriteLines(sb, block.Lines,
            block.Lines.Count >= 2 && (justified || firstIndented) ? double.MaxValue : block.Lines.Max(l => l.X1),
            marked, block.Kind != TextKind.Heading,
            false, pageIds, styles, around);
        sb.Append("</").Append(tag).Append(">\n");
    }

    private static void WriteTable(StringBuilder sb, TableBlock table, Func<int, int> pageIds, FlowStyles? styles)
    {
        TableGrid? grid = null;
        TextStyle? around = null;
        sb.Append("<table");
        if (styles is not null)
        {
            // grid.X holds column edges, with X[0] the table's start and X[^1] its end.
            grid = FlowStyles.Grid(table);
            var declarations = new StringBuilder();
            around = TextDeclarations(declarations, styles,
                table.Cells.SelectMany(c => c.Lines).ToList(), styles.Base, false);
            // The table's width as a whole percentage of the text column.
            var columns = grid.X[^1].Left - grid.X[0].Left;
            // Example: a table spanning 234 of a 468-wide column gets width:50%. The value is
            // capped at 100 and written only when both widths are positive.
            var width = styles.Right - styles.Left;
            if (width > 0 && columns > 0)
                declarations.Append("width:").Append(HtmlPageWriter.Number(Math.Min(100, Math.Round(columns / width * 100)))).Append("%;");
            // A table starting in the right half is pushed to the right margin.
            if (grid.X[0].Left > (styles.Left + styles.Right) / 2 - 1)
                declarations.Append("margin-left:auto;");
            sb.Append(" class=\"").Append(styles.Class(declarations.ToString())).Append('"');
        }
        if (table.RightToLeft) sb.Append(" dir=\"rtl\"");
        sb.Append(">\n");
        // A colgroup is written only in styled mode and only for more than one column.
        if (styles is not null && grid is not null && table.Columns > 1)
        {
            // A right-to-left table's columns are listed from the other side.
            var columns = grid.X[^1].Left - grid.X[0].Left;
            sb.Append("<colgroup>");
            for (var c = 0; c < table.Columns; c++)
            {
                // For a right-to-left table of 3 columns, c = 0 takes grid column 2, because the
                // browser places the first col at the right.
                var source = table.RightToLeft ? table.Columns - 1 - c : c;
                // Example: edges 72 and 147 in a table 300 wide give a share of 25, rounded to one
                // decimal.
                var share = columns > 0 ? (grid.X[source + 1].Left - grid.X[source].Left) / columns * 100 : 0;
                sb.Append("<col class=\"").Append(styles.Class("width:" +
                    HtmlPageWriter.Number(Math.Round(share, 1)) + "%;")).Append("\">");
            }
            sb.Append("</colgroup>\n");
        }
        // cells maps (row, slot where the row loop meets the cell first) to the cell; covered
        // records every slot a cell spans.
        var cells = new Dictionary<(int, int), TableCell>();
        var covered = new HashSet<(int, int)>();
        foreach (var cell in table.Cells)
        {
            // In right-to-left tables the key is the rightmost spanned column. A cell at Column 1
            // spanning 2 in a 4-column table is keyed at slot 2, which the reversed loop (3, 2, 1,
            // 0) reaches before slot 1. Cells sharing a key keep the last one.
            cells[(cell.Row, table.RightToLeft ? cell.Column + cell.ColumnSpan - 1 : cell.Column)] = cell;
            // Covered slots include the rows below a row span, so those positions emit nothing and
            // the spanning cell fills them.
            for (var r = cell.Row; r < cell.Row + cell.RowSpan; r++)
            for (var c = cell.Column; c < cell.Column + cell.ColumnSpan; c++)
                covered.Add((r, c));
        }
        for (var row = 0; row < table.Rows; row++)
        {
            var header = row < table.HeaderRows;
            // tbody opens at row HeaderRows, which is row 0 when there are no header rows.
            if (row == 0 && header) sb.Append("<thead>\n");
            else if (row == table.HeaderRows) sb.Append("<tbody>\n");
            sb.Append("<tr>");
            var tag = header ? "th" : "td";
            for (var column = 0; column < table.Columns; column++)
            {
                // For right-to-left tables, slot runs from the last column back to the first,
                // matching the keys stored above.
                var slot = table.RightToLeft ? table.Columns - 1 - column : column;
                if (cells.TryGetValue((row, slot), out var cell))
                {
                    sb.Append('<').Append(tag);
                    if (cell.RowSpan > 1) sb.Append(" rowspan=\"").Append(cell.RowSpan.ToString(CultureInfo.InvariantCulture)).Append('"');
                    if (cell.ColumnSpan > 1) sb.Append(" colspan=\"").Append(cell.ColumnSpan.ToString(CultureInfo.InvariantCulture)).Append('"');
                    // Without styles, around is null, so cell words are written with no style
                    // comparison.
                    TextStyle? inherited = around;
                    if (styles is not null)
                        inherited = WriteCellClass(sb, styles, grid!, table, cell, header, around!.Value);
                    sb.Append('>');
                    // Each picture in the cell is written in its own div, ahead of the cell's
                    // text.
                    if (cell.Images is not null)
                        foreach (var picture in cell.Images)
                            WriteImages(sb, [picture], styles, inCell: true);
                    if (cell.Lines.Count > 0)
                    {
                        // The lines' indent within the cell narrows the width they may fill.
                        var shift = Math.Max(0, cell.Lines.Min(l => l.X0) - cell.X0);
                        // Example: a cell from 100 to 200 whose lines start at 110 gets a limit of
                        // 190, unless a line already reaches further right. Header cells pass bold
                        // false, so no b tags are added inside th.
                        WriteLines(sb, cell.Lines, Math.Max(cell.X1 - shift, cell.Lines.Max(l => l.X1)), 0, !header, true, pageIds, styles, inherited);
                    }
                    sb.Append("</").Append(tag).Append('>');
                }
                else if (!covered.Contains((row, slot)))
                {
                    // A slot that neither starts a cell nor is covered by a span gets an empty
                    // cell, so the row keeps its column count. In styled mode a placeholder cell
                    // at that slot still gets fill and borders.
                    sb.Append('<').Append(tag);
                    if (styles is not null)
                        WriteCellClass(sb, styles, grid!, table, new TableCell { Row = row, Column = slot }, header, around!.Value);
                    sb.Append("></").Append(tag).Append('>');
                }
            }
            sb.Append("</tr>\n");
            // thead closes after the last header row, so tbody then opens at the next row.
            if (header && row == table.HeaderRows - 1) sb.Append("</thead>\n");
        }
        if (table.Rows > table.HeaderRows) sb.Append("</tbody>\n");
        sb.Append("</table>\n");
    }

    /// Writes a cell's class: its text style, fill, the rules on its sides and its alignment
    /// within the grid slot it spans. Returns the text style its words are written against.
    private static TextStyle WriteCellClass(StringBuilder sb, FlowStyles styles, TableGrid grid, TableBlock table,
        TableCell cell, bool header, TextStyle around)
    {
        // to and below are the grid edge indices just past the cell, clamped so a span running
        // past the table uses the last edge. Column 2 with span 2 in a 3-column table gives to =
        // 3.
        var to = Math.Min(table.Columns, cell.Column + cell.ColumnSpan);
        var below = Math.Min(table.Rows, cell.Row + cell.RowSpan);
        var left = grid.X[cell.Column].Left;
        var right = grid.X[to].Left;
        var top = grid.Y[cell.Row].Left;
        var bottom = grid.Y[below].Left;
        var declarations = new StringBuilder();
        // A cell without lines writes no text declarations and keeps the surrounding style.
        var inside = cell.Lines.Count > 0
            ? TextDeclarations(declarations, styles, cell.Lines, around, header)
            : around;
        // The slot's fill, or failing that one behind the cell's text.
        var fill = styles.Background(left, top, right, bottom);
        // Only when the whole slot has no fill is the box around the cell's text tried.
        if (fill is null && cell.Lines.Count > 0)
            fill = styles.Background(cell.Lines.Min(l => l.X0), cell.Lines.Min(l => l.Top),
                                     cell.Lines.Max(l => l.X1), cell.Lines.Max(l => l.Bottom));
        if (fill is { } shade)
            declarations.Append("background:").Append(FlowStyles.Hex(shade.Color)).Append(';');
        // A side gets a border where the page draws a rule along it.
        static void Layer(string property, bool horizontal, (double, double, double) at, double from, double to, ref (FlowStyles styles, StringBuilder d) a)
        {
            // Layer is a static local function and cannot capture locals, so styles and the
            // builder reach it through a ref tuple.
            if (a.styles.Border(horizontal, at, from, to) is { } rule)
                a.d.Append(property).Append(':').Append(FlowStyles.BorderValue(rule)).Append(';');
        }
        (FlowStyles styles, StringBuilder d) argument = (styles, declarations);
        // Horizontal rules are looked up at the cell's top edge and at the edge below its last
        // spanned row, between the slot's left and right edges.
        Layer("border-top", true, grid.Y[cell.Row], left, right, ref argument);
        Layer("border-bottom", true, grid.Y[below], left, right, ref argument);
        // In right-to-left tables the CSS side names are swapped for the rules found at the two
        // vertical edges.
        Layer(table.RightToLeft ? "border-right" : "border-left", false, grid.X[cell.Column], top, bottom, ref argument);
        Layer(table.RightToLeft ? "border-left" : "border-right", false, grid.X[to], top, bottom, ref argument);
        // Text set in from the slot's left by about as much as from its right is centred; text
        // whose lines end together close to the right edge is right-aligned.
        if (cell.Lines.Count > 0)
        {
            // Example: a slot from 100 to 200 with text from 130 to 168 gives before 30 and after
            // 32, so the text is centred. Text from 150 to 196 with lines ending together gives
            // before 50 and after 4, so it is right-aligned.
            var before = cell.Lines.Min(l => l.X0) - left;
            var after = right - cell.Lines.Max(l => l.X1);
            var justified = cell.Lines.Max(l => l.X1) - cell.Lines.Min(l => l.X1) <= 2;
            if (before > 4 && Math.Abs(before - after) <= 3) declarations.Append("text-align:center;");
            else if (before > 4 && justified && after < before / 2 && !table.RightToLeft) declarations.Append("text-align:right;");
        }
        if (declarations.Length > 0)
            sb.Append(" class=\"").Append(styles.Class(declarations.ToString())).Append('"');
        // The cell's usual style is returned, so the words inside get spans only where they differ
        // from it.
        return inside;
    }

    /// Writes the declarations for a block's usual text style against the surrounding one and
    /// returns that style.
    private static TextStyle TextDeclarations(StringBuilder d, FlowStyles styles, List<FlowLine> lines,
        TextStyle around, bool boldByDefault)
    {
        // All words of all lines are pooled to find the usual style.
        var words = lines.SelectMany(l => l.Words).ToList();
        // When Usual finds none, the surrounding style is used and no declarations differ.
        var inside = FlowStyles.Usual(words) ?? around;
        // Light text with no fill behind it would vanish on the white page, so it takes the surrounding colour.
        if (FlowStyles.Light(inside.Color)
            && styles.Background(lines.Min(l => l.X0), lines.Min(l => l.Top), lines.Max(l => l.X1), lines.Max(l => l.Bottom)) is null)
            inside = inside with { Color = around.Color };
        // The bold test below counts strictly under half: 3 bold words of 7 give 6 < 7, so
        // font-weight:normal is added.
        FlowStyles.Text(d, inside, around);
        // A mostly regular-weight block in an element that is bold by default says so.
        if (boldByDefault && words.Count(w => w.Bold) * 2 < words.Count) d.Append("font-weight:normal;");
        return inside;
    }

    /// Writes a row of images as one paragraph, or inside a table cell as one division.
    private static void WriteImages(StringBuilder sb, List<ImageBlock> row, FlowStyles? styles, bool inCell = false)
    {
        // Where the visible part lies within the drawn picture, as an object position.
        string Percent(double offset, double room)
            => !(room <= 1) ? Math.Round(Math.Clamp(offset / room * 100, 0, 100)).ToString(CultureInfo.InvariantCulture) + '%' : "50%";

        // Inside a cell the row is a plain div with no alignment class; elsewhere it is a
        // paragraph that may take one.
        sb.Append(inCell ? "<div>" : "<p");
        if (styles is not null && !inCell)
        {
            var left = row[0].X0;
            var right = row[^1].X1;
            var page = (styles.Left + styles.Right) / 2;
            // With the column middle at 306, a row starting at 320 is right-aligned. A row whose
            // midpoint lies within 6 of the middle and which is indented more than 24 is centred.
            // A nested first image skips both tests.
            if (!row[0].Nested && left > page)
                sb.Append(" class=\"").Append(styles.Class("text-align:right;")).Append('"');
            else if (!row[0].Nested && Math.Abs((left + right) / 2 - page) < 6 && left - styles.Left > 24)
                sb.Append(" class=\"").Append(styles.Class("text-align:center;")).Append('"');
        }
        if (!inCell) sb.Append('>');
        for (var i = 0; i < row.Count; i++)
        {
            var image = row[i];
            // Without styles, pictures are separated by a space; in styled mode margin-right
            // reproduces the gap instead.
            if (i > 0 && styles is null) sb.Append(' ');
            sb.Append("<img ");
            // Without styles, the picture is sized to its printed width in CSS pixels.
            if (styles is null)
            {
                // Points are converted at 4/3 CSS pixels each, so 72 points give 96, with a floor
                // of 1.
                var height = Math.Max(1, (int)Math.Round((image.X1 - image.X0) * 4.0 / 3.0));
                sb.Append("alt=\"\" width=\"").Append(height.ToString(CultureInfo.InvariantCulture)).Append('"');
            }
            else
            {
                var style = new StringBuilder("width:").Append(FlowStyles.Pt(image.X1 - image.X0)).Append(';');
                // A picture drawn more than a point larger than its visible part is cropped to that part.
                var room = image.Drawn.Right - image.Drawn.Left;
                var drop = image.Drawn.Bottom - image.Drawn.Top;
                var used = image.X1 - image.X0;
                var deep = image.Y1 - image.Y0;
                // Example: drawn 0 to 200 wide with the visible part 50 to 150 gives room 200,
                // used 100 and an offset of 50 in 100 spare, so 50%. Percent returns 50% when the
                // spare room is 1 or less, or is not a number.
                if (room - used > 1 || drop - deep > 1)
                    style.Append("aspect-ratio:").Append(HtmlPageWriter.Number(Math.Round(used / deep, 3)))
                         .Append(";object-fit:cover;object-position:")
                         .Append(Percent(image.X0 - image.Drawn.Left, room - used)).Append(' ')
                         .Append(Percent(image.Y0 - image.Drawn.Top, drop - deep)).Append(';');
                // The gap to the next picture in the row is kept as it was on the page.
                if (i + 1 < row.Count)
                    style.Append("margin-right:").Append(FlowStyles.Pt(Math.Max(0, row[i + 1].X0 - image.X1))).Append(';');
                sb.Append("class=\"").Append(styles.Class(style.ToString()))
                  .Append("\" alt=\"\"");
            }
            // The picture bytes are embedded as a base64 data URI, so the HTML needs no separate
            // files.
            sb.Append(" src=\"data:").Append(image.MediaType).Append(";base64,")
              .Append(Convert.ToBase64String(image.Data)).Append("\">");
        }
        sb.Append(inCell ? "</div>" : "</p>\n");
    }

    private static void WriteLines(StringBuilder sb, List<FlowLine> lines, double right,
        int skip, bool bold, bool cell, Func<int, int> pageIds,
        FlowStyles? styles = null, TextStyle? around = null)
    {
        // Each word is paired with the separator written before it: empty for the first word, then
        // a space, "<br>", or empty after a hyphen.
        var words = new List<(FlowWord Word, string Sep)>();
        FlowLine? previous = null;
        foreach (var line in lines)
        {
            // skip applies only to the first line, where the list marker words sit.
            var start = previous is null ? skip : 0;
            // If the marker words fill the whole first line, that line is dropped and the next
            // line's first word starts the text with no separator.
            if (start >= line.Words.Count) { previous ??= line; continue; }
            for (var w = start; w < line.Words.Count; w++)
            {
                var sep = words.Count == 0 ? "" : " ";
                // Example: right 500, previous line ending at 400, next word 50 wide at size 10:
                // 400 + 3 + 50 = 453 < 499, so the break is kept. With right at double.MaxValue
                // the test holds for every left-to-right line. A hyphen join keeps the hyphen and
                // only drops the space.
                if (w == start && previous is not null && words.Count > 0)
                {
                    var word = line.Words[w];
                    // A line break is kept where the previous line ended short of the margin with
                    // room for this word, or, in a cell, where the next line starts with a
                    // non-lowercase letter; a word hyphenated across the lines is joined again.
                    if (!line.RightToLeft && previous.X1 + 0.3 * word.Size + (word.X1 - word.X0) < right - 1 ||
                        cell && word.Text.Length > 0 && !char.IsLower(word.Text[0]) && !Hyphenated(words[^1].Word.Text, "a"))
                        sep = "<br>";
                    else if (Hyphenated(words[^1].Word.Text, word.Text))
                        sep = "";
                }
                words.Add((line.Words[w], sep));
            }
            previous = line;
        }
        // Line decisions are finished before anything is written, so runs in WriteWords can span
        // line breaks.
        WriteWords(sb, words, bold, pageIds, styles, around);
    }

    /// Whether a word ending in a hyphen after a letter continues with a next word that starts
    /// in lower case.
    private static bool Hyphenated(string end, string next)
    {
        // Example: "co-" before "operate" is a join; "A-" is too short and "re-" before "Paris"
        // fails the lowercase test.
        var dashed = end.Length >= 3 && end[^1] is '-' or '\u2010';
        return dashed && char.IsLetter(end[^2]) && next.Length > 0 && char.IsLower(next[0]);
    }

    private static void WriteWords(StringBuilder sb, List<(FlowWord Word, string Sep)> words, bool bold,
        Func<int, int> pageIds, FlowStyles? styles, TextStyle? around)
    {
        // Consecutive words are merged into runs, and each run is wrapped once in its link, span,
        // b and i elements.
        var next = 0;
        for (var w = 0; w < words.Count; w = next)
        {
            var bolded = bold && words[w].Word.Bold;
            // Without styles run is null, so runs split only on bold, italic and link changes.
            TextStyle? run = styles is null ? null : TextStyle.Of(words[w].Word);
            // Light text on a dark-text background takes the surrounding colour.
            if (run is { } write && around is { } ambient && FlowStyles.Light(write.Color) && !FlowStyles.Light(ambient.Color))
                run = write with { Color = ambient.Color };
            next = w + 1;
            while (next < words.Count
                && (bold && words[next].Word.Bold) == bolded
                && words[next].Word.Italic == words[w].Word.Italic
                && words[next].Word.Href == words[w].Word.Href
                && words[next].Word.LinkPage == words[w].Word.LinkPage
                && (run is null || Same(TextStyle.Of(words[next].Word), run.Value)))
                next++;
            // The run's separator is written before its opening tags, so a space or "<br>" stays
            // outside the run's elements; it is appended without escaping.
            sb.Append(words[w].Sep);
            var href = words[w].Word.Href;
            if (href is null && words[w].Word.LinkPage >= 0)
            {
                // A link into the document points at the target page's section, where it is written.
                var id = pageIds(words[w].Word.LinkPage);
                // pageIds returns the section id for a page index; a result of zero or less writes
                // no link.
                if (id > 0) href = "#page-" + id.ToString(CultureInfo.InvariantCulture);
            }
            if (href is not null)
            {
                sb.Append("<a href=\"");
                HtmlPageWriter.AppendEscaped(sb, href, true);
                sb.Append("\">");
            }
            string? span = null;
            // A span is written only when the run's style differs from the one it inherits.
            if (run is { } style && around is { } inherited && style != inherited)
            {
                var declarations = new StringBuilder();
                FlowStyles.Text(declarations, style, inherited);
                span = styles!.Class(declarations.ToString());
                sb.Append("<span class=\"").Append(span).Append("\">");
            }
            // Elements open in the order a, span, b, i and close in reverse, so they nest
            // properly.
            if (bolded) sb.Append("<b>");
            if (words[w].Word.Italic) sb.Append("<i>");
            for (var i = w; i < next; i++)
            {
                if (i > w) sb.Append(words[i].Sep);
                // Words with colour runs are split into coloured pieces; others are escaped whole.
                if (run is not null && words[i].Word.ColorRuns is not null)
                    WriteColored(sb, words[i].Word, run!.Value, styles!);
                else
                    HtmlPageWriter.AppendEscaped(sb, words[i].Word.Text, attribute: false);
            }
            if (words[w].Word.Italic) sb.Append("</i>");
            if (bolded) sb.Append("</b>");
            if (span is not null) sb.Append("</span>");
            if (href is not null) sb.Append("</a>");
        }
    }

    private static void WriteColored(StringBuilder sb, FlowWord word, TextStyle style, FlowStyles styles)
    {
        var text = word.Text;
        // Only the low 24 bits of the colour are kept, so colours compare as plain RGB values.
        var color = word.Color & 0xFFFFFFu;
        var at = 0;
        // Each pair ends the current colour at index until and switches to after. The appended
        // (Length, colour) pair flushes whatever text remains.
        foreach (var (until, after) in word.ColorRuns!.Append((text.Length, color)))
        {
            // Clamping keeps each boundary between the previous one and the text end. A boundary
            // that goes backwards yields an empty piece and writes nothing.
            var count = Math.Clamp(until, at, text.Length);
            if (count > at)
            {
                var piece = text[at..count];
                // Example: "Hello" with runs [(2, red)] in a black run writes "He" plainly and
                // "llo" in a colour span.
                if (color == style.Color) HtmlPageWriter.AppendEscaped(sb, piece, false);
                else
                {
                    sb.Append("<span class=\"").Append(styles.Class("color:" + FlowStyles.Hex(color) + ";")).Append("\">");
                    HtmlPageWriter.AppendEscaped(sb, piece, false);
                    sb.Append("</span>");
                }
            }
            at = count;
            // The next piece is written in the colour the pair switched to.
            color = after & 0xFFFFFFu;
        }
    }

    // A word stays in the run before it when its face and size match and its colour is the
    // same, or is light where the run's is not.
    private static bool Same(TextStyle next, TextStyle run)
        => next.Family == run.Family && next.Size == run.Size
            && (next.Color == run.Color || FlowStyles.Light(next.Color) && !FlowStyles.Light(run.Color));
}
