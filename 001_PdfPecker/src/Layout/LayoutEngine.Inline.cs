using System;
using System.Collections.Generic;
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;

namespace PdfPecker.Layout;

// Inline formatting context: a run of consecutive inline nodes is collected
// into a flat item stream, then broken into lines and placed.

internal sealed partial class LayoutEngine
{
    /// <summary>Paints one line fragment of an inline box: background, shadows,
    /// borders and outline, merged across the box's fragments unless its
    /// decorations are cloned per fragment.</summary>
    // Each fragment of a split box keeps only its own side's radii: the first
    // fragment keeps the start-side radii, the last keeps the end-side radii.
    private void PaintInlineFragment(in InlineFragment f, in FragmentProgress p)
    {
        ComputedStyle s = f.Deco.Style;
        if (!s.Visible || f.W <= 0f || f.H <= 0f) return;
        float mergedX = f.X, mergedW = f.W;
        bool first = true, last = true;
        if (!s.BoxDecorationClone)
        {
            first = p.Seen == 0;
            last = p.Seen == p.Count - 1;
            mergedW = p.Total;
            // With shared decorations the fragment draws a slice of one box as wide as all
            // fragments together; mergedX moves back to where that box starts. Example: Total 300,
            // Before 100, W 80 gives X minus 100 left to right, or X minus 120 right to left.
            mergedX = f.X - (s.Rtl ? p.Total - p.Before - f.W : p.Before);
            // In right-to-left text the first fragment in logical order sits at the right, so the
            // start and end flags swap.
            first = s.Rtl ? last : first;
            last = s.Rtl ? p.Seen == 0 : last;
        }
        GroupOp target = f.Group;
        bool clip = BoxPainter.ClipsToText(s);
        // Each shadow counts four units, and text clipping costs one unit per glyph index in the
        // fragment.
        long work = (s.BackgroundImages?.Length ?? 0) + 4 * (s.BoxShadows?.Length ?? 0)
            + (s.OutlineStyle == BorderStyle.None ? 0 : 1) + (s.HasBorder ? 1 : 0)
            + (clip ? f.TextTo - f.TextFrom : 0);
        // Once the per-layout paint budget is used up, only a flat background rectangle is drawn,
        // so cost stays bounded on pathological input.
        if (work > 0 && _inlinePaintWork >= MaxInlinePaintWork)
        {
            if (!clip && CssColor.IsVisible(s.BackgroundColor))
                target.Ops.Add(new RectOp(f.X, f.Y, f.W, f.H,
                    CssColor.Fade(s.BackgroundColor, s.InlineFade)));
            return;
        }
        _inlinePaintWork += work;
        // Radii are taken for the merged box, and the fragment's own rectangle limits which
        // corners apply.
        CornerRadii? radii = BoxPainter.FragmentRadii(s, mergedW, f.H, f.W, f.H, first, last);
        if (s.BoxShadows != null)
            BoxPainter.PaintShadows(target, s, f.X, f.Y, f.W, f.H, radii);
        BoxPainter.PaintFragment(target, s, mergedX, f.Y, mergedW, f.H,
            (f.X, f.Y, f.W, f.H), radii, _images, s.InlineFade);
        if (clip)
            ClipBackgroundToText(target, f.Ops, f.TextFrom, f.TextTo, f.X, f.X + f.W);
        if (s.HasBorder)
        {
            BoxPainter.PaintFragmentBorders(target, s, mergedX, f.Y, mergedW, f.H,
                (f.X, f.Y, f.W, f.H), !(first && last), s.InlineFade);
        }
        // An outline that is merged across fragments is not painted here, so it is not drawn
        // twice.
        if (s.OutlineStyle != BorderStyle.None && !MergesOutline(s, p))
            BoxPainter.PaintOutline(target, s, f.X, f.Y, f.W, f.H, radii);
    }

    // ---------------------------------------------------------------- collection

    private CollectState CollectInline(List<Node> run, float availW,
        FirstLineStyle? firstLine = null)
    {
        var st = RentState();
        st.AvailWidth = availW;
        st.FirstLine = firstLine;
        foreach (Node n in run)
            CollectNode(st, n, href: null, deco: null);
        st.FirstLine = null;
        TrimAdjacentPunctuation(st.Items);
        return st;
    }

    private void CollectNode(CollectState st, Node node, string? href,
        InlineDeco? deco)
    {
        if (node is TextNode t)
        {
            // Text keeps the inherited link even where display:contents removed
            // the synthetic anchor element that supplied it.
            if (href == null && t.Parent is { Style.Contents: true } owner)
                href = ContentsLink(owner);
            CollectTextNode(st, t, href, deco);
            return;
        }
        var e = (Element)node;
        ComputedStyle? s = e.Style;
        // Detached or undisplayed elements add nothing, not even anchors.
        if (s == null || s.Display == Display.None || e.Detached) return;

        if (s.Floated || s.OutOfFlow)
        {
            AddOutOfFlow(st, e, s, deco);
            return;
        }

        int before = st.Items.Count;
        // A contents link from the element applies only when no enclosing link was passed in.
        href ??= e.ContentsHref;
        AddAnchors(st, e, s, ref href);

        if (IsImageLaidOutAsBox(e, s))
        {
            // An image routed as a box keeps the link passed down, or else the nearest one of its
            // own.
            st.Items.Add(LayoutInlineBlock(e, st.AvailWidth, href ?? LinkOf(e)));
            st.LastWasSpace = false;
            AddAtomicBreaks(st, e, before, st.Items.Count - 1);
            return;
        }

        switch (e.Name)
        {
            case "br":
                AddBreak(st, s, null, null);
                return;
            case "svg":
            {
                var svg = SvgSize(e, st.AvailWidth, out float ssw, out float ssh);
                int at = st.Items.Count;
                AddInlineSvg(st, e, s, svg, ssw, ssh, href);
                AddAtomicBreaks(st, e, before, at);
                return;
            }
            case "img" or "embed" or "object" when e.IsPicture:
            {
                int at = st.Items.Count;
                AddInlineImage(st, e, s, href);
                AddAtomicBreaks(st, e, before, at);
                return;
            }
        }

        // A link's own href is the click target for everything inside it.
        if (e.Name == "a" && e.GetAttribute("href") is { Length: > 0 } href0)
            href = href0;

        // ---- atomic inlines: lay out as a block, then treat that block as a
        // single unbreakable box that flows with the text ----
        if (s.IsAtomicInline)
        {
            st.Items.Add(LayoutInlineBlock(e, st.AvailWidth, href));
            st.LastWasSpace = false;
            AddAtomicBreaks(st, e, before, st.Items.Count - 1);
            return;
        }

        CollectInlineElement(st, e, s, href, deco);
    }

    /// <summary>Marks break opportunities before and after an atomic inline
    /// (svg, image, inline block) when its parent's white-space allows
    /// breaking.</summary>
    private static void AddAtomicBreaks(CollectState st, Element e, int before, int at)
    {
        // Nothing is marked when the atomic added no item or the parent's white-space forbids
        // breaking.
        if (st.Items.Count <= at || e.Parent?.Style is not { } p || !IsBreakable(p))
            return;
        // The item before the atomic gets a break opportunity only when it is not already a space
        // or break and has no break set.
        if (before > 0 && st.Items[before - 1] is { Kind: not (ItemKind.Space or ItemKind.Break),
                BreakAfter: BreakAfter.None } prev)
            prev.BreakAfter = BreakAfter.Break;
        st.Items[^1].BreakAfter = BreakAfter.Break;
    }

    private void CollectTextNode(CollectState st, TextNode t, string? href,
        InlineDeco? deco)
    {
        if (Tags != null) _textTag = Tags.Of(t);
        Element owner = t.Parent!;
        // Generated content marks its leader runs between annotation markers.
        if (owner.Generated && t.Text.IndexOf('\uFFF9') >= 0)
            AddWithLeaders(st, t.Text, owner.Style!, href, deco);
        else
            AddText(st, t.Text,
                st.FirstLine is { } fl ? fl.Map(owner.Style!) : owner.Style!, href, deco);
        _textTag = null;
    }

    private void AddOutOfFlow(CollectState st, Element e, ComputedStyle s,
        InlineDeco? deco)
    {
        var it = Rent(s.Floated ? ItemKind.Float : ItemKind.Absolute, s);
        it.Element = e;
        if (!s.Floated && s.Position == Position.Absolute
            && PositionedDeco(deco) is { } holder)
        {
            it.Deco = holder;
            holder.HoldsAbsolutes = true;
        }
        if (_measuring && s.Floated)
        {
            var (min, max) = Intrinsic(e);
            float m = FixedHorizontalMargins(s);
            it.Width = max + m;
            it.FloatMin = min + m;
        }
        st.Items.Add(it);
    }

    private void AddAnchors(CollectState st, Element e, ComputedStyle s,
        ref string? href)
    {
        if (e.Id != null) AddAnchor(st, s, e.Id);
        if (e.Name == "a" && e.GetAttribute("name") is { } name) AddAnchor(st, s, name);
        if (e.LayoutKey != null) AddAnchor(st, s, e.LayoutKey);
        if (e.FootnoteBody is { FootnoteIndex: >= 0 } note)
        {
            AddAnchor(st, s, FootnoteSetup.CallKey(note.FootnoteIndex));
            // A footnote call links to its body, replacing any enclosing link.
            href = "#" + FootnoteSetup.BodyKey(note.FootnoteIndex);
        }
    }

    /// <summary>Replaced elements that need box treatment — layered, with
    /// vertical margins, or pictures with radii, object-fit, an outline, a
    /// painted box or padding — take the generic inline-block route.</summary>
    private static bool IsImageLaidOutAsBox(Element e, ComputedStyle s) =>
        e.IsReplaced
        && (s.Layered || HasVerticalMargin(s)
        || (e.IsPicture
        && (s.BorderRadii != null || s.ObjectFit != ObjectFit.Fill
        || s.OutlineStyle != BorderStyle.None || PaintsInlineBox(s)
        || HasPadding(s.PaddingTop) || HasPadding(s.PaddingRight)
        || HasPadding(s.PaddingBottom) || HasPadding(s.PaddingLeft))));

    /// <summary>
    /// A percentage padding counts even when it would resolve to zero, since its base is not known
    /// here.
    /// </summary>
    private static bool HasPadding(Length padding) =>
        padding.IsPercent || padding.Resolve(0f, 0f) > 0f;

    /// <summary>Whether the box has a non-zero vertical margin. Automatic and
    /// zero margins do not count.</summary>
    private static bool HasVerticalMargin(ComputedStyle s) =>
        HasMargin(s.MarginTop) || HasMargin(s.MarginBottom);

    /// <summary>
    /// A percentage margin counts for the same reason; negative margins count too.
    /// </summary>
    private static bool HasMargin(Length margin) =>
        !margin.IsAuto && (margin.IsPercent || margin.Resolve(0f, 0f) != 0f);

    private void CollectInlineElement(CollectState st, Element e, ComputedStyle s,
        string? href, InlineDeco? deco)
    {
        float pl = s.PaddingLeft.Resolve(0, 0) + s.BorderLeft;
        float pr = s.PaddingRight.Resolve(0, 0) + s.BorderRight;
        var outer = deco;
        bool paints = PaintsInlineBox(s)
            || (s.BoxDecorationClone && (pl > 0 || pr > 0));
        if (paints || s.Positioned)
            deco = new InlineDeco(e, s, outer, pl, pr) { Paints = paints };
        float ml = AutoAsZero(s.MarginLeft);
        float mr = AutoAsZero(s.MarginRight);
        int before = st.Items.Count;
        var (directOpen, directClose) = BidiControls(s);
        if (directOpen is not null) AddBidiControl(st, s, directOpen);

        // edge = padding and border + margin on this side. An empty edge
        // still leaves a zero-width strut when the box's text metrics exceed
        // its parent's, so they count on the line.
        AddInlineEdge(st, s, pl, ml, href, deco, outer, marginFirst: true);
        // A zero-width spacer keeps the box's larger text metrics on the line even without
        // padding, border or margin.
        if (pl + ml <= 0 && StrutExceedsParent(s)) AddSpacer(st, s, 0, href, deco);
        foreach (Node c in e.Children) CollectNode(st, c, href, deco);
        AddInlineEdge(st, s, pr, mr, href, deco, outer, marginFirst: false);
        if (directClose is not null) AddBidiControl(st, s, directClose);
        // A deco that paints nothing and holds no absolutes is dropped: its
        // items go back to the enclosing deco.
        if (deco is { Paints: false, HoldsAbsolutes: false } && deco != outer)
            for (int i = before; i < st.Items.Count; i++)
                if (st.Items[i].Deco == deco) st.Items[i].Deco = outer;

        if (s.Position == Position.Relative)
            ShiftRelative(st, before, s);
    }

    /// <summary>Whether the box's text ascent or descent exceeds its parent's:
    /// an inline parent's text metrics, otherwise the parent's strut.</summary>
    private static bool StrutExceedsParent(ComputedStyle s)
    {
        var p = s.ParentStyle;
        if (p == null) return false;
        TextMetrics(s, out float sa, out float sd);
        float pa, pd;
        if (p.Display == Display.Inline)
            TextMetrics(p, out pa, out pd);
        else
            StrutMetrics(p, out pa, out pd);
        // The 0.01 tolerance keeps float rounding from adding a strut.
        return sa > pa + 0.01f || sd > pd + 0.01f;
    }

    private static InlineDeco? PositionedDeco(InlineDeco? deco)
    {
        for (; deco != null && !deco.Style.Positioned; deco = deco.Parent) { }
        return deco;
    }

    /// <summary>Whether an inline box paints background, an image, a shadow,
    /// a border, or an outline.</summary>
    private static bool PaintsInlineBox(ComputedStyle s) =>
        CssColor.IsVisible(s.BackgroundColor) || s.BackgroundImages != null
        || s.BoxShadows != null || s.HasBorder || s.OutlineStyle != BorderStyle.None;

    /// <summary>One inline edge: padding and border on the box's own deco, and
    /// the margin, outside them, on the enclosing deco. A single spacer serves
    /// both when there is no margin or no separate deco.</summary>
    private void AddInlineEdge(CollectState st, ComputedStyle s, float box, float margin,
        string? href, InlineDeco? deco, InlineDeco? outer, bool marginFirst)
    {
        if (box + margin <= 0) return;
        // A single spacer serves when there is no margin to split, or when the box has no deco of
        // its own.
        if (margin <= 0 || deco == outer)
        {
            AddSpacer(st, s, box + margin, href, deco);
            return;
        }
        // The margin lies outside the padding, so it goes first on the start side and last on the
        // end side.
        if (marginFirst) AddSpacer(st, s, margin, href, outer);
        if (box > 0) AddSpacer(st, s, box, href, deco);
        if (!marginFirst) AddSpacer(st, s, margin, href, outer);
    }

    /// <summary>Shifts everything collected since <paramref name="first"/>
    /// by the <c>position: relative</c> offsets.</summary>
    private static void ShiftRelative(CollectState st, int first, ComputedStyle s)
    {
        float dx = RelativeOffset(s.Left, s.Right);
        float dy = RelativeOffset(s.Top, s.Bottom);
        for (int i = first; i < st.Items.Count; i++)
        {
            st.Items[i].RelX += dx;
            st.Items[i].RelY += dy;
        }
    }

    private static float RelativeOffset(Length start, Length end)
    {
        // Right or bottom moves in the opposite direction when left or top is auto. Percentage
        // offsets resolve to zero here.
        if (start.IsAuto)
            return end.IsAuto ? 0f : -(end.IsPercent ? 0f : end.Value);
        return start.IsPercent ? 0f : start.Value;
    }

    /// <summary>Auto margins in inline formatting contexts become zero.</summary>
    private static float AutoAsZero(Length margin) =>
        margin.IsAuto ? 0 : margin.Resolve(0, 0);

    private static float FixedHorizontalMargins(ComputedStyle s) =>
        (s.MarginLeft.IsAuto || s.MarginLeft.IsPercent ? 0f : s.MarginLeft.Value)
        + (s.MarginRight.IsAuto || s.MarginRight.IsPercent ? 0f : s.MarginRight.Value);

    /// <summary>The link target of an element: its own contents link, else the
    /// nearest enclosing link.</summary>
    private static string? LinkOf(Element e)
    {
        if (e.ContentsHref != null) return e.ContentsHref;
        for (Element? p = e.Parent; p != null; p = p.Parent)
        {
            if (p.Name == "a" && p.GetAttribute("href") is { Length: > 0 } href)
                return href;
            if (p.ContentsHref != null) return p.ContentsHref;
        }
        return null;
    }

    private static string? ContentsLink(Element owner)
    {
        for (Element? p = owner; p is { Style.Contents: true }; p = p.Parent)
        {
            if (p.Name == "a" && p.GetAttribute("href") is { Length: > 0 } href)
                return href;
            if (p.ContentsHref != null) return p.ContentsHref;
        }
        return null;
    }

    // ---------------------------------------------------------------- images

    private void AddInlineImage(CollectState st, Element e, ComputedStyle s, string? href)
    {
        PdfImage? img = ImageSize(e, st.AvailWidth, out float w, out float h, out var svgImage);
        // object/embed documents: the laid-out SVG renders in place of the image.
        if (svgImage != null)
        {
            AddInlineSvg(st, e, s, svgImage, w, h, href, file: true);
            return;
        }
        if (w <= 0 || h <= 0) return;

        float ml = AutoAsZero(s.MarginLeft), mr = AutoAsZero(s.MarginRight);
        if (ml > 0) AddSpacer(st, s, ml, href, null);
        var it = Rent(ItemKind.Image, s);
        // A hidden image keeps its size on the line but draws nothing.
        it.Image = s.Visible ? img : null;
        it.Width = w;
        it.Height = h;
        // Percentage-sized images may shrink to nothing while measuring.
        if (_measuring && IsCompressible(s)) it.MinWidth = 0f;
        // Images and SVG groups may paint past their width by this margin, which is recorded as
        // the reach.
        it.PageExcess = _replacedExcess;
        it.Href = href ?? LinkOf(e);
        it.Tag = Tags?.Of(e);
        st.Items.Add(it);
        if (mr > 0) AddSpacer(st, s, mr, href, null);
        st.LastWasSpace = false;
    }

    private static bool IsCompressible(ComputedStyle s) =>
        s.Width.IsPercent || s.MaxWidth.IsPercent;

    /// <summary>An SVG becomes one box item whose border box is the laid-out
    /// size plus padding and borders. Shared by inline <c>svg</c> elements and
    /// SVG documents of images and objects.</summary>
    private void AddInlineSvg(CollectState st, Element e, ComputedStyle s,
        PdfPecker.Svg.SvgImage svg, float sw, float sh, string? href, bool file = false)
    {
        if (sw <= 0 || sh <= 0) return;
        float ml = AutoAsZero(s.MarginLeft), mr = AutoAsZero(s.MarginRight);
        if (ml > 0) AddSpacer(st, s, ml, href, null);
        float pl = s.PaddingLeft.Resolve(0, 0) + s.BorderLeft,
              pr = s.PaddingRight.Resolve(0, 0) + s.BorderRight,
              pt = s.PaddingTop.Resolve(0, 0) + s.BorderTop,
              pb = s.PaddingBottom.Resolve(0, 0) + s.BorderBottom;
        float w = sw + pl + pr, h = sh + pt + pb;
        var ops = new List<DrawOp>();
        var group = new GroupOp { Reach = w + _replacedExcess };
        ops.Add(group);
        BoxPainter.Paint(group, s, 0, 0, w, h, _images);
        if (s.Visible && svg != null)
        {
            // An SVG document is clipped to the inner border radii; an inline
            // svg element draws unclipped.
            if (file)
            {
                // Clipping uses radii reduced by the padding and borders, so the drawing stays
                // inside the content edge.
                var inner = BoxPainter.InnerRadii(BoxPainter.Radii(s, w, h), pl, pt, pr, pb);
                AddSvgImage(ops, s, svg, pl, pt, sw, sh, inner, Tags?.Of(e));
            }
            else AddSvgDrawing(ops, svg, pl, pt, sw, sh, Tags?.Of(e));
        }
        st.Items.Add(new Item
        {
            Kind = ItemKind.Box, Style = s, Width = w, Height = h, BoxBaseline = h,
            BoxOps = ops, Href = href ?? LinkOf(e),
            MinWidth = _measuring && IsCompressible(s) ? pl + pr : -1
        });
        if (mr > 0) AddSpacer(st, s, mr, href, null);
        st.LastWasSpace = false;
    }

    /// <summary>An atomic inline (replaced element, button, inline block) is
    /// laid out as a block at its natural width and kept whole on a line; its
    /// baseline is the block's own, or its bottom edge when it has none.</summary>
    private Item LayoutInlineBlock(Element e, float availW, string? href)
    {
        Captured cap;
        if (!_measuring)
            cap = CaptureBox(e, availW, shrinkToFit: true);
        else if (_measuredInlineBlocks.TryGetValue((e, MeasuredWidthKey(e, availW)), out var cached))
            cap = cached;
        else
        {
            var measured = CaptureBox(e, availW, shrinkToFit: true);
            // The measuring cache keeps geometry but no ops, since measuring never draws.
            _measuredInlineBlocks[(e, MeasuredWidthKey(e, availW))] = new Captured
            {
                Ops = [], AnchorIds = measured.AnchorIds, Width = measured.Width,
                Height = measured.Height, Baseline = measured.Baseline,
                ForcedBreaks = measured.ForcedBreaks, BoxX = measured.BoxX,
                BoxY = measured.BoxY, BoxW = measured.BoxW, BoxH = measured.BoxH,
                Absolutes = measured.Absolutes
            };
            cap = measured;
        }
        // With no baseline of its own the block aligns by its bottom edge.
        float bl = float.IsNaN(cap.Baseline) ? cap.Height : cap.Baseline;
        if (e.Control is { Kind: ControlKind.Button or ControlKind.Submit }
            && float.IsNaN(cap.Baseline))
        {
            // Buttons without a baseline take the bottom margin off, so it does not raise the
            // baseline.
            bl -= AutoAsZero(e.Style.MarginBottom);
        }
        var it = new Item
        {
            Kind = ItemKind.Box, Style = e.Style, Width = cap.Width, Height = cap.Height,
            BoxBaseline = bl, Capture = cap, Href = href
        };
        if (_measuring)
        {
            var (min, max) = Intrinsic(e);
            float m = FixedHorizontalMargins(e.Style);
            if (e.Style.Width.IsPercent)
                it.Width = max + m;
            // While measuring, the minimum width never exceeds the width, and a percentage width
            // is replaced by the max-content width plus fixed margins.
            it.MinWidth = Math.Min(it.Width, min + m);
        }
        return it;
    }

    private float MeasuredWidthKey(Element e, float availW)
    {
        ComputedStyle s = e.Style;
        // Replaced elements, percentages and auto margins depend on the width, so they are keyed
        // by the exact width.
        if (e.IsReplaced || !_intrinsicCache.TryGetValue(e, out var bounds))
            return availW;
        if (s.Width.IsPercent || s.MinWidth.IsPercent || s.MaxWidth.IsPercent
            || s.MarginLeft.IsAuto || s.MarginLeft.IsPercent
            || s.MarginRight.IsAuto || s.MarginRight.IsPercent
            || s.MarginTop.IsPercent || s.MarginBottom.IsPercent
            || s.PaddingLeft.IsPercent || s.PaddingRight.IsPercent
            || s.PaddingTop.IsPercent || s.PaddingBottom.IsPercent)
            return availW;
        // Once the box fits at its max-content width, any wider space lays it out the same way, so
        // all such widths share the infinity key.
        return availW - s.MarginLeft.Value - s.MarginRight.Value >= bounds.Max
            || availW >= UnboundedMeasure
            ? float.PositiveInfinity
            : availW;
    }

    // ---------------------------------------------------------------- text

    /// <summary>Splits generated text at leader markers (U+FFF9 … U+FFFB):
    /// each marked span becomes a leader item, filled later by the line
    /// breaker.</summary>
    private void AddWithLeaders(CollectState st, string text, ComputedStyle style,
        string? href, InlineDeco? deco)
    {
        int i = 0;
        while (i < text.Length)
        {
            int start = text.IndexOf('\uFFF9', i);
            // An opening marker with no closing one ends leader parsing, and the rest is added as
            // plain text.
            int end = start < 0 ? -1 : text.IndexOf('\uFFFB', start + 1);
            if (start < 0 || end < 0) { AddText(st, text[i..], style, href, deco); break; }
            if (start > i) AddText(st, text[i..start], style, href, deco);
            var it = Rent(ItemKind.Leader, style);
            // The leader source excludes both markers; the line breaker fills the leader later.
            it.Source = text.Substring(start + 1, end - start - 1);
            it.Length = it.Source.Length;
            it.Href = href;
            it.Deco = deco;
            st.Items.Add(it);
            st.LastWasSpace = false;
            i = end + 1;
        }
    }

    // ---------------------------------------------------------------- flush

    /// <summary>Breaks and draws a run of inline content inside
    /// <paramref name="container"/>, returning the y below the content.</summary>
    private float FlushInline(List<Node> run, Element container,
        float x, float y, float w, bool firstInBlock, out bool produced)
    {
        Cancellation.ThrowIfCancellationRequested();
        // The page box is taken once and cleared, so nested flushes do not paginate against it.
        PageBox? pages = _inlinePageBox;
        _inlinePageBox = null;
        _inlineDepth++;
        try
        {
            return FlushInlineCore(run, container, x, y, w, firstInBlock, pages, out produced);
        }
        finally
        {
            // The item pool is reset only when the outermost flush ends, since nested flushes
            // still hold rented items.
            if (--_inlineDepth == 0) _itemPoolUsed = 0;
        }
    }
    private float FlushInlineCore(List<Node> run, Element container,
        float x, float y, float w, bool firstInBlock, PageBox? pages, out bool produced)
    {
        _boxLayouts++;
        NoteCbKind(y);
        CollectState st = CollectInline(run, w);
        var items = st.Items;
        long cost = 0;
        foreach (Item it in items)
            if (it.IsText) cost += it.Length;
        // Text makes layout cost grow by one unit per 32 characters, on top of one unit per run.
        _boxLayouts += cost / CharactersPerLayout;
        if (!HasRenderable(items))
        {
            PlaceEmptyRun(items, x, y, w);
            ReturnState(st);
            produced = false;
            return y;
        }

        ComputedStyle cs = container.Style!;
        ResolveBidi(items, cs);
        float firstIndent = firstInBlock ? cs.TextIndent : 0f;
        if (_marker is { Inside: true } lm)
        {
            float mw = InsideMarkerWidth(lm);
            lm.ContentX = x + firstIndent + mw;
            lm.ContentRight = x + w - firstIndent - mw;
            firstIndent += mw;
        }
        bool lineMoves = FloatsBelow(y)
            || items.Exists(it => it.Kind == ItemKind.Float);
        float letterIndent = 0;
        // An initial-letter float takes over the text indent, which is then applied beside the
        // letter instead of to the first line.
        if (firstInBlock && firstIndent != 0
            && items.Exists(it => it.Kind == ItemKind.Float
                && IsInitialLetter(it.Element)))
        {
            (letterIndent, firstIndent) = (firstIndent, 0f);
        }
        // Measuring and unpaginated layout never break across pages.
        if (_measuring || !_paginate) pages = null;
        StrutMetrics(cs, out float strutAscent, out float strutDescent);
        float lineH = strutAscent + strutDescent;
        var para = new Paragraph(this, items, cs, x, y, w, firstIndent,
            lineH, pages) { LetterIndent = letterIndent };
        FloatLines? floats = lineMoves || pages != null ? para.NewLines() : null;
        para.First = FirstLineItems(run, container, firstInBlock, w, items, cs);
        int primed = _ops.Count;

        // When paginating, the first break pass alone may leave lines on a page boundary; the loop
        // below refines them.
        var lines = para.Break(floats);
        // When paginating, re-break until the lines settle: a moved line's
        // height becomes a hint for the next pass; otherwise the planned
        // forced breaks must repeat. Eight passes at most.
        if (pages != null)
        {
            Dictionary<int, float>? hints = null;
            bool[]? overPlan = null;
            for (int pass = 0; pass < MaxRebreaks; pass++)
            {
                // A line that moved records its height as a hint for the next pass, keyed by line
                // index.
                if (floats.Moved >= 0)
                {
                    (hints ??= [])[floats.Moved] = floats.MovedHeight;
                }
                else
                {
                    // With floats in play, a stable break with no moved line is final, and the
                    // forced-break plan is not used.
                    if (lineMoves) break;
                    bool[] plan = PlanLineBreaks(lines, cs, y);
                    // The plan repeating the previous pass means the breaks have settled.
                    if (SamePlan(plan, overPlan)) break;
                    overPlan = plan;
                }
                ReturnLines(lines);
                // Float ops added during the failed pass are dropped before breaking again, so
                // floats are not placed twice.
                Truncate(primed);          // this run's float placements
                floats = para.NewLines();
                floats.HeightHints = hints;
                floats.ForcedBefore = overPlan;
                lines = para.Break(floats);
            }
        }

        produced = true;
        float yEnd = PlaceLines(lines, cs, x, y, w, firstIndent, lineMoves);
        // A clearing break on the last line moves the bottom past the floats
        // it clears.
        if (lineMoves && lines.Count > 0
            && ClearingBreak(lines[^1]) is { } ct)
            yEnd = Cleared(ct, yEnd);
        // Content whose band meets a float shape is adjusted after placement.
        if (lineMoves && _floats!.ShapeIn(y, yEnd))
            LiftInlineContent(primed);
        ReturnLines(lines);
        if (para.First != null) ReturnState(para.First);
        ReturnState(st);
        return yEnd;
    }

    /// <summary>Places the zero-height anchors and floats of a run with no
    /// text (or images) to break.</summary>
    private void PlaceEmptyRun(List<Item> items, float x, float y, float w)
    {
        foreach (Item it in items)
        {
            if (it.Kind == ItemKind.Anchor) SetAnchor(it.AnchorId!, y);
            else if (it.Kind == ItemKind.Float)
                PlaceFloat(MeasureFloat(it.Element!, w), y, x, w);
            else if (it.Kind == ItemKind.Absolute)
                QueueAbsolute(it.Element!, x, y);
        }
    }

    /// <summary>The items recollected with first-line styling for the first
    /// line of a block, or null when there is none, while measuring, or when
    /// the styled content differs in length from the plain one.</summary>
    private CollectState? FirstLineItems(List<Node> run, Element container,
        bool firstInBlock, float w, List<Item> items, ComputedStyle cs)
    {
        if (!firstInBlock || container.FirstLine is not { } fl || _measuring)
            return null;
        var collected = CollectInline(run, w, fl);
        ResolveBidi(collected.Items, cs);
        // First-line items are used only when their content units line up one to one with the
        // plain items.
        if (ContentLength(collected.Items) != ContentLength(items))
        {
            ReturnState(collected);
            return null;
        }
        return collected;
    }

    /// <summary>Content units of an item: its text length, or one for
    /// anything else.</summary>
    private static int ContentUnits(Item it) =>
        it.IsText ? it.Length : 1;

    private static long ContentLength(List<Item> items)
    {
        long total = 0;
        foreach (var it in items) total += ContentUnits(it);
        return total;
    }

    /// <summary>Whether a run would draw anything — text, a break, an image or
    /// box, a non-zero spacer, or a preserved space. Collapsible whitespace and
    /// anchors alone draw nothing.</summary>
    private static bool HasRenderable(List<Item> items)
    {
        foreach (var it in items)
            switch (it.Kind)
            {
                case ItemKind.Text or ItemKind.Break or ItemKind.Image or ItemKind.Box:
                    return true;
                // A zero-width spacer, such as the strut placeholder, does not count as content.
                case ItemKind.Spacer when it.Width != 0:
                    return true;
                // A `pre' space still draws its advance.
                case ItemKind.Space when !IsCollapsible(it.Style!):
                    return true;
            }
        return false;
    }
}
