using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Text;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>Box and inline layouts run so far, the measure of layout work.</summary>
    public long BoxLayouts => _boxLayouts;

    /// <summary>Whether the relayout budget still allows a box to be laid out again.</summary>
    private bool MayLayOutAgain => _boxLayouts < _relayoutBudget;

    /// <summary>Drops the ops from <paramref name="start"/> on. Discarded content takes its floats
    /// and footnote calls with it; <paramref name="wrapped"/> content moves into a group, so its
    /// floats are folded by the caller and its footnote calls stay.</summary>
    private void Truncate(int start, bool wrapped = false)
    {
        if (start < _ops.Count) _ops.RemoveRange(start, _ops.Count - start);
        if (!wrapped) _floats.Truncate(start);
        TruncateFootnotes(start, wrapped);
    }

    /// <summary>The flow start of the page (or column) after the one holding <paramref name="y"/>; a
    /// y already at a page top stays, so a break there adds no blank page.</summary>
    private float NextPage(float y)
    {
        if (!_paginate || AtPageTop(y)) return y;
        return FlowStart(PageOf(y) + 1);
    }

    /// <summary>Whether content from <paramref name="top"/> to <paramref name="bottom"/> runs past the
    /// flow end of the page it starts on.</summary>
    private bool CrossesPage(float top, float bottom)
        => _paginate && bottom > FlowEnd(PageOf(top)) + 0.01f;

    /// <summary>Notes which page kind (first, odd, even) the box at <paramref name="y"/> is laid on,
    /// so heights that differ per page kind resolve against the right one.</summary>
    private void NoteCbKind(float y)
    {
        _cbKind = _paginate ? PageBox.Kind(PageOf(y)) : 0;
    }

    /// <summary>The containing block height percentages of <paramref name="e"/> resolve against, on
    /// page kind <paramref name="kind"/> (the current one when not given); null when indefinite.</summary>
    private float? HeightBasis(Element e, int? kind = null)
        => _cbHeight is { } cb ? cb.On(kind ?? _cbKind) : null;

    /// <summary>Width of <paramref name="length"/> code units of <paramref name="s"/> from
    /// <paramref name="start"/>, with letter spacing after each.</summary>
    private static float TextWidth(TextFont font, string s, int start, int length, float size, float letterSpacing)
        => length <= 0 ? 0f : font.MeasureUnits(s, start, length) * size / 1000f + letterSpacing * length;

    /// <summary>Advance of one character with its letter spacing.</summary>
    private static float CharAdvance(TextFont font, char c, float size, float letterSpacing)
        => font.CharWidth(c, size) + letterSpacing;

    /// <summary>Spaces a tab at <paramref name="column"/> widens to: up to the next tab stop.</summary>
    private static int TabWidth(int column, int tabSize)
    {
        if (tabSize <= 0) return 0;
        return tabSize - column % tabSize;
    }

    /// <summary>White space as the inline collector splits words at it.</summary>
    private static bool IsSpace(char c) => c is ' ' or '\t' or '\f' or '\n' or '\r';

    /// <summary>Whether white space of this style collapses.</summary>
    private static bool IsCollapsible(ComputedStyle s) => WhiteSpaceRules.For(s.WhiteSpace).Collapse;

    /// <summary>Whether lines of this style may wrap.</summary>
    private static bool IsBreakable(ComputedStyle s) => WhiteSpaceRules.For(s.WhiteSpace).Breakable;

    /// <summary>Whether the element flows inside lines rather than as a block.</summary>
    private static bool IsInlineLevel(Element e) => !e.Style.IsBlockLevel;

    private static bool HasSizeContainment(ComputedStyle s) => s.ContainerType != ContainerType.Normal;

    /// <summary>Whether a child's height is a percentage of this element's height.</summary>
    private static bool HasPercentHeightChild(Element e)
    {
        foreach (var child in e.Children)
            if (child is Element { Style: { } cs, Detached: false } && cs.Display != Display.None
                && (cs.Height.IsPercent || cs.MinHeight.IsPercent || cs.MaxHeight.IsPercent))
                return true;
        return false;
    }

    /// <summary>Elements in the tree under <paramref name="root"/>, itself included.</summary>
    private static int CountElements(Element root)
    {
        var count = 1;
        foreach (var child in root.Children)
            if (child is Element c) count += CountElements(c);
        return count;
    }

    /// <summary>Whether the box's top margin collapses with its first child's: a plain block with no
    /// top border or padding that starts no formatting context of its own.</summary>
    private static bool CollapsesTop(Element e)
    {
        var s = e.Style;
        return s.Display is Display.Block or Display.ListItem && s.BorderTop == 0 && s.PaddingTop.Value == 0
            && !s.FormattingRoot && !s.IsFlex && !s.IsGrid && !s.IsMultiColumn && !s.Floated && !s.OutOfFlow
            && !e.IsReplaced && e.Control == null && e.Name is not ("hr" or "fieldset");
    }

    /// <summary>Whether the box's bottom margin collapses with its last child's: as at the top, and
    /// with an auto height.</summary>
    private static bool CollapsesBottom(Element e)
    {
        var s = e.Style;
        return s.Display is Display.Block or Display.ListItem && s.BorderBottom == 0 && s.PaddingBottom.Value == 0
            && s.Height.IsAuto && (s.MinHeight.IsAuto || s.MinHeight.Value == 0)
            && !s.FormattingRoot && !s.IsFlex && !s.IsGrid && !s.IsMultiColumn && !s.Floated && !s.OutOfFlow
            && !e.IsReplaced && e.Control == null && e.Name is not ("hr" or "fieldset");
    }

    /// <summary>The first in-flow child when it is a block with nothing drawn before it; null when
    /// the content starts with text or an inline box.</summary>
    private static Element? FirstBlockChild(Element e)
    {
        foreach (var child in e.Children)
        {
            if (child is TextNode t)
            {
                if (string.IsNullOrWhiteSpace(t.Text)) continue;
                return null;
            }
            var c = (Element)child;
            if (c.Style == null || c.Style.Display == Display.None || c.Detached) continue;
            if (c.Style.Floated || c.Style.OutOfFlow) continue;
            return IsInlineLevel(c) ? null : c;
        }
        return null;
    }

    /// <summary>Whether the first-child chain whose margins collapse through the top of
    /// <paramref name="e"/> holds a forced break before it.</summary>
    private static bool ForcedFirst(Element e, bool columns)
        => CollapsesTop(e) && FirstBlockChild(e) is { } c
            && (c.Style.PageBreakBefore || columns && c.Style.ColumnBreakBefore || ForcedFirst(c, columns));

    /// <summary>The margins of the first-child chain that collapse through the top of
    /// <paramref name="e"/>, laid at width <paramref name="w"/>.</summary>
    private Collapsed LeadingMargin(Element e, float w)
    {
        if (!CollapsesTop(e) || FirstBlockChild(e) is not { } c) return default;
        var s = c.Style;
        return LeadingMargin(c, w).With(s.MarginTop.IsAuto ? 0 : s.MarginTop.Resolve(w, 0));
    }

    /// <summary>Whether nothing in <paramref name="ops"/> draws: only empty groups.</summary>
    private static bool NothingDrawn(List<DrawOp> ops)
    {
        foreach (var op in ops)
            if (op is not GroupOp g || !NothingDrawn(g.Ops))
                return false;
        return true;
    }

    /// <summary>The top of the first drawn content in <paramref name="op"/>, null when it draws nothing
    /// placed.</summary>
    private static float? FirstContentY(DrawOp op)
    {
        switch (op)
        {
            case GroupOp g:
                foreach (var o in g.Ops)
                    if (FirstContentY(o) is { } y) return y;
                return null;
            case TextOp t: return t.LineTop;
            case ImageOp image: return image.Y;
            case SvgOp svg: return svg.Y;
            case RectOp rect: return rect.Y;
            case BorderRectOp border: return border.Y;
            case RoundRectOp round: return round.Y;
            case PathOp path: return path.Y0;
            case BackgroundOp background: return background.ClipY;
            case LineOp line: return Math.Min(line.Y1, line.Y2);
            case CircleOp circle: return circle.Cy - circle.R;
            default: return null;
        }
    }

    /// <summary>The page of the first content drawn from <paramref name="start"/> on; the page of
    /// <paramref name="y"/> when nothing is drawn.</summary>
    private int FirstContentPage(int start, float y)
    {
        for (var i = start; i < _ops.Count; i++)
            if (FirstContentY(_ops[i]) is { } top)
                return PageOf(top);
        return PageOf(y);
    }

    /// <summary>The first content a probe has not yet scanned: its op index and top; null when none
    /// was drawn yet.</summary>
    private (int, float)? FirstContent(KeepProbe probe)
    {
        for (var i = Math.Max(probe.ScanFrom, probe.OpsStart); i < _ops.Count; i++)
        {
            if (probe.Chained != null && probe.Chained.Contains(_ops[i])) continue;
            if (FirstContentY(_ops[i]) is { } y) return (i, y);
        }
        probe.ScanFrom = Math.Max(probe.ScanFrom, _ops.Count);
        return null;
    }

    /// <summary>Whether a box's trial layout can be cut short by a keep probe: block flow, whose
    /// content arrives in order.</summary>
    private static bool CanProbe(Element e)
    {
        var s = e.Style;
        return !e.IsReplaced && !s.IsFlex && !s.IsGrid && !s.IsMultiColumn && s.Display != Display.Table;
    }
    /// <summary>
    /// Lays the children of <paramref name="e"/> out in block flow from <paramref name="y"/>: runs of
    /// text, inline boxes, floats and positioned boxes go through line layout; blocks stack with
    /// their vertical margins collapsed, cleared past floats and moved by forced breaks. Returns the
    /// bottom including the trailing margin, which is left in <see cref="_flowTrailing"/>.
    /// </summary>
    private float LayoutFlow(Element e, float x, float y, float w)
    {
        Cancellation.ThrowIfCancellationRequested();
        // Range, resume point and marks belong to this flow alone, not to the flows nested in it.
        var range = _flowRange;
        _flowRange = null;
        var resume = _flowResume;
        _flowResume = null;
        var marks = _flowMarks;
        _flowMarks = null;
        var probe = _flowProbe;
        _flowProbe = null;
        var pages = _pageBox;
        var absorbFirst = _absorbTop;
        _absorbTop = false;

        var s = e.Style;
        var kids = Flatten(e.Children, range);
        var st = new FlowState
        {
            Parent = e, Children = kids, X = x, Y = y, W = w, Pages = pages, Probe = probe, Marks = marks,
            InColumns = _grid is ColumnGrid, AbsorbFirst = absorbFirst && CollapsesTop(e), FirstBlock = true,
            ListReversed = e.Name == "ol" && e.HasAttribute("reversed"), ForcedAt = -1,
        };
        st.ListIndex = FirstListIndex(e, kids, st.ListReversed);

        if (resume is { } r)
        {
            var m = r.Mark;
            st.Index = m.Index;
            st.Y = m.Y;
            st.PendingMargin = m.PendingMargin;
            st.AnyContent = m.AnyContent;
            st.ListIndex = m.ListIndex;
            st.FirstBlock = false;
            _currentListIndex = m.CurrentListIndex;
            _marker = m.Marker;
        }

        try
        {
            for (; st.Index < kids.Count; st.Index++)
            {
                var step = FlowChild(ref st, kids[st.Index]);
                if (step == FlowStep.Stop) break;
            }
            FlushFlowRun(ref st);
        }
        finally
        {
            if (st.Run != null) ReturnRun(st.Run);
        }

        _flowTrailing = st.PendingMargin;
        return st.Y + st.PendingMargin.Value;
    }

    /// <summary>The children in <paramref name="range"/> with <c>display: contents</c> elements
    /// replaced by their own children.</summary>
    private static List<Node> Flatten(List<Node> children, (int First, int Last)? range)
    {
        var from = range is { } r ? Math.Max(0, r.First) : 0;
        var to = range is { } q ? Math.Min(children.Count, q.Last) : children.Count;
        var list = new List<Node>(Math.Max(0, to - from));
        for (var i = from; i < to; i++) Add(children[i]);
        return list;

        void Add(Node n)
        {
            if (n is Element { Style: { Contents: true }, Detached: false } c)
                foreach (var k in c.Children) Add(k);
            else list.Add(n);
        }
    }

    /// <summary>The number of the first list item among <paramref name="kids"/>: the list's start,
    /// or for a reversed list without one, the count of its items.</summary>
    private static int FirstListIndex(Element e, List<Node> kids, bool reversed)
    {
        if (e.GetAttribute("start") is { } start && int.TryParse(start, out var n)) return n;
        if (!reversed) return 1;
        var items = 0;
        foreach (var k in kids)
            if (k is Element { Style.Display: Display.ListItem, Detached: false }) items++;
        return items;
    }

    /// <summary>One child of a flow: inline-level content joins the pending run, a block is laid
    /// after the run is flushed.</summary>
    private FlowStep FlowChild(ref FlowState st, Node node)
    {
        if (node is TextNode)
        {
            (st.Run ??= RentRun()).Add(node);
            return FlowStep.Next;
        }
        var c = (Element)node;
        var cs = c.Style;
        if (cs == null || cs.Display == Display.None || c.Detached) return FlowStep.Next;
        if (IsInlineLevel(c) || cs.Floated || cs.OutOfFlow)
        {
            (st.Run ??= RentRun()).Add(node);
            return FlowStep.Next;
        }

        if (FlushFlowRun(ref st) == FlowStep.Stop) return FlowStep.Stop;
        Cancellation.ThrowIfCancellationRequested();

        var mark = new FlowMark
        {
            Index = st.Index, OpsCount = _ops.Count, ListIndex = st.ListIndex,
            CurrentListIndex = _currentListIndex, Y = st.Y, Top = st.Y,
            PendingMargin = st.PendingMargin, AnyContent = st.AnyContent, Marker = _marker,
            FirstPage = _paginate ? PageOf(st.Y) : 0, BoxOps = _ops.Count, BoxEnd = -1,
        };
        if (st.Marks != null && _paginate) st.Marks.Add(new FlowResume(mark, _captureAnchors?.Count ?? 0));

        // A forced break is taken before the margins, so the box's own top margin is kept on the
        // new page (see TruncatedMargin). A break on a first child whose margins collapse through
        // the box's top is taken here too, before the box; that child's flow takes it no more.
        var forced = cs.PageBreakBefore || cs.ColumnBreakBefore && st.InColumns || st.AfterForcedBreak || st.ForcedAt == st.Index
            || ForcedFirst(c, st.InColumns);
        st.AfterForcedBreak = false;
        if (forced && _paginate && !(st.FirstBlock && st.AbsorbFirst) && (st.AnyContent || !AtPageTop(st.Y)))
        {
            st.Y = ForcedBreak(st.Y);
            st.PendingMargin = default;  // the margins before a forced break are truncated
            _forcedBreaks++;
        }

        var w = st.W;
        var x = st.X;
        if (st.Pages != null) (x, w) = OnPage(st.Pages, st.Y);

        // The margins before the box: its own top margin, those of the first children that collapse
        // through its top, and the trailing margin of the box before it.
        var before = LeadingMargin(c, w).With(cs.MarginTop.IsAuto ? 0 : cs.MarginTop.Resolve(w, 0));
        var margin = st.FirstBlock && st.AbsorbFirst ? default : st.PendingMargin.With(before);
        st.PendingMargin = default;
        var top = st.Y + margin.Value;
        if (_paginate && margin.Value > 0) top = TruncatedMargin(st.Y, top);

        top = Cleared(cs, top);
        mark.Top = top;

        if (cs.Display == Display.ListItem)
        {
            if (c.GetAttribute("value") is { } value && int.TryParse(value, out var v)) st.ListIndex = v;
            _currentListIndex = st.ListIndex;
            st.ListIndex += st.ListReversed ? -1 : 1;
        }

        _childPageBox = st.Pages;
        _childProbe = st.Probe;
        var bottom = AvoidsFloats(c) && _floats.Any
            ? LayoutBesideFloats(c, x, ref top, w)
            : LayoutBlockBox(c, x, top, w, false);
        _childProbe = null;
        _childPageBox = null;

        var trailing = _boxTrailing;
        _boxTrailing = default;

        // A break that fell between this box and one it must stay with (break-after: avoid before
        // it, or break-before: avoid on it) is taken before the first box of that chain instead,
        // when that box does not already start a page.
        var avoid = st.HasPrev && (st.PrevAvoidAfter || cs.AvoidBreakBefore || st.InColumns && cs.AvoidColumnBreakBefore);
        if (avoid && !forced && _paginate && MayLayOutAgain
            && FirstContentPage(mark.OpsCount, top) > PageOf(mark.Y - 0.5f))
        {
            var target = st.HasChain ? st.Chain : st.Prev;
            if (!AtPageTop(target.Top) && target.Index != st.ForcedAt)
            {
                Truncate(target.OpsCount);
                st.Marks?.RemoveAll(m => m.Mark.Index >= target.Index);
                st.Index = target.Index - 1;
                st.Y = target.Y;
                st.PendingMargin = target.PendingMargin;
                st.AnyContent = target.AnyContent;
                st.ListIndex = target.ListIndex;
                st.FirstBlock = false;
                st.AfterForcedBreak = false;
                st.HasPrev = st.HasChain = false;
                st.ForcedAt = target.Index;
                _currentListIndex = target.CurrentListIndex;
                _marker = target.Marker;
                return FlowStep.Next;
            }
        }
        if (avoid)
        {
            if (!st.HasChain)
            {
                st.Chain = st.Prev;
                st.HasChain = true;
            }
        }
        else st.HasChain = false;
        st.Prev = mark;
        st.HasPrev = true;
        st.PrevAvoidAfter = cs.AvoidBreakAfter || st.InColumns && cs.AvoidColumnBreakAfter;

        // A box of no height whose top and bottom margins meet (an empty paragraph) collapses them
        // with the margins around it, so the flow stays where it was before the box.
        var empty = bottom <= top && top == st.Y + margin.Value && CollapsesTop(c) && CollapsesBottom(c);
        if (!empty) st.Y = bottom;
        st.PendingMargin = (empty ? margin.With(trailing) : trailing).With(cs.MarginBottom.IsAuto ? 0 : cs.MarginBottom.Resolve(w, 0));
        st.AnyContent = true;
        st.FirstBlock = false;
        if (cs.PageBreakAfter || cs.ColumnBreakAfter && st.InColumns) st.AfterForcedBreak = true;

        return ProbeAnswered(st.Probe) ? FlowStep.Stop : FlowStep.Proceed;
    }

    /// <summary>Lays the pending inline run out as lines.</summary>
    private FlowStep FlushFlowRun(ref FlowState st)
    {
        if (st.Run == null || st.Run.Count == 0) return FlowStep.Proceed;
        var x = st.X;
        var w = st.W;
        if (st.Pages != null) (x, w) = OnPage(st.Pages, st.Y);
        var top = st.Y + st.PendingMargin.Value;
        if (_paginate && st.PendingMargin.Value > 0) top = TruncatedMargin(st.Y, top);
        if (st.AfterForcedBreak && _paginate)
        {
            top = ForcedBreak(top);
            _forcedBreaks++;
        }
        _inlinePageBox = st.Pages;
        var bottom = FlushInline(st.Run, st.Parent, x, top, w, !st.AnyContent, out var produced);
        _inlinePageBox = null;
        st.Run.Clear();
        if (produced)
        {
            st.HasPrev = st.HasChain = false;
            st.Y = bottom;
            st.PendingMargin = default;
            st.AnyContent = true;
            st.FirstBlock = false;
            st.AfterForcedBreak = false;
        }
        return ProbeAnswered(st.Probe) ? FlowStep.Stop : FlowStep.Proceed;
    }

    /// <summary>Answers a keep probe once content is drawn: it stops when the content landed past the
    /// page it keeps to. True when the flow can stop.</summary>
    private bool ProbeAnswered(KeepProbe? probe)
    {
        if (probe == null) return false;
        if (!probe.Done && FirstContent(probe) is { } first)
        {
            probe.Stopped = PageOf(first.Item2) > probe.KeepPage;
            probe.Answered = !probe.Stopped && probe.StopsOnceAnswered;
        }
        return probe.Done;
    }
    /// <summary>Where glyph ink of <paramref name="text"/> crosses the decoration band from
    /// <paramref name="start"/> to <paramref name="end"/> (page y), widened by the dilation and in
    /// order of their start; null when ink is not skipped or nothing crosses.</summary>
    private static List<(float start, float end)>? InkGaps(ComputedStyle s, TextOp? text, float start, float end, float thickness)
    {
        if (text == null || s.SkipInk == SkipInk.None || !(text.Size > 0)) return null;
        // The band is taken a hair inside its edges, so ink that only grazes it leaves no gap.
        var top = start + InkBandInset;
        var bottom = end - InkBandInset;
        if (bottom < top) (top, bottom) = ((start + end) / 2, (start + end) / 2);
        var cutter = new GapCutter
        {
            Style = s,
            Gaps = [],
            Size = text.Size,
            Dilation = Math.Min(Math.Max(thickness, Px), MaxInkDilation),
            BandLow = (text.Baseline - bottom) / text.Size,
            BandHigh = (text.Baseline - top) / text.Size,
        };
        VisitGlyphs(text, ref cutter);
        if (cutter.Gaps.Count == 0) return null;
        cutter.Gaps.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        return cutter.Gaps;
    }

    /// <summary>Whether decorations skip the ink of the character at <paramref name="start"/>:
    /// always with <c>all</c>, never with <c>none</c>, and with <c>auto</c> except for ideographs.</summary>
    private static bool SkipsInk(ComputedStyle s, string text, int start)
    {
        if (s.SkipInk == SkipInk.None) return false;
        if (s.SkipInk == SkipInk.All || start < 0 || start >= text.Length) return true;
        var cp = char.IsHighSurrogate(text[start]) && start + 1 < text.Length && char.IsLowSurrogate(text[start + 1])
            ? char.ConvertToUtf32(text[start], text[start + 1])
            : text[start];
        return !IsIdeographic(cp);
    }

    private static bool IsIdeographic(int cp)
        => cp is >= 0x2E80 and <= 0x2FDF or >= 0x3040 and <= 0x30FF or >= 0x3100 and <= 0x31FF
            or >= 0x3400 and <= 0x4DBF or >= 0x4E00 and <= 0x9FFF or >= 0xAC00 and <= 0xD7AF
            or >= 0xF900 and <= 0xFAFF or >= 0xFF00 and <= 0xFFEF or >= 0x20000 and <= 0x3FFFF;

    /// <summary>Walks the glyphs <paramref name="t"/> draws, with their pen positions, as the PDF
    /// writer places them: shaped glyphs of an embedded font, or the characters of a standard font.</summary>
    private static void VisitGlyphs<T>(TextOp t, ref T visitor) where T : IGlyphVisitor
    {
        var text = t.Text;
        if (string.IsNullOrEmpty(text)) return;
        var size = t.Size;
        var x = t.X;
        if (t.Font is EmbeddedFont font)
        {
            var glyphs = new List<ShapedGlyph>(text.Length);
            var shaped = font.Shape(text, 0, text.Length, glyphs, t.Rtl);
            if (t.Rtl) glyphs.Reverse();
            var skew = font.SyntheticItalic ? SyntheticItalicSkew : 0f;
            var kern = !shaped && font.HasKerning;
            var prev = -1;
            foreach (var g in glyphs)
            {
                if (kern && prev >= 0)
                    x += (t.Rtl ? font.Program.Kern1000(g.Gid, prev) : font.Program.Kern1000(prev, g.Gid)) * size / 1000f;
                prev = g.Gid;
                visitor.Glyph(font.Program, g.Gid, text, g.Start, x + g.Dx * size / 1000f, g.Dy * size / 1000f, skew);
                x += (shaped ? g.Advance : font.Program.Advance1000(g.Gid)) * size / 1000f + t.CharSpacing;
                if (g.Length > 0 && text[g.Start] == ' ') x += t.WordSpacing;
            }
        }
        else if (t.Font is StandardFont standard)
        {
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (i > 0 && standard.HasKerning) x += standard.KernUnits(text[i - 1], c) * size / 1000f;
                visitor.Glyph(standard, c, text, i, x);
                x += standard.CharWidth(c, size) + t.CharSpacing;
                if (c == ' ') x += t.WordSpacing;
            }
        }
    }
    /// <summary>
    /// Breaks to force before lines of a paragraph starting at <paramref name="y"/> so that no page
    /// keeps fewer than <paramref name="orphans"/> of its lines at its foot or
    /// <paramref name="widows"/> at its head: each break that pages would take on their own is
    /// moved up where that helps. Null when none is needed.
    /// </summary>
    private bool[]? PlanBreaks(int count, float[] ascents, float[] descents, float y, int orphans, int widows)
    {
        orphans = Math.Max(1, orphans);
        widows = Math.Max(1, widows);
        bool[]? plan = null;
        var starts = new List<int>();
        // Each round moves one break; a paragraph has at most count breaks to settle.
        for (var round = 0; round <= count && round < MaxBreakPlans * 8; round++)
        {
            // The lines as pages would take them with the breaks planned so far: the index of the
            // first line of each page.
            starts.Clear();
            starts.Add(0);
            var cy = y;
            var last = PageOf(y);
            for (var i = 0; i < count; i++)
            {
                if (float.IsNaN(ascents[i])) continue;
                var h = ascents[i] + descents[i];
                var page = PageOf(cy);
                if (plan != null && plan[i] && !AtPageTop(cy))
                {
                    cy = FlowStart(page + 1);
                    if (i > 0) starts.Add(i);
                }
                else if (cy + h > FlowEnd(page) + 0.01f && h <= _grid.Height(page + 1))
                {
                    cy = FlowStart(page + 1);
                    if (i > 0) starts.Add(i);
                }
                // A line the one before left at the very foot of its page opens the next page too.
                else if (i > 0 && page > last) starts.Add(i);
                last = PageOf(cy);
                cy += h;
            }
            var changed = false;
            for (var k = 1; k < starts.Count && !changed; k++)
            {
                int from = starts[k - 1], at = starts[k], to = k + 1 < starts.Count ? starts[k + 1] : count;
                if (to - at < widows)
                {
                    // Too few lines follow the break: it moves up to leave the widows, unless that
                    // leaves too few before it.
                    var moved = to - widows;
                    if (moved > from && moved - from >= (k == 1 ? orphans : 1) && moved < at)
                    {
                        (plan ??= new bool[count])[moved] = true;
                        changed = true;
                    }
                }
                if (!changed && k == 1 && at - from < orphans && !AtPageTop(y) && (plan == null || !plan[0]))
                {
                    // Too few lines stay at the foot of the first page: the paragraph starts on
                    // the next one.
                    (plan ??= new bool[count])[0] = true;
                    changed = true;
                }
            }
            if (!changed) break;
        }
        return plan;
    }

    /// <summary>The breaks to force before lines so they keep their orphans and widows when laid from
    /// <paramref name="y"/>; one flag per line.</summary>
    private bool[] PlanLineBreaks(List<Line> lines, ComputedStyle block, float y)
    {
        var (ascents, descents) = LineExtents(lines, lines.Count, block);
        return PlanBreaks(lines.Count, ascents, descents, y, block.Orphans, block.Widows) ?? new bool[lines.Count];
    }

    /// <summary>Whether two break plans force the same breaks; no plan forces none.</summary>
    private static bool SamePlan(bool[] plan, bool[]? other)
    {
        for (var i = 0; i < plan.Length; i++)
            if (plan[i] != (other != null && i < other.Length && other[i])) return false;
        if (other != null)
            for (var i = plan.Length; i < other.Length; i++)
                if (other[i]) return false;
        return true;
    }
    /// <summary>
    /// <c>text-wrap: balance</c> and <c>pretty</c>: the paragraph is broken again at narrower widths.
    /// Balance takes the narrowest width that keeps the number of lines, so the lines come out of
    /// even length; pretty takes the widest narrower width that keeps the number of lines and gives
    /// the last line at least a third of the measure. Paragraphs past the line limits keep their
    /// greedy breaks.
    /// </summary>
    private List<Line> WrapLines(List<Item> items, List<Line> lines, ComputedStyle block, float availW, float firstIndent)
    {
        var n = lines.Count;
        if (n < 2 || !(availW > 0) || float.IsInfinity(availW)) return lines;
        var balance = block.TextWrap == TextWrapStyle.Balance;
        if (n > (balance ? MaxBalancedLines : MaxPrettyLines)) return lines;

        List<Line> BreakAt(float w)
        {
            var state = new LineBreaker(this, items, w, firstIndent, null, null);
            state.Run();
            return state.Lines;
        }

        if (balance)
        {
            // The content fills at least n - 1 lines, so the even width lies above that share.
            float lo = availW * (n - 1) / n * BalanceSearchFloor, hi = availW;
            List<Line>? best = null;
            for (var i = 0; i < 12 && hi - lo > Px / 4; i++)
            {
                var mid = (lo + hi) / 2;
                var trial = BreakAt(mid);
                if (trial.Count <= n)
                {
                    hi = mid;
                    best = trial;
                }
                else lo = mid;
            }
            return best ?? lines;
        }

        // Pretty: only a short last line asks for a retry.
        var shortLine = availW / ShortLastLineDenominator;
        if (lines[^1].Width >= shortLine) return lines;
        for (var step = 1; step <= 8; step++)
        {
            var w = availW * (1 - (1 - BalanceSearchFloor) * step / 8);
            var trial = BreakAt(w);
            if (trial.Count > n) break;
            if (trial.Count == n && trial[^1].Width >= shortLine) return trial;
        }
        return lines;
    }

    /// <summary>The advance the font's 'halt' feature takes off the character at
    /// <paramref name="offset"/> of a text item, in points.</summary>
    private static float TrimOf(Item it, int offset)
    {
        if (offset < 0 || offset >= it.Length) return 0;
        var cp = FirstCodePoint(it.Source, it.Start + offset);
        return HanKerning.TrimUnits(it.Style.Font, cp) * it.Style.TextSize / 1000f;
    }

    /// <summary><c>text-spacing-trim</c> at a line start: an opening bracket there sets half-width.
    /// <c>normal</c> and <c>space-first</c> keep it full on a paragraph's first line;
    /// <c>space-all</c> never trims.</summary>
    private static Item TrimLineStart(Item it, bool wrapped)
    {
        var s = it.Style;
        if (s.TextSpacingTrim == TextSpacingTrim.SpaceAll || it.TrimStart > 0) return it;
        if (!wrapped && s.TextSpacingTrim != TextSpacingTrim.TrimStart) return it;
        var cp = FirstCodePoint(it.Source, it.Start);
        if (HanKerning.Classify(s.Font, cp) != TextSpacingClass.Open) return it;
        var gap = TrimOf(it, 0);
        return gap > 0 ? it.Trimmed(gap, it.TrimEnd) : it;
    }

    /// <summary>
    /// <c>text-spacing-trim</c> between adjacent punctuation: an opening bracket after an opening or
    /// closing one sets half-width, as does a closing bracket before a closing one or a comma or
    /// full stop. Only pieces that meet with no space between them are trimmed.
    /// </summary>
    private static void TrimAdjacentPunctuation(List<Item> items)
    {
        for (var i = 1; i < items.Count; i++)
        {
            Item a = items[i - 1], b = items[i];
            if (a.Kind != ItemKind.Text || b.Kind != ItemKind.Text || a.Length == 0 || b.Length == 0) continue;
            if (a.Style.TextSpacingTrim == TextSpacingTrim.SpaceAll || b.Style.TextSpacingTrim == TextSpacingTrim.SpaceAll) continue;
            var last = LastCodePoint(a.Source, a.Start + a.Length);
            var first = FirstCodePoint(b.Source, b.Start);
            var before = HanKerning.Classify(a.Style.Font, last);
            var after = HanKerning.Classify(b.Style.Font, first);
            if (after == TextSpacingClass.Open && before is TextSpacingClass.Open or TextSpacingClass.Close && b.TrimStart == 0)
            {
                var gap = TrimOf(b, 0);
                if (gap > 0) items[i] = b.Trimmed(gap, b.TrimEnd);
            }
            else if (before == TextSpacingClass.Close && after is TextSpacingClass.Close or TextSpacingClass.Dot && a.TrimEnd == 0)
            {
                var gap = TrimOf(a, a.Length - (last > 0xFFFF ? 2 : 1));
                if (gap > 0) items[i - 1] = a.Trimmed(a.TrimStart, gap);
            }
        }
    }

    /// <summary>Whether the box is laid out in plain block flow: not a table, flex, grid or
    /// multi-column container, replaced element or form control, and not turned by its writing mode.</summary>
    private static bool IsPlainFlow(Element e)
    {
        var s = e.Style;
        return s.Display is Display.Block or Display.ListItem && !s.IsFlex && !s.IsGrid && !s.IsMultiColumn
            && !e.IsReplaced && e.Control == null && !s.Floated && !s.OutOfFlow && !s.ScaleToFit
            && s.WritingMode == WritingMode.HorizontalTb;
    }
}
