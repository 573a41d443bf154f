using System.IO.Compression;
using PdfPecker.Images;
using PdfPecker.Layout;

namespace PdfPecker.Pdf;

internal sealed partial class PdfDocumentWriter
{
    // Page content distribution: a section's draw ops are laid out on one
    // tall strip, which is then cut at the page grid. Ink that straddles a
    // cut is placed piecewise on every page it reaches.

    sealed class PageDistributor
    {
        /// <summary>
        /// Hard cap on absolute page index; PageOf throws once a position would land on page
        /// _maxPages or beyond.
        /// </summary>
        readonly int _maxPages;
        PageGrid _grid = default!;      // set by AddSection for each section
        int _pageOffset;
        // Footnotes reserve the bottom of each page: split ops end above the
        // page's reserve, so flow content can't reach it.
        Func<int, float>? _footnoteCut;
        // Layer backdrops extended over their pages so far.
        int _backdrops;
        // Page range of the open clips; split pieces stay inside it.
        int _clipFirst, _clipLast = int.MaxValue;
        // The open viewport clip, with the parts collected for it.
        (ClipOp Op, SortedDictionary<int, List<Placed>> Parts, int First, int Last) _viewport;
        // Fixed regions of the current section, each with the op count every
        // page had reached when the region was found.
        List<(List<Placed> Ops, int[] Index)>? _slots;

        public List<List<Placed>> Pages { get; } = new();
        // Fixed-region trees that were laid down as a slot.
        public HashSet<DrawOp> Slotted { get; } = [];

        public PageDistributor(int maxPages) => _maxPages = maxPages;

        void AddSlot(LayerOp marker)
        {
            var content = ((FixedSlotOp)marker.Ops[0]).Fixed;
            // One entry per page the section has so far; empty when the region comes before any
            // page of the section exists.
            var index = new int[Math.Max(0, Pages.Count - _pageOffset)];
            // Each page's current op count is where the region's block is inserted later, so it
            // keeps its place in the paint order.
            for (var i = 0; i < index.Length; i++) index[i] = Pages[_pageOffset + i].Count;
            var placed = new List<Placed>();
            Flatten(content, placed);
            (_slots ??= new()).Add((placed, index));
            Slotted.Add(content);
        }

        int PageOf(float y)
        {
            // The small nudge keeps a position sitting exactly on a cut from falling onto the page
            // before it through rounding.
            var p = _grid.PageOf(y + 0.01);
            // Runaway content heights would produce an unbounded number of
            // pages; stop at the page cap.
            if (p + _pageOffset >= _maxPages || double.IsNaN(p))
                throw TooManyPages(_maxPages);
            // Positions above the grid clamp to page 0, relative to the section.
            return Math.Max(0, (int)p);
        }

        List<Placed> PageList(int p)
        {
            while (Pages.Count <= p) Pages.Add(new(Math.Max(16, Pages.Count > 0 ? Pages[^1].Count : 16)));
            return Pages[p];
        }

        // Ops placed while distributing the inside of a clip, layer or group
        // collect in `into` by page instead of going onto the pages directly.
        List<Placed> Target(SortedDictionary<int, List<Placed>>? into, int p) =>
            into == null ? PageList(_pageOffset + p)
                         : into.TryGetValue(p, out var list) ? list : into[p] = new();

        // Places a clip's per-page parts within the clip's page range: parts
        // before the first page join the first page's part, parts past the
        // last page are dropped.
        void AddClipParts(ClipOp clip, SortedDictionary<int, List<Placed>> parts,
            int first, int last, SortedDictionary<int, List<Placed>>? into)
        {
            List<Placed>? lead = null;
            foreach (var (p, ps) in parts)
            {
                // Parts above the clip's first page are gathered and moved onto the first page
                // rather than lost.
                if (p < first) (lead ??= new()).AddRange(ps);
                else if (p <= last)
                {
                    if (p == first && lead is not null)
                    {
                        ps.InsertRange(0, lead);
                        lead = null;
                    }
                    // A part marked ink-only stays ink-only after wrapping, so trailing-page
                    // trimming still sees it as ink.
                    Target(into, p).Add(new(new ClipBlock(clip, ps), default, default, Placed.AllInk(ps)));
                }
            }
            // Reached when no part fell on the first page itself: the gathered parts still get
            // their own block there.
            if (lead is not null && first <= last)
                Target(into, first).Add(new(new ClipBlock(clip, lead), default, default, Placed.AllInk(lead)));
            // Parts are cleared so the dictionary can't be placed twice, e.g. the viewport's parts
            // flushed early by a fixed region.
            parts.Clear();
        }

        void AddSplit(DrawOp op, float top, float bottom, SortedDictionary<int, List<Placed>>? into)
        {
            // Reversed extents, such as a line drawn upward, are normalised first.
            if (bottom < top) (top, bottom) = (bottom, top);
            var first = PageOf(top);
            // Subtracting half a unit keeps an op ending exactly on a cut from adding an empty
            // page; e.g. top 0, bottom 800 on 800-high pages gives last page 0.
            var last = Math.Max(first, PageOf(bottom - 0.5f));
            // Pieces stay within the page range of the open clips.
            first = Math.Max(first, _clipFirst);
            last = Math.Min(last, _clipLast);
            for (var p = first; p <= last; p++)
            {
                var top_p = Math.Max(top, _grid.Start(p));
                var bot = Math.Min(bottom, _grid.Start(p + 1) - (_footnoteCut?.Invoke(p) ?? 0));
                // A zero-height op (top == bottom) still gets placed once on its page, though its
                // clipped range is empty.
                if (bot > top_p || top == bottom) Target(into, p).Add(new(op, top_p, bot, false));
            }
        }

        // Distributes a section's ops (footnotes last) onto the pages from
        // firstPage on and returns the number of pages the section takes.
        public int AddSection(PageSection section, int firstPage)
        {
            _grid = section.Grid;
            _pageOffset = firstPage;
            _footnoteCut = section.FootnoteReserve;
            // Slots belong to one section; those of the previous section were already inserted.
            _slots = null;
            foreach (var d in section.Ops) Distribute(d, null);
            // Footnotes are distributed without the reserve cut, since they are what fills that
            // reserve.
            _footnoteCut = null;
            if (section.FootnoteOps is { } notes)
                foreach (var d in notes) Distribute(d, null);

            // The section covers at least the pages its content height reaches.
            var pages = Math.Max(1, PageOf(Math.Max(0, section.ContentHeight - 0.5f)) + 1);
            // Trailing pages beyond that are dropped while they are empty or
            // hold ink only.
            while (Pages.Count > firstPage + pages && (
                Pages[^1].Count == 0 || Placed.AllInk(Pages[^1]))) Pages.RemoveAt(Pages.Count - 1);
            // Pages holding real content past the computed count are kept, so total is never less
            // than the pages actually used.
            var total = Math.Max(Pages.Count - firstPage, pages);
            while (Pages.Count < firstPage + total) Pages.Add(new());
            // Fixed regions go onto every page of the section, each at the
            // position the page had reached when the region was found.
            if (_slots is { } slots)
                for (var i = slots.Count - 1; i >= 0; i--)
                {
                    // Going backwards through the slots with insertions at stored indices keeps
                    // the earlier regions ahead of the later ones when they share an index.
                    var (ops, index) = slots[i];
                    for (var p = 0; p < total; p++)
                        Pages[firstPage + p].Insert(p < index.Length ? index[p] : 0,
                            new(new FixedBlock(ops), default, default, false));
                }
            return total;
        }

        void Distribute(DrawOp op, SortedDictionary<int, List<Placed>>? into)
        {
            switch (op)
            {
                case LayerOp { NeedsBlock: true } layer:
                {
                    var parts = new SortedDictionary<int, List<Placed>>();
                    foreach (var d in layer.Ops) Distribute(d, parts);
                    // A layer's backdrop reaches every page of its own extent,
                    // also where the layer's ops don't.
                    if (layer.Backdrop is not null && _backdrops++ < MaxBackdrops)
                        for (int p = PageOf(layer.BackdropY), end = Math.Max(p, PageOf(layer.BackdropY + layer.BackdropH - 0.5f)); p <= end; p++)
                            parts.TryAdd(p, new List<Placed>());
                    foreach (var (p, ps) in parts)
                        Target(into, p).Add(new(new LayerBlock(layer, ps), default, default, Placed.AllInk(ps)));
                    break;
                }
                // A fixed region is laid down as a slot on every page of the
                // section, unless it sits inside a clip other than the
                // viewport's.
                case LayerOp { Ops: [FixedSlotOp] } slot when into is null || ReferenceEquals(into, _viewport.Parts):
                    // The viewport's parts collected so far are flushed first, so content before
                    // the region stays below it on each page.
                    if (into is not null) AddClipParts(_viewport.Op, into, _viewport.First, _viewport.Last, null);
                    AddSlot(slot);
                    break;
                case ClipOp clip:
                {
                    var parts = new SortedDictionary<int, List<Placed>>();
                    // Clips 1e6 or taller count as unbounded and span every page.
                    var finite = clip.H < 1e6f;
                    var first = finite ? PageOf(clip.Y) : 0;
                    var last = finite ? Math.Max(first, PageOf(clip.Y + clip.H - 0.5f)) : int.MaxValue;
                    var (clipFirst, clipLast) = (_clipFirst, _clipLast);
                    (_clipFirst, _clipLast) = (Math.Max(first, _clipFirst), Math.Min(last, _clipLast));
                    var viewport = _viewport;
                    // Only a top-level viewport clip is tracked, so a fixed region nested deeper
                    // doesn't flush the wrong dictionary.
                    if (clip.OfViewport && into is null) _viewport = (clip, parts, first, last);
                    foreach (var d in clip.Ops) Distribute(d, parts);
                    _viewport = viewport;
                    (_clipFirst, _clipLast) = (clipFirst, clipLast);
                    AddClipParts(clip, parts, first, last, into);
                    break;
                }
                case FieldOp form:
                {
                    // A form field is kept whole on the page where it starts.
                    var formOps = new List<Placed>();
                    foreach (var d in form.Ops) Flatten(d, formOps);
                    Target(into, PageOf(form.Y)).Add(new(new FieldBlock(form, formOps),
                        form.Y, form.Y + form.H, false));
                    break;
                }
                case GroupOp { Ink: true } group:
                {
                    var inkParts = new SortedDictionary<int, List<Placed>>();
                    foreach (var d in group.Ops) Distribute(d, inkParts);
                    foreach (var (p, ps) in inkParts)
                    {
                        var target = Target(into, p);
                        // Every op inside an ink group is marked as ink, wherever it ends up.
                        foreach (var placed in ps) target.Add(placed.AsInk());
                    }
                    break;
                }
                case GroupOp group:
                    foreach (var d in group.Ops) Distribute(d, into);
                    break;
                // Zero or negative sized rectangles are dropped.
                case RectOp { W: > 0, H: > 0 } r:
                    AddSplit(r, r.Y, r.Y + r.H, into);
                    break;
                case RoundRectOp { W: > 0, H: > 0 } rr:
                    AddSplit(rr, rr.Y, rr.Y + rr.H, into);
                    break;
                case PathOp path when path.Y1 > path.Y0:
                    AddSplit(path, path.Y0, path.Y1, into);
                    break;
                case BorderRectOp bs:
                    // Both ends are measured the same way as in AddSplit, so a border ending
                    // exactly on a cut stays whole.
                    if (PageOf(bs.Y) == PageOf(bs.Y + bs.H - 0.5f))
                    {
                        Target(into, PageOf(bs.Y)).Add(new(bs, bs.Y, bs.Y + bs.H, false));
                        break;
                    }
                    // A border that crosses a page cut is split into its sides.
                    foreach (var piece in bs.Sides())
                        Distribute(piece, into);
                    break;
                case BackgroundOp bg:
                {
                    var (left, top, right, bottom) = bg.Painted();
                    if (right > left && bottom > top) AddSplit(bg, top, bottom, into);
                    break;
                }
                case LineOp line:
                    // Vertical lines split across pages; others stay on the
                    // page where they start.
                    if (line.X1 == line.X2) AddSplit(line, line.Y1, line.Y2, into);
                    else Target(into, PageOf(line.Y1)).Add(new(line, line.Y1, line.Y2, false));
                    break;
                case TextOp text:
                    Target(into, PageOf(text.LineTop)).Add(new(text, default, default, false));
                    break;
                case ImageOp image:
                    Target(into, PageOf(image.Y)).Add(new(image, default, default, false));
                    break;
                case SvgOp svg:
                    Target(into, PageOf(svg.Y)).Add(new(svg, default, default, false));
                    break;
                case LinkOp { W: > 0, H: > 0 } link:
                    AddSplit(link, link.Y, link.Y + link.H, into);
                    break;
                case CircleOp circle:
                    // A circle goes on the page holding its top edge.
                    Target(into, PageOf(circle.Cy - circle.R)).Add(new(circle, default, default, false));
                    break;
            }
        }
    }
}
