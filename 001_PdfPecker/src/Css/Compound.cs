using PdfPecker.Html;

namespace PdfPecker.Css;

/// <summary>
/// One compound selector — everything that applies to a SINGLE element, for example
/// <c>#nav.primary[aria-expanded=true]:not(.light)</c>. Null component = "no constraint".
/// </summary>
internal sealed class Compound
{
    public string? Tag;                       // tag name; null = any
    public string? Id;
    public string[]? Classes;                 // all must be present
    public AttrCondition[]? Attrs;
    public PseudoCondition[]? Pseudos;

    /// <summary>How this compound relates to its neighbour in the selector.</summary>
    public Combinator Combinator;

    /// <summary>Anchor element of the <c>:has()</c> currently being evaluated on this thread.</summary>
    [ThreadStatic] private static Element? _hasAnchor;

    /// <summary>
    /// Result memo for relational pseudos (<c>:has()</c>, <c>:is()</c>/<c>:where()</c>/<c>:not()</c>
    /// and nth-of lists), keyed by (pseudo, element). Active only between
    /// <see cref="BeginMatching"/> and <see cref="EndMatching"/>.
    /// </summary>
    [ThreadStatic] private static Dictionary<(PseudoCondition, Element), bool>? _memo;

    public bool Matches(Element e)
    {
        // Tag and Id are compared ordinally and case-sensitively, so the names must already share
        // the case stored on the element.
        if (Tag != null && Tag != e.Name) return false;
        if (Id != null && Id != e.Id) return false;
        if (Classes != null)
        {
            var have = e.Classes;
            foreach (var c in Classes)
                if (Array.IndexOf(have, c) < 0) return false;
        }
        if (Attrs != null)
            foreach (var a in Attrs)
                if (!MatchAttr(e, a)) return false;
        if (Pseudos != null)
            foreach (var p in Pseudos)
                if (!MatchPseudo(e, p)) return false;
        return true;
    }

    private static bool MatchAttr(Element e, AttrCondition a)
    {
        var v = e.GetAttribute(a.Name);
        // A missing attribute fails every operator, including negative-looking ones, so [x] style
        // tests need the attribute present.
        if (v == null) return false;

        // Case-insensitive attribute matching: the conditions carry the flag.
        if (a.IgnoreCase && a.Op != AttrOp.Exists) return MatchAttrIgnoreCase(v, a);

        switch (a.Op)
        {
            case AttrOp.Exists: return true;
            case AttrOp.Equals: return v == a.Value;
            // An empty value for ^=, $= and *= never matches, even though every string starts
            // with, ends with or contains the empty string.
            case AttrOp.Prefix: return a.Value.Length > 0 && v.StartsWith(a.Value, StringComparison.Ordinal);
            case AttrOp.Suffix: return a.Value.Length > 0 && v.EndsWith(a.Value, StringComparison.Ordinal);
            case AttrOp.Substring: return a.Value.Length > 0 && v.Contains(a.Value);
            case AttrOp.DashMatch: return v == a.Value || v.StartsWith(a.Value + "-", StringComparison.Ordinal);
            case AttrOp.Includes:
                // Splitting on spaces only, with empty entries removed, means runs of spaces do
                // not produce empty words, and an empty a.Value can never match.
                foreach (var w in v.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (w == a.Value) return true;
                return false;
            default: return false;
        }
    }

    private static bool MatchAttrIgnoreCase(string v, AttrCondition a)
    {
        switch (a.Op)
        {
            case AttrOp.Equals: return string.Equals(v, a.Value, StringComparison.OrdinalIgnoreCase);
            case AttrOp.Prefix: return a.Value.Length > 0 && v.StartsWith(a.Value, StringComparison.OrdinalIgnoreCase);
            case AttrOp.Suffix: return a.Value.Length > 0 && v.EndsWith(a.Value, StringComparison.OrdinalIgnoreCase);
            case AttrOp.Substring: return a.Value.Length > 0 && v.Contains(a.Value, StringComparison.OrdinalIgnoreCase);
            case AttrOp.DashMatch: return string.Equals(v, a.Value, StringComparison.OrdinalIgnoreCase)
                                || v.StartsWith(a.Value + "-", StringComparison.OrdinalIgnoreCase);
            case AttrOp.Includes:
                foreach (var w in v.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    if (string.Equals(w, a.Value, StringComparison.OrdinalIgnoreCase)) return true;
                return false;
            default: return false;
        }
    }

    private static bool MatchPseudo(Element e, PseudoCondition p) => p.Kind switch
    {
        PseudoKind.FirstChild     => e.ElementIndex == 1,
        PseudoKind.LastChild      => e.ElementIndex == e.ElementSiblingCount,
        PseudoKind.OnlyChild      => e.ElementSiblingCount == 1,
        PseudoKind.NthChild       => p.List is null ? MatchNth(p.A, p.B, e.ElementIndex) : MatchNthOf(e, p, false),
        PseudoKind.NthLastChild   => p.List is null ? MatchNth(p.A, p.B, e.ElementSiblingCount - e.ElementIndex + 1)
                                                    : MatchNthOf(e, p, true),
        PseudoKind.FirstOfType    => e.TypeIndex == 1,
        PseudoKind.LastOfType     => e.TypeIndex == e.TypeCount,
        PseudoKind.OnlyOfType     => e.TypeCount == 1,
        PseudoKind.NthOfType      => MatchNth(p.A, p.B, e.TypeIndex),
        PseudoKind.NthLastOfType  => MatchNth(p.A, p.B, e.TypeCount - e.TypeIndex + 1),
        PseudoKind.Root           => e.Name == "html" || (e.Parent?.Name == "#document" && e.ElementSiblingCount == 1),
        PseudoKind.Link           => e.Name == "a" && e.HasAttribute("href"),
        PseudoKind.Empty          => e.Children.Count == 0,
        PseudoKind.Not            => !ListMatches(p, e),
        PseudoKind.Is             => ListMatches(p, e),
        PseudoKind.Where          => ListMatches(p, e),
        PseudoKind.Has            => Remembered(p, e) ?? Remember(p, e, MatchHas(e, p.List!)),
        PseudoKind.HasAnchor      => ReferenceEquals(e, _hasAnchor),
        PseudoKind.Lang           => MatchLang(e, p.Langs!),
        PseudoKind.Dir            => MatchDir(e) == (p.A == 1),
        PseudoKind.Always         => true,
        PseudoKind.Checked        => (e.Name == "input" && IsCheckable(e) && e.HasAttribute("checked"))
                                  || (e.Name == "option" && e.HasAttribute("selected")),
        PseudoKind.Default        => (e.Name == "input" && IsCheckable(e) && e.HasAttribute("checked"))
                                  || (e.Name == "option" && e.HasAttribute("selected")), // initial state
        PseudoKind.Disabled       => IsFormElement(e) && IsDisabled(e),
        PseudoKind.Enabled        => IsFormElement(e) && !IsDisabled(e),
        PseudoKind.Required       => IsRequirable(e) && e.HasAttribute("required"),
        PseudoKind.Optional       => IsRequirable(e) && !e.HasAttribute("required"),
        PseudoKind.ReadWrite      => IsReadWrite(e),
        PseudoKind.ReadOnly       => !IsReadWrite(e),
        PseudoKind.PlaceholderShown => (e.Name == "textarea" ? e.InnerText().Length == 0
                                        : e.Name == "input" && string.IsNullOrEmpty(e.GetAttribute("value")))
                                     && e.HasAttribute("placeholder")
                                     && (e.Name == "textarea" || IsTextInput(e)),
        _ => false,
    };

    // ── validation/UI-state pseudos: static document state, like :disabled ──

    private static string InputType(Element e) => (e.GetAttribute("type") ?? "text").Trim().ToLowerInvariant();

    private static bool IsCheckable(Element e) { var t = InputType(e); return t is "checkbox" or "radio"; }

    /// <summary>Spec's "mutable value" input set — what :read-write/:read-only (and :placeholder-shown) apply to.</summary>
    private static bool IsTextInput(Element e) => InputType(e) is "text" or "date" or "week" or "time" or "search"
        or "number" or "url" or "tel" or "email" or "month" or "password" or "datetime-local" or "";

    private static bool IsFormElement(Element e) => e.Name is "button" or "select" or "option" or "input"
        or "textarea" or "optgroup" or "fieldset";

    /// <summary>Spec's :required/:optional applicability list.</summary>
    private static bool IsRequirable(Element e)
        => e.Name is "select" or "textarea" || (e.Name == "input"
            && InputType(e) is not ("hidden" or "button" or "submit" or "reset" or "image" or "range" or "color"));

    /// <summary>
    /// :disabled — own attribute, or inherited from a disabled fieldset ancestor (except the
    /// fieldset's first legend child, whose descendants are exempt), or from a disabled optgroup.
    /// </summary>
    private static bool IsDisabled(Element e)
    {
        if (e.HasAttribute("disabled")) return true;
        if (e.Name == "option" && e.Parent is { Name: "optgroup" } og && og.HasAttribute("disabled")) return true;
        // child tracks the ancestor just below par, so the legend exemption is checked against the
        // direct child of each fieldset.
        Element child = e;
        while (child.Parent is { } par)
        {
            if (par.Name == "fieldset" && par.HasAttribute("disabled"))
            {
                Element? firstLegend = null;
                foreach (var n in par.Children)
                    if (n is Element { Name: "legend" } le) { firstLegend = le; break; }
                // Only the first legend child of the disabled fieldset exempts its subtree; any
                // other path through the fieldset disables e.
                if (!ReferenceEquals(child, firstLegend)) return true;
            }
            child = par;
        }
        return false;
    }

    /// <summary>Spec :read-write: contenteditable subtree / plaintext-only, editable text controls.</summary>
    private static bool IsReadWrite(Element e)
    {
        if (e.Name == "textarea") return !e.HasAttribute("readonly") && !IsDisabled(e);
        if (e.Name == "input") return IsTextInput(e) && !e.HasAttribute("readonly") && !IsDisabled(e);
        // Elements other than text controls are read-write only inside contenteditable. The
        // nearest attribute decides, and an empty value counts as "true".
        for (Element? cur = e; cur != null; cur = cur.Parent)
            if (cur.GetAttribute("contenteditable") is { } ce)
                return ce.Length == 0 || ce.Equals("true", StringComparison.OrdinalIgnoreCase)
                    || ce.Equals("plaintext-only", StringComparison.OrdinalIgnoreCase);
        return false;
    }

    /// <summary>True when the direction is rtl, via the nearest dir attribute up the ancestor chain.</summary>
    private static bool MatchDir(Element e)
    {
        // The nearest dir attribute with a recognised value decides. Values that are not rtl, ltr
        // or auto are passed over, and the walk continues upward.
        for (Element? cur = e; cur != null; cur = cur.Parent)
        {
            var d = cur.GetAttribute("dir")?.Trim();
            if (d != null && d.Equals("rtl", StringComparison.OrdinalIgnoreCase)) return true;
            if (d != null && d.Equals("ltr", StringComparison.OrdinalIgnoreCase)) return false;
            // bdi and dir=auto take their direction from the content's first strong character, not
            // from ancestors.
            if (cur.Name == "bdi" || (d != null && d.Equals("auto", StringComparison.OrdinalIgnoreCase)))
                return StyleResolver.FirstStrongDirection(cur);
        }
        return false; // no dir → ltr
    }

    /// <summary>:lang range matching against the nearest lang/xml:lang attribute (prefix + '-', case-insensitive, '*' wildcard).</summary>
    private static bool MatchLang(Element e, string[] ranges)
    {
        // Walk up for the first element that SPECIFIES lang (attribute literally present) — that value decides;
        // an empty lang="" then stops the walk (spec: empty value = explicit locale unknown → nothing matches).
        string? tag = null;
        // The loop stops at the first element where the attribute is present, even when it is
        // empty, so an empty lang never falls back to an ancestor's value.
        for (Element? cur = e; cur != null && tag == null; cur = cur.Parent)
            tag = cur.GetAttribute("lang") ?? cur.GetAttribute("xml:lang");
        if (tag == null) return false;
        foreach (var r in ranges)
        {
            // The wildcard matches any non-empty tag; an empty tag makes the whole match fail,
            // even if later ranges would have matched.
            if (r == "*") return tag.Length > 0;
            if (string.Equals(tag, r, StringComparison.OrdinalIgnoreCase)) return true;
            // A range is a prefix match only at a subtag boundary; e.g. "en" matches "en-US" but
            // not "eng". The length check keeps tag[r.Length] inside bounds.
            if (tag.Length > r.Length && tag[r.Length] == '-' && tag.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// :nth-child(An+B of S) / :nth-last-child(.. of S): index among element siblings matching the
    /// list, counted up to and including this element.
    /// </summary>
    private static bool MatchNthOf(Element e, PseudoCondition p, bool fromEnd)
    {
        // An element that fails the "of S" list is never counted as a position, so it cannot
        // match; an element with no parent has no siblings to count.
        if (!ListMatches(p, e) || e.Parent is not { } par) return false;
        int count = 0;
        var kids = par.Children;
        bool found = false;
        // The loop runs forward or backward from one bound; the i>=0 && i<Count test covers both
        // directions. Counting stops at e, so count is e's 1-based position among matching
        // siblings from the chosen end.
        for (int i = fromEnd ? kids.Count - 1 : 0; i >= 0 && i < kids.Count; i += fromEnd ? -1 : 1)
        {
            // Generated elements are skipped so that they never shift sibling positions.
            if (kids[i] is not Element c || c.Generated) continue;
            if (ListMatches(p, c)) count++;
            if (ReferenceEquals(c, e)) { found = true; break; }
        }
        return found && MatchNth(p.A, p.B, count);
    }

    /// <summary>
    /// :has(rel, ...): match when ANY relative selector matches. Descendant and child relatives
    /// search the subtree (only direct children for a single child step); other relatives scan
    /// the following siblings, and for longer chains also their descendants.
    /// </summary>
    private static bool MatchHas(Element e, Selector[] relative)
    {
        // The previous anchor is saved and restored in finally so that a nested :has() inside a
        // relative selector does not leave the outer anchor overwritten, even when matching
        // throws.
        var prev = _hasAnchor;
        _hasAnchor = e; // :has-anchor resolves to this element
        try
        {
            foreach (var rel in relative)
            {
                var parts = rel.Parts;
                // parts[^2] is the compound just before the rightmost one; its Combinator gives
                // the relation into the rightmost compound, so every relative selector needs at
                // least two parts.
                var rightmost = parts[^2].Combinator;   // relation leading to the rightmost compound
                if (rightmost is Combinator.Descendant or Combinator.Child)
                {
                    // A single child step only looks one level down; longer chains anchored by
                    // :has-anchor may land anywhere below e, so the full subtree is searched.
                    if (AnyDescendantMatches(e, rel, childrenOnly: rightmost == Combinator.Child && parts.Length == 2))
                        return true;
                    continue;
                }
                // Sibling relatives: scan the following siblings.
                if (e.Parent == null) continue;
                var sib = e.Parent.Children;
                int ei = sib.IndexOf(e);
                bool adjacentOnly = rightmost == Combinator.Adjacent && parts.Length == 2;
                for (int i = ei + 1; i < sib.Count; i++)
                {
                    if (sib[i] is not Element d || d.Generated) continue;
                    if (rel.Matches(d)) return true;                        // the sibling itself matches
                    // With "+" and no further steps, only the first non-generated following
                    // sibling counts, so the scan stops after one candidate.
                    if (adjacentOnly) break;                                // + is exactly one element away
                    // In longer sibling chains the rightmost compound can sit inside a later
                    // sibling, so that sibling's subtree is searched as well.
                    if (parts.Length > 2 && AnyDescendantMatches(d, rel, childrenOnly: false)) return true;
                }
            }
            return false;
        }
        finally { _hasAnchor = prev; }
    }

    /// <summary>:has() helper — search descendant elements (generated elements excluded).</summary>
    private static bool AnyDescendantMatches(Element root, Selector sel, bool childrenOnly)
    {
        foreach (var n in root.Children)
        {
            if (n is not Element c || c.Generated) continue;
            if (sel.Matches(c)) return true;
            if (!childrenOnly && AnyDescendantMatches(c, sel, false)) return true;
        }
        return false;
    }

    /// <summary>
    /// Open a matching-memo scope for one style-resolution pass; returns the previous scope
    /// to hand back to <see cref="EndMatching"/>, so scopes nest.
    /// </summary>
    internal static object? BeginMatching()
    {
        var saved = _memo;
        _memo = new();
        return saved;
    }

    /// <summary>
    /// Restores the scope returned by the matching BeginMatching; calls must pair in nesting order
    /// or an outer pass loses its memo.
    /// </summary>
    internal static void EndMatching(object? saved) => _memo = (Dictionary<(PseudoCondition, Element), bool>?)saved;

    /// <summary>A memoized result for this (pseudo, element) pair in the active scope, if any.</summary>
    private static bool? Remembered(PseudoCondition p, Element e)
        => p.Memoize && _memo != null && _memo.TryGetValue((p, e), out var r) ? r : null;

    private static bool Remember(PseudoCondition p, Element e, bool result)
    {
        // Results are stored only for conditions flagged Memoize and only while a scope is open;
        // outside a scope every evaluation is recomputed.
        if (p.Memoize && _memo != null) _memo[(p, e)] = result;
        return result;
    }

    private static bool ListMatches(PseudoCondition p, Element e)
        => Remembered(p, e) ?? Remember(p, e, AnyMatches(p.List!, e));

    /// <summary>True if ANY selector in the list matches e (:not / :is / :where semantics).</summary>
    private static bool AnyMatches(Selector[] list, Element e)
    {
        foreach (var sel in list)
            if (sel.Matches(e)) return true;
        return false;
    }

    /// <param name="index">1-based position among the counted siblings</param>
    private static bool MatchNth(int a, int b, int index)
    {
        // With a of zero there is no step, and dividing by it below would throw, so only the exact
        // position b matches.
        if (a == 0) return index == b;              // An+B with A==0 → exactly B
        long n = (long)index - b;
        // The sign of n must agree with the sign of a so that n is reachable for some n>=0; e.g.
        // a=2,b=3 matches 3,5,7 and a=-1,b=3 matches 1,2,3. The long cast keeps index-b from
        // overflowing when b is near int.MinValue.
        return (a > 0 ? n >= 0 : n <= 0) && n % a == 0;
    }
}
