/*
 * Measures the min- and max-content widths of inline item runs and block content, and lays out and
 * measures boxes whose writing mode is turned a quarter turn from their parent's. OrthogonalTurn
 * picks a turn of 90, -90 or 0. LayoutOrthogonal and OrthogonalIntrinsic both go through
 * CaptureOrthogonal, which swaps turned styles onto the element and all its descendants, captures
 * the box, and then restores the styles, cache entries and size overrides in a finally block. The
 * placed ops are wrapped in a layer that is rotated, or mirrored across x = y, back into the
 * parent's flow. The _turning set marks elements in the middle of a turn and caps nesting, and
 * _transposed tells nested captures that an outer mirror is already in effect.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;
using PdfPecker.Svg;
using PdfPecker.Fonts;

namespace PdfPecker.Layout;

internal sealed partial class LayoutEngine
{
    /// <summary>
    /// Single pass that keeps cMin (the unbreakable piece being built) and cMax (the current line)
    /// and folds them into min and max at each break opportunity; trailing holds the collapsible
    /// space at the line's end so max-content leaves it out. For example, word 10, breakable space
    /// 3, word 12 with no kerning: the space folds min to 10 and cMax reaches 13, then the last
    /// word gives cMin 12 and cMax 25, so the result is (12, 25).
    /// </summary>
    private static (float Min, float Max) ItemsIntrinsic(List<Item> items)
    {
        // Explicit breaks split the range into independent lines.
        float min = 0, max = 0, cMin = 0, cMax = 0, trailing = 0;
        Item? prev = null;
        foreach (var it in items)
        {
            // Kerning is taken between every pair of neighbours, breaks included, because prev
            // advances on every item.
            float kern = prev is not null ? PairKern(prev, it) : 0;
            prev = it;
            // Runs before the kind checks so that an explicit break sees the space that came just
            // before it.
            TrailingSpace(it, kern, ref trailing);
            if (it.Kind == ItemKind.Break)
            {
                min = System.Math.Max(min, cMin);
                // An explicit break ends the line, so its hanging collapsible space is left out of
                // the line's max-content.
                max = System.Math.Max(max, cMax - trailing);
                cMin = cMax = trailing = 0;
            }
            else if (it.Kind == ItemKind.Space && it.Breakable)
            {
                // The gap is the break opportunity, not part of the word on
                // either side: min-content is the longest word and
                // max-content the whole unwrapped line.
                min = System.Math.Max(min, cMin);
                cMin = 0;
                cMax += it.Width + kern;
            }
            else if (it.Kind == ItemKind.Float)
            {
                // A float raises min-content by its own minimum and adds its width to the line,
                // but leaves the current word piece cMin untouched.
                min = System.Math.Max(min, it.FloatMin);
                cMax += it.Width;
            }
            else
            {
                cMax += it.Width + kern;
                // With break-all or anywhere every character is a break
                // opportunity, so min-content is the widest character.
                if (it.Kind == ItemKind.Word && (
                    it.Style.WordBreak == WordBreak.BreakAll || it.Style.OverflowWrap == OverflowWrap.Anywhere
                    || it.Style.LineBreak == PdfPecker.Css.LineBreak.Anywhere))
                {
                    min = System.Math.Max(min, cMin);
                    cMin = 0;
                    var font = it.Style.Font;
                    // Kerning is not added here; each character counts alone with letter spacing.
                    // The continue that follows keeps the word out of cMin.
                    for (int i = 0; i < it.Length; i++)
                        min = System.Math.Max(min, font.CharWidth(it.Source[it.Start + i], it.Style.TextSize)
                            + it.Style.LetterSpacing);
                    continue;
                }
                // A negative MinWidth means none is set, so Width is used. Kerning is added only
                // when joining onto a piece already in progress.
                cMin += (it.MinWidth >= 0 ? it.MinWidth : it.Width) + (cMin > 0 ? kern : 0);
                if (it.BreakAfter != BreakAfter.None)
                {
                    // At a soft hyphen the piece would end with a drawn hyphen, so the hyphen's
                    // width counts toward min-content.
                    min = System.Math.Max(min, cMin + (it.BreakAfter == BreakAfter.SoftHyphen ? HyphenWidth(it.Style) : 0));
                    cMin = 0;
                }
            }
        }
        // The last line is folded in the same way as a line ended by a break.
        return (System.Math.Max(min, cMin), System.Math.Max(max, cMax - trailing));
    }

    /// <summary>
    /// Collapsible spaces pile up together with their kerning. Breaks, spacers, anchors, absolute
    /// and bidi items leave the count unchanged, and any other item resets it to 0 because the
    /// spaces are then no longer at the line's end.
    /// </summary>
    private static void TrailingSpace(Item it, float kern, ref float trailing) => trailing = it.Kind switch
    {
        ItemKind.Space => IsCollapsible(it.Style) ? trailing + it.Width + kern : 0,
        ItemKind.Break or ItemKind.Spacer or ItemKind.Anchor or ItemKind.Absolute => trailing,
        ItemKind.Bidi => trailing,
        _ => 0,
    };

    /// <summary>
    /// Flex, grid and multi-column containers have their own measures. Otherwise, consecutive text,
    /// inline-level and floated children form runs that RunIntrinsic measures, and each in-flow
    /// block child is measured alone. Blocks stack, so the result is the maximum over runs and
    /// blocks, not their sum.
    /// </summary>
    private (float Min, float Max) ContentIntrinsic(Element e)
    {
        var s = e.Style;
        if (s.IsFlex) return FlexIntrinsic(e);
        if (s.IsGrid) return GridIntrinsic(e);
        if (s.IsMultiColumn) return ColumnsIntrinsic(e);
        float min = 0, max = 0;
        List<Node>? run = null;
        void Flush()
        {
            if (run is null || run.Count == 0) return;
            var (rMin, rMax) = RunIntrinsic(run);
            min = System.Math.Max(min, rMin);
            max = System.Math.Max(max, rMax);
            run.Clear();
        }
        // The earlier flag value is saved and put back afterwards, so nested measuring calls keep
        // the outer state.
        bool saved = _measuring;
        _measuring = true;
        foreach (var child in e.Children)
        {
            if (child is TextNode) { (run ??= RentRun()).Add(child); continue; }
            var c = (Element)child;
            // Hidden, detached and out-of-flow children add nothing to the intrinsic size.
            if (c.Style is null || c.Style.Display == Display.None || c.Detached || c.Style.OutOfFlow) continue;
            if (IsInlineLevel(c) || c.Style.Floated) { (run ??= RentRun()).Add(child); continue; }
            // A block child ends the pending inline run, which is measured before the block.
            Flush();
            var (cMin, cMax) = Intrinsic(c);
            var m = c.Style;
            // Auto and percentage margins count as 0 here, so only fixed lengths widen the block's
            // contribution.
            float ml = m.MarginLeft.IsAuto || m.MarginLeft.IsPercent ? 0 : m.MarginLeft.Value;
            float mr = m.MarginRight.IsAuto || m.MarginRight.IsPercent ? 0 : m.MarginRight.Value;
            min = System.Math.Max(min, cMin + (ml + mr));
            max = System.Math.Max(max, cMax + (ml + mr));
        }
        Flush();
        ReturnRun(run);
        _measuring = saved;
        return (min, max);
    }

    /// <summary>
    /// Returns 0 for the root, html, body, tables, an element already being turned
    /// (CaptureOrthogonal lays that element out again under its turned style) and when nesting
    /// reaches MaxTurnedNesting. The difference is normalised: a parent at 0 and a child at 270
    /// gives 270, which maps to -90, while differences of 0 or 180 give no turn.
    /// </summary>
    private int OrthogonalTurn(Element e)
    {
        var s = e.Style;
        var p = e.Parent?.Style;
        if (p is null || e.Name is "html" or "body" || s.Display == Display.Table
            || _turning.Contains(e) || _turning.Count >= MaxTurnedNesting) return 0;
        int turn = s.WritingModeTurn - p.WritingModeTurn;
        return turn switch { 90 or -270 => 90, -90 or 270 => -90, _ => 0 };
    }

    /// <summary>
    /// Only a positive turn into vertical-lr uses the x = y mirror; every other turn is a rotation.
    /// </summary>
    private static bool Transposes(ComputedStyle s, int turn) =>
        turn > 0 && s.WritingMode == WritingMode.VerticalLr;

    /// <summary>
    /// Wraps the ops from index start in a layer mirrored vertically about centerY, undoing an
    /// outer transpose for that content.
    /// </summary>
    private LayerOp FlipBack(int start, float centerY)
    {
        var layer = WrapLayer(start, 0, false);
        layer.Transform = Matrix.Scale(1, -1);
        layer.OriginY = centerY;
        return layer;
    }

    private float LayoutOrthogonal(Element e, float x, float y, float availW, int turn)
    {
        var s = e.Style;
        bool transposed = _transposed;
        // All three margins resolve against availW, the vertical ones included.
        float ml = s.MarginLeft.IsAuto ? 0 : s.MarginLeft.Resolve(availW);
        float mt = s.MarginTop.IsAuto ? 0 : s.MarginTop.Resolve(availW);
        float mb = s.MarginBottom.IsAuto ? 0 : s.MarginBottom.Resolve(availW);
        // The captured width runs along the turned inline axis and becomes the vertical extent
        // once placed, while the captured height becomes the horizontal one.
        var cap = CaptureOrthogonal(e, turn, availW, _grid.Height(PageOf(y)));
        float w = cap.Width, h = cap.Height;
        float X = x + ml, Y = y + mt;
        // A turned box that would straddle a page break moves to the next page, unless it already
        // starts at a page top or is taller than that next page.
        if (_paginate && CrossesPage(Y, Y + w) && !AtPageTop(y) && w <= _grid.Height(PageOf(y) + 1)) Y = NextPage(y) + mt;
        int from = _ops.Count;
        Place(cap, X, Y);
        var layer = WrapLayer(from, 0, false);
        if (Transposes(s, turn))
        {
            layer.Transform = Transpose; layer.OriginX = X; layer.OriginY = Y;
        }
        else
        {
            layer.Transform = Matrix.Rotate(turn);
            // The pivot is half the side that ends up horizontal: h for a positive turn, w
            // otherwise. This puts the turned box, h wide and w tall, at (X, Y), as the last-box
            // fields below record.
            float half = (turn > 0 ? h : w) / 2;
            layer.OriginX = X + half; layer.OriginY = Y + half;
        }
        // Inside an already transposed subtree, the layer just added is mirrored back about the
        // vertical middle of the turned box.
        if (transposed) FlipBack(_ops.Count - 1, Y + w / 2);
        _lastBoxX = X; _lastBoxTop = Y; _lastBoxW = h; _lastBoxH = w;
        _lastBoxRight = System.Math.Max(_lastBoxRight, X + h);
        // A turned box exports no baseline to its parent's line.
        _lastBaseline = float.NaN;
        _lastContentBottom = Y + w;
        return Y + w + mb;
    }

    // Min- and max-content are both the box's size in the orthogonal flow.
    private (float Min, float Max) OrthogonalIntrinsic(Element e, int turn)
    {
        // Measured with availW 0 against the first page's height. The captured height lies across
        // the turned flow, so it is the parent's inline size for both min and max.
        float h = CaptureOrthogonal(e, turn, 0, _grid.Height(0)).Height;
        return (h, h);
    }

    // Lays the subtree out turned into the sideways writing mode.
    //
    // The intrinsic width/height caches are keyed by element alone, but those are
    // extents along the axis the content was measured against, so the entries made
    // while turned are dropped and the ones that existed before are put back.
    private LayoutEngine.Captured CaptureOrthogonal(Element e, int turn, float availW, float pageHeight)
    {
        var s = e.Style;
        // Percentage paddings on all four sides resolve against availW.
        float extraW = s.PaddingLeft.Resolve(availW) + s.PaddingRight.Resolve(availW) + s.BorderLeft + s.BorderRight;
        float extraH = s.PaddingTop.Resolve(availW) + s.PaddingBottom.Resolve(availW)
            + s.BorderTop + s.BorderBottom;
        // Size overrides are taken out so the turned layout does not apply them on the wrong axis;
        // the finally block puts them back.
        bool hadWidth = _widthOverride.Remove(e, out float ow);
        bool hadHeight = _heightOverride.Remove(e, out float oh);
        // An override wins; otherwise a fixed CSS height is used, widened by padding and border
        // under content-box, and auto or percentage gives null.
        float? height = hadHeight ? oh
            : s.Height.IsAuto || s.Height.IsPercent ? null
            : s.Height.Value + (s.BorderBox ? 0 : extraH);
        // A percentage width resolves only when availW is positive, so in the measuring call
        // (availW 0) it stays null.
        float? width = hadWidth ? ow
            : s.Width.IsAuto || (s.Width.IsPercent && !(availW > 0)) ? null
            : s.Width.Resolve(availW) + (s.BorderBox ? 0 : extraW);
        bool removedIW = _intrinsicCache.Remove(e, out var iw);
        bool transposes = Transposes(s, turn);
        bool saved = _transposed;
        e.Style = Turned(s, turn, transposes);
        _turning.Add(e);
        _transposed = transposes;
        var restored = TurnDescendants(e, turn, transposes);
        try
        {
            // Passes the source height, or the page height when that is auto, as the first
            // argument, and whether it was auto as the third.
            var cap = CaptureBox(e, height ?? pageHeight, height is null, height, width, false);
            // A transpose is a reflection that would show images and SVGs mirrored, so each is
            // flipped back about its own middle.
            if (transposes) FlipPictures(cap.Ops);
            return cap;
        }
        finally
        {
            _transposed = saved;
            // Descendants' cache entries were computed against turned styles, so they are dropped
            // along with putting the original styles back.
            foreach (var (child, before) in restored)
            {
                child.Style = before;
                _intrinsicCache.Remove(child);
            }
            e.Style = s;
            _turning.Remove(e);
            _intrinsicCache.Remove(e);
            if (removedIW) _intrinsicCache[e] = iw;
            if (hadWidth) _widthOverride[e] = ow;
            if (hadHeight) _heightOverride[e] = oh;
        }
    }

    // Which source side lands on each face after the turn (edge 0 is top,
    // 1 right, 2 bottom, 3 left): clockwise for a positive turn, anticlockwise
    // for a negative one, and for the transpose a mirror — (x,y)↦(y,x) — which
    // swaps left↔top and right↔bottom.
    private static readonly int[] ClockwiseSides = [1, 2, 3, 0];
    /// <summary>
    /// For example, with ClockwiseSides the new top takes the source's right side (index 1) and the
    /// new left takes the source's top (index 0).
    /// </summary>
    private static readonly int[] AnticlockwiseSides = [3, 0, 1, 2];
    private static readonly int[] TransposedSides = [3, 2, 1, 0];
    private static int[] SidesFrom(int turn, bool transposed) =>
        transposed ? TransposedSides : turn > 0 ? ClockwiseSides : AnticlockwiseSides;

    // The turned box's own style: margins are dropped and sizes reset, since the
    // caller places the box; paddings and borders move to the faces they land on.
    private static ComputedStyle Turned(ComputedStyle s, int turn, bool transposed)
    {
        var t = s.Clone();
        // MinHeight becomes zero while the other sizes become auto; the turned box's extents come
        // from the arguments CaptureOrthogonal passes instead.
        t.MarginTop = t.MarginRight = t.MarginBottom = t.MarginLeft = Length.Zero;
        t.Width = t.Height = t.MinWidth = t.MaxWidth = t.MaxHeight = Length.Auto;
        t.MinHeight = Length.Zero;
        t.AspectRatio = 0;
        TurnSides(t, s, turn, transposed);
        return t;
    }

    // One TurnedInside per distinct source style, shared by every element that
    // uses it; the originals are returned so the caller can restore them.
    private static List<(Element, ComputedStyle)> TurnDescendants(Element root, int turn, bool transposed)
    {
        var before = new List<(Element, ComputedStyle)>();
        // Keyed by reference, so elements that share one style object share one turned clone, and
        // styles that are equal but separate each get their own.
        var map = new Dictionary<ComputedStyle, ComputedStyle>(ReferenceEqualityComparer.Instance);
        var stack = new Stack<Element>();
        // An explicit stack walks the whole subtree without recursion. The root is not included;
        // Turned handles its style.
        foreach (var c in root.Children) if (c is Element ec) stack.Push(ec);
        while (stack.Count > 0)
        {
            var el = stack.Pop();
            var original = el.Style;
            // Nodes with a null style are neither turned nor recorded for restoring.
            if (original is not null)
            {
                if (!map.TryGetValue(original, out var t)) map[original] = t = TurnedInside(original, turn, transposed);
                before.Add((el, original));
                el.Style = t;
            }
            foreach (var c in el.Children) if (c is Element ec) stack.Push(ec);
        }
        return before;
    }

    // Inside the turned subtree width and height trade places, and margins,
    // paddings, borders and radii move to the face they end up on.
    private static ComputedStyle TurnedInside(ComputedStyle s, int turn, bool transposed)
    {
        var t = s.Clone();
        t.Width = s.Height; t.Height = s.Width;
        t.MaxWidth = s.MaxHeight; t.MaxHeight = s.MaxWidth;
        // A min-height that is auto or a fixed zero becomes an auto min-width. An auto min-width
        // becomes a zero min-height.
        t.MinWidth = s.MinHeight.IsAuto || (!s.MinHeight.IsPercent && s.MinHeight.Value == 0) ? Length.Auto : s.MinHeight;
        t.MinHeight = s.MinWidth.IsAuto ? Length.Zero : s.MinWidth;
        t.WidthKeyword = SizeKeyword.None;
        // The ratio is inverted because the axes trade places, so 2 becomes 0.5; a ratio of 0 or
        // less is left as it is.
        if (s.AspectRatio > 0) t.AspectRatio = 1 / s.AspectRatio;
        int[] sides = SidesFrom(turn, transposed);
        var ms = new Length[] { s.MarginTop, s.MarginRight, s.MarginBottom, s.MarginLeft };
        t.MarginTop = ms[sides[0]]; t.MarginRight = ms[sides[1]]; t.MarginBottom = ms[sides[2]]; t.MarginLeft = ms[sides[3]];
        TurnSides(t, s, turn, transposed);
        return t;
    }

    private static void TurnSides(ComputedStyle t, ComputedStyle s, int turn, bool transposed)
    {
        (t.OverflowX, t.OverflowY) = (s.OverflowY, s.OverflowX);
        int[] sides = SidesFrom(turn, transposed);
        var ps = new Length[] { s.PaddingTop, s.PaddingRight, s.PaddingBottom, s.PaddingLeft };
        var bw = new float[] { s.BorderTopWidth, s.BorderRightWidth, s.BorderBottomWidth, s.BorderLeftWidth };
        var bs = new BorderStyle[] { s.BorderTopStyle, s.BorderRightStyle, s.BorderBottomStyle, s.BorderLeftStyle };
        var bc = new uint?[] { s.BorderTopColor, s.BorderRightColor, s.BorderBottomColor, s.BorderLeftColor };
        t.PaddingTop = ps[sides[0]]; t.PaddingRight = ps[sides[1]]; t.PaddingBottom = ps[sides[2]]; t.PaddingLeft = ps[sides[3]];
        t.BorderTopWidth = bw[sides[0]]; t.BorderRightWidth = bw[sides[1]]; t.BorderBottomWidth = bw[sides[2]]; t.BorderLeftWidth = bw[sides[3]];
        t.BorderTopStyle = bs[sides[0]]; t.BorderRightStyle = bs[sides[1]]; t.BorderBottomStyle = bs[sides[2]]; t.BorderLeftStyle = bs[sides[3]];
        t.BorderTopColor = bc[sides[0]]; t.BorderRightColor = bc[sides[1]]; t.BorderBottomColor = bc[sides[2]]; t.BorderLeftColor = bc[sides[3]];
        // The radii hold two lengths per corner. Each turned corner takes a source corner, and the
        // pair is swapped because the horizontal and vertical radii trade axes. For a positive
        // turn corner 0 takes corner 1; for the transpose corners 0 and 2 stay and 1 and 3 trade.
        var br = s.BorderRadii;
        if (br != null)
        {
            var m = new Length[8];
            for (int corner = 0; corner < 4; corner++)
            {
                int src = transposed ? (4 - corner) % 4 : turn > 0 ? (corner + 1) % 4 : (corner + 3) % 4;
                m[corner * 2] = br[src * 2 + 1]; m[corner * 2 + 1] = br[src * 2];
            }
            t.BorderRadii = m;
        }
    }

    private static void FlipPictures(List<DrawOp> ops)
    {
        // Replaces the ops in place; groups are searched recursively, and transformed layers are
        // left alone.
        for (int i = 0; i < ops.Count; i++)
            switch (ops[i])
            {
                case ImageOp im:
                    ops[i] = FlippedBack(im, im.Y + im.H / 2); break;
                case SvgOp sv:
                    ops[i] = FlippedBack(sv, sv.Y + sv.H / 2); break;
                case LayerOp { Transform: not null }: break; // the cell's own turn, already handled
                case GroupOp g: FlipPictures(g.Ops); break;
            }
    }

    /// <summary>
    /// Mirrors the op vertically about the given y, which the callers set to the picture's vertical
    /// middle.
    /// </summary>
    private static LayerOp FlippedBack(DrawOp op, float centerY)
        => new() { Transform = Matrix.Scale(1, -1), OriginY = centerY, Ops = { op } };

    // Moves a cell's children into a generated block wrapper and gives the
    // cell the row's writing mode.
    private static void WrapOrthogonalCell(Element td, ComputedStyle row)
    {
        // The wrapper's style derives from the cell's style before the cell's writing mode
        // changes. The wrapper then differs from its new parent, so it can be laid out as a turned
        // box.
        var ws = td.Style.CreateChild();
        ws.Display = Display.Block;
        var cell = new Element("::cell-flow") { Generated = true, Parent = td, Style = ws };
        // Every child is re-parented to the wrapper before the cell's list is cleared and given
        // the wrapper as its single child.
        foreach (var kid in td.Children) { kid.Parent = cell; cell.Children.Add(kid); }
        td.Children.Clear();
        td.Children.Add(cell);
        var after = td.Style.Clone(); after.WritingMode = row.WritingMode;
        td.Style = after;
    }


    /// <summary>
    /// Keyed weakly by image, so the cached variants for each string key can be collected along
    /// with their source image.
    /// </summary>
    private static readonly ConditionalWeakTable<PdfImage, Dictionary<string, PdfImage>> FilteredImages = new();

    private static readonly Track AutoTrack = new(new(TrackSizeKind.Auto, 0), new(TrackSizeKind.Auto, 0));

    private static readonly string[] ExclusiveFeatures = ["halt", "hwid", "palt", "pwid", "qwid", "twid", "valt", "vhal", "vpal"];

    private static readonly string TabSpaces = new(' ', 64);

    /// <summary>
    /// Hyphen, question mark, soft hyphen, zero-width space and the dash characters, searched as
    /// one set.
    /// </summary>
    private static readonly SearchValues<char> WordBreakChars = SearchValues.Create("-?\u00AD\u200B‐–—");

    // Reflection across x = y, which swaps the axes and is its own inverse.
    private static readonly Matrix Transpose = new(0, 1, 1, 0, 0, 0);

    /// <summary>
    /// Whitespace-only text runs are dropped unless they hold an element; the run is cleared either
    /// way so the caller can reuse it.
    /// </summary>
    private void FlushPieces(List<Node>? run, List<Captured> pieces, Element e, float colW)
    {
        if (run is null || run.Count == 0) return;
        bool hasContent = false;
        foreach (var n in run)
        {
            if (n is not TextNode tn || !string.IsNullOrWhiteSpace(tn.Text)) { hasContent = true; break; }
        }
        if (hasContent) pieces.Add(CaptureRun([.. run], e, colW));
        run.Clear();
    }

    /// <summary>
    /// Same fold as the local Flush in ContentIntrinsic, but over caller-owned min and max.
    /// </summary>
    private void FlushIntrinsic(List<Node>? run, ref float min, ref float max)
    {
        if (run is null || run.Count == 0) return;
        var (smin, smax) = RunIntrinsic(run);
        min = System.Math.Max(min, smin);
        max = System.Math.Max(max, smax);
        run.Clear();
    }

    private static void AddPrimitive(SvgFilter filter, SvgFilter.Kind kind, string input, string result, Action<SvgFilter.Primitive>? set = null)
    {
        // Linear starts false, and the optional callback runs after that, so it can still change
        // it.
        var primitive = new SvgFilter.Primitive { Kind = kind, In = input, Result = result, Linear = false };
        set?.Invoke(primitive);
        filter.Primitives.Add(primitive);
    }

    /// <summary>
    /// Like FlushPieces, this keeps a run only when it has an element or non-whitespace text, and
    /// gives it an anonymous style derived from the container.
    /// </summary>
    private void FlushBoxRun(List<Node>? run, List<BoxItem> items, Element container)
    {
        if (run is null || run.Count == 0) return;
        bool hasContent = false;
        foreach (var n in run)
        {
            if (n is TextNode tn && !string.IsNullOrWhiteSpace(tn.Text) || n is Element) { hasContent = true; break; }
        }
        if (hasContent) items.Add(new BoxItem { Run = [.. run], Style = AnonymousStyle(container.Style) });
        run.Clear();
    }

    // Text metrics of the style, widened by those of up to 32 enclosing inline ancestors.
    internal static void LineMetrics(ComputedStyle s, out float ascent, out float descent)
    {
        TextMetrics(s, out ascent, out descent);
        var parent = s.ParentStyle;
        // The walk stops at the first ancestor that is not inline, or after 32 levels.
        for (int depth = 0; parent != null && parent.Display == Display.Inline && depth < 32; parent = parent.ParentStyle, depth++)
        {
            TextMetrics(parent, out float a, out float d);
            if (a > ascent) ascent = a;
            if (d > descent) descent = d;
        }
    }

    /// <summary>
    /// Extra line height goes below the baseline when top is set and above it otherwise. For
    /// example, ascent 8, descent 2, h 14 and top give a descent of 6.
    /// </summary>
    internal static void FitLineHeight(float h, bool top, ref float maxA, ref float maxD)
    {
        if (h <= maxA + maxD) return;
        if (top) maxD = h - maxA;
        else maxA = h - maxD;
    }

    /// <summary>
    /// Depth-first: the first text baseline found in drawing order, or null if there is none.
    /// </summary>
    internal static float? FirstBaseline(DrawOp op) => op switch
    {
        TextOp text => text.Baseline,
        GroupOp g => g.Ops.Select(FirstBaseline).FirstOrDefault(b => b.HasValue),
        _ => null,
    };

    // Offset of length d perpendicular to the segment p→q.
    internal static (float, float) NormalOffset((float, float) p, (float, float) q, float d)
    {
        // Turns the direction a quarter turn and scales it to d, so p (0,0), q (3,4) and d 5 give
        // (-4, 3). If p equals q, len is 0 and both parts come out NaN.
        float dx = q.Item1 - p.Item1;
        float dy = q.Item2 - p.Item2;
        float len = MathF.Sqrt(dx * dx + dy * dy);
        return (-dy / len * d, dx / len * d);
    }

    private static void AddLineName(string name, int line, ref Dictionary<string, List<int>>? names)
    {
        // The dictionary is created on the first name; a line number already listed under a name
        // is not added again.
        names ??= new Dictionary<string, List<int>>(StringComparer.Ordinal);
        if (!names.TryGetValue(name, out var lines)) names[name] = lines = new List<int>(1);
        if (!lines.Contains(line)) lines.Add(line);
    }

    /// <summary>
    /// Swaps the item's column and row placement fields so it can be placed along the other axis.
    /// </summary>
    private static void TransposeItem(BoxItem it)
    {
        (it.Col, it.Row) = (it.Row, it.Col);
        (it.ColSpan, it.RowSpan) = (it.RowSpan, it.ColSpan);
        (it.ColFixed, it.RowFixed) = (it.RowFixed, it.ColFixed);
    }

    // Sizes the columns from the given contributions and returns their total
    // width including the gaps between them.
    private static float ColumnsWidth(List<(int A, int B, float B2, float Floor)> contrib, List<Track> colDefs, ComputedStyle s, int colCount, float gap)
    {
        // For example, three columns with a gap of 10 start the total at 20, and each track's base
        // size is added to that.
        var cols = MakeTracks(colDefs, s.GridAutoColumns, colCount);
        SizeTracks(cols, 0, false, gap, contrib, false);
        float colGaps = gap * System.Math.Max(0, colCount - 1);
        foreach (var t in cols) colGaps += t.Base;
        return colGaps;
    }

    // Fit of an image into its content box. The 'cover' case scales the image
    // past one side of the box; 'contain' keeps the whole image inside by
    // under-filling one axis.
    private static (float W, float H) FitImage(bool cover, float w, float h, float ratio)
        => ratio <= 0 || w <= 0 || h <= 0 ? (w, h)
                  : ((w / h > ratio) == cover ? (w, w / ratio) : (h * ratio, h));
}
