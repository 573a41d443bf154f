using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Pdf;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>Multi-column layout (CSS Multi-column 1 §3.3, §4). Content flows down a column
    /// until its own height — in pagination mode, its page's remaining height — then continues at
    /// the top of the next. Balanced (<c>column-fill: balance</c>) by relaying out from an estimated
    /// column height upward, by each pass's smallest shortage, until nothing overflows. A
    /// <c>column-span: all</c> child spans every column; the runs between spanners are laid out as
    /// separate column sets.</summary>
    private float LayoutColumns(Element e, float x, float y, float w, float? definiteH)
    {
        var st = e.Style;
        // An unset column-gap defaults to one font size (the CSS 'normal' gap of 1em); a resolved
        // gap is clamped to 0 so a negative length cannot widen columns.
        var gap = st.ColumnGap is { } columnGap ? Math.Max(0, columnGap.Resolve(w, 0)) : st.FontSize;
        var n = ColumnCountFor(st, w, gap);
        if (n <= 1) return LayoutFlow(e, x, y, w);  // one column is just block flow
        // Width left after the n-1 gaps, split evenly. Example: w=500, n=3, gap=10 gives
        // colW=(500-20)/3=160.
        var colW = Math.Max(0, (w - (n - 1) * gap) / n);
        // Columns too narrow to hold anything fall back to block flow.
        if (colW < .75f) return LayoutFlow(e, x, y, w);
        // Column sets nested deeper than this are laid out whole.
        if (_columnDepth >= 2)
            return LayoutWholeColumns(e, x, y, w, n, colW, gap);

        // Cleared before anything is laid out, so absolutely positioned descendants are not
        // resolved against an outer page box from inside the column set.
        _pageBox = null;  // flow roots don't position abspos
        // Must pair with the decrement in finally; the depth check above reads this counter, so an
        // exception that skipped the decrement would send every later column set to whole layout.
        _columnDepth++;
        try
        {
            var kids = e.Children;
            var hasSpanners = false;
            foreach (var child in kids)
                if (child is Element c && IsSpanner(c))
                {
                    hasSpanners = true;
                    break;
                }

            var endY = y;
            int from = 0;
            // Each spanner closes the run of children before it: that run is laid out as its own
            // column set, the spanner goes below it at full width, and the next run starts after
            // the spanner's index.
            if (hasSpanners)
            {
                for (int i = 0; i < kids.Count; i++)
                    if (kids[i] is Element s && IsSpanner(s))
                    {
                        endY = LayoutColumnSet(e, from, i, x, endY, n, colW, gap, null);
                        endY = LayoutSpanner(s, x, endY, w);
                        from = i + 1;
                    }

                definiteH = null;  // balancing across the sets split by spanners is not implemented; leave overflow
            }
            // The trailing run after the last spanner (or all children when there is none) is the
            // only set that receives definiteH.
            endY = LayoutColumnSet(e, from, kids.Count, x, endY, n, colW, gap, definiteH);
            _lastBoxRight = Math.Max(_lastBoxRight, x + w);
            return endY;
        }
        finally { _columnDepth--; }
    }

    private static bool IsSpanner(Element e)
    {
        var st = e.Style;
        // Floats, out-of-flow boxes, hidden or detached elements and inline-level children never
        // span, even with column-span: all; they stay in the column flow.
        return st != null && st.ColumnSpanAll && !st.Floated && !st.OutOfFlow
            && st.Display != Display.None && !e.Detached && !IsInlineLevel(e);
    }

    /// <summary>One <c>column-span:all</c> child: full-width, breaks forced before/after per the
    /// page-break properties.</summary>
    private float LayoutSpanner(Element e, float x, float y, float w)
    {
        var st = e.Style!;
        var before = LeadingMargin(e, w);
        // An auto margin-top counts as 0 here; the resolved margin is folded into the leading
        // margin run rather than added on top of it.
        before = before.With(st.MarginTop.IsAuto ? 0 : st.MarginTop.Resolve(w, 0));
        y += before.Value;
        // The forced break is taken after the margin is added, so the margin is spent on the page
        // being left and the spanner starts at the next page's top.
        if (st.PageBreakBefore) y = NextPage(y);
        y = LayoutBlockBox(e, x, y, w, shrinkToFit: false);
        // _boxTrailing is read straight after LayoutBlockBox, which is where the spanner's own
        // trailing margin is left; any layout call in between would replace it.
        var after = _boxTrailing.With(st.MarginBottom.IsAuto ? 0 : st.MarginBottom.Resolve(w, 0));
        y += after.Value;
        if (st.PageBreakAfter) y = NextPage(y);
        return y;
    }

    /// <summary>A forced break: unless at a page top, it is noted against the page it closes;
    /// layout continues on the next page.</summary>
    private float ForcedBreak(float y)
    {
        // Only a break taken below a page top is recorded, with zero shortage. A break already at
        // a page top adds no blank page and leaves no note.
        if (_paginate && !AtPageTop(y)) _columnNotes?.Break(PageOf(y), y, 0, true);
        return NextPage(y);
    }

    /// <summary>The part of a margin-top run from <paramref name="y"/> to <paramref name="top"/> that
    /// survives fragmentation: a run crossing into a later page stops at the next page's start; at a
    /// page top not preceded by a forced break the run is truncated to <paramref name="y"/>.</summary>
    private float TruncatedMargin(float y, float top)
    {
        if (top <= y) return top;
        var p = PageOf(y);
        // A margin that crosses into a later page is cut at the next page's start, so it never
        // pushes content down more than one page.
        if (PageOf(top) > p) return _grid.Start(p + 1);
        var notes = _columnNotes;
        // At a page top reached by a natural break the margin is dropped entirely; after a forced
        // break on the previous page it is kept.
        if (p > 0 && AtPageTop(y) && notes != null && !notes.ForcedAt(p - 1)) return y;
        return top;
    }

    private static bool HasColumnContent(Element e, int from, int to)
    {
        var kids = e.Children;
        for (int i = from; i < to; i++)
        {
            // Whitespace-only text does not count as content, so a run made only of spaces between
            // spanners produces no column set and no column rules.
            if (kids[i] is TextNode t) { if (!string.IsNullOrWhiteSpace(t.Text)) return true; }
            else if (kids[i] is Element c && c.Style != null && c.Style.Display != Display.None && !c.Detached)
                return true;
        }
        return false;
    }

    /// <summary>One maximal run of columns with no spanners between: flow from <paramref name="y"/>
    /// across <paramref name="n"/> columns and, when balancing, relayout at equal column heights
    /// until nothing overflows.</summary>
    private float LayoutColumnSet(Element e, int from, int to, float x, float y, int n, float colW, float gap, float? definiteH)
    {
        if (!HasColumnContent(e, from, to)) return y;
        var st = e.Style!;
        var balance = !st.ColumnFillAuto;
        // A negative definite height is clamped to 0; with no definite height the limit is
        // infinite and only the page can bound the rows.
        var definiteLimit = definiteH is { } d ? Math.Max(0, d) : float.PositiveInfinity;
        var grid = _grid;
        var paginated = _paginate;
        var firstPage = paginated ? PageOf(y) : 0;
        // Room on the first page is measured from y, not from the page top, because the set may
        // begin partway down a page.
        var firstRoom = paginated ? Math.Max(0, FlowEnd(firstPage) - y) : float.PositiveInfinity;

        float[] rows;
        bool openLast;
        // No limit and no pages: an unbalanced set is plain flow; a balanced one is first filled
        // into a single unbounded row.
        if (!paginated && float.IsPositiveInfinity(definiteLimit))
        {
            if (!balance)
            {
                _flowRange = (from, to);
                // The flow's trailing margin is taken off, so the set's bottom is its content edge
                // and the margin can collapse with whatever follows.
                return LayoutFlow(e, x, y, colW) - _flowTrailing!.Value;
            }
            // A single unbounded row puts all content into the first column; Balance then works
            // out the height that spreads it over n columns.
            rows = new[] { UnboundedColumn };
            openLast = true;
        }
        else
            rows = FillRows(grid, firstPage, firstRoom, definiteLimit, paginated, out openLast);
        var cg = new ColumnGrid(grid, firstPage, y, n, rows, openLast);
        var pr = RunColumnPass(e, from, to, x, colW, cg, 0, noteMarks: true);

        // A set starting mid-page that already overflows one of its first columns restarts at the
        // top of the next page.
        if (paginated && !AtPageTop(y) && pr.Notes.FirstViolation < n)
        {
            y = NextPage(y);
            firstPage = PageOf(y);
            rows = FillRows(grid, firstPage, Math.Max(0, FlowEnd(firstPage) - y), definiteLimit, paginated, out openLast);
            cg = new(grid, firstPage, y, n, rows, openLast);
            pr = RunColumnPass(e, from, to, x, colW, cg, 0, noteMarks: true);
        }
        var leadingRow = cg.RowOf(EndFragment(pr, cg));
        var rowHeight = cg.RowHeight(leadingRow);
        // The row height caps the measured height, so content that overflows its last column
        // cannot make the set taller than its row.
        var lastHeight = Math.Min(rowHeight, Tallest(pr, cg, leadingRow, EndFragment(pr, cg)));

        if (!balance)
        {
            // An unbalanced set that ends in its row's first column is only as tall as its content.
            if (EndFragment(pr, cg) == cg.FirstFragmentOf(leadingRow)) lastHeight = pr.End - cg.Start(EndFragment(pr, cg));
        }
        else if (EndFragment(pr, cg) < cg.FirstFragmentOf(leadingRow) + n)
            (pr, cg, lastHeight) = Balance(e, from, to, x, colW, (pr, cg, lastHeight), leadingRow,
                EndFragment(pr, cg));

        return PlaceColumns(pr, cg, leadingRow, lastHeight, st, x, n, colW, gap);
    }

    /// <summary>Row heights of a column set starting on <paramref name="page"/>: the first row takes
    /// the page's room, each further row the next page's, until <paramref name="limit"/> is used up or
    /// the row cap is reached. <paramref name="lastOverflows"/> tells whether the final row may overflow.</summary>
    private static float[] FillRows(PdfPecker.Pdf.PageGrid outer, int page, float room, float limit,
                                    bool paginated, out bool lastOverflows)
    {
        var list = new List<float>(2);
        var remaining = limit;
        // The first row gets the smaller of the page's room and the limit, so a definite height
        // shorter than the page bounds it as well.
        var first = Math.Min(room, remaining);
        list.Add(first);
        remaining -= first;
        // Without pagination there is one row, and it may overflow. The 0.01 tolerance stops float
        // rounding from adding a near-zero extra row.
        lastOverflows = !paginated || remaining <= 0.01f;
        // A column grid with no room left below this page holds nothing further.
        if (!lastOverflows && outer is ColumnGrid above && above.TallestFrom(page + 1) <= .01f)
            lastOverflows = true;
        if (!lastOverflows && !float.IsPositiveInfinity(limit))
            for (int k = 1; ; k++)
            {
                var h = Math.Min(ColumnGrid.FragmentHeight(outer, page + k), remaining);
                list.Add(h);
                remaining -= h;
                // Rows stop at the remaining limit or at RelayoutsPerElement; whichever comes
                // first makes the last row open so the rest overflows sideways.
                if (remaining <= .01f || list.Count >= RelayoutsPerElement)
                {
                    lastOverflows = true;
                    break;
                }
            }

        return list.ToArray();
    }

    /// <summary>The fragment the pass's flow ended in.</summary>
    private static int EndFragment(ColumnPass p, ColumnGrid cg)
        => !(p.End <= 0) ? Math.Max(0, cg.PageOf(p.End - .01f)) : 0;

    private static float Tallest(ColumnPass p, ColumnGrid g, int row, int endK)
    {
        var t = 0f;
        // The last column's height is where its content ended; a column the notes clipped ends
        // where it was clipped.
        for (int k = g.FirstFragmentOf(row); k <= endK; k++)
        {
            var start = g.Start(k);
            var height = k == endK ? p.End - start
                       : p.Notes?.EndOf(k) is { } clipped ? clipped - start
                       : g.OwnHeight(k);
            t = Math.Max(t, height);
        }
        return t;
    }

    /// <summary>Balancing: raise the row's column height from the initial estimate, by each pass's
    /// smallest shortage, until the set fits, within the pass and layout budgets; otherwise the fill
    /// pass stands.</summary>
    private (ColumnPass, ColumnGrid, float) Balance(Element e, int from, int to, float x, float colW,
        (ColumnPass Pass, ColumnGrid Grid, float LastHeight) fill, int row, int endK)
    {
        var (pr, cg, lastHeight) = fill;
        var cols = cg.Columns;
        var firstFrag = cg.FirstFragmentOf(row);
        var initial = InitialColumnHeight(pr, cg, firstFrag, endK, cols);
        // NaN means more forced-break spans than columns, so no height can fit them all; the fill
        // pass is kept.
        if (float.IsNaN(initial)) return fill;   // more forced spans than columns
        // If the estimate already reaches the fill height, no relayout can make the set shorter,
        // so the estimate is used, capped at the row height.
        if (initial >= lastHeight - .01f)
            return (pr, cg, Math.Min(initial, cg.RowHeight(row)));

        // The array covers at least every given row and the balanced one, so a trial grid keeps
        // the same later rows as the fill grid.
        var rows = new float[Math.Max(cg.GivenRows, row + 1)];
        for (int i = 0; i < rows.Length; i++) rows[i] = cg.RowHeight(i);
        bool openLast = cg.IsLastRow(rows.Length - 1);

        // The last mark at or before the first fragment's start in the fill pass: a relayout whose
        // first fragment keeps its height resumes there instead of at the start of the flow.
        FlowResume? fillResume = null;
        if (firstFrag > 0 && pr.Marks != null)
        {
            var firstPageEnd = cg.Start(firstFrag) + .01f;
            foreach (var m in pr.Marks)
                if (m.Mark.Y > firstPageEnd) break;
                else fillResume = m;
        }

        var height = initial;
        var ceiling = lastHeight;
        var startLayouts = _boxLayouts;
        long lastPassLayouts = 0;
        // The search is bounded by MaxBalancePasses and by reaching the fill height (the ceiling),
        // at which point the fill pass is already the answer.
        for (int pass = 0; pass < MaxBalancePasses && height < ceiling - .01f; pass++)
        {
            Cancellation.ThrowIfCancellationRequested();
            // Stop before a pass that would likely take the total past the layout budget.
            if (_boxLayouts - startLayouts + lastPassLayouts > MaxBalanceLayouts)
            {
                _depthDependentLayouts++;
                break;
            }
            var passStart = _boxLayouts;
            rows[row] = height;
            var trial = new ColumnGrid(cg.Outer, cg.FirstPage, cg.Top, cols, (float[])rows.Clone(), openLast);
            // When the first fragment's height is unchanged, its content lays out the same as
            // before, so the pass resumes from the fill pass's mark and does not redo that part.
            bool skipFirst = Math.Abs(trial.Height(firstFrag) - cg.Height(firstFrag)) < .01f;
            var p2 = RunColumnPass(e, from, to, x, colW, trial, firstFrag, false, pr,
                skipFirst ? fillResume : null);
            lastPassLayouts = _boxLayouts - passStart;
            if (EndFragment(p2, trial) < firstFrag + cols && !p2.Notes!.Violated)
                return (p2, trial, height);
            var shortage = p2.Notes.MinShortage;
            // With no measured shortage the height bisects toward the ceiling. Otherwise it rises
            // by at least MinFitScale, so every pass moves and the loop ends.
            height = float.IsPositiveInfinity(shortage)
                ? (height + ceiling) / 2
                : height + Math.Max(shortage, MinFitScale);
        }

        return fill;
    }

    /// <summary>The smallest column height at which the fill pass's content, split at forced breaks
    /// into spans, packs into <paramref name="n"/> columns, never below the tallest unbreakable piece;
    /// NaN when there are more spans than columns.</summary>
    private static float InitialColumnHeight(ColumnPass fill, ColumnGrid g, int first, int endK, int n)
    {
        var spans = new List<float>(1);
        var floor = 0f;
        for (int k = first; k <= endK; k++)
        {
            var start = g.Start(k);
            if (k == endK) { spans.Add(floor + fill.EndWithMargin - start); break; }
            var end = fill.Notes?.EndOf(k) ?? start + g.OwnHeight(k);
            // floor adds up the column heights used since the last forced break; a forced break
            // ends a span, which must start a fresh column.
            floor += end - start;
            if (fill.Notes != null && fill.Notes.ForcedAt(k)) { spans.Add(floor); floor = 0; }
        }
        if (spans.Count > n) return float.NaN;
        var c = new int[spans.Count];
        // The n-spans spare columns are given out one at a time, each to the span with the tallest
        // per-column share. Example: spans 300 and 100 with n=4 give counts 3 and 1, so shares are
        // 100 and 50.
        for (int e = n - spans.Count; e > 0; e--)
        {
            int widest = 0;
            for (int i = 1; i < spans.Count; i++)
                if (spans[i] / (c[i] + 1) > spans[widest] / (c[widest] + 1))
                    widest = i;
            c[widest]++;
        }
        float h = 0;
        for (int i = 0; i < spans.Count; i++)
            h = Math.Max(h, spans[i] / (c[i] + 1));

        // No height may be below the tallest piece that cannot be broken, or that piece would
        // overflow in every trial.
        if (fill.Notes != null) h = Math.Max(h, fill.Notes.TallestUnbreakable(first, endK));

        // The 0.5 floor keeps the first trial height positive even for empty or zero-height
        // content.
        return Math.Max(.5f, h);
    }

    /// <summary>Orphans: when a run of lines crosses into a new fragment having left fewer than
    /// <paramref name="orphans"/> lines behind, the room the earlier fragment lacked for them is
    /// noted against it.</summary>
    private void NoteOrphans(ref LineChunk chunk, int li, float y,
        float[] lineA, float[] lineD, int n, int orphans)
    {
        var fragment = PageOf(y);
        if (chunk.Start >= 0 && fragment != chunk.Fragment)
        {
            if (chunk.Lines < orphans)
            {
                var sum = 0f; int counted = 0;
                // NaN entries in lineA are skipped and do not count toward orphans.
                for (int j = chunk.Start; j < n && counted < orphans; j++)
                    if (!float.IsNaN(lineA[j])) { sum += lineA[j] + lineD[j]; counted++; }
                // The shortage is how far the first `orphans` lines would overrun the earlier
                // fragment's end; it is noted only when that fragment actually held fewer lines
                // than those.
                if (counted > chunk.Lines)
                    _columnNotes!.Violation(chunk.Fragment, chunk.Top + sum - FlowEnd(chunk.Fragment));
            }
            // Reset so a run that crosses more than one boundary is checked again at each crossing.
            chunk.Start = -1;
        }
        if (chunk.Start < 0) chunk = new LineChunk { Start = li, Fragment = fragment, Top = y };
        chunk.Lines++;
    }

    /// <summary>Notes the break the flow will take below <paramref name="y"/>: the first line from
    /// <paramref name="li"/> that doesn't fit the page, with how far it overruns the page's end.</summary>
    private void NotePlannedBreak(int li, float y,
        float[] lineA, float[] lineD, int n)
    {
        if (AtPageTop(y)) return;  // a break at a page top needs no note
        var p = PageOf(y);
        var end = FlowEnd(p);
        var flowY = y;
        for (int j = li; j < n; j++)
        {
            if (float.IsNaN(lineA[j])) continue;
            var h = lineA[j] + lineD[j];
            // The first line that would cross the page end, with a 0.01 tolerance, fixes the
            // break; it is noted once, with how far it overruns.
            if (flowY + h > end + .01f)
            {
                _columnNotes!.Break(p, y, flowY + h - end, false);
                return;
            }
            flowY += h;
        }
    }

    /// <summary>One column pass over the flow of children <paramref name="from"/>..<paramref name="to"/>
    /// into <paramref name="grid"/>, in its own formatting context; optionally resumed from a mark of
    /// an <paramref name="earlier"/> pass. All engine state it touches is restored afterwards.</summary>
    private ColumnPass RunColumnPass(Element e, int from, int to, float x, float colW, ColumnGrid? grid,
        int notesFrom, bool noteMarks = false, ColumnPass? earlier = null,
        FlowResume? resume = default)
    {
        var savedOps = _ops;
        var savedGrid = _grid;
        var savedPaginate = _paginate;
        // Marker and list state are restored after the pass; PlaceColumns installs the pass's own.
        var savedMarker = _marker;
        var savedListIndex = _currentListIndex;
        var savedLastBaseline = _lastBaseline;
        var savedCaptureAnchors = _captureAnchors;
        var savedCapturing = _capturing;
        var savedLastBoxRight = _lastBoxRight;
        var savedNotes = _columnNotes;
        var fctx = EnterFormattingContext();

        // A boundary frame gathers abspos boxes queued during the pass. Frames are pooled, because
        // balancing can run many passes.
        var frame = _boundaryPool.TryPop(out var rec) ? rec : new CbFrame { Boundary = true };
        _frames.Add(frame);
        // A resumed pass starts from a copy of the earlier pass's ops up to the mark, so the
        // earlier pass's list is left unchanged.
        _ops = resume is { } re ? earlier!.Ops.GetRange(0, re.Mark.OpsCount) : new();
        if (grid != null) _grid = grid;
        _paginate = grid != null;
        _columnNotes = grid != null ? new ColumnNotes(notesFrom) : null;
        _lastBaseline = float.NaN;
        _captureAnchors = resume is { } r && r.Anchors > 0
            ? earlier!.AnchorIds!.GetRange(0, r.Anchors) : null;
        _capturing = true;
        _pageBox = null;
        _absorbTop = false;
        _flowRange = (from, to);
        _flowResume = resume;
        var marks = noteMarks ? new List<FlowResume>() : null;
        _flowMarks = marks;
        try
        {
            // The flow is laid out from y=0 in grid coordinates; PlaceColumns moves each fragment
            // to its column and row afterward.
            var endWithMargin = LayoutFlow(e, x, 0, colW);
            var end = endWithMargin - _flowTrailing!.Value;
            // Floats that reach below the last line extend the pass's end, so the column is
            // measured to include them.
            if (_floats.Any && _floats.Bottom > end) end = _floats.Bottom;
            List<(string, float)>? anchors = null;
            if (_captureAnchors != null)
            {
                anchors = new(_captureAnchors.Count);
                foreach (var id in _captureAnchors)
                    if (Anchors.TryGetValue(id, out var top)) anchors.Add((id, top));
            }
            return new()
            {
                Ops = _ops, End = Math.Max(0, end), EndWithMargin = Math.Max(end, endWithMargin),
                Anchors = anchors, Notes = _columnNotes,
                Absolutes = frame.Pending.Count > 0 ? frame.TakePending() : null,
                Marker = _marker, ListIndex = _currentListIndex,
                Marks = marks,
                AnchorIds = _captureAnchors,
            };
        }
        finally
        {
            _frames.Remove(frame);
            // Any abspos boxes still pending are discarded before the frame goes back to the pool,
            // so a reused frame starts empty.
            frame.TakePending();
            _boundaryPool.Push(frame);
            LeaveFormattingContext(fctx, 0);
            _ops = savedOps;
            _grid = savedGrid;
            _paginate = savedPaginate;
            _marker = savedMarker;
            _currentListIndex = savedListIndex;
            _lastBaseline = savedLastBaseline;
            _captureAnchors = savedCaptureAnchors;
            _capturing = savedCapturing;
            _lastBoxRight = savedLastBoxRight;
            _columnNotes = savedNotes;
            _flowRange = null;
            _flowResume = null;
            _flowMarks = null;
        }
    }

    /// <summary>Moves a pass's ops, anchors and absolutes into their columns, draws the column rules
    /// and returns the set's bottom.</summary>
    private float PlaceColumns(ColumnPass p, ColumnGrid g, int lastRow, float lastHeight, ComputedStyle s,
        float x, int n, float colW, float gap)
    {
        var step = colW + gap;
        var rtl = s.Rtl;
        var parts = new SortedDictionary<int, List<DrawOp>>();
        var lastK = 0;
        var lastGiven = g.GivenRows - 1;
        if (lastGiven >= 0 && g.IsLastRow(lastGiven))
        {
            // Overflow columns of an open last row continue sideways; those too far out are hidden.
            long extra = step > 0 ? (long)Math.Min(int.MaxValue, Math.Ceiling(14400f / step)) : 0;
            g.Hidden = (int)Math.Min(int.MaxValue, (long)g.FirstFragmentOf(lastGiven) + n + extra);
        }
        var dropped = new List<DrawOp>();
        foreach (var op in p.Ops)
            Distribute(op, g, k => k >= g.Hidden ? dropped
                : parts.TryGetValue(k, out var list) ? list
                : parts[k] = new List<DrawOp>(), ref lastK);

        var used = new int[lastRow + 1];
        foreach (var (k, ops) in parts)
        {
            var (dx, dy) = FragmentOffset(g, k, n, step, rtl);
            foreach (var op in ops)
            {
                op.Offset(dx, dy);
                _ops.Add(op);
            }
            var row = g.RowOf(k);
            if (row <= lastRow && ops.Count > 0)
                used[row] = Math.Max(used[row], (int)Math.Min(int.MaxValue, g.ColumnOf(k) + 1L));
        }
        if (p.Anchors != null)
            foreach (var (id, top) in p.Anchors)
                SetAnchor(id, top + FragmentOffset(g, g.PageOf(top + .01f), n, step, rtl).Item2);
        if (p.Absolutes != null)
            foreach (var (el, left, top) in p.Absolutes)
            {
                var (dx, dy) = FragmentOffset(g, g.PageOf(top + .01f), n, step, rtl);
                QueueAbsolute(el, left + dx, top + dy);
            }
        // The pass's marker and list counter are installed only here, because RunColumnPass
        // restored the earlier ones.
        _marker = p.Marker;
        _currentListIndex = p.ListIndex;

        var end = g.RowTop(lastRow) + lastHeight;
        for (int row = 0; row <= lastRow; row++)
        {
            var rowTop = g.RowTop(row);
            var rowHeight = row == lastRow ? lastHeight : g.RowHeight(row);
            ColumnRules(s, used[row], x, rowTop, rowTop + rowHeight, colW, gap, n, rtl);
            if (row < lastRow && _paginate)
                _columnNotes?.Break(g.FirstPage + row, rowTop + rowHeight, 0, false);
        }
        return end;
    }

    /// <summary>How far fragment <paramref name="k"/>'s content moves: across to its column and
    /// from its flow position to its row's top.</summary>
    private static (float, float) FragmentOffset(ColumnGrid g, int k, int n, float step, bool rtl)
    {
        var column = g.ColumnOf(k);
        // In RTL, columns are numbered from the right: column 0 of 3 is drawn at 2*step.
        return ((rtl ? n - 1 - column : column) * step, g.RowTop(g.RowOf(k)) - g.Start(k));
    }

    /// <summary>Hands an op to the fragment it lies in; ops spanning fragments are split, clipped
    /// or broken into their sides, and groups are split per fragment.</summary>
    private static void Distribute(DrawOp op, ColumnGrid g, Func<int, List<DrawOp>> into, ref int lastK)
    {
        switch (op)
        {
            case FieldOp field:
                into(Frag(g, field.Y)).Add(field);
                return;
            case GroupOp group:
            {
                var children = group.Ops.ToArray();
                // The group's children are moved out and handed back one by one: the first
                // fragment reuses the group itself, and later fragments get empty copies.
                group.Ops.Clear();
                var firstK = int.MinValue;
                Dictionary<int, GroupOp>? copies = null;
                var k = lastK;
                foreach (var child in children)
                    Distribute(child, g, PartOf, ref k);
                // A group with no children is placed in the fragment of the op before it.
                if (firstK == int.MinValue)
                {
                    into(lastK).Add(group);
                    return;
                }
                lastK = k;
                return;

                List<DrawOp> PartOf(int frag)
                {
                    if (firstK == int.MinValue)
                    {
                        firstK = frag;
                        into(frag).Add(group);
                    }
                    if (frag == firstK) return group.Ops;
                    copies ??= new();
                    if (!copies.TryGetValue(frag, out var copy))
                    {
                        copy = (GroupOp)group.Copy();
                        copy.Ops.Clear();
                        copies[frag] = copy;
                        into(frag).Add(copy);
                    }
                    return copy.Ops;
                }
            }
            case TextOp text:
                into(lastK = Frag(g, text.LineTop)).Add(text);
                return;
            case ImageOp image:
                into(lastK = Frag(g, image.Y)).Add(image);
                return;
            case SvgOp svg:
                into(lastK = Frag(g, svg.Y)).Add(svg);
                return;
            case CircleOp circle:
                into(lastK = Frag(g, circle.Cy - circle.R)).Add(circle);
                return;
            case LineOp line:
                // Only vertical lines are split across fragments; any other line goes wholly to
                // the fragment of its Y1.
                if (line.X1 == line.X2)
                {
                    Split(line, Math.Min(line.Y1, line.Y2), Math.Max(line.Y1, line.Y2), g, into, ref lastK,
                        (o, y0, y1) =>
                        {
                            var l = (LineOp)o;
                            l.Y1 = y0;
                            l.Y2 = y1;
                        });
                    return;
                }
                into(lastK = Frag(g, line.Y1)).Add(line);
                return;
            case RectOp rect:
                Split(rect, rect.Y, rect.Y + rect.H, g, into, ref lastK, (o, y0, y1) =>
                {
                    var r = (RectOp)o;
                    r.Y = y0;
                    r.H = y1 - y0;
                });
                return;
            case LinkOp link:
                Split(link, link.Y, link.Y + link.H, g, into, ref lastK, (o, y0, y1) =>
                {
                    var l = (LinkOp)o;
                    l.Y = y0;
                    l.H = y1 - y0;
                });
                return;
            case BorderRectOp border:
                // A border within one fragment stays whole; one that crosses fragments is broken
                // into its sides, so each edge lands in its own column.
                if (Frag(g, border.Y) == Frag(g, border.Y + border.H - .5f))
                {
                    into(lastK = Frag(g, border.Y)).Add(border);
                    return;
                }
                foreach (var side in border.Sides())
                    Distribute(side, g, into, ref lastK);
                return;
            case RoundRectOp roundRect:
                ClipToFragments(roundRect, roundRect.Y, roundRect.Y + roundRect.H, g, into, ref lastK);
                return;
            case PathOp path:
                ClipToFragments(path, path.Y0, path.Y1, g, into, ref lastK);
                return;
            case BackgroundOp background:
            {
                var (_, top, _, bottom) = background.Painted();
                ClipToFragments(background, top, bottom, g, into, ref lastK);
                return;
            }
            default:
                into(lastK).Add(op);
                return;
        }
    }

    private static int Frag(ColumnGrid g, float y) => Math.Min(g.PageOf(y + .01f), g.Hidden);

    private static (int, int) FragRange(ColumnGrid g, float top, float bottom)
    {
        var first = Frag(g, top);
        var last = Math.Max(first, Frag(g, bottom - .5f));
        // A single op is split across at most 4096 fragments, so a huge op cannot make an
        // unbounded number of copies.
        return (first, (int)Math.Min(last, first + 4096L - 1));
    }

    /// <summary>Cuts an op spanning several fragments into one copy per fragment.</summary>
    private static void Split(DrawOp op, float top, float bottom, ColumnGrid g, Func<int, List<DrawOp>> into,
        ref int lastK, Action<DrawOp, float, float> cut)
    {
        var (first, last) = FragRange(g, top, bottom);
        if (first == last || bottom <= top)
        {
            into(lastK = first).Add(op);
            return;
        }
        for (int k = first; k <= last; k++)
        {
            var y0 = Math.Max(top, g.Start(k));
            var y1 = Math.Min(bottom, g.Start(k + 1));
            if (y1 <= y0) continue;
            var part = k == first ? op : op.Copy();
            cut(part, y0, y1);
            into(lastK = k).Add(part);
        }
    }

    /// <summary>Draws an op spanning several fragments once per fragment, clipped to that fragment.</summary>
    private static void ClipToFragments(DrawOp op, float top, float bottom, ColumnGrid g,
        Func<int, List<DrawOp>> into, ref int lastK)
    {
        var (first, last) = FragRange(g, top, bottom);
        if (first == last || bottom <= top)
        {
            into(lastK = first).Add(op);
            return;
        }
        for (int k = first; k <= last; k++)
        {
            var y0 = Math.Max(top, g.Start(k));
            var y1 = Math.Min(bottom, g.Start(k + 1));
            if (y1 <= y0) continue;
            // The clip is wide enough horizontally to cut only at the top and bottom of the
            // fragment.
            var clip = new ClipOp(-1e6f, y0, 2e6f, y1 - y0, null);
            clip.Ops.Add(k == first ? op : op.Copy());
            into(lastK = k).Add(clip);
        }
    }
}
