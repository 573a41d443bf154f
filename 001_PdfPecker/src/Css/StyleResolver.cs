using PdfPecker.Html;

namespace PdfPecker.Css;

// Computes a ComputedStyle for every element in the DOM.
//
// Declarations are collected into a flat array with a sortable key, so the cascade is
// one sort and an ordered scan rather than a tree of maps and comparers. Small sets get
// an insertion sort over the key array, avoiding allocation per element.
internal sealed partial class StyleResolver
{
    // The anonymous table names identify boxes synthesized by fixup.
    private const string AnonymousTableName = "::table";
    private const string AnonymousRowName = "::table-row";
    private const string AnonymousCellName = "::table-cell";

    // Border color given to the sides of an <hr> that declare none.
    private const uint RuleBase = 0xFFEEEEEEu;

    private bool _contentsUsed;

    // Undoes fixup: every anonymous child is replaced by its own children.
    private static void UnwrapAnonymous(Element parent)
    {
        var children = parent.Children;
        for (var i = 0; i < children.Count; i++)
        {
            if (children[i] is not Element e || !e.Anonymous)
            {
                continue;
            }

            children.RemoveAt(i);
            foreach (var child in e.Children)
            {
                // Children are reparented before the splice, so none still points at the removed
                // wrapper.
                child.Parent = parent;
            }

            children.InsertRange(i, e.Children);
            // Step back so the first spliced-in child is examined next, since it may itself be
            // anonymous. An anonymous element with no children simply disappears, and the same
            // index then holds the next sibling.
            i--;
        }
    }

    // Anonymous table fixup. A run of table parts in a non-table parent gets an anonymous
    // table wrapper; a run of non-rows in a row group gets an anonymous row, a run of
    // non-cells in a row an anonymous cell. Whitespace between parts joins the run.
    private static void WrapTableParts(Element parent)
    {
        var style = parent.Style;
        if (style == null || style.Display == Display.None || style.Contents
            || style.IsFlex || style.IsGrid || parent.Children.Count == 0)
        {
            return;
        }

        switch (style.Display)
        {
            case Display.Table:
                // Loose content rounds up into an anonymous row.
                WrapRuns(parent, c => !IsTableChild(c.Style.Display)
                    && (c.Style.Display == Display.Table || !HasRows(c)),
                    Display.TableRow, AnonymousRowName);
                break;
            case Display.TableRowGroup:
            case Display.TableHeaderGroup:
            case Display.TableFooterGroup:
                WrapRuns(parent, c => c.Style.Display != Display.TableRow,
                    Display.TableRow, AnonymousRowName);
                break;
            case Display.TableRow:
                WrapRuns(parent, c => c.Style.Display != Display.TableCell,
                    Display.TableCell, AnonymousCellName);
                break;
            case Display.TableColumn or Display.TableColumnGroup:
                // Columns get no anonymous boxes.
                break;
            default:
                // Inside an inline parent the anonymous table is an inline table.
                if (HasTablePart(parent))
                {
                    WrapRuns(parent, c => IsTablePart(c.Style.Display), Display.Table, AnonymousTableName,
                        inline: style.Display == Display.Inline,
                        // Loose text breaks the run instead of joining the anonymous table.
                        elementsOnly: true);
                }
                break;
        }
    }

    // A closed <details> shows only its <summary>: everything else goes into an
    // anonymous box with display:none.
    private static void HideClosedDetails(Element details)
        => WrapRuns(details, c => c != details.Children.OfType<Element>()
            .FirstOrDefault(e => e.Name == "summary"),
            Display.None, "::details-content");

    private static bool IsTableChild(Display d)
        => d is Display.TableRow or Display.TableRowGroup or Display.TableHeaderGroup
            or Display.TableFooterGroup or Display.TableCaption or Display.TableColumn or Display.TableColumnGroup;

    private static bool IsTablePart(Display d)
        => d is Display.TableRow or Display.TableRowGroup or Display.TableHeaderGroup
            or Display.TableFooterGroup or Display.TableCell;

    private static bool HasTablePart(Element parent)
        => parent.Children.Any(c => c is Element e && e.Style != null && IsTablePart(e.Style.Display));

    /// <summary>
    /// Looks through ordinary descendants for a row or row group. It does not descend into tables,
    /// cells, captions, columns or display:none elements.
    /// </summary>
    private static bool HasRows(Element e)
    {
        foreach (var child in e.Children)
        {
            if (child is Element c && c.Style != null)
            {
                switch (c.Style.Display)
                {
                    case Display.Table or Display.TableCell or Display.TableCaption
                        or Display.TableColumn or Display.TableColumnGroup or Display.None:
                        break;
                    case Display.TableRow or Display.TableRowGroup
                        or Display.TableHeaderGroup or Display.TableFooterGroup:
                        return true;
                    default:
                        if (HasRows(c))
                        {
                            return true;
                        }
                        break;
                }
            }
        }
        return false;
    }

    // Wrap maximal runs of qualifying children in an anonymous element with the given
    // display. Whitespace-only text between qualifying elements joins the run; whitespace
    // at the edges is not wrapped.
    private static void WrapRuns(Element parent, Func<Element, bool> needsBox, Display display, string name,
        bool inline = false, bool elementsOnly = false)
    {
        // Kind 2 belongs in the box, 1 is neutral and 0 ends a run. Neutral means whitespace,
        // other non-element nodes and display:none elements. Neutral nodes between two qualifying
        // ones fall inside runStart..runEnd and are wrapped. Trailing neutral nodes are left out,
        // because runEnd only moves on kind 2.
        int Kind(Node n)
        {
            if (n is TextNode t)
            {
                if (!string.IsNullOrWhiteSpace(t.Text))
                {
                    return elementsOnly ? 0 : 2;
                }
                return 1;
            }
            if (n is not Element e || e.Style == null || e.Style.Display == Display.None)
            {
                return 1;
            }
            // Detached, footnote and out-of-flow elements always break a run, whatever needsBox
            // says.
            return e.Detached || e.FootnoteIndex >= 0 || e.Style.OutOfFlow || !needsBox(e) ? 0 : 2;
        }

        var children = parent.Children;
        int runStart = -1, runEnd = -1;
        // The loop runs one step past the end, and that step counts as kind 0, so a run that
        // reaches the last child is still wrapped.
        for (var i = 0; i <= children.Count; i++)
        {
            var kind = i == children.Count ? 0 : Kind(children[i]);
            if (kind == 2)
            {
                if (runStart < 0)
                {
                    runStart = i;
                }
                runEnd = i;
            }
            else if (kind == 0 && runStart >= 0)
            {
                var wrapped = Wrap(parent, runStart, runEnd, display, name, inline);
                // After the loop's i++, scanning resumes at the child right after the wrapper.
                i = runStart; // The wrapper takes the run's place.
                runStart = runEnd = -1;
                // The wrapper's own children may need the missing parts inside it:
                // a run wrapped in an anonymous table needs its rows, and so on down.
                WrapTableParts(wrapped);
            }
        }
    }

    private static Element Wrap(Element parent, int start, int end, Display display, string name, bool inline)
    {
        // The wrapper's style is a child of the parent's style, so it inherits from the parent.
        var style = parent.Style.CreateChild();
        style.Display = display;
        style.InlineTable = inline;
        var wrapper = new Element(name) { Anonymous = true, Style = style, Parent = parent };

        for (var i = start; i <= end; i++)
        {
            var child = parent.Children[i];
            // Text spliced in from a contents box keeps the parent it had.
            if (child is not TextNode || child.Parent?.Style is not { Contents: true })
            {
                child.Parent = wrapper;
            }
            wrapper.Children.Add(child);
        }
        // The run is removed only after the copy loop has read it by index, so those indices stay
        // valid while copying.
        parent.Children.RemoveRange(start, end - start + 1);
        parent.Children.Insert(start, wrapper);
        return wrapper;
    }

    public CancellationToken Cancellation { get; init; }
    private int _resolved;

    private void Resolve(Element e, ComputedStyle parent)
    {
        // The token is checked once per 256 resolved elements, not on every element.
        if (++_resolved % 256 == 0)
        {
            Cancellation.ThrowIfCancellationRequested();
        }

        // The declaration arrays are shared by all elements, so the count restarts for each one.
        _count = 0;
        if (_registeredEach.Count > 0 || _registeredRoot.Count > 0)
        {
            PushRegistered(e);
        }
        // UA origin first, then author sheets and inline styles. Presentational hints sit
        // below author rules but win over the UA defaults they are equivalent to.
        Collect(UaIndex.Value, e, TierUa, TierUaImportant);
        AddHints(e);
        // Everything pushed before this point is UA, registered or hint. Author and inline
        // declarations follow it.
        var authorCount = _count;
        Collect(_author, e, TierAuthor, TierAuthorImportant);
        // A pdf-field-value element with a placeholder attribute takes ::placeholder rules,
        // matched against its parent.
        if (e.Name == "pdf-field-value" && e.Parent != null && e.HasAttribute("placeholder"))
        {
            var uaPh = UaIndex.Value.PseudoElements;
            if (uaPh != null)
            {
                Collect(uaPh, e.Parent, TierUa, TierUaImportant, PseudoElement.Placeholder);
            }
            var authorPh = _author.PseudoElements;
            if (authorPh != null)
            {
                Collect(authorPh, e.Parent, TierAuthor, TierAuthorImportant, PseudoElement.Placeholder);
            }
        }
        var inline = e.GetAttribute("style");
        if (!string.IsNullOrEmpty(inline))
        {
            // Inline styles repeat across elements, so parse each once.
            if (!_inlineCache.TryGetValue(inline, out var cached))
            {
                cached = SharedDeclarations.Get(inline);
                _inlineCache[inline] = cached;
                // The flag is only checked on a cache miss. Once set it stays set, so later hits
                // on the same string need no check.
                if (!_containerUnits && ContainerQuery.HasContainerUnit(inline))
                {
                    _containerUnits = true;
                }
            }
            for (var i = 0; i < cached.Length; i++)
            {
                // Inline declarations share specificity and rule order 0, so their index alone
                // orders them within a tier.
                Push(cached[i].Important ? TierInlineImportant : TierInline, 0, 0, i, cached[i]);
            }
        }
        StyledControlFallback(e, authorCount);
        SortDeclarations();
        e.Style = Compute(e.Name, parent);
        if (e.Style.Contents)
        {
            e.Style = ContentsStyle(e.Name, e.Style, parent);
        }
        if (e.AltText is not null && e.Style.Display == Display.Inline)
        {
            e.Style = AltTextBox(e.Style);
        }
        if (e.Style.CounterReset != null || e.Style.CounterSet != null || e.Style.CounterIncrement != null)
        {
            _countersUsed = true;
        }
    }

    // An inline element with alt text is laid out as an inline-block box whose width and
    // height go back to auto, so the box fits its alt text.
    private static ComputedStyle AltTextBox(ComputedStyle s)
    {
        var t = s.Clone();
        t.Display = Display.InlineBlock;
        t.Width = t.Height = Length.Auto;
        t.WidthKeyword = SizeKeyword.None;
        return t;
    }

    private void PushRegistered(Element e)
    {
        for (var i = 0; i < _registeredEach.Count; i++)
        {
            Push(TierUa, 0, 0, i, _registeredEach[i]);
        }
        // Root-only values go to the html element or any direct child of the document node. Their
        // indices follow the per-element ones.
        if (e.Name == "html" || e.Parent is { Name: "#document" })
        {
            for (var i = 0; i < _registeredRoot.Count; i++)
            {
                Push(TierUa, 0, 0, _registeredEach.Count + i, _registeredRoot[i]);
            }
        }
    }

    // The font-family the cascade actually picked (after var() substitution), or the
    // inherited one; the stretch adjustment asks whether it resolves to monospace.
    private string WinningFontFamily(ComputedStyle s, ComputedStyle parent, (int Index, AllKeyword Kind) allDecl)
    {
        // Declarations are sorted ascending, so scanning from the end meets the winner first.
        for (var d = _count - 1; d >= 0; d--)
        {
            if (_decls[d].Property == "font-family" && !ResetByAll(d, allDecl))
            {
                var value = Substituted(_decls[d].Value, s);
                // Invalid at computed-value time: the style's own family stands.
                if (value == null)
                {
                    break;
                }
                // inherit and unset both take the parent's family, because font-family inherits.
                var resolved = value.Trim().ToLowerInvariant() switch
                {
                    "inherit" or "unset" => parent.FontFamilyName,
                    "initial" => InitialStyle.FontFamilyName,
                    _ => value,
                };
                return resolved;
            }
        }

        return s.FontFamilyName;
    }

    // Custom properties first, so var() resolves against the element's own. font-size
    // next, because em-based lengths in the remaining declarations resolve against it.
    private ComputedStyle Compute(string name, ComputedStyle parent)
    {
        // Non-container-unit computed styles are a pure function of the inherited values
        // and the cascade's declarations, so identical elements hit the cache.
        var hasContainerUnits = _containerUnits && UsesContainerUnits();
        var cacheable = !hasContainerUnits;
        if (cacheable)
        {
            _probe.Set(parent, _decls, _count);
        }
        // A cache hit applies no declarations, so the root font size and html style are recorded
        // here just as a fresh computation records them.
        if (cacheable && _styleCache.TryGetValue(_probe, out var cachedStyle))
        {
            if (name == "html")
            {
                _rootFontSize = cachedStyle.FontSize;
                _htmlStyle = cachedStyle;
            }
            // _count still counts the cascade winners, which consumers (the ::marker
            // probe) read as the element's declarations; only the backing storage goes.
            Array.Clear(_decls, 0, _count);
            return cachedStyle;
        }

        var allDecl = FindAll();
        var style = StartingStyle(parent, allDecl.Keyword);

        // Build the variable map once, then pin font-size (em-based lengths in the rest
        // resolve against it).
        _custom.Clear();
        for (var i = 0; i < _count; i++)
        {
            if (_decls[i].Property.StartsWith("--", StringComparison.Ordinal))
            {
                _custom.Add(new(_decls[i].Property, _decls[i].Value));
            }
        }
        if (_custom.Count > 0)
        {
            style.CustomProperties = CssVariables.Compute(parent.CustomProperties, _custom);
        }

        // direction and writing-mode go before font-size; only the winning declaration
        // is looked at.
        for (var d = _count - 1; d >= 0; d--)
        {
            if (_decls[d].Property == "direction")
            {
                if (Substituted(_decls[d].Value, style) is { } directionValue)
                {
                    Apply(style, parent, "direction", directionValue);
                }
                // Only the winning declaration is tried. If its substitution fails, no lower
                // declaration is used and direction stays as the starting style had it.
                break;
            }
        }
        for (var d = _count - 1; d >= 0; d--)
        {
            var property = _decls[d].Property;
            if ((property == "writing-mode" || property == "-webkit-writing-mode") && !ResetByAll(d, allDecl))
            {
                if (Substituted(_decls[d].Value, style) is { } writingModeValue)
                {
                    Apply(style, parent, "writing-mode", writingModeValue);
                }
                break;
            }
        }

        for (var i = _count - 1; i >= 0; i--)
        {
            if (_decls[i].Property == "font-size" && !ResetByAll(i, allDecl))
            {
                if (Substituted(_decls[i].Value, style) is { } fontSizeValue)
                {
                    if (CssUnits.HasMetricUnit(fontSizeValue))
                    {
                        // A metric unit in font-size resolves against the parent, because the
                        // element's own size is what is being computed.
                        fontSizeValue = RewriteMetricUnits(fontSizeValue, parent, parent);
                    }
                    ApplyFontSize(style, parent, fontSizeValue);
                }
                break;
            }
        }

        // The monospace adjustment needs the family the cascade picked.
        var familyName = WinningFontFamily(style, parent, allDecl);
        AdjustForMonospace(style, parent, familyName);
        if (name == "html")
        {
            _rootFontSize = style.FontSize;
        }

        // color second: currentColor values in the remaining declarations resolve against
        // it.
        for (var i = 0; i < _count; i++)
        {
            // Every color declaration is applied in ascending order, so the last one, the cascade
            // winner, stands.
            if (_decls[i].Property == "color" && !ResetByAll(i, allDecl) && Substituted(_decls[i].Value, style) is { } colorValue)
            {
                Apply(style, parent, "color", colorValue);
            }
        }

        // em-based lengths in any other declaration resolve against font-size, which must
        // be final first. Only the few that actually need it pay the second pass.
        var metric = HasMetricUnit();
        if (metric)
        {
            ApplyFontPropertiesFirst(style, parent, allDecl);
        }

        for (var i = 0; i < _count; i++)
        {
            var decl = _decls[i];
            if (!UsedViewportHeight && decl.HasViewportHeightUnit)
            {
                UsedViewportHeight = true;
            }
            // These were applied above or are not applied as properties. Skipping them keeps a
            // lower declaration from overwriting the winner already set.
            if (decl.Property == "font-size" || decl.Property == "color" || decl.Property == "all" || decl.Property.StartsWith("--", StringComparison.Ordinal) || ResetByAll(i, allDecl)
                || (metric && _applied[i]) // already applied in the pre-pass
                )
            {
                continue;
            }

            if (!decl.HasVar)
            {
                Apply(style, parent, decl.Property, decl.MetricUnits ? RewriteMetricUnits(decl.Value, style, decl.Property == "line-height" ? parent : style) : decl.Value);
                continue;
            }

            // Substitution uses the element's own custom properties, computed before this loop.
            var substituted = CssVariables.Substitute(decl.Value, style.CustomProperties);
            if (substituted == null)
            {
                continue; // Invalid at computed-value time.
            }

            // The substituted value can be a shorthand or contain several longhands
            // (vertical-align: middle var(--a) var(--b)).
            _expanded.Clear();
            CssParser.Expand(decl.Property, substituted, decl.Important, _expanded);
            foreach (var d in _expanded)
            {
                // A font-size produced by expansion resolves its metric units against the parent,
                // like a standalone font-size declaration.
                var value = CssUnits.HasMetricUnit(d.Value)
                    ? RewriteMetricUnits(d.Value, d.Property == "font-size" ? parent : style, d.Property is "font-size" or "line-height" ? parent : style)
                    : d.Value;
                if (d.Property == "font-size")
                {
                    ApplyFontSize(style, parent, value);
                }
                else
                {
                    Apply(style, parent, d.Property, value);
                }
            }
        }
        if (metric)
        {
            Array.Clear(_applied, 0, _count);
        }

        if (_decorationLineSet)
        {
            _decorationLineSet = false;
            // A decoration line with no color of its own takes the element's color as computed
            // here.
            if (style.DecorationColor == null && style.TextDecoration != TextDecoration.None)
            {
                style.DecorationColor = style.Color;
            }
        }

        if (style.Translate != null || style.Rotate != null || style.Scale != null)
        {
            // Translate, rotate and scale come before transform in the composed list. The result
            // replaces Transform.
            var chained = new List<TransformFn>();
            if (style.Translate != null)
            {
                chained.AddRange(style.Translate);
            }

            if (style.Rotate != null)
            {
                chained.AddRange(style.Rotate);
            }

            if (style.Scale != null)
            {
                chained.AddRange(style.Scale);
            }

            if (style.Transform != null)
            {
                chained.AddRange(style.Transform);
            }

            style.Transform = chained.ToArray();
        }

        // CSS2.1 9.7: a floated or positioned box blockifies.
        if (style.Floated || style.OutOfFlow)
        {
            if (style.Display == Display.Inline || style.Display == Display.InlineBlock)
            {
                style.Display = Display.Block;
            }
            else if (style.Display == Display.InlineFlex)
            {
                style.Display = Display.Flex;
            }
            else if (style.Display == Display.InlineGrid)
            {
                style.Display = Display.Grid;
            }

            style.InlineTable = false;
            // An out-of-flow box cannot also float, so its float is cleared.
            if (style.OutOfFlow)
            {
                style.Floated = false;
                style.Float = FloatSide.None;
            }
        }
        if (style.Footnote)
        {
            // A footnote that is out of flow or not displayed stops being a footnote.
            if (style.OutOfFlow || style.Display == Display.None)
            {
                style.Footnote = false;
            }
            else if (style.FootnoteDisplay == FootnoteDisplay.Inline)
            {
                style.Display = Display.Inline;
            }
            else if (style.Display == Display.Inline)
            {
                style.Display = Display.Block;
            }
            else if (style.Display == Display.InlineBlock)
            {
                style.Display = Display.Block;
            }
            else if (style.Display == Display.InlineFlex)
            {
                style.Display = Display.Flex;
            }
            else if (style.Display == Display.InlineGrid)
            {
                style.Display = Display.Grid;
            }
        }
        if (style.LegacyBox || parent.LegacyBox)
        {
            FinishLegacyBox(style, parent);
        }

        // A table takes no block alignment; its text-align goes back to start.
        if (style.Display == Display.Table && style.BlockAlign != null)
        {
            style.TextAlign = TextAlign.Start;
            style.BlockAlign = null;
        }

        // An <hr> side without a border color of its own gets the rule color.
        if (name == "hr")
        {
            // A side gets the rule color only when it has no color and its border style is none or
            // hidden.
            if (style.BorderTopColor == null && style.BorderTopStyle is BorderStyle.None or BorderStyle.Hidden)
            {
                style.BorderTopColor = RuleBase;
            }

            if (style.BorderRightColor == null && style.BorderRightStyle is BorderStyle.None or BorderStyle.Hidden)
            {
                style.BorderRightColor = RuleBase;
            }

            if (style.BorderBottomColor == null && style.BorderBottomStyle is BorderStyle.None or BorderStyle.Hidden)
            {
                style.BorderBottomColor = RuleBase;
            }

            if (style.BorderLeftColor == null && style.BorderLeftStyle is BorderStyle.None or BorderStyle.Hidden)
            {
                style.BorderLeftColor = RuleBase;
            }
        }

        // Replaced-element width attributes survive author styles unless the cascade
        // declared a width itself. A width-stretched flex or grid item keeps its stretch,
        // as in layout.
        if (!style.ControlWidth.IsAuto && style.Width.IsAuto
            && style.WidthKeyword == SizeKeyword.None && !StretchedAcross(style, parent))
        {
            style.Width = style.ControlWidth;
        }

        // An inline box's opacity is folded into the fade its inline content inherits.
        var inlineContents = style.Display == Display.Inline && (!parent.IsFlex || parent.LegacyBox) && !parent.IsGrid;
        // Example: opacity 0.5 under an inline parent whose fade is 0.8 gives 0.4. Under any other
        // parent it gives 0.5, and a non-inline box resets to 1.
        style.InlineFade = inlineContents ? style.Opacity * (parent.Display == Display.Inline ? parent.InlineFade : 1f) : 1f;
        style.InvalidateFont();
        if (name == "html")
        {
            _htmlStyle = style;
        }
        if (cacheable)
        {
            _styleCache[_probe.Freeze()] = style;
        }
        // Clears only the used slots so the Declaration references are released. _count itself is
        // reset by the next Resolve.
        Array.Clear(_decls, 0, _count);
        return style;
    }

    // A stretched flex or grid item keeps no width attribute. Auto margins disable
    // stretch: the attribute applies and the margins center within it (CSS2.1 10.3.3).
    private static bool StretchedAcross(ComputedStyle s, ComputedStyle parent)
    {
        // Out-of-flow items and items with an auto left or right margin never stretch.
        if (s.OutOfFlow || s.MarginLeft.IsAuto || s.MarginRight.IsAuto)
        {
            return false;
        }

        // In a column flex container the cross axis is horizontal, so align-self decides width
        // stretch. In a grid, justify-self decides, and an auto value there counts as stretch.
        if (parent.IsFlex && !parent.IsRow)
        {
            var align = s.AlignSelf == BoxAlign.Auto ? parent.AlignItems : s.AlignSelf;
            return align is BoxAlign.Normal or BoxAlign.Stretch;
        }

        if (parent.IsGrid)
        {
            var justify = s.JustifySelf == BoxAlign.Auto ? parent.JustifyItems : s.JustifySelf;
            return justify is BoxAlign.Normal or BoxAlign.Stretch or BoxAlign.Auto;
        }

        return false;
    }

    // Only called when the document used a container unit; most documents never pay this.
    private bool UsesContainerUnits()
    {
        for (var i = 0; i < _count; i++)
        {
            // Any var() declaration counts, since a substituted value may bring in a container
            // unit. A style with one is never cached.
            if (ContainerQuery.HasContainerUnit(_decls[i].Value) || _decls[i].HasVar)
            {
                return true;
            }
        }
        return false;
    }

    // Null when var() substitution fails.
    private static string? Substituted(String value, ComputedStyle s)
        => CssParser.HasVar(value)
            ? CssVariables.Substitute(value, s.CustomProperties)
            : value;

    private void Collect(RuleIndex index, Element e, long tier, long importantTier, PseudoElement which = PseudoElement.None)
    {
        if (e.Id != null && index.ById.TryGetValue(e.Id, out var byId))
        {
            Match(byId, e, tier, importantTier, which);
        }
        foreach (var className in e.Classes)
        {
            if (index.ByClass.TryGetValue(className, out var byClass))
            {
                Match(byClass, e, tier, importantTier, which);
            }
        }
        if (index.ByTag.TryGetValue(e.Name, out var byTag))
        {
            Match(byTag, e, tier, importantTier, which);
        }
        if (index.Universal.Count > 0)
        {
            Match(index.Universal, e, tier, importantTier, which);
        }
    }

    private void Match(List<StyleRule> rules, Element e, long tier, long importantTier, PseudoElement which)
    {
        foreach (var rule in rules)
        {
            if (rule.Selector.PseudoElement != which)
            {
                continue;
            }
            if (rule.Containers != null && !ContainersMatch(rule.Containers, e, which))
            {
                continue;
            }
            if (!rule.Selector.Matches(e))
            {
                continue;
            }

            var declarations = rule.Declarations;
            // Important declarations reverse the layer order.
            var layer = rule.Layer != null ? rule.Layer.Rank : UnlayeredRank;
            // For important declarations the layer field is inverted. Unlayered rules get 0 and a
            // layer of rank 3 gets 248, so a lower rank sorts higher. Every layered important
            // declaration beats an unlayered important one.
            var importantLayer = rule.Layer != null ? UnlayeredRank - rule.Layer.Rank : 0;
            for (var i = 0; i < declarations.Length; i++)
            {
                var important = declarations[i].Important;
                Push(important ? importantTier : tier, rule.Selector.Specificity, rule.Order, i, declarations[i],
                    important ? importantLayer : layer);
            }
        }
    }

    // Declarations usually arrive in cascade order; sort only from the first one that
    // does not.
    private void SortDeclarations()
    {
        for (var i = 1; i < _count; i++)
        {
            // Everything before i is already ascending, so the small sort can start at i. An equal
            // pair also counts as out of order.
            if (_keys[i - 1] >= _keys[i])
            {
                if (_count <= SmallSortLimit)
                {
                    SmallSort(_keys, _decls, i, _count);
                    return;
                }
                Array.Sort(_keys, _decls, 0, _count);
                return;
            }
        }
    }

    /// <summary>
    /// Two and three entries are sorted by a fixed compare-swap network that ignores from. Larger
    /// sets are insertion-sorted starting at from, which relies on entries before from already
    /// being ascending.
    /// </summary>
    private static void SmallSort(long[] keys, Declaration[] decls, int from, int count)
    {
        if (count == 2)
        {
            SwapIfGreater(keys, decls, 0, 1);
            return;
        }
        if (count == 3)
        {
            SwapIfGreater(keys, decls, 0, 1);
            SwapIfGreater(keys, decls, 0, 2);
            SwapIfGreater(keys, decls, 1, 2);
            return;
        }
        for (var i = from; i < count; i++)
        {
            var key = keys[i];
            var decl = decls[i];
            var j = i - 1;
            // A strict comparison keeps equal keys in arrival order.
            for (; j >= 0 && key < keys[j]; j--)
            {
                keys[j + 1] = keys[j];
                decls[j + 1] = decls[j];
            }
            keys[j + 1] = key;
            decls[j + 1] = decl;
        }
    }

    private static void SwapIfGreater(long[] keys, Declaration[] decls, int i, int j)
    {
        if (keys[i] <= keys[j])
        {
            return;
        }
        (keys[i], keys[j]) = (keys[j], keys[i]);
        (decls[i], decls[j]) = (decls[j], decls[i]);
    }

    // The sort key packs tier, layer, specificity, rule order and declaration index, in
    // that order of weight.
    private void Push(long tier, int specificity, int order, int declIndex, Declaration d, int layer = 0)
    {
        // Standards mode ignores unitless lengths outside the UA sheet.
        if (StandardsMode && tier >= TierAuthor && d.HasUnitlessLength)
        {
            return;
        }
        if (_count == _keys.Length)
        {
            Array.Resize(ref _keys, _count * 2);
            Array.Resize(ref _decls, _count * 2);
        }
        // Fields from the top: tier in bits 60–63, layer in 52–59, specificity in 32–51, rule
        // order in 12–31 and declaration index in 0–11. Clamping keeps a large specificity, order
        // or index from spilling into the field above it; values past the cap tie instead. The
        // tier must stay at most 7 so the key never turns negative, and the layer at most 255. For
        // example, an author declaration (tier 2) in an unlayered rule (251) with specificity
        // 0x10, rule order 5 and index 3 gives 0x2FB0_0010_0000_5003.
        var key = tier << 60
            | (long)layer << 52
            | (long)Math.Min(specificity, 0xFFFFF) << 32
            | (long)Math.Min(order, 0xFFFFF) << 12
            | (long)Math.Min(declIndex, 0xFFF);
        _keys[_count] = key;
        _decls[_count++] = d;
    }

    // Cascade tiers, lowest precedence first: UA, hints, author, inline, then the
    // important ones, where important UA declarations win over all.
    private const long TierHint = 1;
    private const long TierAuthor = 2;
    private const long TierInline = 3;
    private const long TierAuthorImportant = 4;
    private const long TierInlineImportant = 5;
    private const long TierUaImportant = 6;
    private const long TierUa = 0;
    // Layer rank of unlayered rules, above every cascade layer.
    private const int UnlayeredRank = 251;

    private bool _decorationLineSet;
    private readonly bool _containerRules;

    private readonly RuleIndex _author;
    private bool _containerUnits;
    private readonly float _vw, _vh;
    private int _footnoteDepth;
    private int? _footnotePage;

    private Dictionary<string, Element>? _byId;

    // Number of declarations collected for the current element.
    private int _count;

    private readonly bool _hasCustomProperties;

    private const string LangProperty = "-pdfpecker-lang";
    private const string ControlWidthProperty = "-pdfpecker-control-width";
    internal const string ScaleToFitProperty = "-pdfpecker-scale-to-fit";

    private ComputedStyle _rootStyle, _initialStyle;

    private const int MaxMaskLayers = 16, MaxQuoteStrings = 64;
    private const int MaxInitialLetterSteps = 4;
    private const int MaxBookmarkLevel = 1000;

    private const string FirstLetterName = "::first-letter";
    private readonly bool _firstLetterRules, _firstLineRules;
    private const int SmallSortLimit = 16;
    private const float InitialLetterStep = 0.75f;
    private const float MaxInitialLetterLines = 1000f;

    private bool _countersUsed;
    internal int QuoteDepth;

    private ComputedStyle _htmlStyle;

    // display:contents. The root keeps a block box; elements that cannot be contents
    // boxes generate no box at all.
    private ComputedStyle ContentsStyle(string name, ComputedStyle s, ComputedStyle parent)
    {
        _contentsUsed = true;
        // The root becomes a plain block. Elements that cannot be contents boxes become
        // display:none, and both keep their other computed values.
        if (name == "html" || NoContentsBox(name))
        {
            var t = s.Clone();
            t.Contents = false;
            t.Display = name == "html" ? Display.Block : Display.None;
            return t;
        }

        // The contents style inherits from s, so its children see s's inherited values. Counters,
        // string-set and the parent references are copied from s, while the fade and decoration
        // come from the parent.
        var contents = s.CreateChild();
        contents.Contents = true;
        contents.ParentFontSize = s.ParentFontSize;
        contents.ParentBaselineShift = s.ParentBaselineShift;
        contents.ParentStyle = s.ParentStyle;
        contents.CounterReset = s.CounterReset;
        contents.CounterSet = s.CounterSet;
        contents.CounterIncrement = s.CounterIncrement;
        contents.StringSet = s.StringSet;
        contents.InlineFade = parent.Display == Display.Inline ? parent.InlineFade : 1f;
        contents.TextDecoration = parent.TextDecoration;
        contents.DecorationColor = parent.DecorationColor;
        contents.DecorationStyle = parent.DecorationStyle;
        contents.DecorationThickness = parent.DecorationThickness;
        contents.UnderlineOffset = parent.UnderlineOffset;
        return contents;
    }

    private static bool NoContentsBox(string name)
        => name is "img" or "svg" or "wbr" or "math" or "video" or "audio" or "embed" or "frame"
            or "input" or "meter" or "canvas" or "iframe" or "object" or "select" or "frameset"
            or "textarea" or "progress" or "br";

    // Replaces display:contents children by their own children in the box tree; the
    // original children are kept as the DOM children.
    private static void SpliceContents(Element parent)
    {
        var children = parent.Children;
        List<Node>? boxes = null;
        for (var i = 0; i < children.Count; i++)
        {
            if (children[i] is Element e && e.Style is { Contents: true } && !KeepsInline(e, parent.Style))
            {
                // The box list is built only at the first contents child. Until then the children
                // list is not touched.
                if (boxes == null)
                {
                    boxes = new List<Node>(children.Count + e.Children.Count);
                    for (var j = 0; j < i; j++)
                    {
                        boxes.Add(children[j]);
                    }
                }
                Flatten(e, parent, null, boxes);
            }
            else
            {
                boxes?.Add(children[i]);
            }
        }
        if (boxes == null)
        {
            return;
        }

        // A copy of the original children is kept as the DOM children before the box list replaces
        // them.
        parent.DomChildren = new List<Node>(children);
        children.Clear();
        children.AddRange(boxes);
    }

    // Spliced children carry the href of the innermost contents link around them.
    private static void Flatten(Element e, Element parent, string? href, List<Node> boxes)
    {
        if (e.Name == "a")
        {
            var link = e.GetAttribute("href");
            // A missing or empty href leaves the outer link's href in force.
            if (!string.IsNullOrEmpty(link))
            {
                href = link;
            }
        }
        foreach (var child in e.Children)
        {
            if (child is Element c)
            {
                // A nested contents element is flattened into the same parent and carries the
                // current href down.
                if (c.Style is { Contents: true } && !KeepsInline(c, parent.Style))
                {
                    Flatten(c, parent, href, boxes);
                    continue;
                }
                c.Parent = parent;
                c.ContentsHref = href;
            }
            boxes.Add(child);
        }
    }

    private static bool KeepsInline(Element e, ComputedStyle parent)
    {
        var flow = !parent.IsFlex && !parent.IsGrid
            && parent.Display is not (Display.Table or Display.TableRow or Display.TableRowGroup
                or Display.TableHeaderGroup or Display.TableFooterGroup
                or Display.TableColumn or Display.TableColumnGroup);
        // In normal flow an inline-only contents element is not spliced. Inside flex, grid or
        // table parents every contents child is.
        return flow && InlineOnly(e);
    }
}
