/*
 * Decides @supports conditions by parsing the text recursively. Evaluate calls Condition, which
 * reads either not followed by one term, or a chain of terms joined by a single connective. Term
 * reads one parenthesized unit and uses MediaQuery.MatchingParen to find where it ends. It hands
 * nested conditions back to Condition, selector(...) to Selector.Parse, and property:value pairs
 * to Supported. Supported expands the declaration through CssParser.Expand and checks each
 * resulting property against the Applied set. Syntax errors travel up as null and become false
 * only in Evaluate.
 */
using System.Collections.Frozen;

namespace PdfPecker.Css;

/// <summary>
/// Evaluates an @supports condition (and the supports() clause of @import): declarations in
/// parentheses, selector(...), and not / and / or between parenthesized terms. A declaration
/// holds when every longhand it expands to is a property the style resolver applies.
/// </summary>
internal static class CssSupports
{
    /// <summary>Bounds nesting, so very deep input fails instead of recursing without end.</summary>
    private const int MaxDepth = 32;

    /// <summary>True when the condition holds; a malformed condition is false.</summary>
    public static bool Evaluate(string condition) => Condition(condition, 0) ?? false;

    // An optional leading not, or a chain of terms joined by one kind of connective. Syntax errors
    // give null.
    private static bool? Condition(string s, int depth)
    {
        s = s.Trim();
        // An empty or too deeply nested condition is a syntax error, not merely false.
        if (s.Length == 0 || depth > MaxDepth) return null;
        // not must be followed by a space or '(', so a word such as "notation(...)" is not read as
        // a negation. The rest must be exactly one term with nothing after it, so "not (a:b) and
        // (c:d)" gives null. A null inner term stays null instead of being negated.
        if (s.StartsWith("not", StringComparison.OrdinalIgnoreCase) && s.Length > 3 && (s[3] == ' ' || s[3] == '('))
            return Term(s[3..].Trim(), out int end, depth + 1) is { } inner && end == s[3..].Trim().Length ? !inner : null;
        // accumulated holds the result so far, and chain holds the connective fixed by the first
        // word between terms; both start unset.
        bool? accumulated = null;
        string? chain = null;
        int position = 0;
        while (true)
        {
            while (position < s.Length && char.IsWhiteSpace(s[position])) position++;
            // Term parses from the current position to the end of the string and reports how many
            // characters it took, so the loop can continue after it. A null term makes the whole
            // condition null.
            if (Term(s[position..], out int used, depth + 1) is not { } result) return null;
            // Results are combined with the non-short-circuit | and &, so every term is still
            // parsed and a later syntax error still yields null. For terms that give true and
            // false, or yields true and and yields false.
            accumulated = accumulated is null ? result : chain == "or" ? accumulated.Value | result : accumulated.Value & result;
            position += used;
            while (position < s.Length && char.IsWhiteSpace(s[position])) position++;
            // Running out of text right after a term ends the chain with its combined value.
            if (position >= s.Length) return accumulated;
            int wordStart = position;
            while (position < s.Length && char.IsLetter(s[position])) position++;
            string word = s[wordStart..position].ToLowerInvariant();
            // Mixing and with or at one level without parentheses is a syntax error.
            if (word is not ("and" or "or") || (chain is not null && chain != word)) return null;
            chain = word;
        }
    }

    // One term at the start of s: (condition), (declaration) or a function such as selector(...).
    // Reports how many characters it took.
    private static bool? Term(string s, out int used, int depth)
    {
        used = 0;
        // The first '(' ends any function name, and text with no parenthesis at all, such as a
        // bare keyword, is a syntax error.
        int open = s.IndexOf('(');
        if (open < 0) return null;
        // A negative result is treated as unbalanced parentheses and gives null.
        int close = MediaQuery.MatchingParen(s, open);
        if (close < 0) return null;
        // Everything up to and including the closing parenthesis counts as consumed, and any text
        // before '(' is taken as this term's function name.
        used = close + 1;
        string function = s[..open].Trim().ToLowerInvariant();
        string inner = s[(open + 1)..close].Trim();
        // A function name takes precedence over the contents: selector(...) is true exactly when
        // Selector.Parse accepts the inner text.
        if (function.Length > 0)
            return function switch
            {
                "selector" => Selector.Parse(inner) is not null,
                // Unknown functions are valid syntax that evaluates to false.
                _ => false,
            };
        // Inner text starting with another '(' or with not is a nested condition and keeps the
        // current depth.
        if (inner.StartsWith('(') || inner.StartsWith("not ", StringComparison.OrdinalIgnoreCase)
            || inner.StartsWith("not(", StringComparison.OrdinalIgnoreCase))
            return Condition(inner, depth);
        // The first colon splits property from value, so "background: url(a:b)" splits after
        // "background".
        int colon = inner.IndexOf(':');
        // Anything else in parentheses is valid syntax that is simply false.
        if (colon <= 0) return false;
        // The property is lowercased to match the ordinal Applied set; the value keeps its case.
        return Supported(inner[..colon].Trim().ToLowerInvariant(), inner[(colon + 1)..].Trim());
    }

    // A property and value the resolver applies: custom properties always, otherwise each
    // longhand of the expansion must be a known property.
    private static bool Supported(string property, string value)
    {
        // A trailing !important does not change support, so it is dropped before expansion: "red
        // !important" becomes "red".
        if (value.EndsWith("!important", StringComparison.OrdinalIgnoreCase)) value = value[..^"!important".Length].TrimEnd();
        // Custom properties are accepted before the emptiness check, so "(--x:)" holds.
        if (property.StartsWith("--", StringComparison.Ordinal)) return true;
        if (value.Length == 0) return false;
        var longhands = new List<Declaration>();
        // Expand appends the longhand declarations for the pair to the list; when it adds nothing,
        // the term is false.
        CssParser.Expand(property, value, false, longhands);
        if (longhands.Count == 0) return false;
        // A single longhand missing from Applied makes the whole declaration unsupported, even if
        // the others are applied.
        foreach (var d in longhands)
            if (!Applied.Contains(d.Property)) return false;
        return true;
    }

    /// <summary>The longhand properties the style resolver applies (font-size and all are settled
    /// before the others).</summary>
    private static readonly FrozenSet<string> Applied = new[]
    {
        "all", "font-size",
        "-moz-tab-size", "-webkit-box-align", "-webkit-box-direction", "-webkit-box-flex",
        "-webkit-box-ordinal-group", "-webkit-box-orient", "-webkit-box-pack",
        "-webkit-hyphenate-character", "-webkit-hyphens", "-webkit-line-clamp", "-webkit-text-fill-color",
        "-webkit-text-stroke-color", "-webkit-text-stroke-width", "-webkit-writing-mode", "align-content",
        "align-items", "align-self", "alignment-baseline", "aspect-ratio", "backdrop-filter",
        "backface-visibility", "background-attachment", "background-blend-mode", "background-clip",
        "background-color", "background-image", "background-origin", "background-position",
        "background-position-x", "background-position-y", "background-repeat", "background-size",
        "block-ellipsis", "block-size", "bookmark-label", "bookmark-level", "bookmark-state",
        "border-block-end-color", "border-block-end-style", "border-block-end-width",
        "border-block-start-color", "border-block-start-style", "border-block-start-width",
        "border-bottom-color", "border-bottom-left-radius", "border-bottom-right-radius",
        "border-bottom-style", "border-bottom-width", "border-collapse", "border-end-end-radius",
        "border-end-start-radius", "border-image-outset", "border-image-repeat", "border-image-slice",
        "border-image-source", "border-image-width", "border-inline-end-color", "border-inline-end-style",
        "border-inline-end-width", "border-inline-start-color", "border-inline-start-style",
        "border-inline-start-width", "border-left-color", "border-left-style", "border-left-width",
        "border-right-color", "border-right-style", "border-right-width", "border-spacing-h",
        "border-spacing-v", "border-start-end-radius", "border-start-start-radius", "border-top-color",
        "border-top-left-radius", "border-top-right-radius", "border-top-style", "border-top-width",
        "bottom", "box-decoration-break", "box-shadow", "box-sizing", "break-after", "break-before",
        "break-inside", "caption-side", "clear", "clip", "clip-path", "clip-rule", "color",
        "color-interpolation-filters", "column-count", "column-fill", "column-gap", "column-rule-color",
        "column-rule-style", "column-rule-width", "column-span", "column-width", "container-name",
        "container-type", "content", "counter-increment", "counter-reset", "counter-set", "direction",
        "display", "dominant-baseline", "empty-cells", "fill", "fill-opacity", "fill-rule", "filter",
        "flex-basis", "flex-direction", "flex-grow", "flex-shrink", "flex-wrap", "float", "flood-color",
        "flood-opacity", "font-family", "font-feature-settings", "font-kerning", "font-optical-sizing",
        "font-size-adjust", "font-stretch", "font-style", "font-synthesis", "font-synthesis-position",
        "font-synthesis-small-caps", "font-synthesis-style", "font-synthesis-weight", "font-variant-caps",
        "font-variant-east-asian", "font-variant-ligatures", "font-variant-numeric",
        "font-variant-position", "font-variation-settings", "font-weight", "footnote-display",
        "footnote-policy", "grid-auto-columns", "grid-auto-flow", "grid-auto-rows", "grid-column-end",
        "grid-column-start", "grid-row-end", "grid-row-start", "grid-template-areas",
        "grid-template-columns", "grid-template-rows", "height", "hyphenate-character",
        "hyphenate-limit-chars", "hyphens", "image-orientation", "initial-letter", "inline-size",
        "inset-block-end", "inset-block-start", "inset-inline-end", "inset-inline-start", "isolation",
        "justify-content", "justify-items", "justify-self", "left", "letter-spacing", "lighting-color",
        "line-break", "line-clamp", "line-height", "list-style-image", "list-style-position",
        "list-style-type", "margin-block-end", "margin-block-start", "margin-bottom", "margin-inline-end",
        "margin-inline-start", "margin-left", "margin-right", "margin-top", "marker", "marker-end",
        "marker-mid", "marker-start", "mask", "mask-clip", "mask-composite", "mask-image", "mask-mode",
        "mask-origin", "mask-position", "mask-position-x", "mask-position-y", "mask-repeat", "mask-size",
        "mask-type", "max-block-size", "max-height", "max-inline-size", "max-width", "min-block-size",
        "min-height", "min-inline-size", "min-width", "mix-blend-mode", "object-fit", "object-position",
        "opacity", "order", "orphans", "outline-color", "outline-offset", "outline-style", "outline-width",
        "overflow", "overflow-wrap", "overflow-x", "overflow-y", "padding-block-end",
        "padding-block-start", "padding-bottom", "padding-inline-end", "padding-inline-start",
        "padding-left", "padding-right", "padding-top", "page", "paint-order", "perspective",
        "perspective-origin", "position", "quotes", "right", "rotate", "row-gap", "scale",
        "shape-image-threshold", "shape-margin", "shape-outside", "string-set", "stroke",
        "stroke-dasharray", "stroke-dashoffset", "stroke-linecap", "stroke-linejoin", "stroke-miterlimit",
        "stroke-opacity", "stroke-width", "tab-size", "table-layout", "text-align", "text-align-last",
        "text-anchor", "text-decoration-color", "text-decoration-line", "text-decoration-skip-ink",
        "text-decoration-style", "text-decoration-thickness", "text-indent", "text-justify",
        "text-overflow", "text-shadow", "text-spacing-trim", "text-transform", "text-underline-offset",
        "text-underline-position", "text-wrap", "text-wrap-mode", "text-wrap-style", "top", "transform",
        "transform-origin", "transform-style", "translate", "unicode-bidi", "vertical-align", "visibility",
        "white-space", "widows", "width", "word-break", "word-spacing", "writing-mode", "z-index"
    }.ToFrozenSet(StringComparer.Ordinal);
}
