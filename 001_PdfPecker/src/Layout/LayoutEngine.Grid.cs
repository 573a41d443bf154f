using PdfPecker.Css;
using PdfPecker.Html;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    #region Grid placement (grid-template-areas / positioned items) — the §8 CSS Grid slice

    // Auto-place every item (explicit placements already fixed in col/row) in row-major order. Advances a
    // cursor past each auto item so a packed grid keeps flowing where an earlier placement left off;
    // grid-auto-flow:dense scans from the top-left instead, filling earlier holes. Returns the grid's column
    // count — at least the declared template's, grown to hold the widest item, and capped at 1000.
    private static int PlaceRowMajor(List<BoxItem> items, int explicitCols, bool dense, out int rowCount)
    {
        int implicit_cols = Math.Max(1, explicitCols);
        foreach (var it in items)
            implicit_cols = Math.Max(implicit_cols, (it.ColFixed ? it.Col : 0) + it.ColSpan);
        // The 1000 cap bounds the per-row arrays however large a requested line number or span is.
        implicit_cols = Math.Min(implicit_cols, 1000);

        var occupied = new List<bool[]>();   // grid[row][col] — rows grow on demand
        int cols = implicit_cols;

        bool Free(int row, int col, int rspan, int cspan)
        {
            // A span running past the right edge never fits; rows past the end of occupied count
            // as free because Occupy adds them only on demand.
            if (col + cspan > cols) return false;
            for (int r = row; r < row + rspan; r++)
                if (r < occupied.Count)
                    for (int c = col; c < col + cspan; c++)
                        if (occupied[r][c]) return false;
            return true;
        }
        void Occupy(BoxItem it)
        {
            while (occupied.Count < it.Row + it.RowSpan) occupied.Add(new bool[cols]);
            for (int r = it.Row; r < it.Row + it.RowSpan; r++)
                for (int c = it.Col; c < Math.Min(cols, it.Col + it.ColSpan); c++) occupied[r][c] = true;
        }
        foreach (var it in items)
        {
            // Spans and fixed columns are clamped first, so Occupy and Free never index beyond
            // cols. For example, with 3 columns an item fixed at column 5 spanning 2 moves to
            // column 1.
            it.ColSpan = Math.Min(it.ColSpan, cols);    // can't span further than the grid is wide
            if (it.ColFixed) it.Col = Math.Min(it.Col, cols - it.ColSpan);
        }
        // Fully fixed items claim their cells before any other item is placed, so the later passes
        // route around them.
        foreach (var it in items) if (it.RowFixed && it.ColFixed) Occupy(it);
        // Row-fixed, column-auto: claim the first free column along that row band.
        foreach (var it in items)
            if (it.RowFixed && !it.ColFixed)
            {
                int col = 0;
                while (!Free(it.Row, col, it.RowSpan, it.ColSpan) && col + it.ColSpan < cols) col++;
                // When no free column is found the scan ends at the last start that fits, and the
                // item overlaps whatever is already there.
                it.Col = Math.Min(col, Math.Max(0, cols - it.ColSpan));
                Occupy(it);
            }
        // Auto-placed items, row-major: start where the cursor left off and scan for the first slot that's
        // both free and wide enough. Auto items never back-fill along a row — a wider item either moves to a
        // later row or leaves a hole where it can't fit — unless grid-auto-flow:dense, which scans from the
        // top-left.
        {
            // In this block c holds the row cursor and r the column cursor, the reverse of the
            // letters' usual reading.
            int c = 0, r = 0;
            foreach (var it in items)
            {
                if (it.RowFixed) continue;
                it.ColSpan = Math.Min(it.ColSpan, cols);
                // Dense flow restarts every auto item's scan from the top-left, so earlier holes
                // are filled before the grid grows.
                if (dense) (c, r) = (0, 0);
                if (it.ColFixed)
                {
                    // A fixed column left of the cursor can only be reached on a later row, so
                    // sparse flow moves down one row first; dense flow never does, since it
                    // rescans from row 0.
                    if (!dense && it.Col < r) c++;
                    r = it.Col;
                    while (!Free(c, it.Col, it.RowSpan, it.ColSpan)) c++;
                    it.Row = c;
                }
                else
                {
                    for (;;)
                    {
                        // An item wider than what remains of the row moves to column 0 of the next
                        // row; ColSpan was clamped to cols above, so a fresh row always fits it.
                        if (r + it.ColSpan > cols) { c++; r = 0; continue; }   // wraps to a fresh row
                        if (Free(c, r, it.RowSpan, it.ColSpan)) break;
                        r++;
                    }
                    it.Row = c; it.Col = r;
                }
                Occupy(it);
                // The cursor moves past the item just placed, so the next sparse auto item never
                // lands left of it on the same row.
                r = it.Col + it.ColSpan;
            }
        }
        rowCount = occupied.Count;
        // An item may end below the last occupied row, so the row count also covers every item's
        // own extent.
        foreach (var it in items) rowCount = Math.Max(rowCount, it.Row + it.RowSpan);
        return cols;
    }

    #endregion

    #region Track sizing

    // One sizing track per grid track: the explicit template first, then the auto tracks cycled, and a
    // plain auto track when neither is given.
    private static GridTrack[] MakeTracks(List<Track> explicitTracks, Track[] autoTracks, int count)
    {
        var tracks = new GridTrack[count];
        for (int i = 0; i < count; i++)
        {
            Track def;
            if (i < explicitTracks.Count) def = explicitTracks[i];
            else if (autoTracks != null && autoTracks.Length > 0) def = autoTracks[(i - explicitTracks.Count) % autoTracks.Length];
            else def = AutoTrack;
            tracks[i] = new GridTrack { Def = def };
        }
        return tracks;
    }

    // A track size that needs no content: a length, or a percentage of a definite basis; -1 otherwise.
    private static float FixedSize(TrackSize t, float basis, bool definite) =>
        t.Kind switch
        {
            TrackSizeKind.Fixed => t.Value,
            TrackSizeKind.Percent when definite => t.ResolvePercent(basis),
            _ => -1f,
        };

    // Sizes the tracks of one axis: fixed sizes first, then single-span and spanning item contributions
    // into intrinsic tracks, then (with a definite length) growing tracks to their limits, fr tracks into
    // the leftover space, and optionally the remaining space onto auto tracks.
    private static void SizeTracks(GridTrack[] tracks, float avail, bool definite, float gap,
        List<(int start, int span, float min, float max)> contributions, bool stretchAuto)
    {
        float Used()
        {
            float sum = 0; int visible = 0;
            foreach (var t in tracks)
                if (!t.Collapsed) { sum += t.Base; visible++; }
            // Gaps are counted only between visible tracks, so collapsed tracks add neither width
            // nor gap.
            return sum + gap * Math.Max(0, visible - 1);
        }
        int n = tracks.Length;

        // Fixed minimums become the base size, fixed maximums the growth limit; a flexible track starts
        // limited to its base, any other track without a fixed maximum unlimited.
        foreach (var t in tracks)
        {
            float min = FixedSize(t.Def.Min, avail, definite);
            float max = FixedSize(t.Def.Max, avail, definite);
            t.Base = min >= 0 ? min : 0;
            // A flexible track starts with its limit at its base, so the grow-to-limit pass leaves
            // it alone and only the fr pass sizes it.
            t.Limit = max >= 0 ? Math.Max(max, t.Base) : t.IsFlexible ? t.Base : float.PositiveInfinity;
        }

        // Items spanning one track raise its base by their min-/max-content size and set its limit.
        var limited = new bool[n];
        foreach (var (start, span, min, max) in contributions)
        {
            // Only single-track items are handled here; spanning items come later, after every
            // single-span base is known.
            if (span != 1 || start >= n) continue;
            var t = tracks[start];
            if (t.Collapsed) continue;
            switch (t.Def.Min.Kind)
            {
                case TrackSizeKind.Auto:
                case TrackSizeKind.MinContent:
                    t.Base = Math.Max(t.Base, min);
                    break;
                case TrackSizeKind.MaxContent:
                    t.Base = Math.Max(t.Base, max);
                    break;
                case TrackSizeKind.Percent:
                    // A percentage minimum counts as content-sized only when the basis is
                    // indefinite; with a definite basis it stays at its resolved value.
                    if (!definite) t.Base = Math.Max(t.Base, min);
                    break;
            }
            float limit;
            switch (t.Def.Max.Kind)
            {
                case TrackSizeKind.Auto:
                case TrackSizeKind.MaxContent:
                    // A positive Value on an auto or max-content maximum acts as a fit-content
                    // cap. For example, max-content 300 with a cap of 200 gives a limit of 200.
                    limit = t.Def.Max.Value > 0 ? Math.Min(max, t.Def.Max.Value) : max;   // fit-content caps the limit
                    break;
                case TrackSizeKind.MinContent:
                    limit = min;
                    break;
                case TrackSizeKind.Percent:
                case TrackSizeKind.Fr:
                    // With a definite length, percentage and fr maximums keep the limits set above
                    // instead of taking content limits.
                    if (definite) continue;
                    limit = max;
                    break;
                default:
                    continue;
            }
            // The first contribution replaces the initial limit; later ones can only raise it, so
            // the track fits its largest item.
            t.Limit = limited[start] ? Math.Max(t.Limit, limit) : limit;
            limited[start] = true;
        }
        foreach (var t in tracks)
        {
            // An intrinsic maximum that no item limited would otherwise stay infinite; it falls
            // back to the base.
            if (float.IsPositiveInfinity(t.Limit) && t.Def.Max.IsIntrinsic) t.Limit = t.Base;
            if (t.Limit < t.Base) t.Limit = t.Base;
        }

        // Spanning items share whatever they need beyond the spanned tracks evenly among the intrinsic
        // or flexible ones.
        foreach (var (start, span, min, max) in contributions)
        {
            if (span <= 1 || start >= n) continue;
            int end = Math.Min(n, start + span);
            float baseSum = gap * (end - start - 1), limitSum = baseSum;
            var growable = new List<GridTrack>();
            for (int i = start; i < end; i++)
            {
                baseSum += tracks[i].Base;
                limitSum += tracks[i].Limit;
                if (tracks[i].Def.Min.IsIntrinsic || tracks[i].IsFlexible) growable.Add(tracks[i]);
            }
            if (growable.Count == 0) continue;
            // Each growable track gets an equal share of the shortfall. For example, a 300 minimum
            // across two growable tracks of 100 with a gap of 10 adds 45 to each.
            if (min > baseSum)
                foreach (var t in growable) t.Base += (min - baseSum) / growable.Count;
            if (max > limitSum)
                foreach (var t in growable)
                    if (!t.IsFlexible) t.Limit += (max - limitSum) / growable.Count;
            foreach (var t in growable)
                if (t.Limit < t.Base) t.Limit = t.Base;
        }

        // An indefinite length: every track with a finite limit takes it.
        if (!definite)
        {
            foreach (var t in tracks)
                if (!float.IsPositiveInfinity(t.Limit)) t.Base = Math.Max(t.Base, t.Limit);
            return;
        }

        // Grow the non-flexible tracks toward their limits while space is left.
        float free = avail - Used();
        // Tracks that reach their limit drop out of the next pass, so n + 1 passes are enough for
        // every track to stop or the space to run out.
        for (int pass = 0; pass < n + 1 && free > 0.01f; pass++)
        {
            var growing = tracks.Where(t => !t.Collapsed && !t.IsFlexible && t.Limit > t.Base + 0.01f && !float.IsPositiveInfinity(t.Limit)).ToList();
            if (growing.Count == 0) break;
            float share = free / growing.Count;
            foreach (var t in growing)
            {
                // A track nearer its limit than the even share takes only what it needs; the rest
                // is redistributed on the next pass.
                float grow = Math.Min(share, t.Limit - t.Base);
                t.Base += grow;
                free -= grow;
            }
        }

        // fr tracks split the space the others leave; a track whose base exceeds its share is frozen at its
        // base and the share recomputed without it.
        var flex = tracks.Where(t => t.IsFlexible && !t.Collapsed).ToList();
        if (flex.Count > 0)
        {
            // The fr space is the available length minus the gaps between visible tracks and the
            // bases of the non-flexible ones.
            float space = avail - gap * Math.Max(0, tracks.Count(t => !t.Collapsed) - 1);
            foreach (var t in tracks)
                if (!t.IsFlexible && !t.Collapsed) space -= t.Base;
            var frozen = new HashSet<GridTrack>();
            for (int pass = 0; pass <= flex.Count; pass++)
            {
                float frSum = 0, left = space;
                foreach (var t in flex)
                {
                    if (frozen.Contains(t)) left -= t.Base;
                    else frSum += t.Def.Max.Value;
                }
                if (frSum <= 0) break;
                // A flex sum below 1 is divided as 1, so fractions like 0.5fr take only part of
                // the space.
                float frSize = Math.Max(0, left) / Math.Max(frSum, 1);
                bool froze = false;
                foreach (var t in flex)
                    if (!frozen.Contains(t) && t.Def.Max.Value * frSize < t.Base - 0.01f) { frozen.Add(t); froze = true; }
                if (!froze)
                {
                    foreach (var t in flex)
                        if (!frozen.Contains(t)) t.Base = Math.Max(t.Base, t.Def.Max.Value * frSize);
                    break;
                }
            }
            free = avail - Used();
        }

        // Any space still left goes evenly to the auto tracks.
        if (stretchAuto && free > 0.01f)
        {
            var autos = tracks.Where(t => !t.Collapsed && t.Def.Max.Kind == TrackSizeKind.Auto).ToList();
            // The leftover is split evenly; for example, 90 left over across three auto tracks
            // adds 30 to each.
            foreach (var t in autos) t.Base += free / autos.Count;
        }
    }

    #endregion

    #region Grid layout — subgrid and absolute areas

    // A grid whose columns, rows, or both may come from the parent's track list rather than its own.
    // Columns settle first — a column subgrid holds the parent's widths no matter what its items measure
    // to. A subgrid row axis takes two passes: the measuring pass records the items' row contributions and
    // boxes and returns the rows' total; the final pass positions the items within the parent's tracks,
    // reusing the measured boxes when the width is unchanged.
    private float LayoutGrid(Element e, float x, float y, float w, float? definiteH, float minH)
    {
        var s = e.Style;                       //     the grid container's computed styles
        var items = CollectBoxItems(e, w);

        QueueAbsoluteChildren(e, x, y);
        // The axes a grid inherits as a subgrid are the ones the parent recorded for it; an axis that
        // declares its own tracks keeps them instead.
        _subgrids.TryGetValue(e, out var ctx);
        var g = new GridPass
        {
            E = e, S = s, X = x, Y = y, W = w, DefiniteH = definiteH, Items = items,
            ColCtx = s.GridTemplateColumns?.Subgrid == true ? ctx?.Cols : null,
            RowCtx = s.GridTemplateRows?.Subgrid == true ? ctx?.Rows : null,
        };
        // An empty Edges means the parent has not positioned its rows yet, so this pass only
        // measures them.
        g.MeasuringRows = g.RowCtx is { Edges: null };        // subgrid rows: the first pass sizes the grid to its items
        g.FinalRows = g.RowCtx is { Edges: not null };        // subgrid rows: the second pass positions items within the parent's tracks

        g.ColGap = g.ColCtx != null && !s.ColumnGap.HasValue ? g.ColCtx.Gap : GapOf(s.ColumnGap, w);
        g.RowGap = g.RowCtx != null && !s.RowGap.HasValue ? g.RowCtx.Gap : GapOf(s.RowGap, definiteH ?? 0);
        var colDefs = ExpandTracks(s.GridTemplateColumns, w, g.ColGap, out int repStart, out int repCount);
        var rowDefs = ExpandTracks(s.GridTemplateRows, definiteH ?? 0, g.RowGap, out int rowRepStart, out int rowRepCount);

        if (items.Count == 0)
        {
            // A subgrid with no items still records an empty contribution list, so the parent's
            // row sizing sees the subgrid as measured.
            if (g.MeasuringRows) g.RowCtx.Contributions = new();
            return y;
        }
        PlaceGridArea(ref g, colDefs.Count, rowDefs.Count, repCount, rowRepCount);
        SizeGridColumns(ref g, colDefs, repStart, repCount);
        MeasureGridItems(ref g);

        g.RowY = new float[g.RowCount + 1];
        if (g.FinalRows)
        {
            // Rows come from the parent's tracks. The end inset is taken from the offered height when it is
            // definite, otherwise from the subgrid's own bottom inset.
            var edges = g.RowCtx.Edges;
            // The edges are relative to the parent, so the end inset is the distance from the
            // offered bottom to the last parent edge.
            float span = definiteH.HasValue ? edges[^1] - y - definiteH.Value : SubgridBottomInset(s, w);
            g.Rows = SubgridTracks(edges, g.RowCount, g.RowGap, y, span, g.RowY);
        }
        else
        {
            var contributions = SizeGridRows(ref g, rowDefs, out float rowsTotal);
            if (g.MeasuringRows)
            {
                g.RowCtx.Contributions = contributions;
                // The measured boxes are kept so the final pass can reuse them at an unchanged width.
                g.RowCtx.Boxes = new Captured[items.Count];
                for (int i = 0; i < items.Count; i++) g.RowCtx.Boxes[i] = items[i].Box;
                g.RowCtx.BoxesWidth = w;
                // In the measuring pass the items are not positioned; the caller only needs the
                // height of the rows.
                return y + rowsTotal;
            }

            // An auto height aligns the rows against the larger of the minimum height and their total.
            AlignGridContent(ref g, definiteH ?? Math.Max(minH, rowsTotal), rowsTotal, out float lead, out float between);
            PositionGridRows(ref g, lead, between);
        }
        var shift = PlaceGridItemsInAreas(ref g);
        // An absolute child's lines resolve against the explicit grid, which extends to its last declared
        // column or row even when no item reaches it.
        NoteAbsoluteGridAreas(ref g, shift,
            g.ColCtx?.Count ?? Math.Max(colDefs.Count, s.GridTemplateAreas?.Columns ?? 0),
            g.RowCtx?.Count ?? Math.Max(rowDefs.Count, s.GridTemplateAreas?.Rows ?? 0));
        if (g.HasSubgrids)
            // The contexts recorded for this grid's subgrid items are dropped once it is laid out.
            foreach (var it in items) if (it.El != null && it.Style.IsGrid) _subgrids.Remove(it.El);

        _lastBoxRight = Math.Max(_lastBoxRight, g.ColX[g.ColCount]);
        // The row shift at the last line moves the bottom edge too; the result is never above the
        // starting y.
        return Math.Max(g.RowY[g.RowCount] + (shift?[g.RowCount] ?? 0), y);
    }

    // Records each absolutely positioned child's grid area under the final placement, in the grid's
    // coordinates, so it can be positioned against that area rather than the padding box. A side whose
    // line falls outside the grid is NaN.
    private void NoteAbsoluteGridAreas(ref GridPass g, float[] rowShift, int explicitCols, int explicitRows)
    {
        foreach (var k in g.E.Children)
            if (k is Element ch && ch.Style is { } cs && cs.Position == Position.Absolute &&
                cs.Display != Display.None && !ch.Detached)
            {
                // With all four lines auto the child keeps its static position, and any area recorded
                // earlier no longer applies.
                if (cs.GridColumnStart.IsAuto && cs.GridColumnEnd.IsAuto &&
                    cs.GridRowStart.IsAuto && cs.GridRowEnd.IsAuto) { _gridAreas?.Remove(ch); continue; }
                var (c0, c1) = AreaLines(
                    ResolveName(cs.GridColumnStart, g.ColNames, true), ResolveName(cs.GridColumnEnd, g.ColNames, false),
                    explicitCols, g.ColCount);
                var (r0, r1) = AreaLines(
                    ResolveName(cs.GridRowStart, g.RowNames, true), ResolveName(cs.GridRowEnd, g.RowNames, false),
                    explicitRows, g.RowCount);
                _gridAreas ??= new(ReferenceEqualityComparer.Instance);
                // The bottom edge is the last spanned row's start plus its base, so the gap after
                // that row is not part of the area.
                _gridAreas[ch] = (c0 < 0 ? float.NaN : g.ColX[c0], c1 < 0 ? float.NaN : g.ColRight(c1 - 1),
                    r0 < 0 ? float.NaN : g.RowY[r0] + (rowShift?[r0] ?? 0), r1 < 0 ? float.NaN : g.RowY[r1 - 1] + (rowShift?[r1 - 1] ?? 0) + g.Rows[r1 - 1].Base);
            }
    }

    private static (int, int) AreaLines(GridLine start, GridLine end, int explicitCount, int count)
    {
        // A side with no line number is resolved from the other side's line and its span; lines out of
        // order swap, and an empty area widens to one track. -1 marks a side outside the grid.
        int s0 = start.Line != 0 ? LineToIndex(start.Line, explicitCount) : -1;
        int s1 = end.Line != 0 ? LineToIndex(end.Line, explicitCount) : -1;
        // A span on the end side counts forward from the start line; a span on the start side
        // counts back from the end line.
        if (s0 >= 0 && s1 < 0 && end.Span > 0) s1 = s0 + end.Span;
        else if (s1 >= 0 && s0 < 0 && start.Span > 0) s0 = s1 - start.Span;
        if (s0 >= 0 && s1 >= 0 && s1 < s0) (s0, s1) = (s1, s0);
        if (s0 >= 0 && s1 == s0) s1 = s0 + 1;
        // The start must name a track inside the grid and the end must be a line from 1 to count;
        // anything else becomes -1 for that side.
        return (s0 < 0 || s0 >= count ? -1 : s0, s1 >= 1 && s1 <= count ? s1 : -1);
    }

    // Names the grid's lines (inherited from the parent on a subgrid axis) and places its items; a subgrid
    // item's span is clamped to the grid.
    private static void PlaceGridArea(ref GridPass g, int explicitCols, int explicitRows, int repCount, int rowRepCount)
    {
        ComputedStyle s = g.S;
        var areas = s.GridTemplateAreas;
        g.ColNames = g.ColCtx?.Names
            ?? LineNames(s.GridTemplateColumns, repCount, areas, columns: true, null, 0, 0);
        g.RowNames = g.RowCtx?.Names
            ?? LineNames(s.GridTemplateRows, rowRepCount, areas, columns: false, null, 0, 0);
        PlaceGridItems(g.Items, s,
            g.ColCtx?.Count ?? Math.Max(explicitCols, areas?.Columns ?? 0),
            g.RowCtx?.Count ?? Math.Max(explicitRows, areas?.Rows ?? 0), g.ColNames, g.RowNames,
            out g.ColCount, out g.RowCount, g.ColCtx?.Count ?? 0, g.RowCtx?.Count ?? 0);
        foreach (var it in g.Items)
        {
            // A subgrid item's span is clamped to the tracks that exist, because it inherits
            // exactly the tracks it covers.
            if (IsSubgrid(it, true)) { ClampSubgridSpan(it, true, g.ColCount); g.HasSubgrids = true; }
            if (IsSubgrid(it, false)) { ClampSubgridSpan(it, false, g.RowCount); g.HasSubgrids = true; }
        }
    }

    // Sizes the column tracks and lays out their x coordinates. A column subgrid takes the parent's
    // tracks instead of sizing its own.
    private void SizeGridColumns(ref GridPass g, List<Track> colDefs, int repStart, int repCount)
    {
        var s = g.S;
        var items = g.Items;
        int cols = g.ColCount;
        float colGap = g.ColGap;

        // originX is the same array as ColX, so the subgrid path writes the inherited positions
        // directly into ColX.
        float[] colX = g.ColX = new float[cols + 1], originX = colX;
        if (g.ColCtx?.Edges != null)
        {
            // Columns come from the parent's tracks: no column contributions are computed here.
            g.ColOffset = null;
            g.Cols = SubgridTracks(g.ColCtx.Edges, cols, colGap, g.X, g.ColCtx.Edges[^1] - g.X - g.W, originX);
            return;
        }

        g.Cols = MakeTracks(colDefs, s.GridAutoColumns, cols);
        var tcols = g.Cols;

        // auto-fit collapses every repeated track that no item spans (CSS Grid §7.2.3.2); auto-fill keeps them.
        if (s.GridTemplateColumns?.AutoFit == true)
            for (int i = repStart; i < repStart + repCount && i < tcols.Length; i++)
                tcols[i].Collapsed = !items.Any(it => it.Col <= i && i < it.Col + it.ColSpan);

        // Intrinsic column widths (Grid §12.3): gather each item's outer column-size contribution
        // (its padding plus its min-/max-content width), then let SizeTracks settle the fixed
        // tracks first and grow auto/fit-content tracks across their spans.
        var colContribs = new List<(int start, int span, float min, float max)>(items.Count);
        ColumnContributions(items, g.W, colGap, g.ColNames, g.RowNames, colContribs, null, 0);
        SizeTracks(tcols, g.W, true, colGap, colContribs,
            s.JustifyContent == BoxAlign.Normal || s.JustifyContent == BoxAlign.Stretch); // leftover to unsized auto tracks

        float usedCols = 0; int visCols = 0;
        foreach (var t in tcols)
            if (!t.Collapsed) { usedCols += t.Base; visCols++; }
        usedCols += colGap * Math.Max(0, visCols - 1);
        Distribute(s.JustifyContent, g.W - usedCols, visCols, out float lead, out float gapExtra);

        // justify-content shifts the column band by a lead and widens each gap between visible tracks;
        // collapsed tracks sit at the running position as zero-width lines.
        g.ColOffset = new float[cols + 1];
        float[] colPos = g.ColOffset;
        float p = lead; bool first = true;
        for (int i = 0; i < cols; i++)
        {
            if (tcols[i].Collapsed)
                colPos[i] = p;
            else
            {
                // The first visible track takes no gap before it; each later one takes the gap
                // plus the share from justify-content.
                if (!first) p += colGap + gapExtra;
                first = false;
                colPos[i] = p;
                p += tcols[i].Base;
            }
        }
        colPos[cols] = p;
        for (int i = 0; i <= cols; i++) colX[i] = g.X + colPos[i];
    }

    // Measures each item at its area's width, stretching it when its alignment resolves to stretch, and
    // shares the tracks with subgrid items. In a subgrid's final rows pass the boxes from the measuring
    // pass are reused when the width is unchanged.
    private void MeasureGridItems(ref GridPass g)
    {
        var s = g.S;
        var items = g.Items;

        // normal (and auto) behave as start for replaced content and as stretch otherwise; an auto inline
        // margin keeps an item from stretching.
        bool[] stretchX = g.StretchX = new bool[items.Count];
        // Cached boxes are used only when there is one per item and the width matches the
        // measuring pass; otherwise every item is measured again.
        var measureCache = g.FinalRows && g.RowCtx.Boxes is { Length: var n } boxes && n == items.Count && g.RowCtx.BoxesWidth == g.W ? boxes : null;
        // The cache is cleared once it has been read, so a later layout cannot pick up stale
        // boxes.
        if (g.FinalRows && g.RowCtx is { } rowAxis) rowAxis.Boxes = null;
        for (int i = 0; i < items.Count; i++)
        {
            var it = items[i];
            float areaW = g.AreaWidth(it);
            BoxAlign al = it.Style.JustifySelf == BoxAlign.Auto ? s.JustifyItems : it.Style.JustifySelf;
            // For example, an image with justify-self auto and justify-items normal is placed at
            // start, while a block is stretched.
            if (al == BoxAlign.Normal || al == BoxAlign.Auto) al = it.IsReplaced ? BoxAlign.Start : BoxAlign.Stretch;
            stretchX[i] = al == BoxAlign.Stretch && !it.AutoMl && !it.AutoMr;
            if (g.HasSubgrids) ShareGridTracks(ref g, it, i);
            float? stretchW = stretchX[i] && it.IsReplaced && it.Style.Width.IsAuto
                ? StretchedReplacedWidth(it, areaW, g.W)
                : null;
            it.Box = measureCache?[i] ?? Measure(it, g.E, areaW, stretchX[i], stretchW);
        }
    }

    // CSS Grid §9: a subgrid item gets a context holding, per subgridded axis, this grid's gap and line
    // names and — for columns — the edges of the tracks it spans, re-based to its own start. In the final
    // rows pass the context from the measuring pass is reused.
    private void ShareGridTracks(ref GridPass g, BoxItem it, int i)
    {
        bool col = IsSubgrid(it, true), row = IsSubgrid(it, false);
        if (col)
        {
            // A column subgrid is always stretched across its span, whatever its own alignment,
            // because its columns are the parent's.
            g.StretchX[i] = true;                          // a column subgrid always fills its span
        }
        if (!col && !row) return;
        SubgridContext ctx = null;
        if (g.FinalRows) _subgrids.TryGetValue(it.El, out ctx);
        ctx ??= _subgrids[it.El] = new();
        if (col)
        {
            ctx.Cols ??= SubgridAxisOf(it, true, g.ColGap, g.ColNames);
            var edges = new float[2 * it.ColSpan];
            // Each edge is measured from the item's first column, so the subgrid can add its own
            // x; collapsed tracks give equal start and end.
            for (int c = 0; c < it.ColSpan; c++) { edges[2 * c] = g.ColX[it.Col + c] - g.ColX[it.Col]; edges[2 * c + 1] = g.ColRight(it.Col + c) - g.ColX[it.Col]; }
            ctx.Cols.Edges = edges;                        // start,end pairs, one per spanned track
        }
        if (row) ctx.Rows ??= SubgridAxisOf(it, false, g.RowGap, g.RowNames);
    }

    // Sizes the row tracks from the items' measured heights; a row subgrid item contributes its own items'
    // rows mapped into this grid's. Flexible rows size as auto unless the height is definite (and this is
    // not a measuring pass). Returns the contributions, with the rows' total including gaps.
    private List<(int start, int span, float min, float max)> SizeGridRows(ref GridPass g, List<Track> rowDefs, out float rowsTotal)
    {
        var items = g.Items;
        int rows = g.RowCount;
        float rowGap = g.RowGap;
        // While measuring, rows are plain auto tracks, so the result reflects the items' heights
        // and not this grid's own row template.
        var tracks = g.Rows = g.MeasuringRows ? MakeTracks(new List<Track>(), null, rows) : MakeTracks(rowDefs, g.S.GridAutoRows, rows);
        var contributions = new List<(int start, int span, float min, float max)>(items.Count);
        foreach (var it in items)
        {
            if (g.HasSubgrids && IsSubgrid(it, false) && _subgrids[it.El].Rows is { Contributions: { } inner } axis)
            {
                // Half of the difference between the inner and outer gaps is passed on with each
                // mapped contribution.
                float innerGap = it.Style.RowGap.HasValue ? GapOf(it.Style.RowGap, 0) : rowGap;
                MapSubgridContributions(inner, contributions, it.Row, axis.Count,
                    SubgridInset(it, false, true, g.W), SubgridInset(it, false, false, g.W), (innerGap - rowGap) / 2);
                continue;
            }
            contributions.Add((it.Row, it.RowSpan, it.Box.Height, it.Box.Height));
        }
        bool definite = g.DefiniteH.HasValue && !g.MeasuringRows;
        foreach (var t in tracks)
            if (!definite && t.IsFlexible) t.Def = AutoTrack;
        SizeTracks(tracks, g.DefiniteH ?? 0, definite, rowGap, contributions, false);
        rowsTotal = rowGap * Math.Max(0, rows - 1);
        foreach (var t in tracks) rowsTotal += t.Base;
        return contributions;
    }

    #endregion
}
