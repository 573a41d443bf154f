using System;
using System.Text;

namespace PdfPecker.Markdown;

// Cursor state for one pass over a line of block content. Steps as you go, to follow a nested container's prefix.
internal struct LineCursor
{
    // Four spaces of indentation makes an indented code block.
    public const int CodeIndent = 4;
    // A tab is four spaces wide, so a tab advances to the next multiple of four.
    private const int TabStop = 4;

    // The line being read, as given, without its end-of-line character.
    public string Line { get; private set; }

    // Place in the line, as a character index into Line (tabs count as one). Column is what that point is at once tabs count as spaces.
    public int Offset { get; private set; }
    public int Column { get; private set; }

    // True when the tab the cursor is part way through still has spaces left at the cursor. Taking one takes the tab whole and fixes this.
    public bool PartiallyConsumedTab { get; private set; }

    // First nonspace character from the cursor, the position and column it is at, how far it is indented (counting tabs), whether that amounts to four or more, and whether we have reached the end of the line.
    public int NextNonspace { get; private set; }
    public int NextNonspaceColumn { get; private set; }
    public int Indent { get; private set; }
    public bool IsIndented { get; private set; }
    public bool IsBlank { get; private set; }

    // The first nonspace character from the cursor, which a block start is checked against without moving.
    public char NextNonspaceChar => Peek(NextNonspace);
    public bool AtEnd => Offset >= Line.Length;

    // Begin reading a new line from its start.
    public void Start(string line)
    {
        Line = line;
        Offset = 0;
        Column = 0;
        IsBlank = false;
        PartiallyConsumedTab = false;
    }

    // The character at a position, a terminator for a position past the end.
    public char Peek(int position) => position < Line.Length ? Line[position] : '\0';

    // Whether the character at a position is a space or tab.
    public bool PeekIsSpaceOrTab(int position) => MdUtil.IsSpaceOrTab(Peek(position));

    // How many copies of a character there are starting at a position, up to a cap.
    public int CountRun(int start, char c, int limit = int.MaxValue)
    {
        int i = start;
        // The count stops at the cap as well as at the end of the line or a different character,
        // so a caller asking for at most three never gets more than three.
        while (i < Line.Length && Line[i] == c && i - start < limit)
        {
            i++;
        }

        return i - start;
    }

    // Find the first nonspace character from the cursor and how far it is, counting tabs as going to the next four-column stop.
    public void FindNextNonspace()
    {
        int i = Offset;
        int c = Column;
        while (i < Line.Length)
        {
            char ch = Line[i];
            if (ch == ' ')
            {
                i++;
                c++;
            }
            else if (ch == '\t')
            {
                i++;
                // Worked example: a tab met at column 1 advances by 4 - 1 = 3 to column 4, one met
                // at column 4 goes a full four to column 8.
                c += TabStop - (c % TabStop);
            }
            else
            {
                break;
            }
        }

        IsBlank = i >= Line.Length;
        NextNonspace = i;
        NextNonspaceColumn = c;
        // Indent is measured from the cursor's column, not from the line start, so inside a
        // container the width of its prefix is left out.
        Indent = NextNonspaceColumn - Column;
        IsIndented = Indent >= CodeIndent;
    }

    // Move the cursor to the first nonspace character found, dropping any partially used tab.
    public void AdvanceToNextNonspace()
    {
        Offset = NextNonspace;
        Column = NextNonspaceColumn;
        PartiallyConsumedTab = false;
    }

    // Move to the end of the line.
    public void AdvanceToEnd() => Advance(Line.Length - Offset, false);

    // Go back to a position and column recorded earlier.
    public void Rewind(int offset, int column)
    {
        Offset = offset;
        Column = column;
    }

    // Move forward count characters if partial is false, or count columns if true (a tab may then be partly used).
    public void Advance(int count, bool partial)
    {
        while (count > 0 && Offset < Line.Length)
        {
            if (Line[Offset] == '\t')
            {
                // The tab's width depends on the column it starts at: at column 2 it covers only
                // two columns.
                int tabCols = TabStop - (Column % TabStop);
                if (partial)
                {
                    // When fewer columns are asked for than the tab covers, the offset stays on
                    // the tab and only the column moves, so later reads still see its leftover
                    // spaces.
                    PartiallyConsumedTab = tabCols > count;
                    int taken = Math.Min(tabCols, count);
                    Column += taken;
                    if (!PartiallyConsumedTab)
                    {
                        Offset++;
                    }

                    count -= taken;
                }
                else
                {
                    // Counting characters always takes a tab whole, so no part of it is left over.
                    PartiallyConsumedTab = false;
                    Column += tabCols;
                    Offset++;
                    count--;
                }
            }
            else
            {
                PartiallyConsumedTab = false;
                Offset++;
                Column++;
                count--;
            }
        }
    }

    // Append what is left of the line from here to the builder, a tab the cursor has only partly used made out of its own spaces.
    public void AppendRemainderTo(StringBuilder builder)
    {
        if (PartiallyConsumedTab)
        {
            // A part-used tab is written out as the spaces it still holds from the current column,
            // so content keeps its alignment after a container prefix took part of the tab.
            Offset++; // skip over the tab
            builder.Append(' ', TabStop - (Column % TabStop));
        }

        if (Offset < Line.Length)
        {
            builder.Append(Line, Offset, Line.Length - Offset);
        }

        // Every appended line ends in a newline, including the last, so gathered content always
        // finishes with one.
        builder.Append('\n');
    }
}
