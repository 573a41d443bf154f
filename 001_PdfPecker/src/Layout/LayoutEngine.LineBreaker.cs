/*
 * These are the layout engine's private helper types and its greedy line breaker. They cover grid
 * tracks and subgrid axes, inline items and their decorations, lines, and a per-character
 * classifier for justification opportunities. Paragraph builds the float-aware line state and
 * calls the engine's BreakLines. LineBreaker walks an item list, groups items into unbreakable
 * chunks, and either wraps them by width or follows a per-item plan. It hands floats to FloatLines
 * and splits words that may break anywhere. At a break it can switch from the first-line items to
 * a deferred body list, continuing at the same content offset.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Text;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    private sealed record FootnoteMeasure(float Height, float[] Cuts);

    /// <summary>
    /// One grid track's resolved sizing. Base and Limit are mutable sizes kept beside the track
    /// definition, and Collapsed makes the track contribute zero size to widths measured across it.
    /// </summary>
    private sealed class GridTrack
    {
        public Track Def;
        public float Base;
        public float Limit;
        public bool Collapsed;
        /// <summary>
        /// A track counts as flexible only when its maximum sizing function is an fr value.
        /// </summary>
        public bool IsFlexible => Def.Max.Kind == TrackSizeKind.Fr;
    }

    /// <summary>
    /// Working state for one grid layout pass. It is a struct, so methods that change it need it by
    /// reference.
    /// </summary>
    private struct GridPass
    {
        public Element E;
        public ComputedStyle S;
        public float X, Y, W;
        public float? DefiniteH;
        public List<BoxItem> Items;
        // Subgrid context: null for a normal axis
        public SubgridAxis ColCtx, RowCtx;
        public bool MeasuringRows, FinalRows;
        public bool HasSubgrids;
        // Resolved gaps
        public float ColGap, RowGap;
        // Line indices by line name
        public Dictionary<string, List<int>> ColNames, RowNames;
        public int ColCount, RowCount;
        public GridTrack[] Cols, Rows;
        // Track offsets from the content edge
        public float[] ColX, RowY;
        // Column offsets used for area widths in place of ColX when set
        public float[] ColOffset;
        // Which column tracks received auto alignment space
        public bool[] StretchX;
        /// <summary>
        /// Width of an item's column area, measured from its first column's offset to the right
        /// edge of its last column, so the gaps inside the span are included.
        /// </summary>
        public readonly float AreaWidth(BoxItem it)
        {
            // Clamps a span that runs past the last column. For example, Col 2 with ColSpan 3 in a
            // 4-column grid ends at column 4.
            int end = Math.Min(ColCount, it.Col + it.ColSpan);
            float[] x = ColOffset ?? ColX;
            // With ColX [0, 110], column bases 100 and 80, and an item at Col 0 spanning 2, this
            // gives 110 + 80 - 0 = 190. Max keeps the result from going negative.
            return Math.Max(0, x[end - 1] + (Cols[end - 1].Collapsed ? 0 : Cols[end - 1].Base) - x[it.Col]);
        }
        /// <summary>
        /// Right edge of one column, where a collapsed column has zero width.
        /// </summary>
        public readonly float ColRight(int c) => ColX[c] + (Cols[c].Collapsed ? 0 : Cols[c].Base);
    }
    private sealed class SubgridAxis
    {
        public int Count;
        public float Gap;                           // This axis's own gap, applied between subgrid tracks
        public Dictionary<string, List<int>> Names;          // Line indices by line name
        public float[] Edges;                       // The parent's line positions within the span
        // Track size contributions: track, span, min and max
        public List<(int Track, int Span, float Min, float Max)> Contributions;
        public Captured[] Boxes;
        public float BoxesWidth;
    }
    private sealed class SubgridContext
    {
        public SubgridAxis Cols, Rows;              // Edge lines inherited from the parent
    }

    /// <summary>A maximal run of one inline's glyphs inside a wrapped text node.</summary>
    private readonly record struct DecoRun(InlineDeco Deco, int Start, int End);
    /// <summary>One active inline context while collecting an inline tree into the flow.</summary>
    private ref struct Paragraph
    {
        private readonly LayoutEngine _engine;
        private readonly List<Item> _items;
        private readonly ComputedStyle _block;
        private readonly float _x, _y, _w, _indent, _strutH;
        private readonly PageBox _pages;

        public CollectState First;
        public float LetterIndent;
        public Paragraph(
            LayoutEngine engine, List<Item> items, ComputedStyle block, float x, float y, float w, float indent,
            float strutH, PageBox pages)
        {
            First = null;
            LetterIndent = 0;
            _engine = engine;
            _items = items;
            _block = block;
            _x = x;
            _y = y;
            _w = w;
            _indent = indent;
            _strutH = strutH;
            _pages = pages;
        }

        /// <summary>
        /// Copies the paragraph's geometry and its current LetterIndent into a fresh FloatLines.
        /// LetterIndent is read at call time, so it should be set before calling.
        /// </summary>
        public readonly FloatLines NewLines() => new()
        {
            Engine = _engine,
            Block = _block,
            X = _x,
            W = _w,
            Y = _y,
            StrutH = _strutH,
            Pages = _pages,
            LetterIndent = LetterIndent
        };

        /// <summary>
        /// Breaks the collected inline items into lines and, when float lines are given, lets them
        /// flush the finished lines.
        /// </summary>
        public List<Line> Break(FloatLines fl)
        {
            // With first-line state, the first-line items are broken first and the body items are
            // passed as the deferred list, with no block style. Otherwise the body items are
            // broken alone with the block style.
            List<Line> lines = First != null
                ? _engine.BreakLines(First.Items, _w, _indent, fl, _items, null)
                : _engine.BreakLines(_items, _w, _indent, fl, null, _block);
            fl?.Flush(lines);
            return lines;
        }
    }
    /// <summary>
    /// One inline unit in the flow: text run, space, break, marker, float or atomic box. Text items
    /// refer to a Start/Length window of Source rather than owning a copy.
    /// </summary>
    private sealed class Item
    {
        public ItemKind Kind;
        public string Source = "";
        public ComputedStyle Style;
        public int Start, Length;
        public float Width, MinWidth = -1;
        public bool Breakable;
        public BreakAfter BreakAfter;
        public string Href;
        public InlineDeco Deco;
        public PdfImage Image;
        public float Height, PageExcess, BoxBaseline;
        public List<DrawOp> BoxOps;
        public Captured Capture;
        public string AnchorId;
        // The item's DOM node
        public Element Element;
        public float FloatMin;
        public float RelX, RelY;
        public ContentSlot Tag;
        // Bidi level and the paragraph's level
        public byte Level;
        public byte Para;
        public byte Justify;
        public float TrimStart, TrimEnd;
        /// <summary>
        /// Clears per-use fields back to their defaults. Kind, Style and Tag are not touched here.
        /// </summary>
        public void Reset()
        {
            Source = "";
            Start = Length = 0;
            Width = Height = BoxBaseline = PageExcess = 0;
            Breakable = false;
            BreakAfter = BreakAfter.None;
            Href = null;
            Deco = null;
            Image = null;
            BoxOps = null;
            Capture = null;
            AnchorId = null;
            Element = null;
            FloatMin = RelX = RelY = TrimStart = TrimEnd = 0;
            // MinWidth returns to the same -1 it starts with in its initializer.
            MinWidth = -1;
            Level = Para = Justify = 0;
        }
        /// <summary>
        /// Returns Source itself when the window covers it whole, which avoids a substring
        /// allocation.
        /// </summary>
        public string Text => Start == 0 && Length == Source.Length ? Source : Source.Substring(Start, Length);
        public bool IsText => Kind == ItemKind.Text;
        /// <summary>
        /// Markers do not count as line content, so a line holding only markers still counts as
        /// empty for trimming and overflow.
        /// </summary>
        public bool IsMarker => Kind is ItemKind.Anchor or ItemKind.Absolute or ItemKind.Bidi;
        /// <summary>
        /// Cuts a sub-range out of this item. A trim survives only on a side that stays at the
        /// item's original edge.
        /// </summary>
        public Item Slice(int offset, int length, float width)
        {
            Item slice = (Item)MemberwiseClone();
            slice.Start = Start + offset;
            slice.Length = length;
            // For example, for a 5-unit item with TrimStart 2, Slice(0, 3, 30) keeps TrimStart,
            // clears TrimEnd, and gets Width 30 - 2 = 28.
            if (offset != 0)
            {
                slice.TrimStart = 0;
            }
            if (offset + length != Length)
            {
                slice.TrimEnd = 0;
            }
            // The given width is the untrimmed measured width of the slice, so the kept trims are
            // subtracted from it.
            slice.Width = width - slice.TrimStart - slice.TrimEnd;
            return slice;
        }
        /// <summary>
        /// Replaces the text while keeping style and metadata. The end trim is dropped because the
        /// new text's end differs from the old one.
        /// </summary>
        public Item CloneWithText(string text, float width)
        {
            Item clone = (Item)MemberwiseClone();
            clone.Source = text;
            clone.Start = 0;
            clone.Length = text.Length;
            clone.Width = width;
            clone.TrimEnd = 0;
            return clone;
        }

        /// <summary>
        /// Swaps the trim amounts. Width is first restored to its untrimmed value and then reduced
        /// by the new trims.
        /// </summary>
        public Item Trimmed(float start, float end)
        {
            Item trimmed = (Item)MemberwiseClone();
            // For example, Width 10 with TrimStart 1 and TrimEnd 0, trimmed to (1, 3), gives 10 +
            // 1 + 0 - 1 - 3 = 7.
            trimmed.Width = Width + TrimStart + TrimEnd - start - end;
            trimmed.TrimStart = start;
            trimmed.TrimEnd = end;
            return trimmed;
        }
    }
    /// <summary>
    /// Decoration context for one inline element, chained to its enclosing inline through Parent.
    /// </summary>
    private sealed class InlineDeco
    {
        public readonly Element Element;
        public readonly ComputedStyle Style;
        public readonly InlineDeco Parent;
        // Width of this node's own margin/border/padding on its left and right edges
        public readonly float Left, Right;
        public bool Paints = true;
        public bool HoldsAbsolutes;
        // Nesting depth below the block — orders same-start backgrounds so the outer one is drawn first
        public readonly int Depth;
        // Summed across the ancestor chain at construction time — a text fragment's share of every
        // cloned border repeated on each line it crosses
        public readonly float CloneLeft, CloneRight;
        public InlineDeco(Element element, ComputedStyle style, InlineDeco parent, float left, float right)
        {
            Element = element;
            Style = style;
            Parent = parent;
            Left = left;
            Right = right;
            // The outermost inline under the block has depth 0, and each nested level adds one.
            Depth = parent == null ? 0 : parent.Depth + 1;
            bool clone = style.BoxDecorationClone;
            // Only ancestors whose style clones box decoration add their edge. For example, a
            // cloning parent with left 4 and a non-cloning child with left 2 give the child
            // CloneLeft 4.
            CloneLeft = (clone ? left : 0) + (parent != null ? parent.CloneLeft : 0);
            CloneRight = (clone ? right : 0) + (parent != null ? parent.CloneRight : 0);
        }
    }

    /// <summary>
    /// One laid-out line. Top and Avail stay NaN until the float logic assigns them.
    /// </summary>
    private sealed class Line
    {
        public readonly List<Item> Items = [];
        public float Width;
        public bool Forced;
        // True once the line's available width is set
        public bool HasRoom => !float.IsNaN(Avail);
        public float Top = float.NaN;
        public float Avail = float.NaN;
        public float Left;
    }

    /// <summary>
    /// Collection state for an inline context. LastWasSpace starts true, so leading whitespace is
    /// seen as following a space.
    /// </summary>
    private sealed class CollectState
    {
        public int Column;
        public bool LastWasSpace = true;
        public float AvailWidth;
        public FirstLineStyle FirstLine;
        public readonly List<Item> Items = [];
        public Item Last => Items.Count > 0 ? Items[^1] : null;
    }
    /// <summary>
    /// Decides, character by character, where justification space may be inserted. The state
    /// carries over from one call to the next, so characters must be fed in text order.
    /// </summary>
    private struct JustificationContext(TextJustify mode)
    {
        private const byte Normal = 0;
        private const byte AtomicInline = 1;
        private const byte Cursive = 2;
        private readonly TextJustify _mode = mode;
        /// <summary>
        /// Starts true so the first character is treated as if an opportunity already precedes it,
        /// and never gets a before flag from Both.
        /// </summary>
        private bool _isAfter = true;
        private byte _previous = 0;

        public readonly bool IsAfter => _isAfter;

        /// <summary>
        /// Returns a mask of before/after opportunity flags for code point cp and updates the
        /// running state.
        /// </summary>
        public byte Check(int cp)
        {
            // Default-ignorable characters return no flags and leave both the previous class and
            // the after state unchanged.
            if (JustificationCharacters.IsDefaultIgnorable(cp))
            {
                return 0;
            }
            // Class of the character: the object replacement code point stands for an atomic
            // inline, cursive-script letters form their own class, and everything else is normal.
            byte character = cp == ObjectReplacement ? AtomicInline :
                JustificationCharacters.IsCursive(cp) ? Cursive : Normal;
            byte previous = _previous;
            _previous = character;
            switch (_mode)
            {
                case TextJustify.None:
                    _isAfter = false;
                    return 0;
                case TextJustify.InterCharacter:
                    // Atomic inlines and cursive letters get a before opportunity only when the
                    // gap is not already covered and the class changes. A run of cursive letters
                    // therefore stays joined.
                    if (character != 0)
                    {
                        bool opens = !_isAfter && previous != character;
                        _isAfter = false;
                        return (byte)(opens ? JustifyBefore : 0);
                    }
                    return Both();
                // Only the space-like characters get an opportunity, placed after them.
                case TextJustify.InterWord:
                    _isAfter = TreatAsSpace(cp);
                    return _isAfter ? JustifyAfter : (byte)0;
                // Automatic mode: spaces open an after opportunity, CJK ideographs and symbols get
                // both sides, and any other character clears the pending state.
                default:
                    if (TreatAsSpace(cp))
                    {
                        _isAfter = true;
                        return JustifyAfter;
                    }
                    if (!JustificationCharacters.IsCjkIdeographOrSymbol(cp))
                    {
                        _isAfter = false;
                        return 0;
                    }
                    return Both();
            }
        }

        /// <summary>
        /// Gives a character space after it, and before it only when the preceding gap has none
        /// yet. For example, a Latin letter followed by an ideograph gives the ideograph before and
        /// after, while two ideographs in a row get after only.
        /// </summary>
        private byte Both()
        {
            byte result = (byte)((_isAfter ? 0 : JustifyBefore) | JustifyAfter);
            _isAfter = true;
            return result;
        }

        /// <summary>
        /// Tab, line feed, space and no-break space.
        /// </summary>
        private static bool TreatAsSpace(int cp)
            => cp is 9 or 10 or 32 or 160;
    }
    private ref partial struct LineBreaker
    {
        private readonly LayoutEngine _engine;
        private readonly float _availW;
        private readonly float _firstIndent;
        private readonly FloatLines _fl;
        /// <summary>
        /// Optional per-item break decisions indexed like the item list. When null, every chunk is
        /// placed greedily.
        /// </summary>
        private readonly byte[] _plan;
        private int _count;
        private List<Item> _items;
        /// <summary>
        /// Deferred body items, switched to at the first line break. It is set to null once
        /// consumed.
        /// </summary>
        private List<Item> _after;
        public readonly List<Line> Lines;
        private Line _cur;
        private bool _hasContent;
        /// <summary>
        /// Width used so far on the current line, including kerns and cloned edges that are not
        /// stored as items.
        /// </summary>
        private float _curW;
        /// <summary>
        /// Room on the current line. Only the first line subtracts the first-line indent.
        /// </summary>
        private float _avail;
        // Whether any inline repeats its border and padding on every line it wraps over
        // (box-decoration-break: clone)
        public readonly bool ClonesEdges;
        /// <summary>
        /// Last content item of a finished line whose cloned edge still has to be charged to the
        /// next line's first drawn item.
        /// </summary>
        private Item _edgeAfter;

        /// <summary>
        /// Rents the line list and the first line from the engine. Run hands the final unused line
        /// back.
        /// </summary>
        public LineBreaker(
            LayoutEngine engine, List<Item> items, float availW, float firstIndent, FloatLines fl,
            List<Item> after, byte[] plan = null)
        {
            _hasContent = false;
            _curW = 0;
            _engine = engine;
            _plan = plan;
            _items = items;
            _availW = availW;
            _firstIndent = firstIndent;
            _fl = fl;
            _after = after;
            _count = items.Count;
            // Both lists are checked because the breaker may switch to the deferred body partway
            // through.
            ClonesEdges = HasCloneEdges(items) || (after != null && HasCloneEdges(after));
            _edgeAfter = null;
            Lines = engine.RentLineList();
            _cur = engine.RentLine();
            fl?.Begin(Lines);
            _avail = (fl != null ? fl.Avail : availW) - firstIndent;
        }

        /// <summary>
        /// Re-reads the room left beside the floats, taking off the indent only while no line has
        /// been finished.
        /// </summary>
        private void TakeFloatRoom()
            => _avail = _fl.Avail - (Lines.Count == 0 ? _firstIndent : 0);

        /// <summary>
        /// Appends an item to the current line. Callers add the item's width to _curW themselves,
        /// and this method only adds the adjustments it makes.
        /// </summary>
        private void Add(Item it)
        {
            // A clone edge the previous line left dangling precedes this line's first drawn item
            if (_edgeAfter != null && !it.IsMarker && it.Kind != ItemKind.Float)
            {
                _curW += CloneEdges(_edgeAfter, it, false);
                _edgeAfter = null;
            }
            // The start trim depends on whether the previous line ended by a forced break.
            if (!_hasContent && it.Kind == ItemKind.Text && it.Length > 0)
            {
                // The line's first text is trimmed at its start
                Item trimmed = TrimLineStart(it, Lines.Count > 0 && !Lines[^1].Forced);
                // Adds only the difference, because the untrimmed width has already been counted.
                _curW += trimmed.Width - it.Width;
                it = trimmed;
            }
            _cur.Items.Add(it);
            if (!it.IsMarker)
            {
                _hasContent = true;
            }
        }

        /// <summary>
        /// Closes the current line. Forced marks a hard break or the end of content, and any other
        /// break is a soft wrap.
        /// </summary>
        private void Finish(bool forced)
        {
            // Trailing breakable or collapsible spaces at a line end are dropped
            List<Item> its = _cur.Items;
            while (its.Count > 0)
            {
                Item e = its[^1];
                // Stops at the first item that is not a breakable or collapsible space, so
                // preserved spaces stay at the line end.
                if (e == null || e.Kind != ItemKind.Space || !e.Breakable && !IsCollapsible(e.Style))
                {
                    break;
                }
                its.RemoveAt(its.Count - 1);
            }
            // A soft break after a soft hyphen draws the hyphen
            if (!forced && its.Count > 0)
            {
                Item e = its[^1];
                if (e != null && e.Kind == ItemKind.Text && e.BreakAfter == BreakAfter.SoftHyphen)
                {
                    // The hyphen text is appended to the fragment. The width restores the old end
                    // trim, since the clone drops it, and adds the hyphen's width.
                    its[^1] = e.CloneWithText(e.Text + HyphenText(e.Style), e.Width + e.TrimEnd + HyphenWidth(e.Style));
                }
            }
            // The line width is summed from the remaining items, so it does not include kerns or
            // cloned edges counted in _curW.
            float w = 0;
            foreach (Item it in its)
            {
                w += it.Width;
            }
            _cur.Width = w;
            _cur.Forced = forced;
            _fl?.End(_cur);
            // Remembers the last content item, if any, so the next line can charge its cloned
            // border and padding.
            _edgeAfter = ClonesEdges && LastContent(its) is int content and >= 0 ? its[content] : null;
            Lines.Add(_cur);
            _cur = _engine.RentLine();
            _hasContent = false;
            _curW = 0;
            _fl?.Begin(Lines);
            // Every later line gets the full room, without the first-line indent.
            _avail = _fl != null ? _fl.Avail : _availW;
        }

        /// <summary>
        /// Switches the iterator to the deferred body, keeping the content offset reached
        /// in the current items.
        /// </summary>
        private int Resume(int next, int offset = 0)
        {
            // When there is no deferred body, the iterator simply continues at next.
            List<Item> after = _after;
            if (after == null)
            {
                return next;
            }
            _after = null;
            // Content offset of the switch point
            int bodyUnits = offset;
            for (int k = 0; k < next; k++)
            {
                bodyUnits += ContentUnits(_items[k]);
            }
            _items = after;
            _count = after.Count;
            int step = 0;
            // For example, with first-line units 5 and 3 consumed (bodyUnits 8) and body items of
            // 6 and 4 units, the second body item straddles the point. It is cut after 2 units,
            // leaving a 2-unit tail.
            for (int k = 0; k < after.Count; k++)
            {
                if (step >= bodyUnits)
                {
                    return k;
                }
                Item it = after[k];
                // An item that straddles the switch point is cut, and its remainder is re-measured
                // from the source text.
                if (step + ContentUnits(it) > bodyUnits)
                {
                    int skip = bodyUnits - step;
                    int rest = it.Length - skip;
                    ComputedStyle s = it.Style;
                    float w = TextWidth(
                        s.Font, it.Source, it.Start + skip, rest, s.TextSize,
                        s.LetterSpacing);
                    Item tail = it.Slice(skip, rest, w);
                    // The list is rebuilt starting from the tail, so the returned index is 0.
                    List<Item> rebuilt = new(after.Count - k) { tail };
                    for (int m = k + 1; m < after.Count; m++)
                    {
                        rebuilt.Add(after[m]);
                    }
                    _items = rebuilt;
                    _count = rebuilt.Count;
                    return 0;
                }
                step += ContentUnits(it);
            }
            // All body content was already consumed, so the loop ends.
            return after.Count;
        }
        /// <summary>
        /// Places every item into lines in order. Indices may jump when the breaker switches to the
        /// deferred body.
        /// </summary>
        public void Run()
        {
            int i = 0;
            for (; i < _count; i++)
            {
                // Floats are handed to the float lines and narrow the room left on the line
                Item it = _items[i];
                if (it.Kind == ItemKind.Float)
                {
                    if (_fl != null)
                    {
                        _fl.Float(it, _curW, _hasContent);
                        TakeFloatRoom();
                    }
                    continue;
                }
                if (it.Kind == ItemKind.Break)
                {
                    Add(it);
                    Finish(true);
                    // Continues at the index Resume returns. The -1 offsets the loop's own
                    // increment.
                    i = Resume(i + 1) - 1;
                    continue;
                }
                // A breakable space is a break opportunity on its own and is never part of a
                // chunk.
                if (it.Kind == ItemKind.Space && it.Breakable)
                {
                    // A collapsible space at the start of a line is dropped and not counted.
                    if (!_hasContent && IsCollapsible(it.Style))
                    {
                        continue;
                    }
                    // A space kept on the line is counted before Add, including its kern against
                    // the previous item.
                    _curW += it.Width + KernWithLast(it);
                    Add(it);
                    continue;
                }
                // One unbreakable chunk of adjacent items
                i = PlaceChunk(i) - 1;
            }
            // Leftover items form a last line marked as forced.
            if (_cur.Items.Count > 0)
            {
                Finish(true);
            }
            else if (Lines.Count > 0)
            {
                Lines[^1].Forced = true;           // A final empty line after a forced break
            }
            // The line rented for the next line is unused at this point and goes back to the pool.
            _engine.ReturnLine(_cur);
        }

        // --- Chunks: maximal runs with no break opportunity inside them -----------------

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int ChunkEnd(int i, out float width, out bool splittable)
        {
            int j = i;
            width = 0;
            splittable = false;
            // The chunk stops before a hard break or breakable space, and stops right after any
            // item that allows a break after it.
            while (j < _count)
            {
                Item it = _items[j];
                if (it.Kind == ItemKind.Break || it.Kind == ItemKind.Space && it.Breakable)
                {
                    break;
                }
                width += it.Width;
                // The chunk becomes splittable if any of its text items may break between any two
                // characters.
                if (it.IsText && BreaksAnywhere(it.Style))
                {
                    splittable = true;
                }
                j++;
                if (it.BreakAfter != BreakAfter.None)
                {
                    break;
                }
            }
            return j;
        }

        /// <summary>
        /// Sum of pair kerns between neighbouring items inside [i, j).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private readonly float KernWithin(int i, int j)
        {
            float kern = 0;
            for (int k = i + 1; k < j; k++)
            {
                kern += PairKern(_items[k - 1], _items[k]);
            }
            return kern;
        }

        /// <summary>
        /// Kern between the current line's last item and the given one. It is zero on an empty
        /// line.
        /// </summary>
        private readonly float KernWithLast(Item it)
            => _cur.Items.Count > 0 ? PairKern(_cur.Items[^1], it) : 0;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private float Needed(int i, int j, float width)
        {
            // When the chunk ends at a soft hyphen, wrapping there draws a hyphen, so its width is
            // reserved.
            if (j > i && _items[j - 1].BreakAfter == BreakAfter.SoftHyphen)
            {
                width += HyphenWidth(_items[j - 1].Style);
            }
            return width;
        }

        /// <summary>
        /// Places one unbreakable chunk, honouring its internal soft hyphens (rest-of-line hyphenation).
        /// Returns the index just after the chunk.
        /// </summary>
        private int PlaceChunk(int i)
        {
            // j is exclusive, and width is the sum of the chunk items' widths before kerning.
            int j = ChunkEnd(i, out float width, out bool splittable);
            width += KernWithin(i, j);                             // Kerns inside the chunk count toward its width
            float needed = Needed(i, j, width) + KernWithLast(_items[i]);
            // A break plan entry other than 0 decides the wrap: 1 wraps, anything else keeps the line
            bool planned = _plan != null && _plan[i] != PlanGreedy;
            // Text that breaks at the line end is never wrapped as a whole chunk. It goes through
            // the splitting path instead.
            bool edge = splittable && _items[i].IsText && BreaksAtLineEnd(_items[i].Style);
            // The 0.01 tolerance absorbs float rounding, so a chunk that fits exactly is not
            // wrapped.
            bool wrap = planned
                ? _plan[i] == PlanBreak
                : _curW + needed > _avail + 0.01f && !edge;
            // Before a greedy wrap, the chunk may still fit if trailing space after its closing
            // punctuation is trimmed.
            if (wrap && !planned && !edge)
            {
                Item over = TrimLineEnd(j);
                // The saving is the last item's width minus the trimmed width.
                if (over != null && _curW + needed - (_items[j - 1].Width - over.Width) <= _avail + 0.01f)
                {
                    _curW += width - (_items[j - 1].Width - over.Width) + KernWithLast(_items[i]);
                    for (int k = i; k < j - 1; k++)
                    {
                        Add(_items[k]);
                    }
                    Add(over);
                    return j;
                }
            }
            if (_hasContent && wrap)
            {
                // Whether a deferred body is still pending has to be read before Finish, since the
                // body is only switched to afterwards.
                bool merged = _after != null;
                Finish(false);
                // The new line continues with the deferred body
                if (merged)
                {
                    // The chunk is recomputed in the body list at the same content offset. The new
                    // line is empty, so there is no kern with a last item.
                    i = Resume(i);
                    j = ChunkEnd(i, out width, out splittable);
                    // An empty chunk here means the body position lands on a break or space, and
                    // Run handles it.
                    if (j == i)
                    {
                        return i;
                    }
                    width += KernWithin(i, j);
                    needed = Needed(i, j, width);
                }
            }
            // An empty line too narrow for the chunk moves down past floats until it fits
            if (_fl != null && !_hasContent && needed > _avail + 0.01f)
            {
                // Lowering stops once the chunk fits or when no lower position is left. In the
                // latter case it stays on the line as overflow.
                while (_fl.Lower())
                {
                    TakeFloatRoom();
                    if (needed <= _avail + 0.01f)
                    {
                        break;
                    }
                }
            }
            // A splittable chunk that still overflows is placed item by item so words can break
            // inside.
            if (splittable && _curW + width + KernWithLast(_items[i]) > _avail + 0.01f)
            {
                for (int k = i; k < j; k++)
                {
                    int resume = AddSplittable(k);
                    if (resume >= 0)
                    {
                        // A non-negative result is an index into the deferred body that was just
                        // switched to, so placement continues there.
                        return resume;
                    }
                }
                return j;
            }
            // The whole chunk fits, or it is an overflowing chunk on an empty line.
            _curW += width + KernWithLast(_items[i]);
            for (int k = i; k < j; k++)
            {
                Add(_items[k]);
            }
            return j;
        }

        /// <summary>
        /// Returns the chunk's last text item with the trailing space of its closing punctuation
        /// trimmed, or null when there is nothing to trim.
        /// </summary>
        private readonly Item TrimLineEnd(int j)
        {
            Item it = _items[j - 1];
            // Non-text, empty and already end-trimmed items are skipped. So is a soft-hyphen
            // ending, since its hyphen is drawn after the punctuation.
            if (it.Kind != ItemKind.Text || it.Length == 0 || it.TrimEnd > 0 || it.BreakAfter == BreakAfter.SoftHyphen)
            {
                return null;
            }
            // The last code point is read from just before the item's end in its source.
            int cp = LastCodePoint(it.Source, it.Start + it.Length);
            var c = TextSpacingCharacters.Classify(cp);
            // Trimming needs both the generic character class and the font's Han kerning class to
            // agree that this is closing punctuation.
            if (c is not (TextSpacingClass.Close or TextSpacingClass.CloseQuote) ||
                HanKerning.Classify(it.Style.Font, cp) != TextSpacingClass.Close) { return null; }
            // The index of the last character steps back two UTF-16 units for a code point above
            // U+FFFF.
            float gap = TrimOf(it, it.Length - (cp > 65535 ? 2 : 1));
            // The existing start trim is kept, and only the end trim is set.
            return gap > 0 ? it.Trimmed(it.TrimStart, gap) : null;
        }

        /// <summary>
        /// Adds a splittable item piece by piece, breaking it where the room runs out and ending
        /// lines as needed. Returns -1 when the item is placed, else the index to resume from
        /// in the deferred body.
        /// </summary>
        private int AddSplittable(int k)
        {
            // item is kept so the part already placed can be measured once rest shrinks.
            Item item = _items[k];
            Item rest = item;
            do
            {
                // Room is re-read on every pass because Finish resets both the width and the
                // available room.
                float room = _avail - _curW;
                // A piece that fits is placed, and the item is done.
                if (rest.Width <= room + 0.01f || rest.Kind == ItemKind.Anchor)
                {
                    Add(rest);                                     // Anchors never split
                    _curW += rest.Width;
                    return -1;
                }
                if (rest.IsText && rest.Length > 1 && BreaksAnywhere(rest.Style))
                {
                    // When edges are cloned, room is reduced by the edges this piece repeats. The
                    // part BreakWord returns is carried onto the next line.
                    rest = BreakWord(rest, ClonesEdges ? room - CloneEdges(rest, rest, true) : room);
                }
                else if (!_hasContent)
                {
                    Add(rest);                                     // A first atom that does not fit: one overflow
                    _curW += rest.Width;
                    return -1;
                }
                // The body flag is read before Finish, because Resume only switches to the body
                // after it.
                bool merged = _after != null;
                Finish(false);
                // The deferred body continues from the remaining part of the item
                if (merged)
                {
                    // The content offset is the part of the item already placed. It is 0 when the
                    // item was moved whole to a new line.
                    return Resume(k, item.Length - rest.Length);
                }
            } while (true);
        }
    }
}
