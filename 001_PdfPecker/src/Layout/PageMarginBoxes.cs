using System.Globalization;
using System.Text;
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Images;
using PdfPecker.Pdf;

namespace PdfPecker.Layout;

/// <summary>Paints a page rule's 16 margin boxes (<c>@page { @top-center { … } }</c>) into the
/// page's margins.</summary>
/// <remarks>
/// Each box becomes a synthetic element carrying its own declarations, nested in a context
/// element that carries the page rule's declarations, with the box's content as a child. On each
/// edge the three boxes share the strip between the margins by their measured extents.
/// </remarks>
internal sealed class PageMarginBoxes
{
    /// <summary>
    /// The twelve edge boxes in strip order; Slot 0 is the start of the strip, 1 the middle, 2 the
    /// end. Corner boxes are not listed here and are placed separately.
    /// </summary>
    private static readonly (string Name, Edge Edge, int Slot)[] Boxes =
    [
        ("top-left", Edge.Top, 0), ("top-center", Edge.Top, 1), ("top-right", Edge.Top, 2),
        ("bottom-left", Edge.Bottom, 0), ("bottom-center", Edge.Bottom, 1), ("bottom-right", Edge.Bottom, 2),
        ("left-top", Edge.Left, 0), ("left-middle", Edge.Left, 1), ("left-bottom", Edge.Left, 2),
        ("right-top", Edge.Right, 0), ("right-middle", Edge.Right, 1), ("right-bottom", Edge.Right, 2),
    ];

    private readonly List<PageRule> _rules;
    private readonly Func<ComputedStyle> _initial;
    private PageSetup _page;
    private readonly ImageLoader _images;
    private readonly CancellationToken _cancellation;
    private readonly PagedContent _paged;
    private readonly CounterStyles _counterStyles;

    public PageMarginBoxes(
        List<PageRule> rules,
        Func<ComputedStyle> initial,
        PageSetup page,
        ImageLoader images,
        CancellationToken cancellation,
        PagedContent? paged = null,
        CounterStyles? counterStyles = null)
    {
        _paged = paged;
        _counterStyles = counterStyles ?? CounterStyles.Predefined;
        // Rules with neither margin boxes nor declarations are dropped. The rest are ordered by
        // specificity, with ties kept in source order, so later, more specific declarations are
        // appended last and win when serialized.
        _rules = rules.Where(r => r.MarginBoxes.Count > 0 || r.Declarations.Count > 0)
            .Select((r, i) => (r, i)).OrderBy(x => x.r.Specificity).ThenBy(x => x.i)
            .Select(x => x.r).ToList();
        _initial = initial;
        _page = page;
        _images = images;
        _cancellation = cancellation;
    }

    public bool FirstPageLeft { get; init; }

    public static bool AnyIn(List<PageRule> rules) => rules.Any(r => r.MarginBoxes.Count > 0);

    public List<DrawOp> Layout(int pageIndex, int pageCount) => Layout(pageIndex, pageCount, _page, null);

    /// <summary>Lays out one page's margin boxes, sized against that page's own geometry — the
    /// size and margins a <c>@page</c> rule gave this page can set the width the boxes are
    /// shared across.</summary>
    public List<DrawOp> Layout(int pageIndex, int pageCount, PageSetup page, string? pageName)
    {
        // Replaces the stored geometry, so later single-argument calls reuse the last page passed
        // here.
        _page = page;
        if (_paged is not null)
        {
            // Counters and running content evaluated in Build read the current page from this
            // shared object, so it must be set before any box is built.
            _paged.CurrentPage = pageIndex;
        }
        var ops = new List<DrawOp>();
        var context = new List<Declaration>();
        var boxes = new Dictionary<string, List<Declaration>>(StringComparer.Ordinal);
        foreach (var rule in _rules)
        {
            if (!Applies(rule, pageIndex, pageName, FirstPageLeft))
            {
                continue;
            }
            // Declarations of every matching rule accumulate in cascade order; duplicates are kept
            // and the last one wins in the style attribute.
            context.AddRange(rule.Declarations);
            foreach (var (name, decls) in rule.MarginBoxes)
            {
                if (!boxes.TryGetValue(name, out var existing))
                {
                    boxes[name] = existing = [];
                }
                existing.AddRange(decls);
            }
        }
        // No matching rule defines a margin box, so nothing is drawn even if page declarations
        // matched.
        if (boxes.Count == 0)
        {
            return ops;
        }

        var pw = _page.Width;
        var ph = _page.Height;
        float top = _page.MarginTop, right = _page.MarginRight, bottom = _page.MarginBottom, left = _page.MarginLeft;

        // A corner box fills the intersection of its two margins, pinned to its corner.
        void Corner(string name, float x, float y, float cw, float ch)
        {
            // A zero-width or zero-height margin has no corner to draw into.
            if (cw <= 0 || ch <= 0 || !boxes.TryGetValue(name, out var decls))
            {
                return;
            }
            Place(name, decls, context, pageIndex, pageCount, x, y, cw, ch);
        }

        void Place(string name, List<Declaration> decls, List<Declaration> ctx, int index, int count, float x, float y, float w, float h)
        {
            var built = Build(name, decls, ctx, index, count, w, h);
            if (built is null)
            {
                return;
            }
            // The band height is at least 1, so a fractional-height box still gets a usable
            // engine.
            var engine = new LayoutEngine(Math.Max(h, 1), _images) { Cancellation = _cancellation };
            engine.LayoutBand(built.Element, w);
            foreach (var op in engine.Ops)
            {
                // Back to absolute page coordinates; the content stream offsets the page margin.
                op.Offset(x - _page.MarginLeft, y - _page.MarginTop);
                ops.Add(op);
            }
        }

        Corner("top-left-corner", 0, 0, left, top);
        Corner("top-right-corner", pw - right, 0, right, top);
        Corner("bottom-left-corner", 0, ph - bottom, left, bottom);
        Corner("bottom-right-corner", pw - right, ph - bottom, right, bottom);

        foreach (var edge in new[] { Edge.Top, Edge.Bottom, Edge.Left, Edge.Right })
        {
            var names = Boxes.Where(b => b.Edge == edge).Select(b => b.Name).ToArray();
            var box = new Built?[3];
            var horizontal = edge is Edge.Top or Edge.Bottom;
            // The margin depth is the thickness of the strip: its height on top and bottom, its
            // width on left and right.
            var margin = edge == Edge.Top ? top : edge == Edge.Bottom ? bottom : edge == Edge.Left ? left : right;
            // The strip runs between the two corners. For example, a 612pt page with 72pt side
            // margins gives 468pt.
            var available = horizontal ? pw - left - right : ph - top - bottom;
            if (margin <= 0 || available <= 0)
            {
                continue; // no strip to draw into
            }
            // A box's extent along its own strip: its preferred width on a horizontal strip, its
            // measured height on a vertical one.
            var extents = new float[3];
            for (var s = 0; s < 3; s++)
            {
                if (!boxes.TryGetValue(names[s], out var decls))
                {
                    continue;
                }
                // The margin's depth is fixed; the other dimension is left to the content.
                box[s] = Build(names[s], decls, context, pageIndex, pageCount,
                    horizontal ? null : margin, horizontal ? margin : null);
                if (box[s] is { } b)
                {
                    extents[s] = horizontal ? b.MaxContentWidth : b.MeasuredHeight;
                }
            }
            if (box.All(b => b is null))
            {
                continue;
            }
            // Absent boxes report zero and are flagged as missing, so Distribute gives them no
            // share.
            var (sa, sb, sc) = Distribute(extents, box[0] is not null, box[1] is not null, box[2] is not null, available);
            var widths = new[] { sa, sb, sc };
            // The outer boxes sit at the ends of the strip, the middle one is centred in it.
            var offsets = new[] { 0f, (available - sb) / 2, available - sc };
            for (var s = 0; s < 3; s++)
            {
                // A box that is present but given no share is skipped rather than laid out at zero
                // size.
                if (box[s] is null || widths[s] <= 0)
                {
                    continue;
                }
                float x, y, w, h;
                if (horizontal)
                {
                    x = left + offsets[s];
                    w = widths[s];
                    y = edge == Edge.Top ? 0 : ph - bottom;
                    h = margin;
                }
                else
                {
                    y = top + offsets[s];
                    h = widths[s];
                    x = edge == Edge.Left ? 0 : pw - right;
                    w = margin;
                }
                Place(names[s], boxes[names[s]], context, pageIndex, pageCount, x, y, w, h);
            }
        }
        return ops;
    }

    private static bool Applies(PageRule rule, int pageIndex, string? pageName, bool firstPageLeft)
        => rule.Name.Length == 0 || rule.Name == pageName
            ? rule.Selector switch
            {
                "" => true,
                ":first" => pageIndex == 0,
                ":right" => pageIndex % 2 == (firstPageLeft ? 1 : 0),
                ":left" => pageIndex % 2 == (!firstPageLeft ? 1 : 0),
                _ => false,
            }
            : false;

    /// <summary>Splits a strip between its three boxes: without a middle box the outer two share
    /// it proportionally; otherwise the middle box shares it with twice the wider outer box, and
    /// the outer boxes split what is left evenly.</summary>
    internal static (float A, float B, float C) Distribute(float[] max, bool hasA, bool hasB, bool hasC, float available)
    {
        var a = hasA ? max[0] : 0;
        var b = hasB ? max[1] : 0;
        var c = hasC ? max[2] : 0;
        if (!hasB)
        {
            var (sa, sc) = Share(a, c, available, hasA, hasC);
            return (sa, 0, sc);
        }
        // The middle box competes with twice the wider outer box, so both sides stay equal and the
        // middle stays centred. For example, a=50, b=100, c=30 and available=400 give other=100
        // and sb=200, so each side gets 100.
        var other = 2 * Math.Max(a, c);
        var sb = Share(b, other, available, true, hasA || hasC).A;
        var side = (available - sb) / 2;
        // The two sides always get the same width even when only one outer box exists.
        return (hasA ? side : 0, sb, hasC ? side : 0);
    }

    /// <summary>Two boxes split a strip proportionally to their preferred widths.</summary>
    private static (float A, float B) Share(float a, float b, float available, bool hasA, bool hasB)
    {
        if (!hasA)
        {
            return (0, hasB ? available : 0);
        }
        if (!hasB)
        {
            return (available, 0);
        }
        var total = a + b;
        // When both preferred widths are zero, the space is halved instead of dividing by zero.
        return total <= 0 ? (available / 2, available / 2) : (available * a / total, available * b / total);
    }

    private sealed record Built(Element Element, float MaxContentWidth, float MeasuredHeight);

    /// <summary>
    /// Styles and lays out one margin box's content. <paramref name="width"/> and
    /// <paramref name="height"/> are a fixed border-box size to measure the content against
    /// (<c>null</c> leaves a dimension to the content: its preferred width, or that width's
    /// height).
    /// </summary>
    private Built? Build(string name, List<Declaration> decls, List<Declaration> context, int pageIndex, int pageCount, float? width, float? height)
    {
        var r = new StyleResolver(new Stylesheet(), _page.ContentWidth, _page.ContentHeight)
        {
            Paged = _paged ?? new PagedContent(),
            CounterStyles = _counterStyles,
        };
        // The page counter is one-based; pageIndex is zero-based.
        r.SetCounter("page", pageIndex + 1);
        r.SetCounter("pages", pageCount);

        // The last `content` declaration wins.
        string? content = null;
        foreach (var d in decls)
        {
            if (d.Property == "content")
            {
                content = d.Value;
            }
        }
        if (content is null)
        {
            return null;
        }
        switch (content.Trim().ToLowerInvariant())
        {
            // These values generate no box, so nothing is drawn.
            case "none" or "normal" or "": return null;
        }

        // A synthetic context element carries the page rule's declarations down to the box,
        // leaving out the page's own size, margins, background, borders and padding.
        var root = new Element("#document");
        var ctx = new Element("div");
        // Page size, margins, background, borders and padding would otherwise be inherited or
        // re-applied inside every box.
        ctx.AddAttribute("style", Serialize(context.Where(d => IsContextProperty(d.Property))));
        root.AppendChild(ctx);

        // The box is a column flexbox: `text-align` aligns across it, `vertical-align` becomes
        // `justify-content` along it.
        var box = new Element("div");
        var chrome = new StringBuilder();
        var (textAlign, justify) = Defaults(name);
        chrome.Append("display:flex;flex-direction:column;box-sizing:border-box;text-align:").Append(textAlign).Append(';');
        chrome.Append("justify-content:").Append(justify).Append(';');
        if (width is { } bw)
        {
            chrome.Append("width:").Append(Pt(bw)).Append(';');
        }
        if (height is { } bh)
        {
            chrome.Append("height:").Append(Pt(bh)).Append(';');
        }
        // The generated chrome comes first, so the box's own declarations override it. content,
        // width and height are left out because they are handled here.
        box.AddAttribute("style", chrome + Serialize(decls.Where(d => d.Property is not ("content" or "width" or "height")), MapVerticalAlign));
        ctx.AppendChild(box);

        var holder = new Element("div");
        box.AppendChild(holder);
        r.ResolveTree(root, _initial());
        var text = GeneratedContent.Evaluate(content, ctx, r, null);
        // A null result from evaluation means the box is not generated.
        if (text is null)
        {
            return null;
        }
        if (text.Length > 0)
        {
            holder.AppendChild(new TextNode(text));
        }

        float maxWidth = 0, measuredHeight = 0;
        if (width is null)
        {
            // 100000 acts as an effectively unbounded band for measuring.
            maxWidth = new LayoutEngine(100000, _images) { Cancellation = _cancellation }.MeasureIntrinsic(box).PreferredMax;
        }
        else if (height is null)
        {
            // A box whose width is pinned has only its height measured, against that width.
            measuredHeight = new LayoutEngine(100000, _images) { Cancellation = _cancellation }.LayoutBand(box, width.Value);
        }
        return new Built(box, maxWidth, measuredHeight);
    }

    /// <summary>The default <c>text-align</c> and <c>justify-content</c> of a margin box.</summary>
    private static (string TextAlign, string Justify) Defaults(string name) => name switch
    {
        "top-left-corner" or "bottom-left-corner" => ("right", "center"),
        "top-right-corner" or "bottom-right-corner" => ("left", "center"),
        "top-left" or "bottom-left" => ("left", "center"),
        "top-right" or "bottom-right" => ("right", "center"),
        "left-top" or "right-top" => ("center", "flex-start"),
        "left-bottom" or "right-bottom" => ("center", "flex-end"),
        _ => ("center", "center"),
    };

    private static Declaration? MapVerticalAlign(Declaration d)
        => d.Property != "vertical-align"
            ? d
            : d.Value.Trim().ToLowerInvariant() switch
            {
                "top" => new Declaration("justify-content", "flex-start", d.Important),
                "bottom" => new Declaration("justify-content", "flex-end", d.Important),
                "middle" => new Declaration("justify-content", "center", d.Important),
                _ => null,
            };

    private static bool IsContextProperty(string p)
        => p is not ("size" or "marks" or "bleed" or "page-orientation")
            && !p.StartsWith("margin", StringComparison.Ordinal)
            && !p.StartsWith("background", StringComparison.Ordinal)
            && !p.StartsWith("border", StringComparison.Ordinal)
            && !p.StartsWith("padding", StringComparison.Ordinal)
            && p is not ("width" or "height");

    private static string Serialize(IEnumerable<Declaration> decls, Func<Declaration, Declaration?>? map = null)
    {
        var sb = new StringBuilder();
        foreach (var raw in decls)
        {
            var d = map is null ? raw : map(raw);
            if (d is null)
            {
                continue;
            }
            sb.Append(d.Property).Append(':').Append(d.Value);
            if (d.Important)
            {
                sb.Append(" !important");
            }
            sb.Append(';');
        }
        return sb.ToString();
    }

    /// <summary>
    /// The invariant culture keeps a '.' decimal separator in the CSS. For example, 12.34567
    /// becomes "12.346pt".
    /// </summary>
    private static string Pt(float v) => v.ToString("0.###", CultureInfo.InvariantCulture) + "pt";

    private enum Edge : byte { Top, Bottom, Left, Right }
}
