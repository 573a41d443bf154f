/*
 * Computes styles for an element tree and rebuilds the tree's generated structure along the way.
 * ResolveTree clears the per-pass state (strings, footnotes, the footnote counter, the id index
 * and the container lists). It then calls Prepare to undo the previous pass's anonymous and
 * generated boxes and renumber siblings, and walks the tree depth-first through ResolveChildren.
 * During that walk a stack of container ancestors drives container queries and cq units, and
 * counter stacks are pushed and popped per scope. Footnotes are detached and replaced by calls,
 * and first-line, first-letter, string-set and bookmark labels are produced. After layout,
 * ContainerSizesChanged compares the recorded container sizes with the current ones so a caller
 * can rerun the whole cascade.
 */
using System.Globalization;
using PdfPecker.Html;

namespace PdfPecker.Css;

/// <summary>Applies a stylesheet to a document: selector matching, cascade, inheritance.</summary>
internal sealed partial class StyleResolver
{
    /// <summary>Authored @counter-style rules.</summary>
    public CounterStyles CounterStyles { get; init; }

    /// <summary>Whether any rule used <c>vh</c>/<c>vmin</c>/<c>vmax</c>.</summary>
    public bool UsedViewportHeight { get; private set; }

    public bool StandardsMode { get; init; }

    public bool UsedPageNames { get; private set; }

    /// <summary>The element with the given id — first in document order — or <c>null</c>. Ids are
    /// indexed once, on first ask.</summary>
    internal Element? ElementById(Element any, string id)
    {
        // The index is built lazily and reset to null by ResolveTree, so each pass reindexes the
        // tree as it then stands.
        if (_byId is null)
        {
            _byId = new(StringComparer.Ordinal);
            // Climbing to the root first means the index covers the whole tree, whichever element
            // is passed in.
            var root = any;
            while (root.Parent is not null)
                root = root.Parent;
            // Children are pushed in reverse so they pop in document order; with TryAdd, the first
            // of two elements sharing id="a" wins. Generated elements are never indexed.
            var stack = new Stack<Element>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                var eid = e.GetAttribute("id");
                if (eid is not null)
                    _byId.TryAdd(eid, e);
                for (int i = e.Children.Count - 1; i >= 0; i--)
                    if (e.Children[i] is Element c && !c.Generated)
                        stack.Push(c);
            }
        }
        // An id not present in the tree gives null.
        return _byId.TryGetValue(id, out var found) ? found : null;
    }

    private float _rootFontSize = 12f;
    private readonly List<Declaration> _expanded = [];
    private readonly List<KeyValuePair<string, string>> _custom = [];
    // Declarations from registered properties that don't inherit; they start every element's cascade.
    private readonly List<Declaration> _registeredEach = [];
    // Declarations from registered properties that inherit, for the root.
    private readonly List<Declaration> _registeredRoot = [];
    /// <summary>What @page rules wanted, and the containers to search when arranging their margin boxes.</summary>
    public PagedContent Paged { get; init; } = new();
    /// <summary><c>string-set</c> assignments, in document order.</summary>
    public List<StringAssignment> Strings { get; } = [];
    /// <summary>Elements pulled out of the flow as footnotes, in document order.</summary>
    public List<Element> Footnotes { get; } = [];
    /// <summary>
    /// Container ancestors currently open in the walk, innermost last; pushed and popped around
    /// each container's subtree.
    /// </summary>
    private readonly List<Element> _containers = [];
    /// <summary>
    /// Every container resolved in this pass, with the size it had at that time, for
    /// ContainerSizesChanged.
    /// </summary>
    private readonly List<(Element E, float W, float H)> _containersSeen = [];
    /// <summary>
    /// Each counter name maps to a stack of values: a reset in a nested scope pushes a new
    /// instance, and the scope's end pops it.
    /// </summary>
    private readonly Dictionary<string, List<int>> _counters = new(StringComparer.Ordinal);
    internal int GeneratedBudget = GeneratedContent.MaxDocumentLength;
    private bool[] _applied = new bool[64];

    // Parallel arrays instead of a per-element dictionary.
    private long[] _keys = new long[64];
    private Declaration[] _decls = new Declaration[64];
    private readonly List<Declaration> _scratch = [];
    // Inline styles re-use string literals heavily; key by the text and re-use the parse.
    private readonly Dictionary<string, Declaration[]> _inlineCache = new(StringComparer.Ordinal);
    // Presentational hints, one Declaration per (tag, attribute).
    private readonly Dictionary<(string Tag, string Attr), Declaration> _hintCache = [];
    // Computed styles for elements whose inputs matched before.
    private readonly Dictionary<StyleKey, ComputedStyle> _styleCache = [];
    private readonly StyleKey _probe = new();

    /// <summary>
    /// Layers are ranked before the author index is built from the sheet. The default viewport is
    /// A4 in points. Feature flags are computed once so per-element work can be skipped when no
    /// rule needs it. Registered properties that inherit seed the root, and the others seed every
    /// element, with "initial" when no initial value is given.
    /// </summary>
    public StyleResolver(Stylesheet authorSheet, float viewportWidth = 595.28f, float viewportHeight = 841.89f)
    {
        authorSheet.RankLayers();
        _author = new(authorSheet);
        _firstLetterRules = authorSheet.Rules.Any(r => r.Selector.PseudoElement == PseudoElement.FirstLetter);
        _firstLineRules = authorSheet.Rules.Any(r => r.Selector.PseudoElement == PseudoElement.FirstLine);
        _containerRules = authorSheet.HasContainerRules;
        _containerUnits = authorSheet.HasContainerUnits;
        CounterStyles = Css.CounterStyles.From(authorSheet.CounterStyles);
        foreach (var p in authorSheet.RegisteredProperties)
            (p.Inherits ? _registeredRoot : _registeredEach).Add(
                new(p.Name, p.InitialValue ?? "initial", important: false));
        // Any registered property, or any declaration whose name starts with "--", turns on
        // custom-property handling.
        _hasCustomProperties = authorSheet.RegisteredProperties.Count > 0
            || authorSheet.Rules.Any(r => r.Declarations.Any(
                   d => d.Property.StartsWith("--", StringComparison.Ordinal)));
        // Viewport units follow the whole css px the viewport size holds.
        _vw = WholePx(viewportWidth) / 100f;
        _vh = WholePx(viewportHeight) / 100f;
    }

    // A point size floors to the whole css px it belongs to.
    private static float WholePx(float pt)
        => MathF.Floor(pt / InitialLetterStep + 0.001f) * InitialLetterStep;

    /// <summary>Resolves styles for a whole tree rooted at <paramref name="document"/>.</summary>
    public void ResolveTree(Element document, ComputedStyle rootStyle)
    {
        // Every pass starts from clean state, so rerunning after a container resize does not carry
        // over strings, footnotes or footnote numbering.
        document.Style = rootStyle;
        _rootStyle = rootStyle;
        _initialStyle = null;
        Strings.Clear();
        Footnotes.Clear();
        _footnoteDepth = 0;
        _footnotePage = null;
        _counters.Remove("footnote");
        _byId = null;
        _containers.Clear();
        _containersSeen.Clear();
        // Prepare must run before any resolving, because selector matching reads the sibling
        // indices and ids it recomputes.
        Prepare(document);
        // At the top of the tree no container exists, so cq units are NaN; the previous units are
        // restored in finally even if resolving throws.
        var saved = ContainerQuery.SetUnits(float.NaN, float.NaN);
        try
        {
            // Custom properties inherit from the document element even when it is absent from the tree.
            if (_hasCustomProperties && !document.Children.Any(
                    c => c is Element { Name: "html" }))
            {
                // The synthetic html element is given the document as parent and positions 1 of 1
                // so structural selectors can match it. It is never added to Children; only its
                // custom properties are copied onto the root style.
                var html = new Element("html") { Parent = document, ElementIndex = 1, ElementSiblingCount = 1, TypeIndex = 1, TypeCount = 1 };
                Resolve(html, rootStyle);
                rootStyle.CustomProperties = html.Style!.CustomProperties;
            }
            // Matching is bracketed by BeginMatching and EndMatching, and the finally block ends
            // it even on an exception.
            var matching = Compound.BeginMatching();
            try
            {
                ResolveChildren(document);
            }
            finally { Compound.EndMatching(matching); }
        }
        finally { ContainerQuery.RestoreUnits(saved); }
    }

    /// <summary><c>true</c> if any container's size changed since it was last resolved; such a change can
    /// toggle a query anywhere, so the cascade must run again.</summary>
    public bool ContainerSizesChanged()
    {
        // Without container rules or units, a size change cannot alter any style.
        if (!_containerRules && !_containerUnits)
            return false;
        // NaN counts as equal only to NaN; otherwise sizes within 0.01 are the same, so 200
        // against 200.005 is unchanged while 200 against 200.02 is a change.
        bool SameSize(float a, float b)
            => float.IsNaN(a) ? float.IsNaN(b) : Math.Abs(a - b) < 0.01f;
        // Each recorded size is compared with the element's current size, which layout may have
        // updated since PushContainer.
        foreach (var (e, w, h) in _containersSeen)
            if (!SameSize(e.ContainerWidth, w) || !SameSize(e.ContainerHeight, h))
                return true;
        return false;
    }

    // ---- container queries, units ------------------------------------------------

    private static bool IsContainer(ComputedStyle s)
        => s.ContainerType is not ContainerType.Normal || s.ContainerNames is not null;

    /// <summary>
    /// Must be paired with PopContainer at the end of the same child's subtree, or later siblings
    /// would see a stale container.
    /// </summary>
    private void PushContainer(Element e)
    {
        _containers.Add(e);
        _containersSeen.Add((e, e.ContainerWidth, e.ContainerHeight));
        SetContainerUnits();
    }

    private void PopContainer()
    {
        _containers.RemoveAt(_containers.Count - 1);
        SetContainerUnits();
    }

    /// <summary><c>cqw</c>/<c>cqh</c> are 1% of the nearest ancestor the engine sizes along that axis.</summary>
    private void SetContainerUnits()
    {
        // The walk runs innermost-out and stops once both axes are found. Any non-Normal type
        // gives the inline axis, but only Size gives the block axis. For an inline-size container
        // 300 wide inside a size container of 400 by 600, cqw is 3 and cqh is 6. An axis with no
        // container stays NaN.
        float inline = float.NaN, block = float.NaN;
        bool gotInline = false, gotBlock = false;
        for (int i = _containers.Count - 1; i >= 0 && !(gotInline && gotBlock); i--)
        {
            var c = _containers[i];
            if (!gotInline && c.Style.ContainerType is not ContainerType.Normal)
            { inline = c.ContainerWidth / 100f; gotInline = true; }
            if (!gotBlock && c.Style.ContainerType is ContainerType.Size)
            { block = c.ContainerHeight / 100f; gotBlock = true; }
        }
        ContainerQuery.SetUnits(inline, block);
    }

    /// <summary>
    /// Every query must match; one failing query fails the whole list.
    /// </summary>
    private bool ContainersMatch(ContainerQuery[] queries, Element e, PseudoElement which)
    {
        foreach (var query in queries)
        {
            Element? found = null;
            // An unnamed query without size features looks at the parent, or at the element a
            // pseudo-element belongs to.
            if (!query.NeedsSize && query.Name is null)
                found = which is not PseudoElement.None ? e : e.Parent;
            else
                for (int i = _containers.Count - 1; i >= 0 && found is null; i--)
                    if (query.Accepts(_containers[i].Style))
                        found = _containers[i];
            // A query fails when no suitable container was found or the container has no style
            // yet.
            if (found?.Style is null || !query.Matches(found, _rootFontSize))
                return false;
        }
        return true;
    }

    /// <summary>
    /// True when no visible, attached, in-flow child is block-level. Children with display:
    /// contents are looked through recursively rather than counted themselves.
    /// </summary>
    private static bool InlineOnly(Element e)
    {
        foreach (var child in e.Children)
            if (child is Element { Style: { } s } box && s.Display is not Display.None && !box.Detached
                && box.FootnoteIndex < 0 && !s.Floated && !s.OutOfFlow
                && (s.Contents ? !InlineOnly(box) : s.IsBlockLevel))
                return false;
        return true;
    }

    /// <summary>
    /// DomChildren holds the original child list saved before contents were spliced; putting it
    /// back and clearing it undoes that splice.
    /// </summary>
    private static void RestoreContents(Element parent)
    {
        var dom = parent.DomChildren;
        if (dom is null)
            return;
        parent.Children.Clear();
        parent.Children.AddRange(dom);
        parent.DomChildren = null;
    }

    private static void Prepare(Element parent)
    {
        // A non-null DomChildren means an earlier pass already rearranged this list.
        bool hasAnonymous = parent.DomChildren is not null;  // prepared on an earlier pass
        for (int i = 0; i < parent.Children.Count && !hasAnonymous; i++)
            hasAnonymous = parent.Children[i] is Element
                { Anonymous: true } or Element { Generated: true };
        if (hasAnonymous)
        {
            UnwrapAnonymous(parent);
            // The scan runs backwards so inserting a text node does not shift entries not yet
            // visited. Each generated first-letter box hands its text back to the following text
            // node, or to a new one, so the letter survives the removal of generated elements
            // below. A box without exactly one text child hands back nothing.
            for (int i = parent.Children.Count - 1; i >= 0; i--)
                if (parent.Children[i] is Element { Generated: true, Name: FirstLetterName } letter)
                {
                    string text = letter.Children.Count == 1 && letter.Children[0] is TextNode t ? t.Text : "";
                    if (i + 1 < parent.Children.Count && parent.Children[i + 1] is TextNode after)
                        after.Text = text + after.Text;
                    else
                        parent.Children.Insert(i + 1, new TextNode(text) { Parent = parent });
                }
            // The saved DOM children are restored before generated elements are removed, so the
            // removal also reaches the restored list.
            RestoreContents(parent);
            parent.Children.RemoveAll(c => c is Element { Generated: true });
        }
        int elements = 0;
        foreach (var child in parent.Children)
            if (child is Element) elements++;
        // ``:nth-of-type`` needs each element's index among the siblings of its name, and their count;
        // keep the last element seen of each name, and skip that for a single child.
        int elementIndex = 0;
        Element? previous = null;
        // Holds the most recent element of each name, whose TypeIndex is the running count for
        // that name. It is left null for zero or one element, where every index and count is 1.
        List<Element>? typeSiblings = elements > 1
            ? new(4) : null;
        foreach (var child in parent.Children)
        {
            child.Parent = parent;
            if (child is not Element el)
                continue;
            // Values derived in a previous pass are cleared here and set again during resolving.
            el.ContentsHref = null;
            el.ElementIndex = ++elementIndex;
            el.ElementSiblingCount = elements;
            el.PreviousElementSibling = previous;
            previous = el;
            el.TypeIndex = 1;
            if (typeSiblings is not null)
            {
                int s = 0;
                while (s < typeSiblings.Count && typeSiblings[s].Name != el.Name)
                    s++;
                if (s == typeSiblings.Count)
                    typeSiblings.Add(el);
                else
                {
                    el.TypeIndex = typeSiblings[s].TypeIndex + 1;
                    typeSiblings[s] = el;
                }
            }
            el.Id = el.GetAttribute("id");
            el.LayoutKey = null;
            // A footnote detached last pass is reattached; MakeFootnote detaches it again if it is
            // still a footnote.
            if (el.FootnoteIndex >= 0)
            {
                el.FootnoteIndex = -1;
                el.Detached = false;
            }
            el.FirstLine = null;
            var class_ = el.GetAttribute("class");
            // The class attribute is split on whitespace with empty entries dropped; a blank
            // attribute leaves Classes unchanged.
            if (!string.IsNullOrWhiteSpace(class_))
                el.Classes = class_.Split(WhitespaceSeparators, StringSplitOptions.RemoveEmptyEntries);
            // The whole subtree is prepared before the next sibling is visited.
            Prepare(el);
        }
        // Type counts need a second loop because they are known only after all siblings are seen.
        // For children p, div, p the TypeIndex values are 1, 1, 2 and both p elements get
        // TypeCount 2.
        foreach (var child in parent.Children)
            if (child is Element el)
            {
                if (typeSiblings is null)
                    el.TypeCount = 1;
                else
                    foreach (var sibling in typeSiblings)
                        if (sibling.Name == el.Name)
                        {
                            el.TypeCount = sibling.TypeIndex;
                            break;
                        }
            }
    }
    private void ResolveChildren(Element parent)
    {
        // Collects the counters this scope pushed, so they can be popped when the scope ends.
        HashSet<string>? countersReset = null;
        bool generate = HasPseudoRules && CanHaveGenerated(parent);
        if (generate)
            Generate(parent, PseudoElement.Before, ref countersReset);
        var children = parent.Children;
        for (int i = 0; i < children.Count; i++)
        {
            if (children[i] is not Element child || child.Generated)
                continue;
            // The child inherits from the parent's style, which was resolved one level up.
            Resolve(child, parent.Style!);
            // A display: none child skips all remaining work: containers, counters, footnotes and
            // its subtree.
            if (child.Style!.Display is Display.None)
                continue;
            bool isContainer = IsContainer(child.Style);
            if (isContainer)
                PushContainer(child);
            // A footnote is detached here; a footnote-call takes its place.
            bool footnote = child.Style.Footnote && _footnoteDepth == 0;
            if (footnote)
                StartFootnote();
            // Counters are applied before MakeFootnote, so a footnote's own footnote increment is
            // already counted when MakeFootnote checks.
            if (_countersUsed)
                ApplyCounters(child.Style, ref countersReset);

            Element? marker = null;
            if (footnote)
            {
                marker = MakeFootnote(parent, i, child);
                // MakeFootnote inserted the call at i, pushing the footnote to i+1; stepping over
                // it makes the next iteration continue with the following sibling.
                i++;  // the call stays where the element was; the body is moved out
            }
            // Counter values the pages asked for, as they stand before the marker and children.
            if (child.Id is not null && Paged.WantedCounters.Count > 0)
                SnapshotCounters(child.Id);

            if (child.Style.Display is Display.ListItem && HasPseudoRules)
                ResolveMarker(child);

            if (footnote)
                _footnoteDepth++;
            ResolveChildren(child);
            if (footnote)
            {
                _footnoteDepth--;
                if (marker is not null)
                {
                    // The marker is placed after the children are resolved, at the start of
                    // whichever element FirstLineHolder returns.
                    var carrier = FirstLineHolder(child);
                    marker.Parent = carrier;
                    carrier.Children.Insert(0, marker);
                }
            }

            // Only these block-like displays get ::first-line and ::first-letter handling.
            if ((_firstLetterRules || _firstLineRules) && child.Style.Display is
                    Display.Block or Display.ListItem or Display.Table
                    or Display.TableCell or Display.TableCaption)
            {
                // ``::first-line`` first, so that ``::first-letter`` applies within it.
                if (_firstLineRules)
                    ResolveFirstLine(child);
                if (_firstLetterRules)
                    GenerateFirstLetter(child);
            }
            if (child.Style.StringSet is not null)
                SetStrings(child);
            var label = child.Style.BookmarkLabel;
            // ``content(text)`` is the value the property defaults to — running the evaluator for it
            // would only join the text nodes it's already reading.
            if (label is not null && !label.Equals("content(text)", StringComparison.OrdinalIgnoreCase))
                child.BookmarkLabel = GeneratedContent.Evaluate(label, child, this);
            // The container stays pushed until all of the child's own work is done, so its
            // generated parts also see its cq units.
            if (isContainer)
                PopContainer();
        }
        if (generate)
            Generate(parent, PseudoElement.After, ref countersReset);
        // Splicing happens only when the parent is not itself display: contents.
        if (_contentsUsed && !parent.Style!.Contents)
            SpliceContents(parent);
        if (parent.Name == "details" && !parent.HasAttribute("open"))
            HideClosedDetails(parent);
        WrapTableParts(parent);
        // Popping each counter reset in this scope restores the outer instance; an outer "c" at
        // [3] reset inside becomes [3, 0] and returns to [3].
        if (countersReset is not null)
            foreach (var name in countersReset)
            {
                var s = _counters[name]; s.RemoveAt(s.Count - 1);
            }
    }

    /// <summary>
    /// Only counters that exist and hold a value are recorded; others are left out of the snapshot.
    /// </summary>
    private void SnapshotCounters(string id)
    {
        var snap = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var cn in Paged.WantedCounters)
            if (_counters.TryGetValue(cn, out var cs) && cs.Count > 0)
                snap[cn] = cs[^1];
        Paged.CounterSnapshots[id] = snap;
    }

    /// <summary>
    /// Each comma-separated item is a name, whitespace, then a value. For "chapter content(text)"
    /// the name is chapter and the value is evaluated from "content(text)". Items with no name, no
    /// value, or a null evaluation are skipped.
    /// </summary>
    private void SetStrings(Element e)
    {
        foreach (var part in CssParser.SplitTopLevel(e.Style!.StringSet, ','))
        {
            var item = part.Trim();
            int split = 0;
            while (split < item.Length && !char.IsWhiteSpace(item[split]))
                split++;
            if (split == 0 || split >= item.Length)
                continue;
            var name = item[..split];
            var value = GeneratedContent.Evaluate(item[split..].Trim(), e, this);
            if (value is null)
                continue;
            // The key is assigned once per element, from the count of assignments so far, and all
            // of the element's assignments share it.
            e.LayoutKey ??= "\u0001s" + Strings.Count.ToString(CultureInfo.InvariantCulture);
            Strings.Add(new StringAssignment(e, name, value, e.LayoutKey));
        }
    }

    private bool HasPseudoRules
        => _author.PseudoElements is not null || UaIndex.Value.PseudoElements is not null;

    /// <summary>Makes sure the <c>footnote</c> counter exists, and resets it when the footnote falls on
    /// a new page and the page rules ask for that.</summary>
    private void StartFootnote()
    {
        // Guarantees the footnote counter exists with at least one value. It is reset only when
        // the page of the footnote about to be added differs from the page last seen.
        _countersUsed = true;
        if (!_counters.TryGetValue("footnote", out var stack))
            _counters["footnote"] = stack = [];
        if (stack.Count == 0)
            stack.Add(0);
        if (Paged.FootnotePageReset is { } reset &&
            Paged.FootnotePageOf?.Invoke(Footnotes.Count) is { } page && page != _footnotePage)
        {
            stack[^1] = reset;
            _footnotePage = page;
        }
    }

    private Element? MakeFootnote(Element parent, int index, Element footnote)
    {
        // A footnote that doesn't increment ``footnote`` itself is counted here.
        var footnoteStyle = footnote.Style!;
        // A footnote whose own counter-increment names footnote was already counted by
        // ApplyCounters, so only the other footnotes are counted here.
        if (footnoteStyle.CounterIncrement is null
            || !Array.Exists(footnoteStyle.CounterIncrement, c => c.Name == "footnote"))
        {
            var s = _counters["footnote"];
            if (s.Count == 0)
                s.Add(0);
            s[^1]++;
        }
        // FootnoteIndex is the footnote's position in Footnotes.
        footnote.FootnoteIndex = Footnotes.Count;
        footnote.Detached = true;
        Footnotes.Add(footnote);
        var call = new Element("::footnote-call") { Generated = true, Parent = parent, FootnoteBody = footnote };
        // Without a ::footnote-call rule, the call takes a plain child style of the footnote.
        call.Style = PseudoStyle(footnote, PseudoElement.FootnoteCall, "::footnote-call")
            ?? footnote.Style!.CreateChild();
        // A hidden call gets no text; otherwise the default content is counter(footnote).
        var mark = call.Style!.Display is Display.None ? null
            : GeneratedContent.Evaluate(call.Style.Content ?? "counter(footnote)", footnote, this);
        if (!string.IsNullOrEmpty(mark))
            call.AppendChild(new TextNode(mark));
        if (call.Style.Display is not Display.None)
            call.Style = Inlined(call.Style);
        // The call is inserted where the footnote stood, before it in Children.
        parent.Children.Insert(index, call);
        // Null is returned when there is no marker rule, when the marker is hidden, or when its
        // text is empty; the caller then inserts nothing.
        var marker = PseudoStyle(footnote, PseudoElement.FootnoteMarker, "::footnote-marker");
        if (marker is null || marker.Display is Display.None)
            return null;
        // With the default content, the third footnote's marker reads "3. ".
        var text = GeneratedContent.Evaluate(marker.Content ?? "counter(footnote) \". \"", footnote, this);
        if (string.IsNullOrEmpty(text))
            return null;
        var box = new Element("::footnote-marker") { Generated = true };
        box.Style = marker.Display is Display.None ? marker : Inlined(marker);
        box.Parent = footnote;
        box.AppendChild(new TextNode(text));
        return box;
    }
}
