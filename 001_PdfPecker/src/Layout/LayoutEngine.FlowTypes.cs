/*
 * Provides the helper types and static routines behind flow layout. They size replaced objects
 * from their natural size and ratio, copy text ops out of a drawing tree into text-clip layers,
 * find a cached box capture that matches a source, and measure the intrinsic widths of inline
 * runs. They also record break positions per fragment during a column pass and track floats so
 * lines can be narrowed around them. FloatLines drives each line: Begin sets the line's top below
 * the previous one, places waiting floats and measures the free band; Float places or queues a
 * float; Lower steps down past floats; End fixes the top; Flush places the floats still queued.
 * The floats themselves live in the engine's shared FloatContext (_floats).
 */
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Fonts;
using PdfPecker.Pdf;
using PdfPecker.Svg;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>
    /// When both natural dimensions are known they are returned as they are. With a positive ratio,
    /// one known dimension gives the other: nw 200 with ratio 2 gives (200, 100), and nh 50 gives
    /// (100, 50). With neither known, RatioSize fits the ratio inside the used size. With no ratio,
    /// each missing natural dimension falls back to the used w or h on its own.
    /// </summary>
    private static (float, float) NaturalSize(ref SizeScope a)
    {
        if (a.nw is { } o && a.nh is { } p)
            return (o, p);

        if (a.ratio > 0)
        {
            return a.nw is { } q ? (q, q / a.ratio)
                 : a.nh is { } r ? (r * a.ratio, r)
                 : RatioSize(circle: false, ref a);
        }

        return ((a.nw ?? a.w), (a.nh ?? a.h));
    }

    /// <summary>
    /// The ratio alone decides the shape within the used size: the largest box of that ratio
    /// inside it, or with <paramref name="circle"/> the smallest box around it.
    /// </summary>
    private static (float, float) RatioSize(bool circle, ref SizeScope a)
    {
        // Example: with w 300, h 100 and ratio 2, 3 >= 2 makes it wider. The fitted box is then
        // (200, 100) and the circle box is (300, 150).
        var wider = a.w / a.h >= a.ratio;
        return circle
            ? (wider ? a.w : a.h * a.ratio, wider ? a.w / a.ratio : a.h)
            : (wider ? a.h * a.ratio : a.w, wider ? a.h : a.w / a.ratio);
    }

    /// <summary>The natural size of a replaced object and the used size it falls back to.</summary>
    private struct SizeScope
    {
        /// <summary>
        /// Null when the object has no natural size in that direction.
        /// </summary>
        public float? nw, nh;
        /// <summary>
        /// Width over height; NaturalSize uses it only when it is above zero.
        /// </summary>
        public float ratio;
        /// <summary>
        /// Used size, taken where a natural value is missing.
        /// </summary>
        public float w, h;
    }

    /// <summary>The horizontal range texts are gathered from, and the copies gathered so far.</summary>
    private struct TextScope
    {
        /// <summary>
        /// A text is gathered only when its X lies in [left, right).
        /// </summary>
        public float left, right;
        /// <summary>
        /// Stays null until the first text is found; FillTextClips treats null as nothing gathered.
        /// </summary>
        public List<TextOp>? texts;
    }

    /// <summary>The inline run waiting to be measured and the intrinsic widths found so far.</summary>
    private struct RunScope
    {
        /// <summary>
        /// Inline nodes held until FlushRun measures them; the list is cleared after each flush and
        /// then reused.
        /// </summary>
        public List<Node>? run;
        /// <summary>
        /// Running maxima of the minimum and maximum intrinsic widths over all flushed runs.
        /// </summary>
        public float min, max;
    }

    /// <summary>
    /// Walks a drawing tree and appends a copy of each in-range text op to a.texts. A NaN flipY
    /// means no vertical flip is in effect for the ops being visited.
    /// </summary>
    private static void CollectTexts(DrawOp op, float flipY, ref TextScope a)
    {
        switch (op)
        {
            case TextOp t:
                // Written as negated comparisons so that a NaN X is rejected as well.
                if (!(t.X >= a.left) || !(t.X < a.right)) return;
                // Works on a copy, so the original op keeps its tag and color; only the copy gets
                // a null tag and the fixed color.
                var u = (TextOp)t.Copy();
                u.Tag = null;
                u.Color = 0xFF000000u;

                if (!float.IsNaN(flipY))
                {
                    // Mirrors the baseline about the flip line: flipY 100 and baseline 30 give
                    // 170. The copy's upside-down flag is inverted to match.
                    u.Baseline = 2 * flipY - t.Baseline;
                    u.UpsideDown = !t.UpsideDown;
                }

                (a.texts ??= []).Add(u);
                return;

            // A layer whose transform only negates y, with no other scaling or translation, and
            // that has an OriginY. Its children are visited with that origin as the mirror line,
            // which replaces any outer flipY rather than combining with it.
            case LayerOp
                {
                    Transform: { A: 1, B: 0, C: 0, D: -1, E: 0, F: 0 },
                    OriginY: { } flip
                } r:
                foreach (var o in r.Ops) CollectTexts(o, flip, ref a);
                return;

            // Other groups are searched with the current flip, but text-clip layers are skipped
            // and their contents are not collected.
            case GroupOp g when g is not LayerOp { TextClip: true }:
                foreach (var o in g.Ops) CollectTexts(o, flipY, ref a);
                return;
        }
    }

    /// <summary>
    /// Prepends fresh copies of the gathered texts to every text-clip layer in the tree, so no
    /// TextOp instance is shared between layers. When nothing was gathered, the layer's ops are
    /// emptied.
    /// </summary>
    private static void FillTextClips(GroupOp g, ref TextScope a)
    {
        foreach (var op in g.Ops)
            switch (op)
            {
                case LayerOp { TextClip: true } d:
                    if (a.texts == null) d.Ops.Clear();
                    else d.Ops.InsertRange(0, a.texts.Select(t => t.Copy()));
                    break;

                // Case order matters: a text-clip LayerOp matches the first case and is not
                // searched further; any other group is searched recursively.
                case GroupOp d:
                    FillTextClips(d, ref a);
                    break;
            }
    }

    /// <summary>
    /// Linear search for a capture of the same element object with the same shrink-to-fit flag and
    /// border sizes. The outer width must match within a relative tolerance of 1e-5 times the
    /// larger of 1 and the width, so 0.005 for a width of 500. The first match wins, and null comes
    /// back when none matches.
    /// </summary>
    private static Captured? FindCaptured(IEnumerable<KeyValuePair<BoxSource, Captured>> candidates, BoxSource src)
    {
        foreach (var (b, c) in candidates)
            if (ReferenceEquals(b.El, src.El) &&
                b.ShrinkToFit == src.ShrinkToFit &&
                b.BorderW == src.BorderW &&
                b.BorderH == src.BorderH &&
                MathF.Abs(b.OuterW - src.OuterW) <= 1e-5f * MathF.Max(1, MathF.Abs(src.OuterW)))
                return c;

        return null;
    }

    /// <summary>
    /// Measures the pending run by collecting it into an unbounded column, then folds its min and
    /// max widths into the running maxima.
    /// </summary>
    private void FlushRun(ref RunScope a)
    {
        // A null or empty run leaves min and max unchanged.
        if (a.run == null || a.run.Count == 0) return;
        _inlineDepth++;
        var state = CollectInline(a.run, UnboundedColumn, null);
        a.run.Clear();
        var (min, max) = ItemsIntrinsic(state.Items);
        a.min = System.Math.Max(a.min, min);
        a.max = System.Math.Max(a.max, max);

        ReturnState(state);

        // _inlineDepth counts nested collections; the item pool counter is reset only when the
        // outermost one finishes.
        if (--_inlineDepth == 0) _itemPoolUsed = 0;
    }

    /// <summary>Where a fragment resumes, after column or page breaks.</summary>
    private readonly record struct FlowResume(FlowMark Mark, int Anchors);

    /// <summary>
    /// Results of laying out one column pass: draw ops, end position with and without the trailing
    /// margin, anchor positions, absolutely positioned elements with their positions, break notes,
    /// list marker state and resume marks.
    /// </summary>
    private sealed class ColumnPass
    {
        public List<DrawOp>? Ops;
        public float End;
        public float EndWithMargin;
        public List<(string Id, float Y)>? Anchors;
        public List<(PdfPecker.Html.Element El, float X, float Y)>? Absolutes;
        /// <summary>
        /// Set after construction; it must be assigned before any use.
        /// </summary>
        public ColumnNotes Notes = null!;
        public ListMarker? Marker;
        public int ListIndex;
        public List<FlowResume>? Marks;
        public List<string>? AnchorIds;
    }

    /// <summary>
    /// Records break data per fragment index k during a pass. Indices below `from` are ignored, and
    /// nothing is recorded while Paused.
    /// </summary>
    private sealed class ColumnNotes(int from)
    {
        /// <summary>
        /// Furthest y at which each fragment k was seen to end.
        /// </summary>
        private readonly Dictionary<int, float> _ends = [];
        /// <summary>
        /// Smallest shortage above 0.01 reported by Break or Violation; infinity while none has
        /// been reported.
        /// </summary>
        public float MinShortage = float.PositiveInfinity;
        public bool Paused;
        private HashSet<int>? _forced;

        public bool Violated;
        public int FirstViolation = int.MaxValue;
        private Dictionary<int, float>? _unbreakable;

        /// <summary>
        /// Keeps the furthest y per fragment, so reporting k 2 at 300 and then at 250 leaves 300.
        /// </summary>
        public void Break(int k, float y, float shortage, bool forced = false)
        {
            if (Paused || k < from) return;

            if (!_ends.TryGetValue(k, out var at) || y > at) _ends[k] = y;
            if (shortage > .01f && shortage < MinShortage) MinShortage = shortage;

            if (forced) (_forced ??= []).Add(k);
        }

        /// <summary>
        /// When content starts within 0.01 of fragment k's start on the grid, this records an
        /// implicit end for k - 1 at y. It does nothing if k - 1 already has a forced break or an
        /// end. Requiring k &gt; from keeps k - 1 within Break's range.
        /// </summary>
        public void Exact(int k, float y, float h, PageGrid grid)
        {
            if (Paused || k <= from || Math.Abs(y - grid.Start(k)) > .01f || ForcedAt(k - 1) || _ends.ContainsKey(k - 1)) return;
            Break(k - 1, y, h);
        }

        public bool ForcedAt(int k) => _forced?.Contains(k) == true;
        public int ForcedCount => _forced?.Count ?? 0;

        /// <summary>
        /// Marks the pass as violated, keeps the earliest fragment index and may lower MinShortage.
        /// </summary>
        public void Violation(int k, float shortage)
        {
            if (Paused || k < from) return;

            Violated = true;
            FirstViolation = Math.Min(FirstViolation, k);

            if (shortage > .01f && shortage < MinShortage)
                MinShortage = shortage;
        }

        public float? EndOf(int k)
            => _ends.TryGetValue(k, out var y) ? y : null;

        /// <summary>
        /// Keeps the tallest unbreakable height reported for each fragment.
        /// </summary>
        public void Unbreakable(int k, float h)
        {
            if (Paused || k < from) return;

            _unbreakable ??= [];
            if (!_unbreakable.TryGetValue(k, out var held) || h > held) _unbreakable[k] = h;
        }

        /// <summary>
        /// Returns the maximum over the inclusive range first..last, or 0 when nothing was
        /// recorded.
        /// </summary>
        public float TallestUnbreakable(int first, int last)
        {
            if (_unbreakable == null) return 0;
            var tallest = 0f;

            foreach (var (k, h) in _unbreakable)
                if (k >= first && k <= last) tallest = Math.Max(tallest, h);

            return tallest;
        }
    }

    /// <summary>
    /// Per-item state shared by main-size resolution and row and column placement.
    /// </summary>
    private sealed class BoxItem
    {
        public Element El = null!;
        public List<Node>? Run;
        public ComputedStyle Style = null!;

        /// <summary>
        /// Margins; the Auto flags mark which of them were auto.
        /// </summary>
        public float Ml, Mr, Mt, Mb;
        public bool AutoMl, AutoMr, AutoMt, AutoMb;

        // The main size basis, which can be the element's auto width or height or the flex-basis.
        public float Base;
        public float Hypo;
        public float MinMain, MaxMain;
        public float Main;
        public float Frame;
        /// <summary>
        /// Adds only the left and right margins to Main.
        /// </summary>
        public float OuterMain
            => Main + Ml + Mr;

        public bool Frozen;
        public Captured? Box;
        public bool IsReplaced => El is { IsReplaced: true };

        public int Row;
        public int Col;
        /// <summary>
        /// Spans default to a single cell.
        /// </summary>
        public int RowSpan = 1;
        public int ColSpan = 1;

        public bool RowFixed;
        public bool ColFixed;
    }

    /// <summary>
    /// Holds the floats of the current context together with cached extremes: MinTop is the
    /// greatest top edge, Bottom the greatest bottom edge, and _lastOps the greatest ops index.
    /// </summary>
    private sealed class FloatContext
    {
        private const float Tiny = .001f;
        /// <summary>
        /// Shared empty list returned while _boxes is null. Truncate returns early in that case,
        /// and Fold loops over zero items, so it is never modified.
        /// </summary>
        private static readonly List<FloatBox> None = [];

        private List<FloatBox>? _boxes;
        public List<FloatBox> Boxes => _boxes ?? None;
        public bool Any
            => _boxes?.Count > 0;

        public float MinTop = float.NegativeInfinity;

        public float Bottom = float.NegativeInfinity;
        private int _lastOps = -1;

        public void Clear()
        {
            _boxes?.Clear();
            MinTop = Bottom = float.NegativeInfinity;
            _lastOps = -1;
        }

        public void Add(FloatBox box)
        {
            (_boxes ??= []).Add(box);

            if (box.Y0 > MinTop) MinTop = box.Y0;
            if (box.Y1 > Bottom) Bottom = box.Y1;
            if (box.OpsIndex > _lastOps) _lastOps = box.OpsIndex;
        }

        /// <summary>
        /// Drops the floats whose OpsIndex is at or past opsCount, scanning back from the end until
        /// the first earlier one, then recomputes the extremes. Example: indices [2, 5, 9] with
        /// opsCount 6 keep [2, 5].
        /// </summary>
        public void Truncate(int opsCount)
        {
            if (_boxes == null) return;

            var keep = Boxes.Count;
            while (keep > 0 && Boxes[keep - 1].OpsIndex >= opsCount) keep--;
            if (keep == Boxes.Count) return;

            Boxes.RemoveRange(keep, Boxes.Count - keep);
            MinTop = Bottom = float.NegativeInfinity;
            _lastOps = -1;

            foreach (var box in Boxes)
            {
                if (box.Y0 > MinTop) MinTop = box.Y0;
                if (box.Y1 > Bottom) Bottom = box.Y1;
                if (box.OpsIndex > _lastOps) _lastOps = box.OpsIndex;
            }
        }

        /// <summary>
        /// Moves every float recorded after start onto start. Example: with start 4, a float at
        /// index 7 becomes 4, so a later Truncate(5) keeps it.
        /// </summary>
        public void Fold(int start)
        {
            if (_lastOps <= start) return;
            _lastOps = start;

            for (var k = 0; k < Boxes.Count; k++)
                if (Boxes[k].OpsIndex > start)
                    Boxes[k] = Boxes[k] with { OpsIndex = start };
        }

        /// <summary>
        /// Narrows [left, right] by each float that overlaps [y, y + h] within Tiny and has
        /// positive width. Right floats pull right in to their left edge, and left floats push left
        /// out to their right edge. Example: a band 0..500 with a left float 0..120 and a right
        /// float 400..500 gives (120, 400). The width never goes negative, because right is clamped
        /// up to left.
        /// </summary>
        public (float x0, float x1) Band(float y, float h, float left, float right)
        {
            // The 0.01 floor lets a zero-height probe still meet floats that span y.
            var bottom = y + Math.Max(h, .01f);

            foreach (var box in Boxes)
                if (!(box.Y0 >= bottom - Tiny) && !(box.Y1 <= y + Tiny) && !(box.X1 <= box.X0))
                {
                    if (box.Right)
                    {
                        if (box.X0 < right) right = box.X0;
                    }
                    else if (box.X1 > left)
                    {
                        left = box.X1;
                    }
                }

            return (left, Math.Max(left, right));
        }

        /// <summary>
        /// Like Band, but a shaped float narrows the line only by the span its Shape excludes over
        /// [y, y + h], clamped to the float's box. A shaped float that excludes nothing at that
        /// height is skipped.
        /// </summary>
        public (float x0, float x1) LineBand(float y, float h, float left, float right)
        {
            var bottom = y + Math.Max(h, .01f);

            foreach (var box in Boxes)
                if (!(box.Y0 >= bottom - Tiny) && !(box.Y1 <= y + Tiny) && !(box.X1 <= box.X0))
                {
                    var l = box.X0;
                    var r = box.X1;

                    if (box.Shape != null)
                    {
                        if (!box.Shape.Excluded(y, y + h, out var at, out var to)) continue;
                        l = Math.Clamp(at, box.X0, box.X1);
                        r = Math.Clamp(to, box.X0, box.X1);
                    }

                    if (box.Right)
                    {
                        if (l < right) right = l;
                    }
                    else if (r > left)
                    {
                        left = r;
                    }
                }

            return (left, Math.Max(left, right));
        }

        /// <summary>
        /// True when a shaped float overlaps the probe band; Lower uses this to descend in small
        /// steps.
        /// </summary>
        public bool ShapeBeside(float y, float h)
        {
            var bottom = y + Math.Max(h, .01f);

            foreach (var box in Boxes)
                if (box.Shape != null && box.Y0 < bottom - Tiny && box.Y1 > y + Tiny)
                    return true;

            return false;
        }

        /// <summary>
        /// Uses strict overlap with no Tiny tolerance.
        /// </summary>
        public bool ShapeIn(float top, float bottom)
        {
            if (_boxes == null) return false;

            foreach (var box in _boxes)
                if (box.Shape != null && box.Y0 < bottom && box.Y1 > top) return true;
            return false;
        }

        /// <summary>
        /// Smallest bottom edge among the floats overlapping the band, or NaN when none does.
        /// </summary>
        public float NextBottom(float y, float h)
        {
            var bottom = y + Math.Max(h, .01f);
            var nx = float.NaN;

            foreach (var box in Boxes)
                if (!(box.Y0 >= bottom - Tiny) && !(box.Y1 <= y + Tiny) && (float.IsNaN(nx) || box.Y1 < nx)) nx = box.Y1;

            return nx;
        }

        /// <summary>
        /// Lowest bottom of the initial-letter floats, or negative infinity when there are none.
        /// </summary>
        public float InitialLetterBottom()
        {
            var nx = float.NegativeInfinity;

            foreach (var box in Boxes)
                if (box.InitialLetter && box.Y1 > nx) nx = box.Y1;

            return nx;
        }

        /// <summary>
        /// Lowest bottom among floats on the cleared sides, or negative infinity when there are
        /// none.
        /// </summary>
        public float ClearY(bool left, bool right)
        {
            var nx = float.NegativeInfinity;

            foreach (var box in Boxes)
                if ((box.Right ? right : left) && box.Y1 > nx) nx = box.Y1;

            return nx;
        }
    }

    private sealed class PendingFloat
    {
        public Element Element = null!;
        public Captured Box = null!;
        public float Width
            => Box.Width;

        public float CbW;
        public bool SizeOnly;
        public InitialLetterPlace? Letter;
    }

    /// <summary>
    /// Positions successive lines around floats. Y is the current line top, and Left and Avail are
    /// the offset from X and the free width at Y, as refreshed by Measure. With Pages set, the
    /// column comes from the kind of page the line would land on.
    /// </summary>
    private sealed class FloatLines
    {
        public LayoutEngine Engine = null!;
        public ComputedStyle Block = null!;
        public float X, W, Y;
        public float Left, Avail;
        public float StrutH;
        public float LetterIndent;
        public PageBox? Pages;
        public Dictionary<int, float>? HeightHints;
        public bool[]? ForcedBefore;

        /// <summary>
        /// Index of the first line whose final page differs from the page it was measured for, or
        /// -1 until one is found; MovedHeight holds that line's height.
        /// </summary>
        public int Moved = -1;

        private int _index;
        private int _measuredPage;
        /// <summary>
        /// Beside shaped floats, Lower descends 0.75 at a time, for at most 4000 steps between
        /// resets in Begin; after that it jumps straight to the next float bottom.
        /// </summary>
        private const float ShapeStep = .75f;
        private const int MaxShapeSteps = 4000;
        private int _shapeSteps;
        public readonly List<PendingFloat> Waiting = [];

        /// <summary>
        /// With Pages set, this is the column of the page kind of _measuredPage; otherwise it is X
        /// and W.
        /// </summary>
        private (float x, float w) Box
        {
            get
            {
                if (Pages != null)
                {
                    var k = PageBox.Kind(_measuredPage);
                    return (Pages.X[k], Pages.W[k]);
                }

                return (X, W);
            }
        }

        /// <summary>
        /// With pages, this finds the page the line lands on, using the strut height or a larger
        /// height hint for this line index, and then takes the free band there. Left stays relative
        /// to X even when the page's x differs.
        /// </summary>
        private void Measure()
        {
            if (Pages != null)
            {
                var height = StrutH;
                if (HeightHints != null && HeightHints.TryGetValue(_index, out var hint) && hint > height) height = hint;
                _measuredPage = Engine.PageOf(Engine.FitOnPage(Y, height));
            }

            var (x, w) = Box;
            var (x0, x1) = Engine._floats.LineBand(Y, StrutH, x, x + w);

            Left = x0 - X;
            Avail = x1 - x0;
        }

        /// <summary>
        /// Prepares line number lines.Count in order: Y goes below the previous line, then any
        /// forced page break is applied, waiting floats are placed, clearance from the previous
        /// line is applied, and finally Measure runs so the band reflects the new floats.
        /// </summary>
        public void Begin(List<Line> lines)
        {
            if (lines.Count > 0)
            {
                var last = lines[^1];
                Y = last.Top + LineBoxHeight(last, Block);
            }

            _index = lines.Count;
            _shapeSteps = 0;

            if (ForcedBefore != null && _index < ForcedBefore.Length && ForcedBefore[_index]) Y = Engine.NextPage(Y);

            if (Waiting.Count > 0)
            {
                // Measuring first makes Box reflect the page that Y falls on.
                if (Pages != null) Measure();

                var (x, w) = Box;

                foreach (var p in Waiting) Engine.PlaceFloat(p, Y, x, w);
                Waiting.Clear();
            }

            if (lines.Count > 0)
            {
                var cleared = ClearingBreak(lines[^1]);
                if (cleared != null) Y = Engine.Cleared(cleared, Y);
            }

            Measure();
        }

        /// <summary>
        /// An initial letter is placed at once below the earlier ones, and Y moves down by its
        /// shift. Any other float waits for the next line when the line has content and either
        /// floats are already waiting, which keeps their order, or it does not fit in Avail - used.
        /// Example: Avail 300, used 200 and a float of width 120 means it waits.
        /// </summary>
        public void Float(Item it, float used, bool hasContent)
        {
            var (x, w) = Box;

            var p = Engine.MeasureFloat(it.Element, w);

            if (p.Letter != null)
            {
                Y = Math.Max(Y, Engine._floats.InitialLetterBottom());
                Engine.PlaceInitialLetter(p, Y, x, w, LetterIndent);
                Y += p.Letter.Shift;
                Measure();
                return;
            }

            if (hasContent && (Waiting.Count > 0 || p.Width > Avail - used + .01f))
            {
                Waiting.Add(p);
            }
            else
            {
                Engine.PlaceFloat(p, Y, x, w);
                Measure();
            }
        }

        /// <summary>
        /// Moves Y to the nearest float bottom below it and re-measures. Returns false when no
        /// overlapping float ends below Y.
        /// </summary>
        public bool Lower()
        {
            var nx = Engine._floats.NextBottom(Y, StrutH);

            if (float.IsNaN(nx) || nx <= Y) return false;

            if (_shapeSteps < MaxShapeSteps && nx > Y + ShapeStep && Engine._floats.ShapeBeside(Y, StrutH))
            {
                _shapeSteps++;
                nx = Y + ShapeStep;
            }

            Y = nx;
            Measure();
            return true;
        }

        /// <summary>
        /// Fixes the line's top through FitOnPage, except for zero-height lines, and records the
        /// first line that landed on another page than the one measured.
        /// </summary>
        public void End(Line line)
        {
            var height = LineBoxHeight(line, Block);
            line.Top = height > 0 ? Engine.FitOnPage(Y, height) : Y;
            line.Left = Left;
            line.Avail = Avail;

            if (Pages != null && Moved < 0 && height > 0 && !Pages.Same(Engine.PageOf(line.Top), _measuredPage))
            {
                Moved = _index;
                MovedHeight = height;
            }
        }

        public float MovedHeight;

        /// <summary>
        /// Places the floats still waiting after the last line, below that line.
        /// </summary>
        public void Flush(List<Line> lines)
        {
            if (Waiting.Count == 0) return;
            if (lines.Count > 0)
            {
                var last = lines[^1];
                Y = last.Top + LineBoxHeight(last, Block);
            }

            _index = lines.Count;
            if (Pages != null) Measure();

            var (x, w) = Box;

            foreach (var p in Waiting) Engine.PlaceFloat(p, Y, x, w);
            Waiting.Clear();
        }
    }

    private sealed class InitialLetterPlace
    {
        /// <summary>
        /// Shift is added to the line Y once the letter is placed.
        /// </summary>
        public float Top, Shift;
    }

    private struct InkBounds : IGlyphVisitor
    {
        public float Left, Top, Right, Bottom, Baseline;
        public TextOp Op;

        public void Glyph(FontProgram program, int gid, string text, int start, float x, float dy, float skew)
        {
            if (GlyphInk.Bounds(program, gid, skew, out var il, out var it, out var ir, out var ib))
                Add(x, dy, il, it, ir, ib);
        }

        public void Glyph(StandardFont font, char c, string text, int start, float x)
        {
            if (GlyphInk.Bounds(font, c, out var il, out var it, out var ir, out var ib))
                Add(x, 0, il, it, ir, ib);
        }

        /// <summary>
        /// The bounds are scaled by size, converted to pixels (points / 0.75), rounded to 1/64,
        /// snapped outward to whole pixels and converted back. Example: 7.3pt gives 9.7333px, which
        /// rounds to 9.734375, ceils to 10 and becomes 7.5pt. Y grows downward, so the top is the
        /// baseline minus the upper extent.
        /// </summary>
        private void Add(float x, float dy, float l, float b, float r, float t)
        {
            var size = Op.Size;
            // A positive dy raises this glyph's baseline above the op's.
            var baseline = Op.Baseline - dy;
            Left = Math.Min(Left, x + (MathF.Floor(Pixels(l * size)) * 0.75f));
            Right = Math.Max(Right, x + (MathF.Ceiling(Pixels(r * size)) * 0.75f));
            Top = Math.Min(Top, baseline - (MathF.Ceiling(Pixels(t * size)) * 0.75f));
            Bottom = Math.Max(Bottom, baseline - (MathF.Floor(Pixels(b * size)) * 0.75f));
        }

        private static float Pixels(float points)
            => MathF.Round(points / 0.75f * 64) / 64;
    }

    /// <summary>
    /// A footnote call, with the page, ops index and list where it was drawn. Parts lists each
    /// place where the note's text was put.
    /// </summary>
    private sealed class FootnoteCall
    {
        public int Index;
        public int Page;
        public int OpsIndex;
        public List<DrawOp>? Owner;
        public readonly List<FootnotePart> Parts = new(1);

        /// <summary>Adds a place of the note's text and hands it back.</summary>
        public FootnotePart Place(FootnotePart part)
        {
            Parts.Add(part);
            return part;
        }
    }

    /// <summary>One place of a note's text: a whole note, or the part that crossed a page and is carried at the top of the next.</summary>
    private readonly partial record struct FootnotePart(int Index, int Page, float From, float To, bool Carried, int Basis)
    {
        /// <summary>
        /// True only for the part that runs from 0 to an unbounded end.
        /// </summary>
        public bool Whole => From == 0 && float.IsPositiveInfinity(To);
    }
}
