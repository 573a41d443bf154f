using System.Runtime.InteropServices;
using System.Text;
using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Pdf;

namespace PdfPecker.Layout;

/// <summary>
/// Line-box placement: alignment, justification, kerning and vertical alignment of each line's items.
/// Output is a flat list of PDF text/graphics operators (real, selectable, copyable text - never raster).
/// </summary>
internal sealed partial class LayoutEngine
{
    // The width box-decoration-break:clone adds at the edge between two lines for the decorations the
    // last item of one and the first item of the next share.
    static float CloneEdges(Item last, Item next, bool right)
    {
        // The argument order decides which side's chain CommonDeco follows.
        InlineDeco? c = right ? CommonDeco(last.Deco, next.Deco) : CommonDeco(next.Deco, last.Deco);
        return c == null ? 0 : right ? c.CloneRight : c.CloneLeft;
    }

    void AddCloneEdges(List<Line> lines)
    {
        for (int i = 0; i + 1 < lines.Count; i++)
        {
            List<Item> a = lines[i].Items, b = lines[i + 1].Items;
            int l = LastContent(a), r = FirstContent(b, 0, false);
            if (l < 0 || r < 0)
            {
                continue;
            }
            Item last = a[l], next = b[r];
            int ir = l + 1;
            // The walk goes outward through the parents and stops at the first decoration with no
            // clone width on this side.
            for (InlineDeco? d = CommonDeco(last.Deco, next.Deco); d != null && d.CloneRight > 0; d = d.Parent)
            {
                if (d.Style.BoxDecorationClone && d.Right > 0)
                {
                    // ir increments so that outer decorations land after inner ones at the right
                    // end.
                    a.Insert(ir++, CloneEdge(d, d.Right, last));
                    lines[i].Width += d.Right;
                }
            }
            for (InlineDeco? d = CommonDeco(next.Deco, last.Deco); d != null && d.CloneLeft > 0; d = d.Parent)
            {
                if (d.Style.BoxDecorationClone && d.Left > 0)
                {
                    // Inserting at r each time puts outer decorations before inner ones at the
                    // left end.
                    b.Insert(r, CloneEdge(d, d.Left, next));
                    lines[i + 1].Width += d.Left;
                }
            }
        }
    }

    Item CloneEdge(InlineDeco d, float width, Item neighbour)
    {
        Item e = Rent(ItemKind.Spacer, d.Style);
        e.Width = width;
        e.Deco = d;
        e.Tag = null;
        e.Href = neighbour.Href;
        e.RelX = neighbour.RelX;
        e.RelY = neighbour.RelY;
        e.Level = neighbour.Level;
        e.Para = neighbour.Para;
        return e;
    }

    // overflow-wrap:anywhere/break-word, word-break:break-all and line-break:anywhere all let the line
    // break inside a word that would otherwise not fit.
    static bool BreaksAnywhere(ComputedStyle s)
    {
        return s.OverflowWrap != OverflowWrap.Normal || s.WordBreak == WordBreak.BreakAll
            || s.LineBreak == LineBreak.Anywhere;
    }

    static bool BreaksAtLineEnd(ComputedStyle s) => s.WordBreak == WordBreak.BreakAll || s.LineBreak == LineBreak.Anywhere;

    // The hyphenate-character, or a plain hyphen by default.
    static string HyphenText(ComputedStyle s) => s.HyphenateCharacter ?? "-";

    static float HyphenWidth(ComputedStyle s)
    {
        return s.HyphenateCharacter == null
            ? CharAdvance(s.Font, '-', s.TextSize, s.LetterSpacing)
            : TextWidth(s.Font, s.HyphenateCharacter, 0, s.HyphenateCharacter.Length, s.TextSize, s.LetterSpacing);
    }

    // A text item's extent about the baseline: its strut, moved by its baseline shift.
    static void TextMetrics(ComputedStyle s, out float ascent, out float descent)
    {
        StrutMetrics(s, out ascent, out descent);

        // vertical-align:super raises, sub lowers.
        float shift = s.BaselineShift;
        ascent -= shift;
        descent += shift;
    }

    static void StrutMetrics(ComputedStyle s, out float ascent, out float descent) => s.Strut(out ascent, out descent);

    // Text under a vertical-align:top/bottom ancestor moves with that subtree's alignment to the line.
    float TextShift(ComputedStyle s, float lineA, float lineD)
    {
        ComputedStyle? root = AlignedRootOf(s);
        return root == null ? s.BaselineShift : s.BaselineShift + AlignedShift(root, lineA, lineD);
    }

    float AlignedShift(ComputedStyle root, float lineA, float lineD)
    {
        // The subtree's reach - measured per line in AlignedSubtrees, or else its root's own strut - is
        // set against the top or the bottom of the line.
        (float a, float d) = _alignedSubtrees != null && _alignedSubtrees.TryGetValue(root, out (float Ascent, float Descent) s)
            ? s : StrutOf(root);
        // A top-aligned subtree moves by the distance between its ascent and the line's ascent; a
        // bottom-aligned one moves by that between the descents. The root's own shift is removed
        // because its text adds it again.
        return (root.VerticalAlign == VerticalAlign.Top ? a - lineA : lineD - d) - root.BaselineShift;
    }

    static (float Ascent, float Descent) StrutOf(ComputedStyle s)
    {
        StrutMetrics(s, out float a, out float d);
        return (a, d);
    }

    // The nearest vertical-align:top/bottom style up the inline chain, bounded so a pathological style
    // chain can't spin.
    static ComputedStyle? AlignedRootOf(ComputedStyle? s)
    {
        // Only inline styles take part, so the walk stops at the first non-inline ancestor, and
        // after 32 steps at most.
        for (int up = 0; s != null && s.Display == Display.Inline && up < MaxAlignedDepth; s = s.ParentStyle, up++)
        {
            if (s.VerticalAlign is VerticalAlign.Top or VerticalAlign.Bottom)
            {
                return s;
            }
        }
        return null;
    }

    // The aligned ancestor an item's placement follows: text's own style chain, or an atomic item's
    // parent chain unless the atomic is itself aligned to the line.
    static ComputedStyle? AlignedRoot(Item it) => it.Kind is ItemKind.Text or ItemKind.Space
        ? AlignedRootOf(it.Style)
        : it.Kind is ItemKind.Image or ItemKind.Box && it.Style.VerticalAlign is not (VerticalAlign.Top or VerticalAlign.Bottom)
            ? AlignedRootOf(it.Style.ParentStyle) : null;

    // For each root an item on the line counts, the tallest ascent and descent any of them reaches -
    // null when nothing on the line is aligned, so the plain path (TextShift) never pays a dictionary
    // per item. Adjacent text items share a style routinely, so a one-slot cache skips the ancestor
    // walk between them.
    static Dictionary<ComputedStyle, (float, float)>? AlignedSubtrees(List<Item> items, ComputedStyle? block)
    {
        Dictionary<ComputedStyle, (float, float)>? map = null;
        ComputedStyle? lastStyle = null, lastRoot = null;
        foreach (Item it in items)
        {
            ComputedStyle? root;
            if (it.Kind is ItemKind.Text or ItemKind.Space && ReferenceEquals(it.Style, lastStyle))
            {
                root = lastRoot;
            }
            else
            {
                root = AlignedRoot(it);
                if (it.Kind is ItemKind.Text or ItemKind.Space)
                {
                    lastStyle = it.Style;
                    lastRoot = root;
                }
            }

            if (root != null)
            {
                map ??= new(ReferenceEqualityComparer.Instance);
                if (!map.TryGetValue(root, out (float Ascent, float Descent) reach))
                {
                    reach = StrutOf(root);
                }

                float a, d;
                if (it.Kind is ItemKind.Image or ItemKind.Box)
                {
                    AtomicMetrics(it, block, out a, out d);
                }
                else
                {
                    TextMetrics(it.Style, out a, out d);
                }

                // Measured against the root's own baseline, which its shift moves off the line's.
                float shift = root.BaselineShift;
                // For example, an item ascent of 10 under a root shifted by 3 reaches 13 above the
                // root's baseline.
                map[root] = (Math.Max(reach.Ascent, a + shift), Math.Max(reach.Descent, d - shift));
            }
        }
        return map;
    }

    // An atomic item's extent about the baseline: middle centres it a little above the baseline,
    // text-top hangs it from the block's ascent, everything else stands on its own baseline.
    static void AtomicMetrics(Item it, ComputedStyle? block, out float ascent, out float descent)
    {
        // A box stands on its own baseline; an image has its bottom on the baseline.
        float onBase = it.Kind == ItemKind.Box ? it.BoxBaseline : it.Height;

        switch (it.Style.VerticalAlign)
        {
            case VerticalAlign.Middle:
                // Centred a quarter of the block's em above the baseline.
                ascent = it.Height / 2 + block!.FontSize * MiddleRaiseRatio;
                descent = it.Height - ascent;
                break;
            case VerticalAlign.TextTop:
                StrutMetrics(block!, out ascent, out _);
                descent = it.Height - ascent;
                if (descent < 0)
                {
                    // The block's ascent alone is taller than the item: it sits on the baseline instead.
                    ascent = it.Height;
                    descent = 0;
                }
                break;
            default:
                // Everything else stands on the baseline, moved by its own shift.
                float shift = it.Style.AtomicBaselineShift;
                ascent = onBase - shift;
                descent = it.Height - onBase + shift;
                break;
        }
    }

    // Whether an item's place depends on the line's extent: an atomic aligned to the line's top or bottom
    // itself, or text or an atomic under an aligned ancestor.
    static bool IsLineAligned(Item it) => it.Kind is ItemKind.Image or ItemKind.Box
        ? it.Style.VerticalAlign is VerticalAlign.Top or VerticalAlign.Bottom || AlignedRoot(it) != null
        : it.Kind is ItemKind.Text or ItemKind.Space && AlignedRoot(it) != null;

    float AtomicAscent(Item it, ComputedStyle? block, float lineA, float lineD)
    {
        if (it.Style.VerticalAlign == VerticalAlign.Top)
        {
            return lineA;
        }
        if (it.Style.VerticalAlign == VerticalAlign.Bottom)
        {
            // This gives the ascent that puts the item's bottom on the line's descent.
            return it.Height - lineD;
        }
        return AtomicAscentOnBaseline(it, block) - (AlignedRoot(it) is ComputedStyle root ? AlignedShift(root, lineA, lineD)
            : 0);
    }

    // The ascent an atomic item takes when it isn't aligned to a side of the line itself.
    static float AtomicAscentOnBaseline(Item it, ComputedStyle? block)
    {
        AtomicMetrics(it, block, out float ascent, out _);
        return ascent;
    }

    // The kerning between each pair of adjacent items up to the last text item, into kern; returns the
    // line's total.
    static float KernBetweenItems(List<Item> items, float[] kern)
    {
        int end = -1;
        for (int i = 0; i < items.Count; i++)
        {
            kern[i] = 0;
            if (items[i].IsText)
            {
                end = i;
            }
        }
        float total = 0;
        ComputedStyle? style = null;
        TextFont? font = null;
        // Pairs after the last text item stay 0, so trailing spacers or atomics never take
        // kerning.
        for (int i = 0; i < end; i++)
        {
            kern[i] = PairKern(items[i], items[i + 1], ref style, ref font);
            total += kern[i];
        }
        return total;
    }

    // One pair on its own, with no font cache carried between calls.
    static float PairKern(Item a, Item b)
    {
        ComputedStyle? style = null;
        TextFont? font = null;
        return PairKern(a, b, ref style, ref font);
    }

    static float PairKern(Item a, Item b, ref ComputedStyle? style, ref TextFont? font)
    {
        // Only adjacent text or space items of one style kern, and only at bidi level 0.
        if (!IsTextOrSpace(a) || !IsTextOrSpace(b) || !ReferenceEquals(a.Style, b.Style)
            || a.Length == 0 || b.Length == 0 || a.Level != 0 || b.Level != 0)
        {
            return 0;
        }
        // The style is compared by reference, so a run of items in one style looks up its font
        // only once.
        if (!ReferenceEquals(a.Style, style))
        {
            style = a.Style;
            font = style.Font;
        }
        if (!font!.HasKerning)
        {
            return 0;
        }
        // The last source character of a and the first of b make the pair, so this holds only in
        // logical order, which is why levels other than 0 were skipped above.
        int units = font.KernUnits(a.Source[a.Start + a.Length - 1], b.Source[b.Start]);
        // Kern units are per 1000 em: -80 units at a 12pt size give -0.96pt.
        return units == 0 ? 0 : units * a.Style.TextSize / 1000f;
    }

    static bool IsTextOrSpace(Item it) => it.Kind is ItemKind.Text or ItemKind.Space;

    float LineKerning(List<Item> items)
    {
        // KernBetweenItems writes one value per item, so the buffer must hold at least Count
        // entries; doubling leaves room for longer lines without a new allocation.
        if (_kern.Length < items.Count)
        {
            _kern = new float[items.Count * 2];
        }
        return KernBetweenItems(items, _kern);
    }

    static int CountOf(List<Item> items, ItemKind kind)
    {
        int n = 0;
        foreach (Item i in items)
        {
            if (i.Kind == kind)
            {
                n++;
            }
        }
        return n;
    }

    // Inline fragments and inline containing blocks belong to this run of lines alone; an enclosing
    // run's are set aside meanwhile and restored afterwards.
    float PlaceLines(List<Line> lines, ComputedStyle block, float x, float y, float w, float indent, bool besideFloats = false)
    {
        // The fields are restored in finally, so even if layout throws, the enclosing run gets its
        // own lists back.
        var outerFragments = _inlineFragments;
        var outerCbs = _inlineCbs;
        var outerCbIndex = _inlineCbIndex;
        _inlineFragments = null;
        _inlineCbs = null;
        _inlineCbIndex = null;
        try
        {
            y = PlaceLinesCore(lines, block, x, y, w, indent, besideFloats);
            // Fragments are painted and absolutes laid out only after every line has a position,
            // since both depend on the final coordinates.
            if (_inlineFragments != null)
            {
                PaintInlineFragments(_inlineFragments);
            }
            if (_inlineCbs != null)
            {
                LayoutInlineAbsolutes(_inlineCbs);
            }
            return y;
        }
        finally
        {
            _inlineFragments = outerFragments;
            _inlineCbs = outerCbs;
            _inlineCbIndex = outerCbIndex;
        }
    }

    float PlaceLinesCore(List<Line> lines, ComputedStyle block, float x, float y, float w, float indent, bool besideFloats)
    {
        // Clamping comes first, because extents, break planning and the loop below all use the
        // clamped count.
        int count = ClampLines(lines, block, w, indent);
        (float[] ascents, float[] descents) = LineExtents(lines, count, block);
        // Planned breaks need at least two lines to split, and are skipped beside floats.
        bool[]? breaks = _paginate && count > 1 && !besideFloats
            ? PlanBreaks(count, ascents, descents, y, block.Orphans, block.Widows) : null;
        LineChunk chunk = new() { Start = -1 };
        for (int i = 0; i < count; i++)
        {
            Line line = lines[i];
            // A NaN Top means the line has no required top; otherwise y only ever moves down to
            // it.
            if (!float.IsNaN(line.Top) && line.Top > y)
            {
                y = line.Top;
            }
            float left = line.HasRoom ? line.Left : 0;
            float avail = line.HasRoom ? line.Avail : w;
            if (float.IsNaN(ascents[i]))
            {
                // A line with no extent only places its markers.
                PlaceMarkers(line.Items, x + left, y);
                continue;
            }
            float lineH = ascents[i] + descents[i];
            // FitOnPage runs before the planned break so a line that does not fit moves on by
            // itself.
            y = FitOnPage(y, lineH);
            CheckPageLimit(y);
            if (breaks != null && breaks[i])
            {
                if (_columnNotes != null)
                {
                    NotePlannedBreak(i, y, ascents, descents, count);
                }
                y = NextPage(y);
            }
            if (_columnNotes != null)
            {
                NoteOrphans(ref chunk, i, y, ascents, descents, count, block.Orphans);
            }
            if (Footnotes != null && _paginate && !_measuring && _columnNotes == null)
            {
                y = PlaceFootnoteCalls(line.Items, y, lineH);
            }
            DrawLine(line, block, x, y, left, avail, i == 0 ? indent : 0, ascents[i], lineH);
            y += lineH;
            if (_paginate)
            {
                _lastContentBottom = y;
            }
        }
        return y;
    }

    // line-clamp: the lines past the limit go, and the last one kept ends in the block ellipsis.
    int ClampLines(List<Line> lines, ComputedStyle block, float w, float indent)
    {
        int count = lines.Count;
        if (block.LineClamp <= 0 || count <= block.LineClamp)
        {
            return count;
        }
        count = block.LineClamp;
        Line last = lines[count - 1];
        // The last kept line is read before the others are removed, and its room excludes the
        // first line's indent only when it is also the first line.
        lines.RemoveRange(count, lines.Count - count);
        float room = (last.HasRoom ? last.Avail : w) - (count == 1 ? indent : 0);
        Ellipsize(last, block, room, false, false, block.BlockEllipsis ?? Ellipsis);
        // Marking it forced makes it take text-align-last as a final line would.
        last.Forced = true;
        return count;
    }

    (float[] Ascents, float[] Descents) LineExtents(List<Line> lines, int n, ComputedStyle block)
    {
        if (_lineA.Length < n)
        {
            _lineA = new float[n * 2];
            _lineD = new float[n * 2];
        }
        float[] ascents = _lineA, descents = _lineD;
        for (int i = 0; i < n; i++)
        {
            LineExtent(lines[i], block, out ascents[i], out descents[i]);
        }
        if (Footnotes != null && _paginate)
        {
            // Footnote placement may change the extents, so they are copied away from the shared
            // buffers that the next call will overwrite.
            ascents = (float[])ascents.Clone();
            descents = (float[])descents.Clone();
        }
        return (ascents, descents);
    }

    void PlaceMarkers(List<Item> items, float x, float y)
    {
        foreach (Item it in items)
        {
            if (it.Kind == ItemKind.Absolute)
            {
                QueueLineAbsolute(it, x, y);
            }
            else if (it.Kind == ItemKind.Anchor)
            {
                SetAnchor(it.AnchorId, y);
            }
        }
    }

    LineFit AlignLine(Line line, ComputedStyle block, float x, float lineLeft, float lineW, float lineIndent, bool rtl, int spaces)
    {
        List<Item> items = line.Items;
        int leaders = CountOf(items, ItemKind.Leader);
        TextAlign align = ComputedStyle.Resolve(
            line.Forced && block.TextAlignLast is TextAlign alignLast ? alignLast : block.TextAlign, rtl);
        bool justify = align == TextAlign.Justify && leaders == 0
            && (!line.Forced || block.TextAlignLast == TextAlign.Justify);
        float kerning = LineKerning(items);
        // Slack is what remains of the room after the indent, the items and their kerning. A
        // negative value means the line overflows, and then no alignment moves the start.
        float slack = lineW - lineIndent - line.Width - kerning;
        int opportunities = -1;
        if (justify && slack > 0)
        {
            _justifySplit = false;
            opportunities = JustificationOpportunities(line, block.TextJustify, rtl);
            // Splitting items for justification changes the item list, so the kerning buffer has
            // to be rebuilt to match the new indices.
            if (_justifySplit)
            {
                LineKerning(items);
            }
        }
        float start = x + lineLeft + (rtl ? 0 : lineIndent);
        float spaceExtra = 0, charExtra = 0, leaderWidth = 0;

        // Leaders take up all the slack between them, so the line itself stays left-aligned.
        if (leaders > 0)
        {
            // Slack is clamped at zero so an overflowing line never gives leaders a negative
            // width.
            leaderWidth = Math.Max(0, slack) / leaders;
            align = TextAlign.Left;
        }
        switch (align)
        {
            case TextAlign.Right:
                if (slack > 0)
                {
                    start += slack;
                }
                break;
            case TextAlign.Center:
                if (slack > 0)
                {
                    start += slack / 2;
                }
                break;
            case TextAlign.Justify:
                if (justify && opportunities > 0 && slack > 0)
                {
                    // Every opportunity, between words or between letters, takes an equal share:
                    // 12pt of slack over 24 opportunities gives 0.5pt each.
                    spaceExtra = charExtra = slack / opportunities;
                }
                else if (justify && opportunities < 0 && spaces > 0 && slack > 0)
                {
                    spaceExtra = slack / spaces;
                }
                else if (rtl && slack > 0)
                {
                    start += slack;
                }
                break;
        }
        // The 0.01 tolerance keeps float rounding from ellipsizing a line that fits exactly.
        if (block.TextOverflowEllipsis && block.ClipsX && !_measuring && line.Width + kerning > lineW - lineIndent + 0.01f)
        {
            Ellipsize(line, block, lineW - lineIndent, true, rtl, null);
            kerning = LineKerning(items);
            slack = lineW - lineIndent - line.Width - kerning;
            // After the ellipsis the line is start- or end-aligned afresh, and any justification
            // spacing is dropped.
            start = x + lineLeft + (rtl ? Math.Max(0, slack) : lineIndent);
            spaceExtra = charExtra = 0;
        }
        return new LineFit(start, spaceExtra, leaderWidth, charExtra);
    }

    float[] ItemPositions(List<Item> items, LineFit fit)
    {
        // One slot more than the item count is needed for that end position.
        if (_xs.Length < items.Count + 1)
        {
            _xs = new float[items.Count * 2];
        }
        float[] xs = _xs;
        float pos = fit.Start;
        float charExtra = fit.CharExtra;
        for (int i = 0; i < items.Count; i++)
        {
            if (charExtra != 0)
            {
                // Justify flags: 1 = extra room before the item, 2 = after it, 4 = between its letters.
                Item it = items[i];
                byte flags = it.Justify;
                if ((flags & JustifyBefore) != 0)
                {
                    pos += charExtra;
                }
                xs[i] = pos;
                // Letter room goes between letters, so an item of n characters takes n - 1 gaps,
                // plus one more when flag 2 asks for room after it. A 5-letter item with flags 4|2
                // and 0.5 extra widens by 2.5.
                pos += it.Width + _kern[i] + charExtra * (((flags & JustifyLetters) != 0 ? it.Length - 1 : 0) + ((flags & JustifyAfter) != 0 ? 1 : 0));
            }
            else
            {
                xs[i] = pos;
                pos += items[i].Width + _kern[i] + items[i].Kind switch
                {
                    ItemKind.Space => fit.SpaceExtra,
                    ItemKind.Leader => fit.LeaderWidth,
                    _ => 0,
                };
            }
        }
        // The slot past the last item holds the line's end, so xs[i + 1] is always a valid right
        // edge for item i.
        xs[items.Count] = pos;
        return xs;
    }

    void DrawLine(Line line, ComputedStyle block, float x, float y, float lineLeft, float lineW, float lineIndent, float ascent, float lineH)
    {
        List<Item> items = line.Items;
        int spaces = CountOf(items, ItemKind.Space);
        float baseline = y + ascent;
        // The reorder must come before alignment and positions, since both index items in visual
        // order.
        bool rtl = ReorderLine(items, ref _lineLevels);
        LineFit fit = AlignLine(line, block, x, lineLeft, lineW, lineIndent, rtl, spaces);
        float[] xs = ItemPositions(items, fit);
        NoteLineReach(items, xs, x + lineLeft + lineW);
        _alignedSubtrees = AlignedSubtrees(items, block);
        int opsFrom = _ops.Count;
        bool transposed = _transposed;
        // The flag is cleared while the line is drawn and restored only afterwards, so the flip is
        // applied once to the whole line's ops.
        _transposed = false;
        int firstFragment = NoteInlineFragments(items, xs, baseline, ascent, lineH - ascent);
        NoteEmptyInlineCbs(items, xs, baseline, ascent, lineH - ascent);
        EmitLinks(items, xs, y, lineH);
        bool deferring = _deferFootnoteCalls;
        if (Footnotes != null)
        {
            // Footnote calls are held back while the items are drawn; only the outermost line that
            // deferred them places them.
            _deferFootnoteCalls = true;
        }
        int textFrom = _ops.Count;
        DrawItems(items, xs, block, x, y, baseline, y + lineH - baseline, fit.SpaceExtra, fit.CharExtra);
        if (firstFragment >= 0)
        {
            NoteFragmentText(firstFragment, textFrom);
        }
        _deferFootnoteCalls = deferring;
        if (_deferredFootnoteCalls is { Count: > 0 } && !deferring)
        {
            PlaceDeferredFootnoteCalls();
        }
        _lastBaseline = baseline;
        if (_marker != null)
        {
            EmitMarker(baseline, y);
        }
        if (transposed)
        {
            _transposed = true;
            LayerOp layer = FlipBack(opsFrom, y + lineH / 2);
            if (firstFragment >= 0)
            {
                // The line's fragments now point into the flipped layer's own list.
                Span<InlineFragment> fragments = CollectionsMarshal.AsSpan(_inlineFragments);
                for (int i = firstFragment; i < fragments.Length; i++)
                {
                    fragments[i].Ops = layer.Ops;
                    // Text indices are rebased onto the start of the layer's list.
                    fragments[i].TextFrom -= opsFrom;
                    fragments[i].TextTo -= opsFrom;
                }
            }
        }
    }

    // Content running past the line's room, trailing spaces aside, records how far it reaches.
    void NoteLineReach(List<Item> items, float[] xs, float roomRight)
    {
        int last = items.Count - 1;
        // Trailing spaces are ignored, so a space hanging past the edge records no reach.
        while (last >= 0 && items[last].Kind == ItemKind.Space)
        {
            last--;
        }
        if (last >= 0 && xs[last + 1] > roomRight + 0.01f)
        {
            _ops.Add(new GroupOp { Reach = xs[last + 1] });
        }
    }

    void DrawItems(List<Item> items, float[] xs, ComputedStyle block, float x, float y, float baseline, float descent, float spaceExtra, float charExtra)
    {
        int i = 0;
        while (i < items.Count)
        {
            Item it = items[i];
            switch (it.Kind)
            {
                case ItemKind.Text:
                case ItemKind.Space:
                    i = DrawTextRun(items, i, xs, y, baseline, descent, spaceExtra, charExtra);
                    continue;
                case ItemKind.Image:
                    if (it.Image != null)
                    {
                        float rise = AtomicAscent(it, block, baseline - y, descent);
                        _ops.Add(new ImageOp(xs[i] + it.RelX, baseline - rise + it.RelY, it.Width, it.Height, it.Image) { Tag = it.Tag });
                    }
                    if (it.PageExcess > 0)
                    {
                        _ops.Add(new GroupOp { Reach = xs[i] + it.RelX + it.Width + it.PageExcess });
                    }
                    break;
                case ItemKind.Box:
                {
                    float boxX = xs[i] + it.RelX;
                    float boxY = baseline - AtomicAscent(it, block, baseline - y, descent) + it.RelY;
                    if (it.Capture != null)
                    {
                        Place(it.Capture, boxX, boxY);
                    }
                    else
                    {
                        foreach (DrawOp op in it.BoxOps)
                        {
                            op.Offset(boxX, boxY);
                            _ops.Add(op);
                        }
                    }
                    break;
                }
                case ItemKind.Absolute:
                    QueueLineAbsolute(it, xs[i], y);
                    break;
                case ItemKind.Anchor:
                    SetAnchor(it.AnchorId, y);
                    break;
                case ItemKind.Leader:
                    if (it.Style.Visible)
                    {
                        DrawLeader(it, x, xs[i] + it.RelX, xs[i + 1] + it.RelX, baseline + it.Style.BaselineShift + it.RelY, y);
                    }
                    break;
            }
            i++;
        }
    }

    // Draws the longest run from start that can go out as one text operator; returns the index after it.
    int DrawTextRun(List<Item> items, int start, float[] xs, float lineTop, float baseline, float descent, float spaceExtra, float charExtra)
    {
        Item first = items[start];
        ComputedStyle s = first.Style;
        float letterExtra = charExtra != 0 && (first.Justify & JustifyLetters) != 0 ? charExtra : 0;
        int end = start;
        for (; end < items.Count; end++)
        {
            Item it = items[end];
            // A run breaks wherever the text operator would change: style, tag, bidi level, a
            // trimmed edge, or a spacing that the single word and letter spacing cannot reproduce.
            if (!IsTextOrSpace(it) || !ReferenceEquals(it.Style, s) || !ReferenceEquals(it.Tag, first.Tag) || it.Level != first.Level
                || end > start && (items[end - 1].TrimEnd != 0 || it.TrimStart != 0)
                || charExtra != 0 && end > start && !JoinsRun(items, end - 1, xs, spaceExtra, letterExtra))
            {
                break;
            }
        }
        bool rtl = (first.Level & 1) != 0;
        StringBuilder text = _runText.Clear();
        if (rtl)
        {
            // Right-to-left items are joined in reverse so the string reads in logical order.
            for (int i = end - 1; i >= start; i--)
            {
                text.Append(items[i].Source, items[i].Start, items[i].Length);
            }
        }
        else
        {
            for (int i = start; i < end; i++)
            {
                text.Append(items[i].Source, items[i].Start, items[i].Length);
            }
        }
        float relX = first.RelX;
        float from = xs[start] + relX;
        float to = xs[end] + relX;
        // A leading trim shifts the left-to-right text left so the trimmed part falls before the
        // item's position.
        float textX = from - (rtl ? 0 : first.TrimStart);
        if (s.Visible)
        {
            float textY = baseline + TextShift(s, baseline - lineTop, descent) + first.RelY;
            string str = text.ToString();
            // The letter extra is also added after each space, so it is taken back out of word
            // spacing to keep spaces from getting it twice.
            float wordSpacing = s.WordSpacing + spaceExtra - letterExtra;
            float letterSpacing = s.LetterSpacing + letterExtra;
            if (s.TextShadows != null)
            {
                TextShadows(s, textX, to - textX, textY, lineTop, str, wordSpacing, letterSpacing, rtl);
            }
            TextOp op = new TextOp(textX, textY, lineTop, s.Font, s.TextSize, CssColor.Fade(s.TextFillColor ?? s.Color, s.InlineFade),
                str, wordSpacing, letterSpacing) { Tag = first.Tag, Rtl = rtl }.WithStroke(s);
            _ops.Add(op);
            if (s.TextDecoration != default)
            {
                Decorate(s, from, to - from, textY, null, op);
            }
        }
        return end;
    }

    void DrawLeader(Item it, float blockLeft, float from, float to, float baseline, float lineTop)
    {
        ComputedStyle s = it.Style;
        string pattern = it.Source;
        float width = s.Font.Measure(pattern, s.TextSize) + s.LetterSpacing * pattern.Length;
        // Written negated so that a NaN width returns too.
        if (!(width > MinLeaderPattern))
        {
            return;
        }

        // Copies sit on a grid from the block's left edge so the leaders of successive lines line up,
        // with a quarter em kept clear either side unless the pattern is blank.
        float gap = string.IsNullOrWhiteSpace(pattern) ? 0 : s.TextSize * LeaderGapRatio;
        // The start rounds up to the next multiple of the pattern width from the block's left
        // edge. The 0.001 keeps a start that lands exactly on the grid from moving a whole copy
        // on.
        float start = blockLeft + MathF.Ceiling((from + gap - blockLeft) / width - 0.001f) * width;
        // The negated comparison below also rejects NaN, which arises from a zero or degenerate
        // range.
        double fits = Math.Floor((to - gap - start) / width + 0.001f);
        if (!(fits >= 1))
        {
            return;
        }
        // The copy count is capped both by an absolute limit and by how many copies cover 14400
        // units, so a tiny pattern cannot build a huge string.
        int count = (int)Math.Min(fits, Math.Min(MaxLeaderCopies, Math.Ceiling(MaxLeaderLength / width)));
        StringBuilder run = new StringBuilder(pattern.Length * count);
        for (int i = 0; i < count; i++)
        {
            run.Append(pattern);
        }
        _ops.Add(new TextOp(start, baseline, lineTop, s.Font, s.TextSize, CssColor.Fade(s.TextFillColor ?? s.Color, s.InlineFade),
            run.ToString(), s.WordSpacing, s.LetterSpacing) { Tag = it.Tag }.WithStroke(s));
    }

    // One link area per run of items sharing an href, tagged with the enclosing Link structure element.
    void EmitLinks(List<Item> items, float[] xs, float lineTop, float lineH)
    {
        int i = 0;
        while (i < items.Count)
        {
            string? href = items[i].Href;
            if (href == null)
            {
                i++;
                continue;
            }
            int start = i;
            StructElem? link = null;
            // Hrefs are compared by reference, so only adjacent items holding the same string
            // instance share one area.
            for (; i < items.Count && items[i].Href == href; i++)
            {
                link ??= items[i].Tag?.Parent.Closest("Link");
            }
            _ops.Add(new LinkOp(xs[start], lineTop, xs[i] - xs[start], lineH, href) { Link = link });
        }
    }
}
