using System.Globalization;
using PdfPecker.Css;
using PdfPecker.Html;
using PdfPecker.Layout;

namespace PdfPecker.Pdf;

/// <summary>The tagged-PDF structure, as the writer needs it: containers, and the content each one owns, per page.</summary>
internal sealed class StructureTree
{
    public StructureTree() {}

    public readonly StructElem Root = new("Document");

    public string? Language { get; private set; }
    /// <summary>The text of the first heading, which a blank settings title is taken from.</summary>
    public string? FirstHeading { get; private set; }

    /// <summary>
    /// Keyed by reference, so two nodes with equal contents keep separate slots and elements.
    /// </summary>
    private readonly Dictionary<Node, ContentSlot> _content = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Element, StructElem> _elements = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<Element, ContentSlot> _markers = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Later registrations of the same id overwrite earlier ones, so the last element visited with
    /// an id wins.
    /// </summary>
    private readonly Dictionary<string, StructElem> _targets = new(StringComparer.Ordinal);

    /// <summary>The content a node was drawn into, or null.</summary>
    public ContentSlot? Of(Node node)
        => _content.TryGetValue(node, out var slot) ? slot : null;

    /// <summary>The structure element an element becomes, or null for one that collapses into its parent.</summary>
    public StructElem? ElementOf(Element e) => _elements.TryGetValue(e, out var se) ? se : null;

    /// <summary>The structure element an anchor id lands on, or null.</summary>
    public StructElem? TargetOf(string id) => _targets.TryGetValue(id, out var se) ? se : null;

    /// <summary>The list item's marker content, where it drew one.</summary>
    public ContentSlot? MarkerOf(Element li) => _markers.TryGetValue(li, out var slot) ? slot : null;

    // ---- assembly -------------------------------------------------------------------------------------------------------

    /// <summary>Build the tree over the laid-out DOM.</summary>
    public static StructureTree Build(Element document)
    {
        var tree = new StructureTree();
        var html = document.FindFirst("html");
        // lang is tried before xml:lang; a blank value leaves Language null rather than an empty
        // string.
        var lang = html?.GetAttribute("lang") ?? html?.GetAttribute("xml:lang");
        if (!string.IsNullOrWhiteSpace(lang))
            tree.Language = lang.Trim();
        tree.VisitChildren(document, tree.Root);
        return tree;
    }

    /// <summary>Whether a structure type holds text directly.</summary>
    private static bool HoldsText(string type) => type is
        "P" or "H1" or "H2" or "H3" or "H4" or "H5" or "H6" or "TD" or "TH" or "Lbl" or "LBody" or "Quote"
        or "Caption" or "Link" or "Code" or "Span" or "Note";

    /// <summary>An element laid out in the line (inline, or an atomic inline such as inline-block), not floated or
    /// out of flow, so a run of them is one paragraph.</summary>
    private static bool IsInline(ComputedStyle s)
        => !s.Floated && !s.OutOfFlow && (s.Display == Display.Inline || s.IsAtomicInline);

    private void VisitChildren(Element e, StructElem container)
    {
        // A container that holds text takes runs and inline children itself; any other wraps them
        // in an anonymous P.
        var holds = HoldsText(container.Type);
        StructElem? anonymous = null;
        foreach (var child in e.Children)
        {
            if (child is TextNode text)
            {
                // Whitespace-only text never opens an anonymous P, but joins one that is already
                // open or a text-holding container.
                var blank = string.IsNullOrWhiteSpace(text.Text);
                var holder = holds ? container : anonymous;
                if (holder is null && !blank)
                    holder = anonymous = new StructElem("P", container);
                if (holder is not null)
                    _content[text] = SlotIn(holder);
                continue;
            }
            // A footnote body becomes a Note, reached by its id or by its body key.
            if (child is Element { FootnoteIndex: >= 0 } note && note.Style is { Display: not Display.None })
            {
                // A note is phrasing content, so outside a text holder it joins or opens the
                // current anonymous P like an inline element.
                var parent = holds ? container : (anonymous ??= new StructElem("P", container));
                // ElementId counts from one: FootnoteIndex 0 gives "fn1".
                var noteSe = new StructElem("Note", parent) { Lang = LangOf(note), ElementId = "fn" + (note.FootnoteIndex + 1).ToString(CultureInfo.InvariantCulture) };
                _elements[note] = noteSe;
                _targets[FootnoteSetup.BodyKey(note.FootnoteIndex)] = noteSe;
                if (note.Id is { } noteId)
                    _targets[noteId] = noteSe;
                VisitChildren(note, noteSe);
                continue;
            }
            if (child is not Element c || Skipped(c))
                continue;
            // Style is non-null here because Skipped rejects an element without one.
            if (IsInline(c.Style!))
            {
                var parent = holds ? container : (anonymous ??= new StructElem("P", container));
                VisitElement(c, parent);
            }
            else
            {
                // A block ends the current run, so text after it opens a new anonymous P instead
                // of joining the one before.
                anonymous = null;
                VisitElement(c, container);
            }
        }
    }

    /// <summary>The slot an anonymous text run holds. Contiguous runs share one, or the runs that surround an inline
    /// element would carry overlapping MCIDs.</summary>
    private static ContentSlot SlotIn(StructElem se)
        => se.Kids.Count > 0 && se.Kids[^1] is ContentSlot s ? s : new ContentSlot(se);

    /// <summary>Whether an element carries nothing a reader would get: nothing drawn, or marked <c>aria-hidden</c>.</summary>
    private static bool Skipped(Element c) => c.Style is null || c.Style.Display == Display.None || c.Detached
        || c.Style.Position == Position.Fixed || string.Equals(c.GetAttribute("aria-hidden"), "true", StringComparison.OrdinalIgnoreCase)
        || c.Name is "head" or "script" or "style" or "template" or "title";

    private void VisitElement(Element e, StructElem parent)
    {
        // An id on a collapsed or leaf element lands on its parent; if the element becomes its own
        // structure element, this entry is replaced below.
        if (e.Id is { } id)
            _targets[id] = parent;
        if (e.Name == "a" && e.GetAttribute("name") is { Length: > 0 } named)
            _targets[named] = parent;
        // A picture becomes a Figure with its alternate text; one without any is left out of the tree.
        if (e.Name is "img" or "embed" or "object" or "svg" && (e.Name != "embed" && e.Name != "object" || e.EmbedsPicture)
            && (e.Name != "img" || e.AltText is null))
        {
            var alt = AltText(e);
            // A picture with no alternate text gets no Figure and no content slot, so nothing is
            // tagged for it.
            if (string.IsNullOrWhiteSpace(alt))
                return;
            var figure = new StructElem("Figure", parent) { Alt = alt.Trim(), Lang = LangOf(e) };
            _content[e] = new ContentSlot(figure);
            return;
        }
        // Only a control that has a form field becomes a Form; one without a field falls through
        // and is handled as a generic element.
        if (e.Name is "input" or "select" or "textarea" && e.Control?.Field is { } field)
        {
            _elements[e] = new StructElem("Form", parent) { Alt = field.Tooltip ?? field.Name, Lang = LangOf(e) };
            return;
        }
        if (e.Name is "br" or "hr")
            return;

        var type = TypeOf(e);
        var lang = LangOf(e);
        // A generic element that declares its own language still gets a Span or Div, because the
        // tree has no other place to record the language.
        if (type is null && lang is not null)
            type = IsInline(e.Style) ? "Span" : "Div";
        if (type is null)
        {
            VisitChildren(e, parent);
            return;
        }
        var se = new StructElem(type, parent) { Lang = lang };
        _elements[e] = se;
        if (e.Id is { } htmlId)
            _targets[htmlId] = se;
        if (e.Name == "a" && e.GetAttribute("name") is { Length: > 0 } target)
            _targets[target] = se;
        if (type == "Link")
            se.Text = LayoutEngine.CollapseWhitespace(e.InnerText());
        if (e.FootnoteBody is not null)
            se.Text = ("Footnote " + se.Text).Trim();
        // Only the first non-empty heading is kept; one with only whitespace lets a later heading
        // supply it.
        if (type[0] == 'H' && type.Length == 2 && FirstHeading is null)
        {
            var heading = LayoutEngine.CollapseWhitespace(e.InnerText());
            if (heading.Length > 0)
                FirstHeading = heading;
        }
        if (type == "LI")
        {
            // A Lbl is made only where a marker can draw: a list item whose list-style-type is not
            // none, or that has a marker image or gradient.
            if (e.Style.Display == Display.ListItem
                && (e.Style.ListStyleType != ListStyleType.None || e.Style.ListStyleImage is not null || e.Style.ListStyleGradient is not null))
            {
                _markers[e] = new ContentSlot(new StructElem("Lbl", se));
                // The parent list names how its markers number.
                if (parent.Type is "L" && parent.ListNumbering is null)
                    parent.ListNumbering = Numbering(e.Style.ListStyleType);
            }
            // An item's content always goes in LBody, so text inside the item is held there rather
            // than in LI.
            VisitChildren(e, new StructElem("LBody", se));
            return;
        }
        if (type is "TH" or "TD")
        {
            // A span of 1 or less, or one that fails to parse, leaves the default; larger values
            // are capped, so 5000 becomes 1000.
            if (Span(e, "rowspan") is { } r)
                se.RowSpan = r;
            if (Span(e, "colspan") is { } c)
                se.ColSpan = c;
            if (type == "TH")
                se.Scope = HeaderScope(e);
        }
        VisitChildren(e, se);
    }

    /// <summary>The list numbering name of a CSS list-style-type: a known counter names its own, any other type names
    /// none, and a bullet is a disc.</summary>
    private static string Numbering(ListStyleType type) => type switch
    {
        ListStyleType.Circle => "Circle",
        ListStyleType.Square => "Square",
        ListStyleType.Decimal or ListStyleType.DecimalLeadingZero => "Decimal",
        ListStyleType.LowerAlpha => "LowerAlpha",
        ListStyleType.UpperAlpha => "UpperAlpha",
        ListStyleType.LowerRoman => "LowerRoman",
        ListStyleType.UpperRoman => "UpperRoman",
        ListStyleType.Other => "None",
        _ => "Disc",
    };

    /// <summary>The standard structure type an element names, or null for a generic container. A heading never skips
    /// a level below the one before it.</summary>
    private string? TypeOf(Element e) => e.Name switch
    {
        "p" => "P",
        "h1" or "h2" or "h3" or "h4" or "h5" or "h6" => "H" + (_lastHeading = Math.Min(e.Name[1] - '0', _lastHeading + 1)),
        "ul" or "ol" => "L",
        "li" => "LI",
        "table" => "Table",
        "thead" => "THead",
        "tbody" => "TBody",
        "tfoot" => "TFoot",
        "tr" => "TR",
        "th" => "TH",
        "td" => "TD",
        "caption" or "figcaption" => "Caption",
        // A figure with a figcaption is a section holding its caption.
        "figure" => e.Children.Any(c => c is Element { Name: "figcaption" }) ? "Sect" : null,
        "a" when e.GetAttribute("href") is { Length: > 0 } => "Link",
        // A footnote call links to its footnote body.
        "::footnote-call" when e.FootnoteBody is not null => "Link",
        "blockquote" => "BlockQuote",
        "q" => "Quote",
        "code" or "samp" or "kbd" => "Code",
        // A <pre> stays a paragraph.
        "pre" => "P",
        "article" => "Art",
        "aside" or "section" or "header" or "footer" or "main" or "nav" => "Sect",
        _ => null,
    };

    /// <summary>The language a tag declares for itself, where it differs from what it would inherit from an ancestor
    /// or the document.</summary>
    private string? LangOf(Element e)
    {
        // The root's language is the document's own.
        if (e.GetAttribute("lang") is not { } own || string.IsNullOrWhiteSpace(own) || e.Name == "html")
            return null;
        // Trimmed before comparison, so " fr " and "fr" count as the same language.
        own = own.Trim();
        // The nearest lang on the ancestor chain is what the tag would inherit; the document's own is the fallback.
        for (var a = e.Parent; a is not null; a = a.Parent)
            if (a.GetAttribute("lang") is { } ancestor && !string.IsNullOrWhiteSpace(ancestor))
                return string.Equals(ancestor.Trim(), own, StringComparison.OrdinalIgnoreCase) ? null : own;
        // With no lang on any ancestor, a tag matching the document language, compared
        // case-insensitively, adds nothing.
        return string.Equals(Language, own, StringComparison.OrdinalIgnoreCase) ? null : own;
    }

    private static string? AltText(Element e)
    {
        // An alt attribute that is present but empty is returned as is, so it stops the search and
        // the picture is then dropped.
        if (e.GetAttribute("alt") is { } alt)
            return alt;
        if (e.GetAttribute("aria-label") is { } label)
            return label;
        if (e.Name == "svg")
            foreach (var child in e.Children)
                if (child is Element { Name: "title" } title)
                    return title.InnerText();
        return e.GetAttribute("title");
    }

    private static int? Span(Element e, string attribute)
        => int.TryParse(e.GetAttribute(attribute), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 1
            ? Math.Min(n, 1000) : null;

    /// <summary>A <c>&lt;th&gt;</c>'s Column/Row from its scope or its place: a header in a <c>&lt;thead&gt;</c> or in a
    /// row of nothing but headers reads as Column, any other as Row.</summary>
    private static string HeaderScope(Element th)
    {
        // An explicit scope wins over the header's position in the table.
        var scope = th.GetAttribute("scope")?.Trim().ToLowerInvariant();
        if (scope is "col" or "colgroup") return "Column";
        if (scope is "row" or "rowgroup") return "Row";
        var row = th.Parent;
        if (row?.Parent?.Name == "thead") return "Column";
        // Generated ::before and ::after children do not stop a row of headers from counting as
        // all headers.
        if (row is not null && row.Children.OfType<Element>().All(c => c.Name is "th" or "::before" or "::after")) return "Column";
        return "Row";
    }

    private int _lastHeading;

    /// <summary>Drop the containers that ended up holding no real content, so a tagged walk visits only things with
    /// something in them, and a reader gets neither a hollow block nor a spurious Figure.</summary>
    public void Prune()
    {
        bool Mark(StructElem e)
        {
            var any = false;
            foreach (var child in e.Kids)
            {
                // A kid that is neither an element nor a slot always counts as content.
                var childHas = child is StructElem s ? Mark(s) : child is ContentSlot c ? c.Refs.Count > 0 : true;
                any |= childHas;
            }
            // Every element's HasContent is set before Remove runs, and Remove relies on it.
            return e.HasContent = any;
        }
        // The parts of a table, and everything directly in a table, are kept even when hollow, so its grid stays whole.
        static bool Rolled(StructElem e) => e.Type is "THead" or "TBody" or "TFoot" or "TR" or "TH" or "TD";
        void Remove(StructElem e)
        {
            // A hollow element directly under a Table is kept, and table parts are kept anywhere,
            // so rows and cells keep their positions.
            bool table = e.Type == "Table";
            e.Kids.RemoveAll(k => k is StructElem s ? !s.HasContent && !table && !Rolled(s)
                                : k is ContentSlot slot && slot.Refs.Count == 0);
            foreach (var child in e.Kids)
                if (child is StructElem s) Remove(s);
        }
        Mark(Root);
        Remove(Root);
    }
}
