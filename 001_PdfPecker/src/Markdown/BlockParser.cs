using System;
using System.Collections.Generic;
using System.Text;

namespace PdfPecker.Markdown;

/// <summary>
/// Block grammar: consumes lines, builds the container tree. This is the standard
/// CommonMark process(): try to descend into every open block, then try every block
/// start against what is left. Blocks carry only metadata and content — the tree is
/// trimmed and inline-parsed afterwards.
/// </summary>
internal sealed class BlockParser
{
    private const int MaxFenceIndent = 3;
    internal const int MaxNesting = 100;
    private const int CodeIndent = 4;

    private static class HtmlBlockKind
    {
        public const int RawText = 1;           // script/pre/style/textarea
        public const int Comment = 2;
        public const int ProcessingInstruction = 3;
        public const int Declaration = 4;
        public const int CData = 5;
        public const int BlockTag = 6;          // no closing line
        public const int AnyTag = 7;            // standalone so only
    }

    private readonly bool _gfm;
    private readonly InlineParser _inlines;

    private LineCursor _cursor;
    private MdNode _tip;             // innermost open block
    private MdNode _previousTip;
    private MdNode _lastMatchedContainer;
    private int _lineNumber;
    private bool _allClosed;
    private int _lazyLine;       // last line a lazy paragraph grew on
    internal const int MaxFootnoteLabelLength = 999;
    private const int FootnoteIndent = 4;
    private const int MaxOrderedListDigits = 9;
    private const int MinSpacesForCodeAfterMarker = 5;
    private const int MinFenceLength = 3;
    private const int MaxHeadingLevel = 6;
    private const int MinThematicBreakMarks = 3;
    private const int MaxTableColumns = 256;
    private const int MaxPaddedCells = 100_000;
    private int _paddedCells;

    private enum BlockStart { None, Container, Leaf }

    private enum Continuation { Matched, NotMatched, LineConsumed }

    /// <summary>
    /// Re-checks an already-open block at the start of a new line. Matched = the line
    /// belongs to this block, keep descending. LineConsumed = the line closed the block
    /// (a closing fence) and must not be added to anything.
    /// </summary>
    private Continuation Continue(MdNode container) => container.Type switch
    {
        MdNodeType.BlockQuote => ContinueBlockQuote(),
        MdNodeType.Item => ContinueItem(container),
        MdNodeType.DefinitionDetails => ContinueItem(container),
        MdNodeType.FootnoteDefinition => ContinueFootnoteDefinition(),
        MdNodeType.Heading => Continuation.NotMatched,          // single line only; always closed
        MdNodeType.ThematicBreak => Continuation.NotMatched,
        MdNodeType.CodeBlock when container.IsFenced => ContinueFencedCode(container),
        MdNodeType.CodeBlock => ContinueIndentedCode(),
        MdNodeType.HtmlBlock => !_cursor.IsBlank
                                || container.HtmlBlockType is not (HtmlBlockKind.BlockTag or HtmlBlockKind.AnyTag)
                                    ? Continuation.Matched : Continuation.NotMatched,
        MdNodeType.Paragraph or MdNodeType.Table => _cursor.IsBlank ? Continuation.NotMatched : Continuation.Matched,
        _ => Continuation.Matched,
    };

    /// <summary>
    /// `> ` — consume the marker and its optional following space. An indented line is
    /// a lazy continuation at best, never a real marker.
    /// </summary>
    private Continuation ContinueBlockQuote()
    {
        // An indented '>' is not a marker, so such a line can at most continue a paragraph lazily.
        if (_cursor.IsIndented || _cursor.NextNonspaceChar != '>')
            return Continuation.NotMatched;
        ConsumeBlockQuoteMarker();
        return Continuation.Matched;
    }

    private void ConsumeBlockQuoteMarker()
    {
        _cursor.AdvanceToNextNonspace();
        _cursor.Advance(1, partial: false);
        // Only one space or tab after '>' belongs to the marker. Consuming it partially keeps the
        // rest of a tab as content.
        if (_cursor.PeekIsSpaceOrTab(_cursor.Offset))
            _cursor.Advance(1, partial: true);   // the optional space belongs to the marker
    }

    private Continuation ContinueItem(MdNode item)
    {
        ListData data = item.ListData!;
        if (_cursor.IsBlank)
        {
            // Only whitespace continues, and only for an item that has content yet.
            if (item.FirstChild == null)
                return Continuation.NotMatched;
            _cursor.AdvanceToNextNonspace();
        }
        else if (_cursor.Indent >= data.MarkerOffset + data.Padding)
        {
            // Exactly the item's content indent is removed; deeper indentation stays for nested
            // blocks or code.
            _cursor.Advance(data.MarkerOffset + data.Padding, partial: true);
        }
        else
        {
            return Continuation.NotMatched;
        }
        return Continuation.Matched;
    }

    /// <summary>
    /// Ends at a fence of at least the opening length with nothing after it;
    /// otherwise strip up to the opening fence's indent and keep going.
    /// </summary>
    private Continuation ContinueFencedCode(MdNode fence)
    {
        // A closing fence may be indented up to 3 columns, must use the opening character, must be
        // at least as long as the opening fence, and must have only whitespace after it.
        if (_cursor.Indent <= MaxFenceIndent && _cursor.NextNonspaceChar == fence.FenceChar)
        {
            // The run length is compared against the opening length, so ```` closes a ``` block
            // but `` does not.
            int len = _cursor.CountRun(_cursor.NextNonspace, fence.FenceChar);
            if (len >= fence.FenceLength
                && MdUtil.IsBlank(_cursor.Line, _cursor.NextNonspace + len))
            {
                Finalize(fence, _lineNumber);
                return Continuation.LineConsumed;
            }
        }

        // Up to FenceOffset leading spaces are stripped, matching the opening fence's indent. A
        // fence opened at 2 columns turns "   x" into " x", while "x" stays "x".
        for (int i = fence.FenceOffset; i > 0 && _cursor.PeekIsSpaceOrTab(_cursor.Offset); i--)
            _cursor.Advance(1, partial: true);
        return Continuation.Matched;
    }

    private Continuation ContinueIndentedCode()
    {
        // A blank line shorter than 4 columns still continues the code block; FinalizeIndentedCode
        // later trims trailing blank lines.
        if (_cursor.Indent >= CodeIndent)
            _cursor.Advance(CodeIndent, partial: true);
        else if (_cursor.IsBlank)
            _cursor.AdvanceToNextNonspace();
        else
            return Continuation.NotMatched;
        return Continuation.Matched;
    }

    private readonly Dictionary<string, LinkReference> _refmap = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Output of the block pass, input to the inline pass and the HTML renderer.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, MdNode> Footnotes { get; } = new(System.StringComparer.Ordinal);
    private readonly List<MdNode> _footnoteDefinitions = new();

    private readonly MdNode _doc = new(MdNodeType.Document) { StartLine = 1 };

    public BlockParser(bool gfm)
    {
        _gfm = gfm;
        _tip = _doc;
        _previousTip = _doc;
        _lastMatchedContainer = _doc;
        _inlines = new InlineParser(_refmap, gfm ? Footnotes : null, gfm);
    }

    public MdNode Parse(string input)
    {
        int pos = _gfm ? SkipFrontMatter(input) : 0;

        while (TryReadLine(input, ref pos, out string line))
            IncorporateLine(line);

        // Every block still open at end of input is closed bottom-up before the document itself.
        while (_tip != _doc)
            Finalize(_tip, _lineNumber);
        Finalize(_doc, _lineNumber);

        // Inlines are parsed only after all blocks are closed, so every reference definition is
        // already in the refmap.
        ProcessInlines(_doc);
        // Footnote definitions are no longer in the tree, so the document walk above never reaches
        // them.
        foreach (MdNode definition in _footnoteDefinitions)
            ProcessInlines(definition);
        return _doc;
    }

    private static bool TryReadLine(string input, ref int position, out string line)
    {
        line = "";
        if (position >= input.Length)
            return false;

        int eol = input.AsSpan(position).IndexOfAny('\n', '\r');
        if (eol < 0)
        {
            line = input.Substring(position);
            position = input.Length;
            return true;
        }

        line = input.Substring(position, eol);
        position += eol + 1;
        // "\r\n" counts as one.
        if (input[position - 1] == '\r' && position < input.Length && input[position] == '\n')
            position++;
        return true;
    }

    /// <summary>
    /// One input line: descend, try to open new blocks, then take the rest of the line.
    /// </summary>
    private void IncorporateLine(string line)
    {
        _previousTip = _tip;
        _lineNumber++;
        // NUL characters are replaced by U+FFFD before any matching.
        _cursor.Start(line.Contains('\0') ? line.Replace('\0', '\uFFFD') : line);

        if (!TryMatchOpenContainers(out MdNode container))
            return;

        container = StartNewBlocks(container);

        AddRemainder(container);
    }

    /// <summary>
    /// Walk down the open tree and keep those whose markers match this line. Stops at
    /// the first one that does not — that is where a lazy continuation can still happen.
    /// </summary>
    private bool TryMatchOpenContainers(out MdNode container)
    {
        container = _doc;
        MdNode last;
        while ((last = container.LastChild) != null && last.Open)
        {
            container = last;
            _cursor.FindNextNonspace();

            Continuation step = Continue(container);
            if (step == Continuation.LineConsumed)
                return false;                       // closed; nothing for anyone else
            if (step == Continuation.NotMatched)
            {
                container = container.Parent!;
                break;
            }
        }

        // True only when every block that was open at the end of the previous line matched again.
        // When it is false and the line is plain text under an open paragraph, the line is a lazy
        // continuation rather than a reason to close the unmatched blocks.
        _allClosed = container == _previousTip;
        _lastMatchedContainer = container;
        return true;
    }

    /// <summary>
    /// Try to open new blocks inside <paramref name="container"/>. Code and HTML blocks
    /// are terminal — nothing else starts on their lines.
    /// </summary>
    private MdNode StartNewBlocks(MdNode container)
    {
        // Code and HTML blocks take the rest of the line verbatim, so no block start is tried
        // inside them.
        bool done = container.Type is MdNodeType.CodeBlock or MdNodeType.HtmlBlock;

        int depth = 0;
        // The depth counts the open containers already matched, so MaxNesting limits the whole
        // tree depth and not just what starts on this line.
        for (MdNode n = container; n != _doc; n = n.Parent!)
            depth++;

        while (!done)
        {
            // Past this depth the line's remainder becomes literal text in the deepest
            // block — without this a few thousand leading '>'s is a stack overflow.
            if (depth >= MaxNesting)
            {
                _cursor.FindNextNonspace();
                _cursor.AdvanceToNextNonspace();
                break;
            }
            depth++;
            _cursor.FindNextNonspace();

            if (!_cursor.IsIndented && !MaybeSpecial(_cursor.NextNonspaceChar))
            {
                _cursor.AdvanceToNextNonspace();
                break;                              // just text
            }

            BlockStart start = TryBlockStarts(container);
            if (start == BlockStart.None)
            {
                _cursor.AdvanceToNextNonspace();
                break;
            }

            container = _tip;
            if (start == BlockStart.Leaf)
                done = true;
        }

        return container;
    }

    private void AddRemainder(MdNode container)
    {
        // A lazy line is appended without closing the unmatched blocks, so the paragraph stays
        // open inside its quote or item.
        if (IsLazyContinuation)
        {
            AddLine();
            // Recording the lazy line lets DefinitionStart treat that paragraph's last line as a
            // term on the next line.
            _lazyLine = _lineNumber;
            return;
        }

        CloseUnmatchedBlocks();

        if (container.Type == MdNodeType.Paragraph
            || container.Type is MdNodeType.CodeBlock or MdNodeType.HtmlBlock)
        {
            AddLine();

            // HTML block kinds 1-5 (`<script>`, comments, CDATA, …) close on a line
            // *containing* an end condition, not on a line that starts with one. The
            // container never descends into its own closing line, so check it here or
            // the rest of the document becomes the block's content.
            if (container.Type == MdNodeType.HtmlBlock)
            {
                int kind = container.HtmlBlockType;
                if (kind is >= HtmlBlockKind.RawText and <= HtmlBlockKind.CData
                    && HtmlBlockCloses(container.HtmlBlockType,
                        _cursor.Line.AsSpan(System.Math.Min(_cursor.Offset, _cursor.Line.Length))))
                    Finalize(container, _lineNumber);
            }
        }
        else if (container.Type == MdNodeType.Table)
        {
            // Blank lines add no row to a table; the blank line itself ends the table in Continue.
            if (!MdUtil.IsBlank(_cursor.Line, _cursor.Offset))
                AddTableRow(container, _cursor.Line.Substring(_cursor.Offset), header: false);
        }
        else if (!_cursor.AtEnd && !_cursor.IsBlank)
        {
            // Text in a container block starts a new paragraph.
            AddChild(MdNodeType.Paragraph);
            _cursor.AdvanceToNextNonspace();
            AddLine();
        }
        // Otherwise the line was blank or empty.
    }

    private bool IsLazyContinuation
        => !_allClosed && !_cursor.IsBlank && _tip.Type == MdNodeType.Paragraph;

    /// <summary>
    /// The jump table that keeps process() from calling every start rule on every line:
    /// only these characters can begin anything.
    /// </summary>
    private bool MaybeSpecial(char c)
    {
        bool blockSpecial = c switch
        {
            '#' or '*' or '+' or '-' or ':' or '<' or '=' or '>' or '_' or '`' or '|' or '~' => true,
            >= '0' and <= '9' => true,                     // ordered lists
            _ => false,
        };
        // '[' is worth a block-start check only with the GitHub extensions on, where it can open a
        // footnote definition.
        return blockSpecial || (c == '[' && _gfm);         // footnote definitions
    }

    private void AddLine()
    {
        _cursor.AppendRemainderTo(_tip.Content ??= new StringBuilder());
    }

    private MdNode AddChild(MdNodeType type)
    {
        // Open blocks that cannot hold the new child are closed as of the previous line until an
        // ancestor accepts it. For example, a paragraph under the document is closed before a
        // heading is added.
        while (!CanContain(_tip.Type, type))
            Finalize(_tip, _lineNumber - 1);

        MdNode node = new(type) { StartLine = _lineNumber };
        _tip.AppendChild(node);
        _tip = node;
        return node;
    }

    /// <summary>
    /// What may be a child of what.
    /// </summary>
    private static bool CanContain(MdNodeType parent, MdNodeType child) => parent switch
    {
        MdNodeType.Document or MdNodeType.BlockQuote or MdNodeType.Item
            or MdNodeType.DefinitionDetails or MdNodeType.FootnoteDefinition
            => child is not (MdNodeType.Item or MdNodeType.DefinitionTerm or MdNodeType.DefinitionDetails),
        MdNodeType.List => child == MdNodeType.Item,
        MdNodeType.DefinitionList => child is MdNodeType.DefinitionTerm or MdNodeType.DefinitionDetails,
        _ => false,
    };

    /// <summary>
    /// Close everything above the last matched container — when a non-container start
    /// appears, blocks widen back out. Reaching the matched container means the line
    /// continues something that is still open.
    /// </summary>
    private void CloseUnmatchedBlocks()
    {
        // This runs at most once per line; after the first call every later block start on the
        // same line finds nothing more to close.
        if (_allClosed)
            return;
        while (_previousTip != _lastMatchedContainer)
        {
            MdNode? parent = _previousTip.Parent;
            // Unmatched blocks end on the line before the current one, which does not belong to
            // them.
            Finalize(_previousTip, _lineNumber - 1);
            _previousTip = parent!;
        }
        _allClosed = true;
    }

    /// <summary>
    /// `: detail` continues an open definition list. `: detail` after a paragraph turns
    /// the paragraph's last line into a term and starts a list. A term may also stand
    /// one blank line above its details, and a term can have several details.
    /// </summary>
    private BlockStart DefinitionStart(MdNode container)
    {
        if (_cursor.IsIndented || _cursor.NextNonspaceChar != ':')
            return BlockStart.None;
        int markerEnd = _cursor.NextNonspace + 1;      // past the ':'
        if (!_cursor.PeekIsSpaceOrTab(markerEnd) || MdUtil.IsBlank(_cursor.Line, markerEnd))
            return BlockStart.None;

        MdNode? dl = null;
        MdNode? paragraph = null;
        if (container.Type == MdNodeType.DefinitionList)
        {
            dl = container;
            // This matches only when the previous line grew a paragraph lazily inside a details
            // block of this very list. That paragraph's last line then becomes the next term.
            if (_lazyLine == _lineNumber - 1
                && _tip is { Type: MdNodeType.Paragraph } lazy && lazy.Parent is { Type: MdNodeType.DefinitionDetails } owner
                && ReferenceEquals(owner.Parent, dl))
                paragraph = lazy;                       // the term paragraph, still open
        }
        else if (container.Type == MdNodeType.Paragraph)
        {
            paragraph = container;                     // directly after a paragraph
        }
        else
        {
            MdNode? above = container.LastChild;
            // A closed paragraph can still supply a term when exactly one blank line separates it
            // from the ':' line. With the paragraph ending on line 5, the ':' must be on line 7.
            if (above is { Type: MdNodeType.Paragraph, Open: false } last
                && last.EndLine == _lineNumber - 2)    // separated by exactly one blank line
                paragraph = last;
            else
                return BlockStart.None;
        }

        string? content = paragraph != null
            ? (paragraph.Open ? StripReferenceDefinitions(paragraph.Content!.ToString()) : paragraph.Content!.ToString())
            : null;
        MdNode? term = null;
        if (content != null && !MdUtil.IsBlank(content, 0))
            term = SplitTerm(paragraph!, content, ReferenceEquals(paragraph, container));
        else if (dl == null)
            return BlockStart.None;                       // a lone ':' line is just text

        int detailsIndent = _cursor.Indent;
        CloseUnmatchedBlocks();

        // A term whose paragraph went away joins a definition list right before it.
        if (dl == null && term != null && paragraph!.Parent == null
            && _tip.LastChild is { Type: MdNodeType.DefinitionList } previousList)
            dl = previousList;

        if (dl == null)
        {
            dl = AddChild(MdNodeType.DefinitionList);
            dl.ListData = new ListData();
        }
        else
        {
            // The list may already have been closed by the lines in between. Reopening it and
            // making it the tip lets the new term and details attach to it.
            dl.Open = true;     // a further term after a details, at the same level
            _tip = dl;
        }

        if (term != null)
            dl.AppendChild(term);

        // The details block records the column of its ':' as the marker offset, so continuation
        // lines are measured the same way as list items.
        ListData data = new() { MarkerOffset = detailsIndent };
        ConsumeMarker(data, markerLength: 1);
        AddChild(MdNodeType.DefinitionDetails).ListData = data;
        return BlockStart.Container;
    }

    /// <summary>
    /// Splits the last line of a paragraph's text off as a definition term. The lines
    /// before it stay in the paragraph, which is closed when <paramref name="closeParagraph"/>
    /// is set; a paragraph with nothing else left in it is removed.
    /// </summary>
    private MdNode SplitTerm(MdNode paragraph, string content, bool closeParagraph)
    {
        int trimEnd = content.Length;
        while (trimEnd > 0 && (content[trimEnd - 1] is '\t' or '\n' or ' '))
            trimEnd--;
        // This is the start of the last nonblank line, once trailing whitespace is ignored. For
        // "a\nb\n", trimEnd is 3 and the '\n' at index 1 gives 2, so the term is "b" and "a\n"
        // stays in the paragraph.
        int lastNonblank = content.LastIndexOf('\n', trimEnd - 1) + 1;   // 0 when no earlier break
        // An open paragraph has not been finalized yet, so its last line is the previous one. A
        // closed paragraph already records its own end line.
        int entryCloseLine = paragraph.Open ? _lineNumber - 1 : paragraph.EndLine;
        MdNode term = new(MdNodeType.DefinitionTerm)
        {
            Open = false,
            StartLine = entryCloseLine,
            EndLine = entryCloseLine,
            Content = new StringBuilder(content, lastNonblank, trimEnd - lastNonblank, trimEnd - lastNonblank),
        };
        // If only whitespace precedes the term, the paragraph has no text left. It is unlinked,
        // and any pointer that still targets it is moved to its parent first.
        if (content.AsSpan(0, lastNonblank).Trim(" \t\n").IsEmpty)
        {
            // The whole paragraph was the term: drop the paragraph.
            MdNode? container = paragraph.Parent;
            // Both tip pointers must stop referring to the unlinked paragraph, or later
            // finalization would walk a detached node.
            if (ReferenceEquals(_tip, paragraph))
                _tip = container!;
            if (ReferenceEquals(_previousTip, paragraph))
                _previousTip = container!;
            paragraph.Unlink();
            return term;
        }
        paragraph.Content = new StringBuilder(content, 0, lastNonblank, lastNonblank);
        if (closeParagraph)
        {
            paragraph.Open = false;
            paragraph.EndLine = entryCloseLine - 1;
            _tip = paragraph.Parent!;
        }
        return term;
    }

    private static void FinalizeDefinitionList(MdNode list)
    {
        ListData data = list.ListData!;
        // Tightness is re-checked only from the last child seen at the previous finalize. A list
        // that is reopened and finalized again therefore does not rescan earlier entries, and once
        // loose it stays loose.
        for (MdNode? d = data.CheckedUntil ?? list.FirstChild; d != null && data.Tight; d = d.Next)
        {
            // A blank line between a term, or an earlier details block, and the following details
            // makes the whole list loose.
            if (d.Next is { Type: MdNodeType.DefinitionDetails } && EndsWithBlankLine(d))
                data.Tight = false;       // blank line before a details
            if (d.Type == MdNodeType.DefinitionDetails)
                for (MdNode? c = d.FirstChild; c != null; c = c.Next)
                    if (c.Next != null && EndsWithBlankLine(c))
                    {
                        data.Tight = false;   // blank line between blocks in a details
                        break;
                    }
        }
        data.CheckedUntil = list.LastChild;
        if (list.LastChild != null)
            list.EndLine = list.LastChild.EndLine;
    }

    private void Finalize(MdNode block, int lineNumber)
    {
        MdNode parent = block.Parent!;
        block.Open = false;
        block.EndLine = lineNumber;

        switch (block.Type)
        {
            case MdNodeType.Paragraph:
                FinalizeParagraph(block);
                break;
            case MdNodeType.CodeBlock when block.IsFenced:
                FinalizeFencedCode(block);
                block.Content = null;
                break;
            case MdNodeType.CodeBlock:
                FinalizeIndentedCode(block, lineNumber);
                block.Content = null;
                break;
            case MdNodeType.HtmlBlock:
                FinalizeHtmlBlock(block);
                break;
            case MdNodeType.Item:
            case MdNodeType.DefinitionDetails:
                // An item or details block ends where its last child ends. An empty one ends on
                // its own start line.
                block.EndLine = block.LastChild?.EndLine ?? block.StartLine;
                break;
            case MdNodeType.List:
                FinalizeList(block);
                break;
            case MdNodeType.DefinitionList:
                FinalizeDefinitionList(block);
                break;
            case MdNodeType.FootnoteDefinition:
                FinalizeFootnoteDefinition(block);
                break;
        }

        _tip = parent;
    }

    /// <summary>
    /// Reference definitions return to the refmap and are cut off the front; if nothing
    /// is left the paragraph never existed.
    /// </summary>
    private void FinalizeParagraph(MdNode paragraph)
    {
        string content = paragraph.Content?.ToString() ?? "";
        string stripped = StripReferenceDefinitions(content);

        // Nothing was stripped when the lengths are equal, so the content is left as it is.
        if (stripped.Length == content.Length)
            return;

        // A paragraph made only of reference definitions is removed from the tree entirely.
        if (MdUtil.IsBlank(stripped, 0))
            paragraph.Unlink();
        else
            paragraph.Content = new StringBuilder(stripped);
    }

    /// <summary>
    /// Info string is the first line (entities decoded), the rest is raw content.
    /// </summary>
    private static void FinalizeFencedCode(MdNode block)
    {
        string content = block.Content?.ToString() ?? "";
        int eol = content.IndexOf('\n');
        string info = eol < 0 ? content : content.Substring(0, eol);
        // The info string is the first line, trimmed of spaces and tabs and then unescaped. The
        // literal is everything after it, and is empty when there is no second line.
        block.Info = MdUtil.Unescape(info.Trim(' ', '\t'));
        block.Literal = eol < 0 ? "" : content.Substring(eol + 1);
    }

    /// <summary>
    /// Trailing blank lines are dropped; <paramref name="lineNumber"/> is adjusted for
    /// them so the block ends on its last real line.
    /// </summary>
    private static void FinalizeIndentedCode(MdNode block, int lineNumber)
    {
        string content = block.Content?.ToString() ?? "";
        string[] lines = content.Split('\n');
        int last = lines.Length;
        while (last > 0 && MdUtil.IsBlank(lines[last - 1], 0))
            last--;
        // Split on a trailing newline yields one empty final element, so one blank element is
        // expected and not counted. For "a\n\n\n" the pieces are ["a","","",""], last is 1, and
        // dropped is 4 - 1 - 1 = 2.
        int dropped = System.Math.Max(0, lines.Length - 1 - last);

        // The literal always ends in exactly one newline, even when every line was blank; in that
        // case it is just "\n".
        block.Literal = string.Join("\n", lines, 0, last) + "\n";
        // The end line moves back by the dropped blank lines but never before the start line. For
        // example, a block finalized on line 10 with 2 dropped lines ends on line 8.
        block.EndLine = System.Math.Max(block.StartLine, lineNumber - dropped);
    }

    private static void FinalizeHtmlBlock(MdNode block)
    {
        string content = block.Content?.ToString() ?? "";
        int end = content.Length;
        while (end > 0 && content[end - 1] == '\n')
            end--;
        // Only trailing newlines are removed; trailing spaces on the last line stay.
        block.Literal = content.Substring(0, end);
        block.Content = null;
    }

    /// <summary>
    /// A blank line between items, or between two blocks inside one item, makes the
    /// list loose. The check walks only as far as the tightness computed so far.
    /// </summary>
    private static void FinalizeList(MdNode list)
    {
        ListData data = list.ListData!;
        for (MdNode? item = list.FirstChild; item != null && data.Tight; item = item.Next)
        {
            if (item.Next != null && EndsWithBlankLine(item))
            {
                data.Tight = false;
                break;
            }
            for (MdNode? child = item.FirstChild; child != null; child = child.Next)
                if (child.Next != null && EndsWithBlankLine(child))
                {
                    data.Tight = false;
                    break;
                }
        }

        if (list.LastChild != null)
            list.EndLine = list.LastChild.EndLine;
    }

    private static bool EndsWithBlankLine(MdNode block)
        => block.Next != null && block.EndLine != block.Next.StartLine - 1;

    private string StripReferenceDefinitions(string content)
    {
        int pos = 0;
        while (pos < content.Length && content[pos] == '[')
        {
            int len = _inlines.ParseReference(content, pos);
            if (len == 0)
                break;
            pos += len;
        }
        return pos == 0 ? content : content.Substring(pos);
    }

    /// <summary>
    /// Every leaf gets its inline tree here, once the tree is final — a link reference
    /// defined near the bottom of the document must resolve.
    /// </summary>
    private void ProcessInlines(MdNode root)
    {
        Stack<MdNode> stack = new();
        stack.Push(root);

        while (stack.Count > 0)
        {
            MdNode block = stack.Pop();
            if (HoldsInlines(block.Type))
            {
                if (block.Type == MdNodeType.Paragraph && IsFirstChildOfItem(block))
                    ExtractTaskMarker(block);
                _inlines.Parse(block);
            }
            else
            {
                // Children are pushed last-first so they are popped, and inline-parsed, in
                // document order.
                for (MdNode? child = block.LastChild; child != null; child = child.Prev)
                    stack.Push(child);
            }
        }
    }

    private static bool HoldsInlines(MdNodeType type)
        => type is MdNodeType.Heading or MdNodeType.Paragraph
            or MdNodeType.TableCell or MdNodeType.DefinitionTerm;

    // -------------------------------------------------------------- task lists

    private bool IsFirstChildOfItem(MdNode paragraph)
        => _gfm && paragraph.Parent is { Type: MdNodeType.Item } item && ReferenceEquals(item.FirstChild, paragraph);

    private static void ExtractTaskMarker(MdNode paragraph)
    {
        StringBuilder? content = paragraph.Content;
        // A task marker needs at least four characters, "[x]" plus a space, tab or newline. Only
        // x, X or a space is accepted inside the brackets.
        if (content == null || content.Length < 4 || content[0] != '[' || content[2] != ']'
            || content[3] is not ('\t' or '\n' or ' '))
            return;

        char mark = content[1];
        if (mark != 'x' && mark != 'X' && mark != ' ')
            return;

        paragraph.Parent!.Checked = mark != ' ';
        // The marker and the whitespace after it are removed before inline parsing, and the result
        // is recorded on the item.
        content.Remove(0, 4);
    }

    // ------------------------------------------------------------- footnotes

    private static bool IsFootnoteLabelChar(char c)
        => c is not ('\0' or '\t' or '\n' or '\r' or ' ' or '[' or ']');

    public static int FootnoteLabelLength(ReadOnlySpan<char> s, int start)
    {
        // At least "[^" and one more character must be present before the label is scanned.
        if (start + 2 >= s.Length || s[start] != '[' || s[start + 1] != '^')
            return 0;
        int from = start + 2;
        int end = from;
        // The label is capped at 999 characters. A longer run never reaches the ']' within the
        // cap, so 0 is returned.
        while (end < s.Length && end - from < MaxFootnoteLabelLength && IsFootnoteLabelChar(s[end]))
            end++;
        // An empty label, a missing ']', or a label cut off at the end of the span all return 0.
        return end > from && end < s.Length && s[end] == ']' ? end - from : 0;
    }

    private BlockStart FootnoteDefinitionStart()
    {
        if (_cursor.IsIndented || _cursor.NextNonspaceChar != '[')
            return BlockStart.None;
        ReadOnlySpan<char> line = _cursor.Line.AsSpan();
        int start = _cursor.NextNonspace;
        int labelLength = FootnoteLabelLength(line, start);
        // The colon must sit right after the closing bracket. For "[^ab]:" at start 0 the label
        // length is 2 and the colon index is 0 + 2 + 2 + 1 = 5.
        int colon = start + 2 + labelLength + 1;
        if (labelLength == 0 || colon >= line.Length || line[colon] != ':')
            return BlockStart.None;

        CloseUnmatchedBlocks();
        MdNode definition = AddChild(MdNodeType.FootnoteDefinition);
        definition.Label = MdUtil.NormalizeFootnoteLabel(line.Slice(start + 2, labelLength));
        // If a label is already defined, the first definition is kept.
        if (Footnotes.TryAdd(definition.Label, definition))
            _footnoteDefinitions.Add(definition);
        _cursor.AdvanceToNextNonspace();
        // This consumes "[^label]:" as a whole; for "[^ab]:" that is 6 characters. Any spaces or
        // tabs after it are consumed as well.
        _cursor.Advance(colon + 1 - start, partial: false);
        while (_cursor.PeekIsSpaceOrTab(_cursor.Offset))
            _cursor.Advance(1, partial: false);
        return BlockStart.Container;
    }

    private Continuation ContinueFootnoteDefinition()
    {
        if (_cursor.IsBlank)
            _cursor.AdvanceToNextNonspace();
        else if (_cursor.Indent >= FootnoteIndent)
            _cursor.Advance(FootnoteIndent, partial: true);
        else
            return Continuation.NotMatched;
        return Continuation.Matched;
    }

    private static void FinalizeFootnoteDefinition(MdNode definition)
    {
        definition.EndLine = definition.LastChild?.EndLine ?? definition.StartLine;
        // A footnote definition is removed from the document tree once it is finished. It stays
        // reachable through Footnotes and is inline-parsed separately after the document.
        definition.Unlink();
    }

    // ----------------------------------------------------------- front matter

    /// <summary>The <c>title:</c> value of the front matter, if there is one.</summary>
    public string? FrontMatterTitle { get; private set; }

    private int SkipFrontMatter(string input)
    {
        int pos = input.StartsWith('\uFEFF') ? 1 : 0;   // skip a byte order mark
        // The opening fence must be the very first line, after an optional byte order mark.
        if (!TryReadLine(input, ref pos, out string line) || !IsFrontMatterFence(line, closing: false))
            return 0;

        int count = 1;
        string? title = null;
        while (TryReadLine(input, ref pos, out line))
        {
            count++;
            if (IsFrontMatterFence(line, closing: true))
            {
                // Line numbering continues after the front matter, so the first body line is
                // numbered right after the closing fence.
                _lineNumber = count;
                FrontMatterTitle = title;
                return pos;
            }
            // Only a title at column 0 counts, and the first one wins.
            if (title is null && line.StartsWith("title:", System.StringComparison.Ordinal))
                title = YamlScalar(line.AsSpan("title:".Length));
        }
        // An unclosed fence means the whole input, byte order mark included, is parsed from
        // position 0.
        return 0;   // unclosed: not front matter, parse normally
    }

    private static bool IsFrontMatterFence(string line, bool closing)
    {
        ReadOnlySpan<char> s = line.AsSpan().TrimEnd(" \t");
        // "..." is accepted only as the closing fence, never as the opening one.
        return s.SequenceEqual("---".AsSpan()) || (closing && s.SequenceEqual("...".AsSpan()));
    }

    /// <summary>Enough YAML for <c>title: Foo</c> and <c>title: "Foo bar"</c>; block
    /// scalars give no title.</summary>
    private static string? YamlScalar(ReadOnlySpan<char> s)
    {
        s = s.Trim(" \t");
        if (s.IsEmpty)
            return null;
        string value;
        if (s[0] is '"' or '\'')
        {
            char quote = s[0];
            StringBuilder sb = new(s.Length);
            for (int i = 1; i < s.Length; i++)
            {
                char c = s[i];
                // In single quotes, '' stands for one quote. In double quotes a backslash escapes
                // the next character, where \n and \t become a newline and a tab.
                if (quote == '\'' && c == '\'' && i + 1 < s.Length && s[i + 1] == '\'')
                {
                    sb.Append('\'');
                    i++;
                }
                else if (quote == '"' && c == '\\' && i + 1 < s.Length)
                    sb.Append(s[++i] is 'n' ? '\n' : s[i] is 't' ? '\t' : s[i]);
                else if (c == quote)
                    break;
                else
                    sb.Append(c);
            }
            value = sb.ToString();
        }
        else
        {
            if (s[0] is '>' or '|')
                return null;
            // A '#' is a comment only when a space precedes it, so "C#" keeps its '#'.
            int comment = s.IndexOf(" #".AsSpan());
            value = (comment < 0 ? s : s[..comment]).TrimEnd(" \t").ToString();
        }
        // A blank or whitespace-only value gives no title.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    // ----------------------------------------------------------------- lists

    /// <summary>
    /// The trickiest early decision: matching against the open list's own data, so the
    /// first item of a new list can decide whether it joins the old one.
    /// </summary>
    private BlockStart ListItemStart(MdNode container)
    {
        // Inside a list an indented marker is still tried, because the marker offset can be deeper
        // than 3 columns relative to the line.
        if (_cursor.IsIndented && container.Type != MdNodeType.List)
            return BlockStart.None;

        ListData? data = ParseListMarker(container);
        if (data == null)
            return BlockStart.None;

        CloseUnmatchedBlocks();

        // A new list is started when the tip is not a list, or when the bullet character,
        // delimiter or ordered-ness differs. For example, "-" followed by "*" gives two lists.
        if (_tip.Type != MdNodeType.List || !ListsMatch(container.ListData!, data))
            AddChild(MdNodeType.List).ListData = data;

        AddChild(MdNodeType.Item).ListData = data;
        return BlockStart.Container;
    }

    private static bool ListsMatch(ListData a, ListData b)
        => a.Ordered == b.Ordered && a.Delimiter == b.Delimiter && a.BulletChar == b.BulletChar;

    /// <summary>
    /// Returns null when there is no valid marker here; the caller falls through to
    /// paragraph text.
    /// </summary>
    private ListData? ParseListMarker(MdNode container)
    {
        if (_cursor.Indent >= CodeIndent)
            return null;

        ListData data = new() { MarkerOffset = _cursor.Indent };
        int start = _cursor.NextNonspace;
        if (!TryReadMarker(container, start, data, out int markerLength))
            return null;

        int afterMarker = start + markerLength;
        char afterMarkerChar = _cursor.Peek(afterMarker);
        switch (afterMarkerChar)
        {
            case '\0':
            case '\t':
            case ' ':
                // A paragraph can be interrupted only by a list whose first line has text.
                if (container.Type == MdNodeType.Paragraph && MdUtil.IsBlank(_cursor.Line, afterMarker))
                    return null;
                ConsumeMarker(data, markerLength);
                return data;
            default:
                return null;
        }
    }

    private bool TryReadMarker(MdNode container, int start, ListData data, out int markerLength)
    {
        markerLength = 0;
        char done = _cursor.Peek(start);
        if (done is '*' or '-' or '+')
        {
            data.BulletChar = done;
            markerLength = 1;
            return true;
        }

        int digits = 0;
        int value = 0;
        // Up to 10 digits are read so that a tenth digit is seen and rejected. Nine digits are at
        // most 999,999,999, which fits in an int.
        while (digits <= MaxOrderedListDigits && char.IsAsciiDigit(_cursor.Peek(start + digits)))
        {
            value = value * 10 + (_cursor.Peek(start + digits) - '0');
            digits++;
        }
        if (digits > MaxOrderedListDigits || digits == 0)   // CommonMark: at most 9 digits
            return false;

        char delimiter = _cursor.Peek(start + digits);
        if (delimiter != '.' && delimiter != ')')
            return false;

        // Only 1 is a valid start for an ordered list that would interrupt a paragraph.
        if (container.Type == MdNodeType.Paragraph && value != 1)
            return false;

        data.Ordered = true;
        data.Start = value;
        data.Delimiter = delimiter;
        markerLength = digits + 1;
        return true;
    }

    /// <summary>
    /// 1–4 spaces after the marker belong to it; with 5 or more (or none at all) the
    /// padding is just the marker width plus one. Trailing whitespace counts as 1, so
    /// `-` alone does not fall through to indented code.
    /// </summary>
    private void ConsumeMarker(ListData data, int markerLength)
    {
        _cursor.AdvanceToNextNonspace();
        _cursor.Advance(markerLength, partial: true);
        int column = _cursor.Column;
        int padOffset = _cursor.Offset;

        // The loop always takes at least one column, then stops after 5 columns or at the first
        // non-space. For "-   foo" it takes 3 columns; for "-      x" it stops at 5.
        do
            _cursor.Advance(1, partial: true);
        while (_cursor.Column - column < MinSpacesForCodeAfterMarker && _cursor.PeekIsSpaceOrTab(_cursor.Offset));

        bool blankItem = _cursor.AtEnd;
        int spaceAfter = _cursor.Column - column;

        // There are three fallback cases: 5 or more columns (the text is indented code inside the
        // item), no space at all, or a marker with nothing after it. In each, the padding is the
        // marker width plus one, and only one space is consumed. So "-      x" gets a padding of
        // 2, while "-   foo" keeps all of its spaces and gets a padding of 4.
        if (spaceAfter >= MinSpacesForCodeAfterMarker || spaceAfter < 1 || blankItem)
        {
            data.Padding = markerLength + 1;
            // This restores the position saved right after the marker, so the extra columns stay
            // in the line as content.
            _cursor.Rewind(padOffset, column);
            if (_cursor.PeekIsSpaceOrTab(_cursor.Offset))
                _cursor.Advance(1, partial: true);
        }
        else
        {
            data.Padding = markerLength + spaceAfter;
        }
    }

    /// <summary>
    /// The order of these is the order of precedence: a thematic break before a list
    /// item, indented code last. First match wins and always ends the line.
    /// </summary>
    private BlockStart TryBlockStarts(MdNode container)
    {
        BlockStart result;

        if ((result = BlockQuoteStart()) != BlockStart.None) return result;
        if ((result = AtxHeadingStart()) != BlockStart.None) return result;
        if ((result = FencedCodeStart()) != BlockStart.None) return result;
        if ((result = HtmlBlockStart(container)) != BlockStart.None) return result;
        if (_gfm && (result = TableStart(container)) != BlockStart.None) return result;
        if ((result = SetextHeadingStart(container)) != BlockStart.None) return result;
        if ((result = ThematicBreakStart()) != BlockStart.None) return result;
        if (_gfm && (result = FootnoteDefinitionStart()) != BlockStart.None) return result;
        if (_gfm && (result = DefinitionStart(container)) != BlockStart.None) return result;
        if ((result = ListItemStart(container)) != BlockStart.None) return result;
        if ((result = IndentedCodeStart()) != BlockStart.None) return result;

        return BlockStart.None;
    }

    private BlockStart BlockQuoteStart()
    {
        if (_cursor.IsIndented || _cursor.NextNonspaceChar != '>')
            return BlockStart.None;
        ConsumeBlockQuoteMarker();
        CloseUnmatchedBlocks();
        AddChild(MdNodeType.BlockQuote);
        return BlockStart.Container;
    }

    private BlockStart AtxHeadingStart()
    {
        if (_cursor.IsIndented)
            return BlockStart.None;

        // The run is counted to one past the maximum so that seven hashes are rejected instead of
        // read as level 6.
        int hashes = _cursor.CountRun(_cursor.NextNonspace, '#', limit: MaxHeadingLevel + 1);
        if (hashes > MaxHeadingLevel || hashes == 0)
            return BlockStart.None;

        int afterHashes = _cursor.NextNonspace + hashes;
        // The hashes must be followed by a space, a tab or the end of the line; "#5" is text.
        if (afterHashes < _cursor.Line.Length && !MdUtil.IsSpaceOrTab(_cursor.Line[afterHashes]))
            return BlockStart.None;

        _cursor.AdvanceToNextNonspace();
        _cursor.Advance(hashes, partial: false);

        CloseUnmatchedBlocks();
        MdNode heading = AddChild(MdNodeType.Heading);
        heading.Level = hashes;

        heading.Content = new StringBuilder(
            HeadingText(_cursor.Line.AsSpan(System.Math.Min(_cursor.Offset, _cursor.Line.Length))).ToString());
        _cursor.AdvanceToEnd();
        return BlockStart.Leaf;
    }

    /// <summary>
    /// `## Title ##` loses its closing run of hashes; `Title#` keeps its `#` because the
    /// run is not preceded by whitespace.
    /// </summary>
    private static ReadOnlySpan<char> HeadingText(ReadOnlySpan<char> text)
    {
        text = text.TrimEnd(" \t");
        int end = text.Length;
        while (end > 0 && text[end - 1] == '#')
            end--;
        // A closing run is dropped only when it is the whole text or has whitespace before it. So
        // "# #" gives "" and "# a#" keeps "a#".
        if (end < text.Length && (end == 0 || MdUtil.IsSpaceOrTab(text[end - 1])))
            text = text.Slice(0, end);
        return text.Trim(" \t");
    }

    private BlockStart FencedCodeStart()
    {
        if (_cursor.IsIndented)
            return BlockStart.None;

        char marker = _cursor.NextNonspaceChar;
        switch (marker)
        {
            case '`':
            case '~':
                int length = _cursor.CountRun(_cursor.NextNonspace, marker);
                if (length < MinFenceLength)
                    return BlockStart.None;
                // A backtick fence's info string may not contain a backtick, so a line like ```
                // `x` is not treated as a fence.
                if (marker == '`' && _cursor.Line.IndexOf('`', _cursor.NextNonspace + length) >= 0)
                    return BlockStart.None;

                CloseUnmatchedBlocks();
                MdNode fence = AddChild(MdNodeType.CodeBlock);
                fence.IsFenced = true;
                fence.FenceLength = length;
                fence.FenceChar = marker;
                // The opening indent is stored so every content line can lose the same number of
                // columns in ContinueFencedCode.
                fence.FenceOffset = _cursor.Indent;
                _cursor.AdvanceToNextNonspace();
                _cursor.Advance(length, partial: false);
                return BlockStart.Leaf;
            default:
                return BlockStart.None;
        }
    }

    private BlockStart HtmlBlockStart(MdNode container)
    {
        if (_cursor.IsIndented || _cursor.NextNonspaceChar != '<')
            return BlockStart.None;

        int kind = HtmlBlockKindAt(_cursor.Line.AsSpan(_cursor.NextNonspace), container);
        if (kind == 0)
            return BlockStart.None;

        CloseUnmatchedBlocks();
        AddChild(MdNodeType.HtmlBlock).HtmlBlockType = kind;
        return BlockStart.Leaf;
    }

    private int HtmlBlockKindAt(ReadOnlySpan<char> s, MdNode container)
    {
        if (MdRegex.HtmlBlockOpen1().IsMatch(s)) return HtmlBlockKind.RawText;
        if (s.StartsWith("<!--".AsSpan())) return HtmlBlockKind.Comment;
        if (s.StartsWith("<?".AsSpan())) return HtmlBlockKind.ProcessingInstruction;
        // "<!" followed by a letter is a declaration. This is checked after "<!--" so comments are
        // not taken for declarations.
        if (s.Length > 2 && s[1] == '!' && char.IsAsciiLetter(s[2])) return HtmlBlockKind.Declaration;
        if (s.StartsWith("<![CDATA[".AsSpan())) return HtmlBlockKind.CData;
        if (MdRegex.HtmlBlockOpen6().IsMatch(s)) return HtmlBlockKind.BlockTag;

        // Kind 7 cannot interrupt a paragraph, and only matches a complete tag.
        if (container.Type != MdNodeType.Paragraph && !IsLazyContinuation && MdRegex.HtmlBlockOpen7().IsMatch(s))
            return HtmlBlockKind.AnyTag;

        return 0;
    }

    private static bool HtmlBlockCloses(int kind, ReadOnlySpan<char> s) => kind switch
    {
        HtmlBlockKind.RawText => MdRegex.HtmlBlockClose1().IsMatch(s),
        HtmlBlockKind.Comment => s.IndexOf("-->".AsSpan()) >= 0,
        HtmlBlockKind.ProcessingInstruction => s.IndexOf("?>".AsSpan()) >= 0,
        HtmlBlockKind.Declaration => s.IndexOf('>') >= 0,
        HtmlBlockKind.CData => s.IndexOf("]]>".AsSpan()) >= 0,
        _ => false,
    };

    /// <summary>
    /// Setext needs no backward look: the match is a rewrite of the paragraph already
    /// open, inheriting its start line.
    /// </summary>
    private BlockStart SetextHeadingStart(MdNode container)
    {
        if (_cursor.IsIndented || container.Type != MdNodeType.Paragraph)
            return BlockStart.None;

        char marker = _cursor.NextNonspaceChar;
        if (marker != '=' && marker != '-')
            return BlockStart.None;

        int length = _cursor.CountRun(_cursor.NextNonspace, marker);
        if (!MdUtil.IsBlank(_cursor.Line, _cursor.NextNonspace + length))
            return BlockStart.None;

        CloseUnmatchedBlocks();
        // If the paragraph held only reference definitions, the underline is not a setext heading.
        // It falls through to the later rules, such as a thematic break for "---".
        string content = StripReferenceDefinitions(container.Content!.ToString());
        if (content.Length == 0)
            return BlockStart.None;

        MdNode heading = new(MdNodeType.Heading)
        {
            StartLine = container.StartLine,
            Level = marker == '=' ? 1 : 2,
            Content = new StringBuilder(content),
        };
        // The heading takes the paragraph's place in the tree and keeps the paragraph's start
        // line.
        container.InsertAfter(heading);
        container.Unlink();
        _tip = heading;
        _cursor.AdvanceToEnd();

        return BlockStart.Leaf;
    }

    private BlockStart ThematicBreakStart()
    {
        if (_cursor.IsIndented)
            return BlockStart.None;

        char marker = _cursor.NextNonspaceChar;
        switch (marker)
        {
            case '*':
            case '-':
            case '_':
                int marks = 0;
                // Spaces and tabs may appear between the marks, but any other character rejects
                // the line; "- - -" is a break and "--a" is not.
                for (int i = _cursor.NextNonspace; i < _cursor.Line.Length; i++)
                {
                    char c = _cursor.Line[i];
                    if (c == marker)
                        marks++;
                    else if (!MdUtil.IsSpaceOrTab(c))
                        return BlockStart.None;
                }
                if (marks < MinThematicBreakMarks)
                    return BlockStart.None;

                CloseUnmatchedBlocks();
                AddChild(MdNodeType.ThematicBreak);
                _cursor.AdvanceToEnd();
                return BlockStart.Leaf;
            default:
                return BlockStart.None;
        }
    }

    /// <summary>
    /// Indented code cannot interrupt a paragraph, which also means `> a` followed by an
    /// indented line lazily continues the very paragraph the quote is open on. The
    /// display text loses exactly 4 columns; anything beyond stays as literal whitespace.
    /// </summary>
    private BlockStart IndentedCodeStart()
    {
        // Indented code never interrupts a paragraph, and a blank line never opens one.
        if (!_cursor.IsIndented || _tip.Type == MdNodeType.Paragraph || _cursor.IsBlank)
            return BlockStart.None;

        _cursor.Advance(CodeIndent, partial: true);
        CloseUnmatchedBlocks();
        AddChild(MdNodeType.CodeBlock);
        return BlockStart.Leaf;
    }

    /// <summary>
    /// A table is a paragraph whose next line is a delimiter row. The paragraph's last
    /// line is the header and must have as many cells as the delimiter row has columns;
    /// lines before it stay a paragraph of their own.
    /// </summary>
    private BlockStart TableStart(MdNode container)
    {
        if (_cursor.IsIndented || container.Type != MdNodeType.Paragraph)
            return BlockStart.None;

        TableAlign[]? aligns = ParseDelimiterRow(_cursor.Line.AsSpan(_cursor.NextNonspace));
        if (aligns == null)
            return BlockStart.None;

        string content = container.Content!.ToString();
        string stripped = StripReferenceDefinitions(content).TrimEnd('\n');
        // A paragraph made only of reference definitions cannot provide a header row.
        if (stripped.Length == 0)
            return BlockStart.None;

        int lastBreak = stripped.LastIndexOf('\n');
        string header = stripped.Substring(lastBreak + 1);

        // The header must have exactly as many cells as the delimiter row.
        if (SplitRow(header).Count != aligns.Length || aligns.Length > MaxTableColumns)
            return BlockStart.None;
        // At least one of the two lines must contain a pipe, so "a" above "---" stays a setext
        // heading.
        if (!header.Contains('|') && !_cursor.Line.Contains('|'))
            return BlockStart.None;

        CloseUnmatchedBlocks();

        MdNode table = new(MdNodeType.Table)
        {
            StartLine = _lineNumber - 1,
            Aligns = aligns,
        };
        container.InsertAfter(table);

        if (lastBreak < 0)
        {
            container.Unlink();
        }
        else
        {
            // Everything before the header becomes a paragraph of its own.
            container.Content = new StringBuilder(stripped.Substring(0, lastBreak + 1));
            container.Open = false;
            // The remaining paragraph ends just above the header line, two lines above the
            // delimiter row.
            container.EndLine = _lineNumber - 2;
        }

        _tip = table;
        AddTableRow(table, header, header: true);
        _cursor.AdvanceToEnd();
        return BlockStart.Leaf;
    }

    /// <summary>
    /// `|---|:--:|` → alignments. Returns null when the line is not a valid delimiter
    /// row.
    /// </summary>
    private static TableAlign[]? ParseDelimiterRow(ReadOnlySpan<char> line)
    {
        line = line.Trim(" \t");
        if (line.Length == 0)
            return null;
        bool piped = line.Contains('|');
        if (line[0] == '|')
            line = line[1..];
        // A trailing pipe is stripped only when the row has a pipe somewhere, so the last cell is
        // never lost by accident.
        if (line.Length > 0 && line[^1] == '|' && piped)
            line = line[..^1];

        List<TableAlign> aligns = new();
        while (true)
        {
            int sep = line.IndexOf('|');
            ReadOnlySpan<char> cell = (sep < 0 ? line : line[..sep]).Trim(" \t");
            if (!TryParseDelimiterCell(cell, out TableAlign align))
                return null;
            aligns.Add(align);
            if (sep < 0)
                break;
            line = line[(sep + 1)..];
        }
        return aligns.ToArray();
    }

    private static bool TryParseDelimiterCell(ReadOnlySpan<char> cell, out TableAlign align)
    {
        align = TableAlign.None;
        if (cell.Length == 0)
            return false;
        bool left = cell[0] == ':';
        // A lone ':' sets both flags, leaving an empty dash range, and is rejected. "---" gives
        // None, ":--" Left, "--:" Right and ":-:" Center.
        bool right = cell[^1] == ':';
        int from = left ? 1 : 0;
        int to = right ? cell.Length - 1 : cell.Length;
        if (to <= from)
            return false;
        foreach (char c in cell[from..to])
            if (c != '-')
                return false;
        align = left && right ? TableAlign.Center : left ? TableAlign.Left : right ? TableAlign.Right : TableAlign.None;
        return true;
    }

    /// <summary>
    /// `\|` becomes a literal pipe in the cell; every other character, backslashes
    /// included, is kept as it is.
    /// </summary>
    private static List<string> SplitRow(string line)
    {
        List<string> cells = new();
        ReadOnlySpan<char> rest = line.AsSpan().Trim(" \t");
        if (rest.Length > 0 && rest[0] == '|')
            rest = rest.Slice(1);

        var cell = new StringBuilder();
        bool lastWasPipe = false;
        for (int i = 0; i < rest.Length; i++)
        {
            char c = rest[i];
            lastWasPipe = false;
            // Only a backslash directly before a pipe is consumed; "\\x" keeps both characters.
            if (c == '\\' && i + 1 < rest.Length && rest[i + 1] == '|')
            {
                cell.Append('|');
                i++;
            }
            else if (c == '|')
            {
                cells.Add(cell.ToString().Trim(' ', '\t'));
                cell.Clear();
                lastWasPipe = true;
            }
            else
            {
                cell.Append(c);
            }
        }
        // A trailing pipe does not add an empty cell. "a|b|" gives two cells, while "a||" gives
        // "a" and one empty cell.
        if (!lastWasPipe || cell.Length > 0)
            cells.Add(cell.ToString().Trim(' ', '\t'));
        return cells;
    }

    private void AddTableRow(MdNode table, string line, bool header)
    {
        List<string> cells = SplitRow(line);
        MdNode row = new(MdNodeType.TableRow) { IsHeader = header, Open = false };

        // Short rows are padded, long rows cut — the cell count is always the table's.
        TableAlign[] aligns = table.Aligns;
        int count = aligns.Length;
        // Rows longer than the column count are cut, because the loop runs only to the count.
        if (cells.Count < count)
        {
            // Padding is counted over the whole document; past the cap a short row keeps
            // only the cells it has, so a wide table of near-empty rows stays small.
            _paddedCells += count - cells.Count;
            // Once the running total of padded cells passes 100,000, a short row keeps only its
            // own cells, and never fewer than one.
            if (_paddedCells > MaxPaddedCells)
                count = System.Math.Max(cells.Count, 1);
        }
        for (int i = 0; i < count; i++)
        {
            MdNode cell = new(MdNodeType.TableCell)
            {
                IsHeader = header,
                Align = aligns[i],
                Content = new StringBuilder(i < cells.Count ? cells[i] : ""),
                Open = false,   // nothing more is coming
            };
            row.AppendChild(cell);
        }
        table.AppendChild(row);
    }
}
