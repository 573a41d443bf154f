using PdfPecker.Css;
using PdfPecker.Fonts;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;

namespace PdfPecker.Layout;

/// <summary>
/// Lays out a styled document into absolutely positioned box ops. Top-down flow
/// layout: blocks stack and inlines wrap. The result is handed to the PDF writer,
/// whose Y-flip turns these top-down positions into PDF coordinates.
/// </summary>
internal sealed partial class LayoutEngine
{
    /// <summary>
    /// Runs a layout routine without pagination and keeps what it would have drawn:
    /// the ops and anchor ids its subtree produces at its natural position, its outer
    /// height, its width and its baseline, plus the absolutes it queued. The engine's
    /// layout state is restored around the call.
    /// </summary>
    private Captured Capture(Func<float> layout, bool logItems = false, Dictionary<BoxSource, Captured>? known = null)
    {
        // Every piece of engine state touched below is saved here and restored in the finally
        // block, so a capture leaves the enclosing layout as it found it, even when the layout
        // throws.
        var savedLog = _captureLog; var savedItems = _logItems; var savedKnown = _knownBoxes;
        _captureLog = null;
        _logItems = logItems;
        _knownBoxes = known;
        var saved = _ops;
        var savedPag = _paginate;
        var savedMarker = _marker;
        var savedBaseline = _lastBaseline;
        var savedAnchors = _captureAnchors;
        var savedCapturing = _capturing;
        var savedRight = _lastBoxRight;
        // The capture gets its own float context. Floats placed inside it cannot push content
        // outside it, and LeaveFormattingContext brings the outer floats back.
        var savedFloats = EnterFormattingContext();
        // The capture collects absolutes queued inside it in its own boundary frame.
        CbFrame scoped;
        // Boundary frames are pooled and pushed back in the finally block, so nested captures do
        // not allocate a frame each time.
        if (!_boundaryPool.TryPop(out var pooled)) pooled = new CbFrame { Boundary = true };
        scoped = pooled;
        _frames.Add(scoped);
        // Every capture starts with clean last-box geometry, so it reads no stale values.
        _lastBoxX = _lastBoxTop = _lastBoxW = _lastBoxH = _lastBoxContentH = _lastBoxFrameV = 0f;
        _lastBoxChildCb = null;
        _ops = new List<DrawOp>();
        _paginate = false;
        _marker = null;
        _lastBaseline = float.NaN;
        _captureAnchors = null;
        _capturing = true;
        _lastBoxRight = 0f;
        // These counters are deliberately not reset. Comparing them before and after tells whether
        // anything inside the capture forced a break or depended on depth or repeats.
        var savedBreaks = _forcedBreaks;
        var savedDepthDep = _depthDependentLayouts;
        var savedRepeatDep = _repeatDependentLayouts;
        // Nesting depth feeds the limits used elsewhere: at 8, column notes stop blocking reuse in
        // CaptureBox, and at 32, Place groups ops.
        _captureDepth++;
        try
        {
            var h = layout();
            // Floats that stick out past the measured height extend the captured height.
            if (_floats.Any && _floats.Bottom > h) h = _floats.Bottom;
            // Absolutes queued inside the capture are taken out of its frame. They go into the
            // result so Place can queue them later, shifted to wherever the box lands.
            var captured = scoped.Pending.Count > 0 ? scoped.TakePending() : null;
            return new Captured
            {
                Ops = _ops, AnchorIds = Once(_captureAnchors), Height = h,
                Width = _lastBoxRight, Baseline = _lastBaseline, ForcedBreaks = _forcedBreaks != savedBreaks,
                BoxX = _lastBoxX, BoxY = _lastBoxTop, BoxW = _lastBoxW, BoxH = _lastBoxH,
                ContentH = _lastBoxContentH, FrameV = _lastBoxFrameV, ChildCb = _lastBoxChildCb, Absolutes = captured,
                Known = _captureLog,
                NotedIn = _columnNotes is { Paused: false } cn ? cn : null,
                NotedForced = _columnNotes?.ForcedCount ?? 0,
                DependsOnDepth = _depthDependentLayouts != savedDepthDep,
                DependsOnRepeats = _repeatDependentLayouts != savedRepeatDep,
            };
        }
        finally
        {
            _captureDepth--;
            // A nested layout may have pushed frames after this one, so the last occurrence is
            // removed rather than the top entry.
            var removed = _frames.LastIndexOf(scoped);
            if (removed >= 0) _frames.RemoveAt(removed);
            // Drains anything still pending, for example after an exception, so the pooled frame
            // is empty when it is reused.
            scoped.TakePending();
            _boundaryPool.Push(scoped);
            LeaveFormattingContext(savedFloats, 0);
            _ops = saved;
            _paginate = savedPag;
            _marker = savedMarker;
            _lastBaseline = savedBaseline;
            _captureAnchors = savedAnchors;
            _capturing = savedCapturing;
            _lastBoxRight = savedRight;
            _captureLog = savedLog;
            _logItems = savedItems;
            _knownBoxes = savedKnown;
        }
    }

    /// <summary>
    /// Restricts a background group to the glyphs of the ops drawn from
    /// <paramref name="from"/> on.
    /// </summary>
    private void ClipBackgroundToText(GroupOp background, int from)
        => ClipBackgroundToText(background, _ops, from, _ops.Count, float.NegativeInfinity, float.PositiveInfinity);

    private static void ClipBackgroundToText(GroupOp background, List<DrawOp> ops, int from, int to, float left, float right)
    {
        var st = new TextScope { left = left, right = right };
        for (var i = from; i < to; i++) CollectTexts(ops[i], float.NaN, ref st);
        FillTextClips(background, ref st);
    }

    /// <summary>
    /// Captures a box at its natural position, registering its subtree's committed
    /// anchor positions. <paramref name="borderW"/>/<paramref name="borderH"/> pin the
    /// box's width/height while it is laid out. With <paramref name="reuse"/>, a capture
    /// recorded earlier for the same source is carried over when it still applies.
    /// </summary>
    private Captured CaptureBox(Element e, float outerW, bool shrinkToFit,
        float? borderW = null, float? borderH = null, bool reuse = false,
        Dictionary<BoxSource, Captured>? inner = null)
    {
        var src = new BoxSource(e, outerW, shrinkToFit, borderW, borderH);
        if (!reuse) return CaptureBoxCore(src);
        // A re-lay finds a capture recorded on the last pass and replays it.
        if (_knownBoxes is { } knownMaps)
        {
            var known = FindKnown(knownMaps, src);
            // A carried capture presumes the layout replays what it recorded; list indices,
            // tagging, footnote calls and column notes must agree for that.
            if (known is not null && known.ListIndexBefore == _currentListIndex && !_measuring
                && Tags is null && (Footnotes is null || !HasFootnoteCalls(known))
                && (_columnNotes is null || SamePass(known) || _captureDepth >= 8)
                && SameContext(e, known))
            {
                // Replaying a depth- or repeat-dependent capture bumps the counters, so an
                // enclosing capture also records that dependency.
                if (known.DependsOnDepth || (_columnNotes is not null && !SamePass(known))) _depthDependentLayouts++;
                if (known.DependsOnRepeats) _repeatDependentLayouts++;
                var box = Measured(known);
                // A later real lay recomputes the box from the list index it originally started
                // at. It then puts back the current list index and forced-break count, so the
                // replay does not advance them a second time.
                box.Lay = () =>
                {
                    int li = _currentListIndex, fb = _forcedBreaks;
                    _currentListIndex = known.ListIndexBefore;
                    try { return CaptureBoxCore(src, inner: known.Known); }
                    finally { _currentListIndex = li; _forcedBreaks = fb; }
                };
                // Advances the list index and forced-break count as if the box had been laid now,
                // so following siblings number and break as they did before.
                _currentListIndex = known.ListIndexAfter;
                if (known.ForcedBreaks) _forcedBreaks++;
                if (known.AnchorIds is not null)
                    for (var k = 0; k < known.AnchorIds.Count; k++) Anchors[known.AnchorIds[k]] = known.AnchorYs![k];
                // The log stores an ops-free copy, so a later pass never shares or re-offsets the
                // ops list of this pass.
                if (_logItems && !_measuring) (_captureLog ??= new()).TryAdd(src, Measured(box));
                return box;
            }
        }
        var c = CaptureBoxCore(src, inner);
        if (_logItems && !_measuring) (_captureLog ??= new()).TryAdd(src, Measured(c));
        return c;
    }

    /// <summary>
    /// Whether a carried capture was recorded under the current column notes, with the
    /// same forced count and no depth dependency.
    /// </summary>
    private bool SamePass(Captured known)
        => ReferenceEquals(known.NotedIn, _columnNotes)
           && known.NotedForced == _columnNotes!.ForcedCount && !known.DependsOnDepth;

    /// <summary>
    /// The cached capture for a source: a direct hit, a scan of a small map, or a scan
    /// of the element's entries through an index rebuilt whenever the map's count changed.
    /// </summary>
    private Captured? FindKnown(Dictionary<BoxSource, Captured> known, BoxSource src)
    {
        if (known.TryGetValue(src, out var hit)) return hit;
        // Maps of 16 entries or fewer are scanned directly instead of building a per-element
        // index.
        if (known.Count <= KnownScanLimit) return FindCaptured(known, src);
        if (!_knownByElement.TryGetValue(known, out var index) || index.Count != known.Count)
            _knownByElement[known] = index = new KnownByElement(known);
        return index.Lists.TryGetValue(src.El, out var sames) ? FindCaptured(sames, src) : null;
    }

    /// <summary>
    /// Whether a capture recorded a footnote call, whose number or placement may differ
    /// this pass.
    /// </summary>
    private static bool HasFootnoteCalls(Captured c)
        => c.AnchorIds?.Exists(id => FootnoteSetup.TryParseCallKey(id, out _)) == true;

    /// <summary>
    /// A capture's record without its ops, so a later lay draws fresh ones instead of
    /// sharing the recorded list.
    /// </summary>
    private static Captured Measured(Captured c) => new()
    {
        Ops = new(), Width = c.Width, Height = c.Height, Baseline = c.Baseline,
        ForcedBreaks = c.ForcedBreaks, Source = c.Source,
        BoxX = c.BoxX, BoxY = c.BoxY, BoxW = c.BoxW, BoxH = c.BoxH,
        ContentH = c.ContentH, FrameV = c.FrameV, ChildCb = c.ChildCb, Known = c.Known,
        ListIndexBefore = c.ListIndexBefore, ListIndexAfter = c.ListIndexAfter,
        Cb = c.Cb, CbKind = c.CbKind, RepeatsOnPages = c.RepeatsOnPages,
        DependsOnRepeats = c.DependsOnRepeats,
        AnchorIds = c.AnchorIds, AnchorYs = c.AnchorYs,
        NotedIn = c.NotedIn, NotedForced = c.NotedForced, DependsOnDepth = c.DependsOnDepth,
    };

    /// <summary>
    /// Whether a capture can stand in for a layout at the current one: the percentage
    /// bases it was taken under, which the cache key cannot distinguish, and the page
    /// situation of a block that depends on repeats.
    /// </summary>
    private bool SameContext(Element e, Captured known)
    {
        // RepeatsOnPages is recorded as _placingOnPages < 2. A repeat-dependent capture only fits
        // when that situation is the same now.
        if (known.DependsOnRepeats && known.RepeatsOnPages != (_placingOnPages < 2)) return false;
        var s = e.Style;
        // Without a percentage height the containing-block height cannot change the result, so any
        // capture fits.
        if (!s.Height.IsPercent && !s.MinHeight.IsPercent && !s.MaxHeight.IsPercent) return true;
        return known.CbKind == _cbKind
               && (known.Cb is { } a
                   ? _cbHeight is { } b && a.First == b.First && a.Odd == b.Odd && a.Even == b.Even
                   : _cbHeight is null);
    }

    private Captured CaptureBoxCore(BoxSource src, Dictionary<BoxSource, Captured>? inner = null)
    {
        var (e, outerW, shrinkToFit, borderW, borderH) = src;
        var s = e.Style;
        // Pinned sizes hold for the duration of the layout.
        if (borderW is { } fw) _widthOverride[e] = fw;
        if (borderH is { } fh) _heightOverride[e] = fh;
        var before = _currentListIndex;
        try
        {
            // The box margins the layout adds outside its element rectangle: without
            // them the measured outer height and width would be short.
            var mt = s.MarginTop.IsAuto ? 0f : s.MarginTop.Resolve(outerW);
            var mb = s.MarginBottom.IsAuto ? 0f : s.MarginBottom.Resolve(outerW);
            var mr = s.MarginRight.IsAuto ? 0f : s.MarginRight.Resolve(outerW);
            // The box is laid at y = margin-top, and margin-bottom is added to its end. For
            // example, with a top margin of 10, a box ending at 110 and a bottom margin of 5, the
            // captured height is 115.
            var c = Capture(() => LayoutBlockBox(e, 0f, mt, outerW, shrinkToFit) + mb, logItems: true, known: inner);
            // The right margin lies outside the last box's right edge, so it is added to reach the
            // outer width.
            c.Width += mr;
            c.Source = src;
            c.ListIndexBefore = before;
            c.ListIndexAfter = _currentListIndex;
            if (c.AnchorIds is not null)
                c.AnchorYs = c.AnchorIds.ConvertAll(id => Anchors[id]);
            c.Cb = _cbHeight;
            c.CbKind = _cbKind;
            c.RepeatsOnPages = _placingOnPages < 2;
            return c;
        }
        finally
        {
            if (borderW != null) _widthOverride.Remove(e);
            if (borderH != null) _heightOverride.Remove(e);
        }
    }

    /// <summary>
    /// Captures a run of inline content as one box; the caller must have already
    /// committed any float clearance. Measured against <paramref name="w"/>.
    /// </summary>
    private Captured CaptureRun(List<Node> run, Element container, float w)
    {
        var c = Capture(() => FlushInline(run, container, 0f, 0f, w, firstInBlock: true, out _));
        c.Width = w;
        return c;
    }

    /// <summary>
    /// Whether a captured box satisfies the current pagination context: its own
    /// breaks do not depend on which page its top lands on, and it does not cross
    /// a page boundary. When not, it is paginated at its natural position instead.
    /// </summary>
    private bool Reusable(Captured c, float top)
        => !_paginate || (!c.ForcedBreaks && !CrossesPage(top, top + c.Height));

    /// <summary>
    /// Places a captured box at (dx,dy), or lays it out again there when the capture
    /// cannot be reused at that position. A box with a pinned height that comes out
    /// shorter than captured is laid once more with the captured height pinned.
    /// </summary>
    private float PlaceOnPages(Captured c, float dx, float dy)
    {
        var src = c.Source;
        // Captures without a source, such as inline runs, can only be placed as recorded.
        if (src is null || Reusable(c, dy)) { Place(c, dx, dy); return dy + c.Height; }
        if (_columnNotes is not null)
        {
            _depthDependentLayouts++;
            // At a placing depth of 8 or more, the capture is placed as is instead of re-laid,
            // which bounds the recursion.
            if (_placingOnPages >= MaxPlacedOnPagesInColumns) { Place(c, dx, dy); return dy + c.Height; }
        }
        var e = src.El;
        var sStyle = e.Style;
        var mt = sStyle.MarginTop.IsAuto ? 0f : sStyle.MarginTop.Resolve(src.OuterW);
        var mb = sStyle.MarginBottom.IsAuto ? 0f : sStyle.MarginBottom.Resolve(src.OuterW);
        // The captured width pin holds for the whole re-lay.
        if (src.BorderW is { } fw) _widthOverride[e] = fw;
        var listMark = _ops.Count;
        var listMarker = _marker;
        var listIdx = _currentListIndex;
        _placingOnPages++;
        var savedK = _knownBoxes;
        // With a pinned height, recorded inner captures are not offered. The outcome of the re-lay
        // decides whether the height is pinned again.
        _knownBoxes = src.BorderH is null ? c.Known : null;
        try
        {
            var end = LayoutBlockBox(e, dx, dy + mt, src.OuterW, src.ShrinkToFit) + mb;
            if (src.BorderH is { } fh)
            {
                // A box that came out shorter than captured is laid again at the captured
                // height; the ops of the first attempt are dropped first.
                if (end - dy < c.Height - 0.01f && Repeats(_placingOnPages <= 2))
                {
                    // Drops the first attempt's ops and restores the list marker and index, so the
                    // second attempt starts from the same state.
                    Truncate(listMark, false);
                    _marker = listMarker;
                    _currentListIndex = listIdx;
                    _heightOverride[e] = fh;
                    _knownBoxes = null;
                    try { end = LayoutBlockBox(e, dx, dy + mt, src.OuterW, src.ShrinkToFit) + mb; }
                    finally { _heightOverride.Remove(e); }
                }
            }
            return end;
        }
        finally
        {
            _knownBoxes = savedK;
            _placingOnPages--;
            if (src.BorderW != null) _widthOverride.Remove(e);
        }
    }

    /// <summary>
    /// Whether a captured box and its siblings repeat on later pages.
    /// </summary>
    private bool MayRepeatOnPages() => Repeats(_placingOnPages < 2);

    /// <summary>
    /// Records that a placement choice depends on the page being emitted and passes
    /// the choice through. The dependency is recorded unconditionally.
    /// </summary>
    private bool Repeats(bool may)
    {
        _repeatDependentLayouts++;
        return may;
    }

    /// <summary>
    /// Merges a captured box's ops, anchor positions and queued absolutes into this
    /// pass at (dx,dy).
    /// </summary>
    private void Place(Captured c, float dx, float dy)
    {
        // Offsets are relative to where the capture was last placed, because ops are moved in
        // place. For example, a box placed at y 100 and then at y 250 moves by 100 and then by
        // 150.
        var mx = dx - c.PlacedX;
        var my = dy - c.PlacedY;
        c.PlacedX = dx;
        c.PlacedY = dy;
        // Deeply nested captures wrap their ops in one group so offsets apply once.
        if (_captureDepth >= LazyOffsetDepth && c.Ops.Count > 1)
        {
            var g = new GroupOp();
            g.Ops.AddRange(c.Ops);
            c.Ops = [g];
        }
        foreach (var op in c.Ops)
        {
            if (op is GroupOp g && _captureDepth >= LazyOffsetDepth)
                g.OffsetLater(mx, my);
            else op.Offset(mx, my);
            _ops.Add(op);
        }
        if (_paginate) _lastContentBottom = dy + c.Height;
        if (c.AnchorIds is not null)
            foreach (var id in c.AnchorIds)
                if (Anchors.ContainsKey(id)) SetAnchor(id, Anchors[id] + my);
        if (c.Absolutes is not null)
            foreach (var (el, sx, sy) in c.Absolutes)
                QueueAbsolute(el, sx + dx, sy + dy);
    }

    /// <summary>
    /// The page boxes for pages of <paramref name="width"/>, built only when the
    /// content widths of the first, left and right pages differ. Null when every page
    /// lays out alike.
    /// </summary>
    private PageBox? RootPageBox(float width)
    {
        if (!_paginate || !_grid.Varies) return null;
        var first = _grid.SetupOf(0).ContentWidth;
        var last = _grid.SetupOf(1).ContentWidth;
        var margins = _grid.SetupOf(2).ContentWidth;
        // All three content widths are equal, so one geometry serves every page.
        if (first == last && first == margins) return null;
        var g = new PageBox();
        var contentWidth = new[] { first, last, margins };
        // Each page kind's width is shifted by how far its content width differs from the first
        // page's. For example, with a width of 500, a first content width of 400 and a left
        // content width of 380, the left kind gets 480.
        for (var k = 0; k < 3; k++) g.W[k] = g.BW[k] = g.AW[k] = width + contentWidth[k] - first;
        return g;
    }

    /// <summary>The page box and content width for a block at document Y <paramref name="y"/>.</summary>
    private (float X, float W) OnPage(PageBox box, float y)
    {
        var k = PageBox.Kind(PageOf(y));
        return (box.X[k], box.W[k]);
    }

    /// <summary>Whether an element is a plain normal-flow container whose geometry can be
    /// computed page by page from its margins, border and padding.</summary>
    private static bool FollowsPages(Element e, bool shrinkToFit, bool sized, bool formattingRoot)
    {
        var s = e.Style;
        return !shrinkToFit && !sized && !formattingRoot
               && IsPlainFlow(e) && s.Transform is null && s.Filters is null && !s.HasEffects;
    }

    /// <summary>
    /// The content width of <paramref name="e"/> on each of its three page kinds (first /
    /// left / right) and the page-box geometry following from it.
    /// </summary>
    private PageBox PageGeometry(Element e, PageBox parent)
    {
        var s = e.Style;
        var g = new PageBox();
        for (var k = 0; k < 3; k++)
        {
            var w = parent.W[k];
            var ml = s.MarginLeft.Resolve(w);
            var mr = s.MarginRight.Resolve(w);
            var pl = s.PaddingLeft.Resolve(w);
            var pr = s.PaddingRight.Resolve(w);
            var hBorder = s.BorderLeft + s.BorderRight + pl + pr;
            var vBorder = s.BorderTop + s.BorderBottom + s.PaddingTop.Resolve(w) + s.PaddingBottom.Resolve(w);
            // Clamped so that wide margins and padding never yield a negative content width.
            var cw = System.Math.Max(0f, FlowContentWidth(e, w, ml, mr, hBorder, vBorder, false, HeightBasis(e, k)));
            var boxW = cw + hBorder;
            ml = UsedMarginLeft(e, w, boxW, ml, mr);
            g.AW[k] = w;
            g.BX[k] = parent.X[k] + ml;
            g.BW[k] = boxW;
            g.X[k] = g.BX[k] + s.BorderLeft + pl;
            g.W[k] = cw;
        }
        return g;
    }

    /// <summary>
    /// Paints a box's background and borders page by page, each page's piece clipped to
    /// that page and laid with that page's geometry.
    /// </summary>
    private void PaintOnPages(GroupOp group, ComputedStyle s, PageBox box, float y, float bottom, int sides = BoxPainter.AllSides, bool collapsedCell = false, (float Width, float Radius, float Inset, float Column)? borderGap = null)
    {
        // Subtracting half a unit keeps a box that ends exactly on a page boundary from reaching
        // into the next page. The Max makes a box always cover at least its own page.
        CheckPageLimit(bottom - 0.5f);
        var from = PageOf(y);
        var to = System.Math.Max(from, PageOf(bottom - 0.5f));
        for (var p = from; p <= to; p++)
        {
            var k = PageBox.Kind(p);
            var py = _grid.Start(p);
            // The clip is one page tall and effectively unbounded horizontally, so each piece is
            // cut only at page edges.
            var clip = new ClipOp(-1e6f, py, 2e6f, _grid.Start(p + 1) - py);
            BoxPainter.Paint(clip, s, box.BX[k], y, box.BW[k], bottom - y, _images, box.AW[k], sides, collapsedCell, borderGap: borderGap);
            // Pages where nothing was painted add no clip.
            if (clip.Ops.Count > 0) group.Ops.Add(clip);
        }
    }

    /// <summary>Whether a box occupies one content geometry from its page to its bottom.</summary>
    private bool SameOnPages(PageBox box, float y, float bottom)
    {
        if (!CrossesPage(y, bottom)) return true;
        CheckPageLimit(bottom - 0.5f);
        var from = PageOf(y);
        var to = System.Math.Max(from, PageOf(bottom - 0.5f));
        // Each later page is compared with the starting page's geometry.
        for (var p = from + 1; p <= to; p++)
            if (!box.Same(from, p)) return false;
        return true;
    }

    /// <summary>
    /// Files a positioned element against the innermost containing block frame; a fixed
    /// element goes to a transformed or boundary frame, or the viewport when none is open.
    /// </summary>
    private void QueueAbsolute(Element e, float staticX, float staticY)
    {
        var fixedPaper = e.Style.Position == Position.Fixed;
        for (var i = _frames.Count - 1; i >= 0; i--)
        {
            var f = _frames[i];
            // A non-fixed element goes to the innermost frame. A fixed one skips ordinary frames
            // until it reaches a transformed or boundary frame.
            if (!fixedPaper || f.Transformed || f.Boundary) { f.Add(e, staticX, staticY); return; }
        }
        _fixedFrame.Add(e, staticX, staticY);
    }

    /// <summary>The bookkeeping slot for an inline-out-of-block, created in document order.</summary>
    private InlineCb InlineCbOf(Element e)
    {
        var xs = _inlineCbs ??= [];
        // Keyed by reference, so each element instance gets its own slot.
        var known = _inlineCbIndex ??= new(ReferenceEqualityComparer.Instance);
        if (known.TryGetValue(e, out var found)) return found;
        var slot = new InlineCb { Element = e };
        xs.Add(slot);
        known[e] = slot;
        return slot;
    }

    /// <summary>
    /// Records one piece of an inline-out-of-block's fragment for its bounds: the extent
    /// on its first line and on its last line, and its top and bottom. Pieces seen while
    /// measuring are not recorded.
    /// </summary>
    private void NoteInlineCb(Element e, float baseline, float x, float y, float w, float h)
    {
        if (_measuring) return;
        var info = InlineCbOf(e);
        if (!info.Placed)
        {
            info.Placed = true;
            info.FirstBaseline = info.LastBaseline = baseline;
            info.FirstLeft = info.LastLeft = x;
            info.FirstRight = info.LastRight = x + w;
            info.Top = y; info.Bottom = y + h;
            return;
        }
        // A new baseline means a new line, so the last-line extent starts over from this piece.
        if (baseline != info.LastBaseline)
        {
            info.LastBaseline = baseline;
            info.LastLeft = x;
            info.LastRight = x + w;
            info.Bottom = y + h;
        }
        else
        {
            info.LastLeft = System.Math.Min(info.LastLeft, x);
            info.LastRight = System.Math.Max(info.LastRight, x + w);
            info.Bottom = System.Math.Max(info.Bottom, y + h);
        }
        // While pieces are still on the first line, the first-line extent follows the last-line
        // extent.
        if (baseline == info.FirstBaseline)
        {
            info.FirstLeft = info.LastLeft;
            info.FirstRight = info.LastRight;
            info.Top = System.Math.Min(info.Top, y);
        }
    }

    /// <summary>
    /// Files an absolutely positioned item met on a line against the inline fragment it
    /// belongs to; while measuring, or outside any fragment, it goes to
    /// <see cref="QueueAbsolute"/>.
    /// </summary>
    private void QueueLineAbsolute(Item it, float x, float y)
    {
        if (it.Deco is { } deco && !_measuring)
            InlineCbOf(deco.Element).Frame.Add(it.Element, x, y);
        else
            QueueAbsolute(it.Element, x, y);
    }

    /// <summary>
    /// Lays out the absolutely positioned descendants of every inline-out-of-block
    /// fragment against the fragment's bounds, in document order. Those of a fragment
    /// that was never placed are handed on to the enclosing containing block.
    /// </summary>
    private void LayoutInlineAbsolutes(List<InlineCb> cbs)
    {
        foreach (var info in cbs)
        {
            var frame = info.Frame;
            if (frame.Pending.Count == 0) continue;
            // A fragment that was never placed has no bounds, so its absolutes move to the
            // enclosing containing block.
            if (!info.Placed) { foreach (var (el, x, y) in frame.TakePending()) QueueAbsolute(el, x, y); continue; }
            var style = info.Element.Style;
            var cbY = info.Top + style.BorderTop;
            var cbH = System.Math.Max(0f, info.Bottom - style.BorderBottom - cbY);
            float cbX, cbW;
            // In right-to-left text, the box runs from the last line's left edge to the first
            // line's right edge, each inside the borders.
            if (style.Rtl)
            {
                var excl = info.FirstRight - style.BorderRight;
                cbW = System.Math.Max(0f, excl - (info.LastLeft + style.BorderLeft));
                cbX = excl - cbW;
            }
            else
            {
                cbX = info.FirstLeft + style.BorderLeft;
                cbW = System.Math.Max(0f, info.LastRight - style.BorderRight - cbX);
            }
            LayoutAbsolutes(frame, cbX, cbY, cbW, cbH);
        }
    }

    /// <summary>
    /// Drains the collected absolutely positioned descendants at a containing block,
    /// round by round while laying them queues more, up to a fixed number of rounds.
    /// </summary>
    private void LayoutAbsolutes(CbFrame frame, float cbX, float cbY, float cbW, float cbH)
    {
        var savedY = _lastContentBottom;
        // The loop stops after RelayoutsPerElement rounds. Anything queued after that stays
        // pending in the frame.
        for (var round = 0; round < RelayoutsPerElement && frame.Pending.Count > 0; round++)
            foreach (var (el, x, y) in frame.TakePending()) LayoutAbsolute(el, x, y, cbX, cbY, cbW, cbH);
        // Laying absolutes does not move the flow's content bottom.
        _lastContentBottom = savedY;
    }
}
