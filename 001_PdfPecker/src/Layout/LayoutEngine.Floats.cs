using System;
using System.Collections.Generic;
using PdfPecker.Css;
using PdfPecker.Html;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    #region Flex items

    /// <summary>
    /// Lays out one column flex line of <paramref name="items"/> inside <paramref name="e"/>:
    /// cross-axis widths and alignment first, then flex growth, auto margins and justify-content
    /// along the column. <paramref name="items"/> is reversed in place for column-reverse.
    /// Returns the bottom of the line.
    /// </summary>
    private float LayoutFlexColumnLine(Element e, List<BoxItem> items, float x,
        float y, float w, float? definiteH, float minH)
    {
        var s = e.Style;
        var rev = s.FlexDirection == FlexDirection.ColumnReverse;
        var justify = s.JustifyContent;
        // Column-reverse is laid out as a forward column over the reversed list, so
        // justify-content is mirrored to keep start and end on the same physical edges.
        if (rev) { items.Reverse(); justify = Mirror(justify); }
        var gap = GapOf(s.RowGap, w);
        var tw = new float[items.Count];
        var offX = new float[items.Count];
        var stretched = new bool[items.Count];
        var ov = new float?[items.Count];
        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            var ss = it.Style;
            var align = SelfAlign(it, s.AlignItems, false);
            var auto = it.AutoMl || it.AutoMr;
            // A stretched item takes the full line width; an item with an auto cross margin, or
            // with its own width or width keyword, keeps its own width and is aligned instead.
            if (align == BoxAlign.Stretch && !auto &&
                (it.El == null || ss.Width.IsAuto
                 && ss.WidthKeyword == SizeKeyword.None))
            {
                stretched[i] = true;
                tw[i] = w;
                // A replaced item cannot stretch by layout alone, so its border-box width is
                // computed here and passed on as a width override.
                if (it.IsReplaced) ov[i] = StretchedReplacedWidth(it, w, w);
                continue;
            }
            // A percentage width is resolved once to a clamped border-box width and recorded in
            // ov, so the later layout uses the same width the measurement used.
            var borderW = it.El != null && !ss.Width.IsAuto && !it.IsReplaced
                && ss.Width.IsPercent
                ? ov[i] = PercentBorderWidth(ss, w)
                : null;
            var itemW = borderW
                       ?? (it.El != null && !ss.Width.IsAuto && !it.IsReplaced
                ? ss.Width.Resolve(w) + (ss.BorderBox ? 0 : HorizontalFrame(ss, w))
                : ss.WidthKeyword == SizeKeyword.MaxContent
                ? ItemIntrinsic(it).Pref
                : Math.Min(ItemIntrinsic(it).Pref, Math.Max(ItemIntrinsic(it).Min, w - it.Ml - it.Mr)));
            tw[i] = itemW + it.Ml + it.Mr;
            var free = w - tw[i];
            // Auto margins absorb the free cross space before align-self does; with both auto
            // margins the item is centred.
            offX[i] = it.AutoMl && it.AutoMr ? free / 2
                : it.AutoMl ? free
                : it.AutoMr ? 0
                : align switch { BoxAlign.End => free, BoxAlign.Center => free / 2, _ => 0 };
        }

        // A definite height is preferred; otherwise a positive min-height is the only extent
        // against which free space can be distributed.
        float? extent = definiteH is { } definite ? definite
            : minH > 0 ? minH : null;
        var grown = false;
        var distAny = false;
        var basisOnly = false;
        foreach (var it in items)
        {
            if (it.Style.FlexGrow > 0) grown = true;
            if (it.AutoMt || it.AutoMb) distAny = true;
            if (it.El != null && !it.Style.FlexBasis.IsAuto) basisOnly = true;
        }
        var kwDist = justify is not (BoxAlign.Normal or BoxAlign.Start or BoxAlign.Stretch);
        var grow = new float?[items.Count];
        var caps = new Captured?[items.Count];
        float before = 0, between = 0;
        var extraBefore = new float[items.Count];
        var extraAfter = new float[items.Count];
        // pre-pass gate: fire only when free space is likely — a definite or minimum extent
        // together with a grow weight, auto margins or a nondefault justify.
        // A box flex-basis fires the pre-pass on its own.
        if (extent is { } && (grown || distAny || kwDist) || basisOnly)
        {
            var hyps = new float[items.Count];
            var sizes = new float[items.Count];
            // gaps starts as the sum of the row gaps and then collects each item's hypothetical
            // outer height, so it becomes the line's total used extent.
            var gaps = gap * (items.Count - 1);
            var growSum = 0f;
            for (var i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var m = caps[i] = Measure(it, e, tw[i], stretched[i], ov[i]);
                hyps[i] = sizes[i] = m.Height - it.Mt - it.Mb;
                var hi = hyps[i];
                var ss = it.Style;
                // A percentage flex-basis resolves only against a definite height; with only a
                // min-height the content height is kept.
                if (it.El != null && !ss.FlexBasis.IsAuto
                                  && (!ss.FlexBasis.IsPercent || definiteH.HasValue))
                {
                    // The basis is floored at the item's min-height, or at its content height
                    // when no min-height applies.
                    var finv = VerticalFrame(ss, w);
                    var b = ss.FlexBasis.Resolve(definiteH ?? 0) + (ss.BorderBox ? 0 : finv);
                    var minom = ss.MinHeight.IsAuto
                        || ss.MinHeight.IsPercent && !definiteH.HasValue
                        ? 0f : ss.MinHeight.Resolve(definiteH ?? 0);
                    var minl = minom > 0 ? Math.Max(finv, minom + (ss.BorderBox ? 0 : finv))
                        : hyps[i];
                    // A flex-basis may be smaller than the content; the result is floored at the
                    // min-height when one is set, else at the measured content height.
                    hi = Math.Max(b, minl);
                }
                if (it.El != null && !ss.MaxHeight.IsAuto && !ss.MaxHeight.IsPercent)
                    hi = Math.Min(hi, Math.Max(hyps[i], ss.MaxHeight.Value));
                sizes[i] = hi;
                gaps += hi + it.Mt + it.Mb;
                if (it.El != null) growSum += ss.FlexGrow;
            }

            var free = extent is { } lt ? lt - gaps : 0f;
            if (free > 0.01f && growSum > 0)
            {
                // When the grow factors add up to less than 1, only that fraction of the free
                // space is shared out. For example, a single item with flex-grow 0.5 and 100 px
                // free gains 50 px.
                var dist = growSum < 1 ? free * growSum : free;
                for (var i = 0; i < items.Count; i++)
                {
                    var it = items[i];
                    if (it.El == null || !(it.Style.FlexGrow > 0)) continue;
                    var hi = sizes[i] + dist * it.Style.FlexGrow / growSum;
                    if (!it.Style.MaxHeight.IsAuto && !it.Style.MaxHeight.IsPercent)
                        hi = Math.Min(hi, Math.Max(hyps[i], it.Style.MaxHeight.Value));
                    // free is reduced by what each item actually took, so space withheld by a
                    // max-height cap stays free for auto margins or justify-content.
                    free -= hi - sizes[i];
                    sizes[i] = hi;
                }
            }

            for (var i = 0; i < items.Count; i++)
                if (items[i].El != null && Math.Abs(sizes[i] - hyps[i]) > 0.01f)
                    grow[i] = sizes[i];
            if (free > 0.01f)
            {
                var autos = 0;
                foreach (var it in items)
                {
                    if (it.AutoMt) autos++;
                    if (it.AutoMb) autos++;
                }
                // Auto margins take all remaining free space and so override justify-content,
                // split evenly among every auto top and bottom margin.
                if (autos > 0)
                {
                    var a = free / autos;
                    for (var i = 0; i < items.Count; i++)
                    {
                        if (items[i].AutoMt) extraBefore[i] = a;
                        if (items[i].AutoMb) extraAfter[i] = a;
                    }
                }
                else Distribute(justify, free, items.Count, out before, out between);
            }
            else if (free < -0.01f && justify is BoxAlign.SpaceBetween or BoxAlign.SpaceAround)
                Distribute(justify, free, items.Count, out before, out between);
        }

        var cY = y + before;
        var baseline = float.NaN;
        for (var i = 0; i < items.Count; i++)
        {
            var it = items[i];
            cY += extraBefore[i];
            var c = caps[i];
            // A capture can be moved into place only if the item was not resized and has no forced
            // page break, since a break depends on the real position on the page.
            if (c != null && grow[i] == null && !it.Style.PageBreakBefore
                && !it.Style.PageBreakAfter && Reusable(c, cY))
            {
                Place(c, x + offX[i], cY);
                if (float.IsNaN(baseline) && !float.IsNaN(c.Baseline)) baseline = cY + c.Baseline;
                cY += c.Height;
            }
            else if (it.El == null)
            {
                cY = FlushInline(it.Run!, e, x + offX[i], cY, tw[i], true, out _);
                // A run without an element is laid out as inline content; its first baseline
                // becomes the line's baseline if none is set yet.
                if (float.IsNaN(baseline)) baseline = _lastBaseline;
            }
            else
            {
                var iy = cY + it.Mt;
                if (it.Style.PageBreakBefore) iy = NextPage(iy);
                if (grow[i] is { } gW)
                {
                    _heightOverride[it.El] = gW;
                    // Without a definite container height the override is also recorded as
                    // indefinite, so percentages inside the item are not resolved against it.
                    if (definiteH == null) (_indefiniteOverride ??= [])!.Add(it.El);
                }
                // _lastBaseline is saved and cleared so the baseline taken afterwards belongs to
                // this item only; if the item sets none, the saved value is restored.
                var sb = _lastBaseline;
                _lastBaseline = float.NaN;
                var knownBefore = _knownBoxes;
                // The known boxes from the measurement are handed to the layout so its work can be
                // reused, but only when the item kept its measured height.
                if (caps[i] is { } ms && grow[i] == null) _knownBoxes = ms.Known;
                if (ov[i] is { } ow) _widthOverride[it.El] = ow;
                float h;
                // The overrides are keyed by element and shared, so they are removed in finally;
                // an exception would otherwise leave them active for later layouts.
                try
                {
                    h = LayoutBlockBox(it.El, x + offX[i], iy, tw[i], !stretched[i]);
                }
                finally
                {
                    _knownBoxes = knownBefore;
                    if (ov[i] != null) _widthOverride.Remove(it.El);
                    if (grow[i] != null) { _heightOverride.Remove(it.El); _indefiniteOverride?.Remove(it.El); }
                }
                if (float.IsNaN(baseline)) baseline = _lastBaseline;
                if (float.IsNaN(_lastBaseline)) _lastBaseline = sb;
                cY = h + it.Mb;
                if (it.Style.PageBreakAfter) cY = NextPage(cY);
            }
            cY += extraAfter[i];
            if (i < items.Count - 1) cY += gap + between;
        }

        // The line's first baseline replaces whatever the items left in _lastBaseline, so the
        // container reports the baseline of its first item.
        if (!float.IsNaN(baseline)) _lastBaseline = baseline;
        return cY;
    }

    /// <summary>
    /// Laid out off-page, then translated once the actual placement is known (float
    /// clearance or float-width wrapping changes the available x, so laying out
    /// directly at the final position is not possible in general).
    /// </summary>
    private LayoutEngine.Captured Measure(BoxItem it, Element container, float outerW,
        bool stretch, float? borderW = null)
    {
        if (it.El == null) return CaptureRun(it.Run!, container, outerW);
        return CaptureBox(it.El, outerW, !stretch, borderW, null, true);
    }

    /// <summary>Border-box width of a stretched replaced item: the line's width less its
    /// margins, clamped by its min and max widths.</summary>
    private static float StretchedReplacedWidth(BoxItem it, float outerW, float basis)
    {
        var ss = it.Style;
        var frame = HorizontalFrame(ss, basis);
        var strip = ss.BorderBox ? frame : 0;
        // The frame is always subtracted from the content space and added back at the end, so with
        // border-box sizing min and max widths are reduced by the frame to compare content with
        // content.
        var spaceW = outerW - it.Ml - it.Mr - frame;
        if (!ss.MaxWidth.IsAuto) spaceW = Math.Min(spaceW, ss.MaxWidth.Resolve(basis) - strip);
        if (!ss.MinWidth.IsAuto) spaceW = Math.Max(spaceW, ss.MinWidth.Resolve(basis) - strip);
        // The content part is floored at 0, so the border-box width is never smaller than the
        // padding and borders.
        return Math.Max(0, spaceW) + frame;
    }

    /// <summary>
    /// Border-box width of an item with a percentage width against the extent
    /// <paramref name="w"/>, clamped by its min and max widths under the declared box-sizing.
    /// The caller adds the margins.
    /// </summary>
    private static float PercentBorderWidth(ComputedStyle s, float w)
    {
        var frame = HorizontalFrame(s, w);
        var wPx = s.Width.Resolve(w) - (s.BorderBox ? frame : 0);
        if (!s.MaxWidth.IsAuto)
            wPx = Math.Min(wPx, s.MaxWidth.Resolve(w) - (s.BorderBox ? frame : 0));
        if (!s.MinWidth.IsAuto)
            wPx = Math.Max(wPx, s.MinWidth.Resolve(w) - (s.BorderBox ? frame : 0));
        return Math.Max(0, wPx) + frame;
    }

    /// <summary>Min- and max-content widths of a flex container, built from its items'
    /// intrinsic widths and gaps.</summary>
    private (float Min, float W) FlexIntrinsic(Element e)
    {
        var s = e.Style;
        var items = CollectBoxItems(e, 0f);
        float w1 = 0, w2 = 0;
        if (s.IsRow)
        {
            var gaps = GapOf(s.ColumnGap, 0) * Math.Max(0, items.Count - 1);
            foreach (var it in items)
            {
                var (iMin, iW) = ItemIntrinsic(it);
                var frame = it.Ml + it.Mr;
                // Without wrapping, every item sits on one line, so min-content is the sum of the
                // items; with wrapping, any item can start a new line, so min-content is the
                // widest item.
                if (s.FlexWrap == FlexWrap.NoWrap) w1 += iMin + frame;
                else w1 = Math.Max(w1, iMin + frame);
                w2 += iW + frame;
            }
            if (s.FlexWrap == FlexWrap.NoWrap) w1 += gaps;
            w2 += gaps;
        }
        else
        {
            foreach (var it in items)
            {
                var (iMin, iW) = ItemIntrinsic(it);
                w1 = Math.Max(w1, iMin + it.Ml + it.Mr);
                w2 = Math.Max(w2, iW + it.Ml + it.Mr);
            }
        }
        // The max-content width is kept at or above the min-content width.
        return (w1, Math.Max(w1, w2));
    }
    #endregion

    #region Floats
    private FloatContext RentFloats()
    {
        if (_floatPool.TryPop(out var f)) return f;
        return new FloatContext();
    }

    private void ReturnFloats(FloatContext f)
    {
        // A pooled context is cleared before it is reused, so no floats leak from one formatting
        // context into another.
        f.Clear();
        _floatPool.Push(f);
    }

    /// <summary>Whether any float extends below <paramref name="y"/>.</summary>
    private bool FloatsBelow(float y) => _floats.Any && _floats.Bottom > y + 0.01f;

    private FloatContext EnterFormattingContext()
    {
        var outer = _floats;
        _floats = RentFloats();
        return outer;
    }

    private float LeaveFormattingContext(FloatContext outer, float bottom)
    {
        // A formatting context grows to hold its floats, so the returned bottom includes the
        // lowest float inside it.
        if (_floats.Any && _floats.Bottom > bottom) bottom = _floats.Bottom;
        ReturnFloats(_floats);
        _floats = outer;
        return bottom;
    }

    private float Cleared(ComputedStyle s, float top)
    {
        if (!(s.ClearLeft || s.ClearRight) || !_floats.Any) return top;
        var y = _floats.ClearY(s.ClearLeft, s.ClearRight);
        return y > top ? y : top;
    }

    /// <summary>The style of the first line break in <paramref name="line"/> that clears
    /// floats, or null.</summary>
    private static ComputedStyle? ClearingBreak(Line line)
    {
        foreach (var it in line.Items)
            if (it.Kind == ItemKind.Break && (it.Style.ClearLeft || it.Style.ClearRight))
                return it.Style;
        return null;
    }

    /// <summary>Elements that avoid floats (CSS 2.2 §9.5): formatting roots, tables, flex,
    /// grid and multi-column containers, replaced elements and <c>&lt;hr&gt;</c>.</summary>
    private static bool AvoidsFloats(Element e) => e.Style.FormattingRoot
        || e.Style.Display == Display.Table || e.Style.IsFlex || e.Style.IsGrid
        || e.Style.IsMultiColumn || e.IsReplaced || e.Name == "hr";

    /// <summary>Lays an avoider out in the first band at or below <paramref name="top"/> that is
    /// free of floats, wide enough for its specified width or, for an auto width, not empty;
    /// <paramref name="top"/> is lowered to that band.</summary>
    private float LayoutBesideFloats(Element e, float x, ref float top, float w)
    {
        var s = e.Style;
        var hasW = !s.Width.IsAuto || e.IsReplaced;
        float left = x, right = x + w;
        // guard bounds the descent, so a band that never opens cannot loop forever.
        for (var guard = 0; guard < 10000; guard++)
        {
            (left, right) = _floats.Band(top, 0.01f, x, x + w);
            // A band that is clear of floats across the whole width always fits, whatever width
            // the box needs.
            if (left <= x + 0.01f && right >= x + w - 0.01f) break;
            if (hasW)
            {
                var ml = s.MarginLeft.IsAuto ? 0 : s.MarginLeft.Resolve(w);
                var mr = s.MarginRight.IsAuto ? 0 : s.MarginRight.Resolve(w);
                // A replaced element needs its intrinsic width; otherwise the specified width plus
                // padding and borders when box-sizing is content-box.
                var need = ml + mr + (e.IsReplaced ? Intrinsic(e).Max
                    : s.Width.Resolve(w) + (s.BorderBox ? 0
                        : s.PaddingLeft.Resolve(w) + s.PaddingRight.Resolve(w)
                          + s.BorderLeft + s.BorderRight));
                if (right - left >= need - 0.01f) break;
            }
            else if (right - left > 0f) break; // an auto width takes any nonempty band
            var bottom = _floats.NextBottom(top, 0.01f);
            // With no lower float edge to move to, the box is laid out in the current band even if
            // it does not fit.
            if (float.IsNaN(bottom) || bottom <= top) break; // stuck: no lower float edge
            top = bottom;
        }
        return LayoutBlockBox(e, left, top, right - left, false);
    }

    /// <summary>Lays a float out for measurement against the containing block width
    /// <paramref name="cbW"/>.</summary>
    private PendingFloat MeasureFloat(Element e, float cbW)
    {
        if (IsInitialLetter(e))
        {
            // Post-layout ink metrics (see MeasureInitialLetter) — falls through to the
            // shrink-to-fit float path when no text is available.
            var letter = MeasureInitialLetter(e, cbW);
            if (letter != null) return letter;
        }
        // While paginating, a float already measured at this width reuses its recorded size;
        // PlaceFloat lays it out again when it is placed.
        if (_paginate && _floatSizes.TryGetValue((e, cbW), out var size))
        {
            return new PendingFloat
            {
                Element = e, CbW = cbW, SizeOnly = true,
                Box = new Captured { Ops = [], Width = size.W, Height = size.H, ForcedBreaks = size.F },
            };
        }
        var box = CaptureBox(e, cbW, true, null, null, false);
        _floatSizes[(e, cbW)] = (box.Width, box.Height, box.ForcedBreaks);
        return new PendingFloat { Element = e, CbW = cbW, Box = box };
    }

    /// <summary>Places a previously laid-out float box at clearance-shifted (y, cbX, cbW), wrapping the
    /// ops the box emitted into a float layer.</summary>
    private void PlaceFloat(PendingFloat f, float y, float cbX, float cbW)
    {
        if (f.Letter != null) { PlaceInitialLetter(f, y, cbX, cbW, 0); return; }

        var e = f.Element;
        var s = e.Style;
        var box = f.Box;
        var width = box.Width;
        var height = box.Height;
        var right = s.Float == FloatSide.Right;
        // A float may not sit above an earlier float (MinTop) or above its clearance.
        var topC = Math.Max(Cleared(s, y), _floats.MinTop);
        float left = cbX, avail = cbW;
        for (var guard = 0; guard < 10000; guard++)
        {
            // Descend past earlier floats until this one fits beside them or the band is clear.
            (left, var banded) = _floats.Band(topC, height, cbX, cbX + cbW);
            avail = banded - left;
            // The loop also stops when the band spans the whole width, so a float wider than its
            // container is placed instead of pushed down forever.
            if (avail >= width - 0.01f || (left <= cbX + 0.01f && banded >= cbX + cbW - 0.01f)) break;
            var fits = _floats.NextBottom(topC, height);
            if (float.IsNaN(fits) || fits <= topC) break; // stuck: no lower float edge
            topC = fits;
        }
        var x = right ? left + avail - width : left;
        var start = _ops.Count;
        float bottom;
        // A reusable capture is moved into place; otherwise the float is laid out again at its
        // measured width.
        if (Reusable(box, topC))
        {
            // A size-only measurement has no ops, so the box is captured again before it is moved
            // into place.
            if (f.SizeOnly) box = CaptureBox(e, f.CbW, true, null, null, false);
            Place(box, x, topC);
            bottom = topC + height;
        }
        else
        {
            var mt = s.MarginTop.IsAuto ? 0 : s.MarginTop.Resolve(cbW);
            var mb = s.MarginBottom.IsAuto ? 0 : s.MarginBottom.Resolve(cbW);
            var ml = s.MarginLeft.IsAuto ? 0 : s.MarginLeft.Resolve(cbW);
            var mr = s.MarginRight.IsAuto ? 0 : s.MarginRight.Resolve(cbW);
            // The override holds the content-box width without margins, so the new layout matches
            // the measured width.
            _widthOverride[e] = Math.Max(0, width - ml - mr);
            try { bottom = LayoutBlockBox(e, x, topC + mt, width, false) + mb; }
            finally { _widthOverride.Remove(e); }
        }
        WrapLayer(start, LayerOp.FloatOrder, false);
        // bottom is never above topC, so a float never ends up with a negative height.
        bottom = Math.Max(topC, bottom);
        var shape = s.ShapeOutside != null ? FloatShapeOf(e, x, topC, width, bottom - topC, f.CbW) : null;
        _floats.Add(new FloatBox { X0 = x, X1 = x + width, Y0 = topC, Y1 = bottom,
            Right = right, OpsIndex = start, Shape = shape });
    }

    /// <summary>Gathers the ops drawn since <paramref name="start"/> into one layer ordered above
    /// floats; layers with a positive order keep their own place in front of it.</summary>
    private void LiftInlineContent(int start)
    {
        // Order 0.375 sits above the float layers (0.25), so in-flow inline content paints over
        // floats.
        var layer = new LayerOp { Order = LayerOp.InlineOverFloatsOrder };
        var kept = start;
        for (var i = start; i < _ops.Count; i++)
        {
            var op = _ops[i];
            if (op is LayerOp l && l.Order > 0) _ops[kept++] = op;
            else layer.Ops.Add(op);
        }
        if (layer.Ops.Count == 0) return;
        // Positive-order layers were moved down to the front of the range, so everything after
        // kept now lies in the new layer and can be cut off.
        _ops.RemoveRange(kept, _ops.Count - kept);
        _ops.Add(layer);
        // Fold records that the ops from start were merged into a layer, so float ops indexes stay
        // in step with _ops.
        _floats.Fold(start);
        _hasLayers = true;
    }

    /// <summary>Moves the ops drawn since <paramref name="start"/> into a new layer of the given
    /// order.</summary>
    private LayerOp WrapLayer(int start, float order, bool stackingContext)
    {
        var layer = new LayerOp { Order = order, StackingContext = stackingContext };
        for (var i = start; i < _ops.Count; i++)
            layer.Ops.Add(_ops[i]);
        Truncate(start, true);
        _ops.Add(layer);
        _floats.Fold(start);
        _hasLayers = true;
        return layer;
    }
    #endregion

    #region Line extent

    /// <summary>Height of a line box; 0 when the line holds no content.</summary>
    private static float LineBoxHeight(Line line, ComputedStyle block)
    {
        LineExtent(line, block, out var ascent, out var descent);
        return float.IsNaN(ascent) ? 0 : ascent + descent;
    }

    /// <summary>Largest ascent and descent above and below the baseline of a line, starting from
    /// the block's strut; top- and bottom-aligned items and subtrees grow the extent afterwards.
    /// <paramref name="maxA"/> is NaN when the line holds no content.</summary>
    private static void LineExtent(Line line, ComputedStyle block, out float maxA, out float maxD)
    {
        // The line starts from the block's strut, so even a line holding only small inline content
        // is at least as tall as the block's own font.
        StrutMetrics(block, out maxA, out maxD);
        var any = false;
        var lineAligned = false;
        var style = block;
        float a = maxA, d = maxD;
        foreach (var it in line.Items)
        {
            float ia, id;
            switch (it.Kind)
            {
                case ItemKind.Anchor:
                case ItemKind.Float:
                case ItemKind.Absolute:
                case ItemKind.Bidi:
                    continue;
                case ItemKind.Image:
                case ItemKind.Box:
                    if (IsLineAligned(it)) { any = lineAligned = true; continue; }
                    AtomicMetrics(it, block, out ia, out id);
                    break;
                default:
                    if (IsLineAligned(it)) { any = lineAligned = true; continue; }
                    if (!ReferenceEquals(it.Style, style))
                    {
                        style = it.Style;
                        LineMetrics(style, out a, out d);
                    }
                    ia = a;
                    id = d;
                    if (it.Kind == ItemKind.Spacer && it.Width == 0)
                    {
                        if (ia > maxA) maxA = ia;
                        if (id > maxD) maxD = id;
                        continue;
                    }
                    break;
            }
            any = true;
            if (ia > maxA) maxA = ia;
            if (id > maxD) maxD = id;
        }
        // Top- and bottom-aligned items are fitted only after the baseline extent is known, since
        // their place depends on the full line height.
        if (lineAligned)
        {
            foreach (var it in line.Items)
                if (it.Kind is ItemKind.Image or ItemKind.Box
                    && it.Style.VerticalAlign is VerticalAlign.Top or VerticalAlign.Bottom)
                    FitLineHeight(it.Height, it.Style.VerticalAlign == VerticalAlign.Top, ref maxA, ref maxD);
            var subtrees = AlignedSubtrees(line.Items, block);
            if (subtrees != null)
            {
                foreach (var (st, (asc, desc)) in subtrees)
                    FitLineHeight(asc + desc, st.VerticalAlign == VerticalAlign.Top, ref maxA, ref maxD);
            }
        }
        if (!any) maxA = float.NaN;
    }
    #endregion

    #region Initial letters

    private static bool IsInitialLetter(Element e) =>
        e.Generated && e.Style is { } s && s.InitialLetterSize > 0 && s.Floated
        && e.Name == "::first-letter";

    /// <summary>Measures a floated initial letter by the ink of its text: the box is laid out
    /// again sized to the ink plus padding and borders, and for a sunk letter its vertical
    /// placement against the paragraph's lines is computed. Null when the box drew no text.</summary>
    private PendingFloat? MeasureInitialLetter(Element e, float cbW)
    {
        var s = e.Style;
        var natural = CaptureBox(e, cbW, true, null, null, false);
        if (!InkBox(natural.Ops, out var left, out var top, out var right, out var bottom, out _))
            return null;
        var padL = s.PaddingLeft.Resolve(cbW) + s.BorderLeft;
        var padR = s.PaddingRight.Resolve(cbW) + s.BorderRight;
        var padT = s.PaddingTop.Resolve(cbW) + s.BorderTop;
        var padB = s.PaddingBottom.Resolve(cbW) + s.BorderBottom;
        var ml = s.MarginLeft.IsAuto ? 0 : s.MarginLeft.Resolve(cbW);
        var mt = s.MarginTop.IsAuto ? 0 : s.MarginTop.Resolve(cbW);
        var mb = s.MarginBottom.IsAuto ? 0 : s.MarginBottom.Resolve(cbW);
        var box = CaptureBox(e, cbW, true, right - left + padL + padR, bottom - top + padT + padB, false);
        if (!InkBox(box.Ops, out left, out top, out _, out _, out var baseline))
            return null;
        ShiftText(box.Ops, ml + padL - left, mt + padT - top);
        if (!s.InitialLetterSunk)
            return new PendingFloat { Element = e, CbW = cbW, Box = box };
        var baseY = baseline + padT - top;
        var para = StyleResolver.ParagraphStyle(e.Parent, null, true);
        var lineH = para.LineHeight;
        TextMetrics(para, out _, out var descent);
        // A fractional size is rounded up to whole lines. With size 3 and sink 3 the letter's
        // baseline lands on the third line.
        var size = (int)MathF.Ceiling(s.InitialLetterSize);
        var sink = s.InitialLetterSink > 0 ? s.InitialLetterSink : size;
        var place = new InitialLetterPlace();
        if (size < sink)
        {
            // When the letter sinks deeper than its size, it is pushed down so its bottom margin
            // edge meets the last sunk line.
            place.Top = lineH * sink - (box.Height - mt - mb);
        }
        else
        {
            // When the size is larger than the sink, the letter rises above the first line by the
            // extra lines, and its top is set so its baseline meets the baseline of line size,
            // where the descent is subtracted from lineH times size.
            place.Shift = lineH * (size - sink);
            place.Top = lineH * size - baseY - descent;
        }
        return new PendingFloat { Element = e, CbW = cbW, Box = box, Letter = place };
    }

    /// <summary>Places a measured initial letter at the start (or end, for a right float) of the
    /// band at <paramref name="y"/>, offset by its computed top.</summary>
    private void PlaceInitialLetter(PendingFloat f, float y, float cbX, float cbW, float indent)
    {
        var letter = f.Letter!;
        var box = f.Box;
        var right = f.Element.Style.Float == FloatSide.Right;
        var (bandLeft, bandRight) = _floats.Band(y, 0.01f, cbX, cbX + cbW);
        // The indent is doubled on both sides: added from the left band edge, or taken away from
        // the right band edge for a right float.
        var x = right ? bandRight - 2 * indent - box.Width : bandLeft + 2 * indent;
        var start = _ops.Count;
        Place(box, x, y + letter.Top);
        WrapLayer(start, LayerOp.FloatOrder, false);
        _floats.Add(new FloatBox
        {
            X0 = x, X1 = x + box.Width, Y0 = y + Math.Min(letter.Top, 0),
            Y1 = y + letter.Top + box.Height, Right = right, OpsIndex = start, InitialLetter = true,
        });
    }

    /// <summary>Ink bounds and first baseline of the text in <paramref name="ops"/>; false when
    /// no text was drawn.</summary>
    private bool InkBox(List<DrawOp> ops, out float left, out float top, out float right,
        out float bottom, out float baseline)
    {
        var ink = new InkBounds
        {
            Left = float.MaxValue, Top = float.MaxValue, Right = float.MinValue, Bottom = float.MinValue, Baseline = float.NaN,
        };
        AddInk(ops, ref ink);
        left = ink.Left;
        top = ink.Top;
        right = ink.Right;
        bottom = ink.Bottom;
        baseline = ink.Baseline;
        // The bounds start inverted and only glyph ink can make them valid, so no text gives
        // false.
        return left <= right && top <= bottom;
    }

    /// <summary>Adds the glyph ink of every sized text op in <paramref name="ops"/>, descending
    /// into layers; the first such op sets the baseline.</summary>
    private void AddInk(List<DrawOp> ops, ref InkBounds ink)
    {
        foreach (var op in ops)
        {
            if (op is LayerOp l) { AddInk(l.Ops, ref ink); continue; }
            if (op is not TextOp t || t.Size <= 0) continue;
            if (float.IsNaN(ink.Baseline)) ink.Baseline = t.Baseline;
            ink.Op = t;
            VisitGlyphs(t, ref ink);
        }
    }

    private static void ShiftText(List<DrawOp> ops, float dx, float dy)
    {
        foreach (var op in ops)
            if (op is LayerOp l) ShiftText(l.Ops, dx, dy);
            else if (op is TextOp t) t.Offset(dx, dy);
    }
    #endregion
}
