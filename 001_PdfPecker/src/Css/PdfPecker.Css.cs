using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PdfPecker.Html;

namespace PdfPecker.Css;

// Media queries evaluated against the output context: screen or print as the context says, resolution 1dppx,
// color depth 8 bits, monochrome 0. Width and height come from the page size, which serves as the viewport.
internal static class MediaQuery
{
    /// <summary>
    /// Nesting limit for Condition: each leading not and each parenthesized term adds one level,
    /// and anything deeper than 16 gives an unknown (null) result.
    /// </summary>
    private const int MaxDepth = 16;
    /// <summary>
    /// Lets InParens tell a range comparison such as "width &gt; 600px" from a bare feature name
    /// when the term has no colon.
    /// </summary>
    private static readonly SearchValues<char> RangeOperators = SearchValues.Create("<>=".AsSpan());

    /// True when any query of the comma-separated list matches; an empty list always matches.
    public static bool Matches(string list, MediaContext context)
    {
        // Trimming and lowercasing here means the later ordinal comparisons match keywords in any
        // case, so "SCREEN" works like "screen". For example, "print, screen and (min-width:
        // 500px)" is split at its top-level comma into two queries, and the list matches when
        // either of them matches.
        string q = list.Trim().ToLowerInvariant();
        if (q.Length == 0) return true;
        foreach (string query in CssParser.SplitTopLevel(q, ',')) if (QueryMatches(query.Trim(), context)) return true;
        return false;
    }

    private static bool QueryMatches(string q, MediaContext context)
    {
        // An empty query never matches, so an empty piece between commas adds nothing to the list.
        if (q.Length == 0) return false;
        // A query that starts with a condition has no media type, so the condition alone decides,
        // and an unknown (null) result counts as no match.
        if (q[0] == '(' || q.StartsWith("not (", StringComparison.Ordinal) || q.StartsWith("not(", StringComparison.Ordinal))
            return Condition(q, context, 0) ?? false;
        bool inverted = false;
        // The split on whitespace is capped at three parts, so only the first two words are
        // separated. For example, "not screen and (color)" gives ["not", "screen", "and (color)"].
        string[] parts = q.Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
        int index = 0;
        if (parts[index] == "not") { inverted = true; index++; }
        else if (parts[index] == "only") index++;
        // A bare "not" or "only" with no media type after it is not a match.
        if (index >= parts.Length) return false;
        // Rejoining with single spaces lets the medium be cut off at the first space below,
        // whether or not a not or only prefix was consumed.
        string rest = string.Join(" ", parts, index, parts.Length - index);
        int spaced = rest.IndexOf(' ');
        string medium = spaced < 0 ? rest : rest[..spaced];
        // An unknown media type such as "tv" makes the result false but is still parsed, so "not
        // tv" matches.
        bool result = medium == "all" || medium == (context.Screen ? "screen" : "print");
        if (spaced >= 0)
        {
            string tail = rest[(spaced + 1)..].TrimStart();
            // After the medium only "and" may follow, and any other word gives false before
            // inversion. So "not screen foo" is false in every context.
            if (!tail.StartsWith("and", StringComparison.Ordinal)) return false;
            bool? condition = Condition(tail[3..], context, 0);
            // An unknown condition rejects the whole query even when it starts with not.
            if (condition is null) return false;
            result &= condition.Value;
        }
        // Inversion applies to the combined medium and condition result, so "not print" matches a
        // screen context and "not screen and (color)" matches print.
        return inverted ? !result : result;
    }

    // A condition: an optional leading not, or a chain of parenthesized terms joined by one kind of
    // connective (and or or). Syntax errors and nesting beyond MaxDepth give null (unknown), distinct
    // from a false match.
    private static bool? Condition(string s, MediaContext context, int depth)
    {
        s = s.Trim();
        if (s.Length == 0 || depth > MaxDepth) return null;
        // The character after "not" must be a space or a parenthesis, so a word that only begins
        // with those letters is not read as negation.
        if (s.StartsWith("not", StringComparison.Ordinal) && s.Length > 3
                && (s[3] == ' ' || s[3] == '('))
        {
            // Everything after not is parsed as one condition, so "not (a) and (b)" negates the
            // whole and-chain, not just the first term.
            bool? inner = Condition(s[3..], context, depth + 1);
            return inner is null ? null : !inner.Value;
        }
        bool? accumulated = null;
        string? chain = null;
        int position = 0;
        while (true)
        {
            while (position < s.Length && char.IsWhiteSpace(s[position])) position++;
            // Each term of a chain must open with a parenthesis, and anything else (bare words, a
            // stray connective) makes the condition unknown.
            if (position >= s.Length || s[position] != '(') return null;
            int close = MatchingParen(s, position);
            if (close < 0) return null;
            // InParens never returns null, so an unknown feature inside a term counts as false
            // here rather than making the chain unknown.
            bool result = InParens(s.Substring(position + 1, close - position - 1).Trim(), context, depth + 1);
            // The first term seeds the result. Later terms are combined using the connective fixed
            // after the first one: or with |, and otherwise with &.
            accumulated = accumulated is null ? result : chain == "or" ? accumulated.Value | result : accumulated.Value & result;
            position = close + 1;
            while (position < s.Length && char.IsWhiteSpace(s[position])) position++;
            // Reaching the end right after a term ends the chain, so "(a) and" with nothing after
            // it fails at the next loop's parenthesis check, not here.
            if (position >= s.Length) return accumulated;
            int wordStart = position;
            while (position < s.Length && char.IsLetter(s[position])) position++;
            string word = s[wordStart..position];
            // Mixing connectives without extra parentheses gives null. For example, "(a) and (b)
            // or (c)" is unknown, while "(a) and ((b) or (c))" is allowed.
            if (word is not ("and" or "or") || (chain is not null && chain != word)) return null;
            chain = word;
        }
    }

    // The inside of a parenthesized term: a nested condition, a feature with a value, a range comparison,
    // or a bare feature.
    private static bool InParens(string inner, MediaContext context, int depth)
    {
        // Empty parentheses "()" count as false.
        if (inner.Length == 0) return false;
        // A nested group or negation goes back through Condition at the same depth, and an unknown
        // result becomes false.
        if (inner[0] == '(' || inner.StartsWith("not ", StringComparison.Ordinal)
                || inner.StartsWith("not(", StringComparison.Ordinal))
            return Condition(inner, context, depth) ?? false;
        int colon = inner.IndexOf(':');
        if (colon >= 0)
        {
            string name = inner[..colon].Trim();
            string value = inner[(colon + 1)..].Trim();
            // The min- and max- prefixes become >= and <= on the unprefixed feature. For example,
            // "min-width: 600px" becomes Compare("width", ">=", "600px"), and a plain "width:
            // 600px" tests equality.
            return name.StartsWith("min-", StringComparison.Ordinal)
                ? Compare(name[4..], ">=", value, context)
                : name.StartsWith("max-", StringComparison.Ordinal)
                    ? Compare(name[4..], "<=", value, context)
                    : Compare(name, "=", value, context);
        }
        // Without a colon, any of <, > or = makes the term a range comparison, and otherwise it is
        // a bare feature name.
        return inner.AsSpan().IndexOfAny(RangeOperators) >= 0 ? Range(inner, context) : Boolean(inner.Trim(), context);
    }

    // A bare feature: width and height are true for a non-empty page, the listed features are always true,
    // every other feature is false.
    private static bool Boolean(string name, MediaContext context)
    {
        switch (name)
        {
            case "width":
            case "height":
                // Reading the page size sets UsedSize, which records that the result depends on
                // the page dimensions. Compare and Discrete set it too.
                context.UsedSize = true;
                // The bare test only needs a positive dimension, so the page-size units make no
                // difference here.
                return (name == "width" ? context.Width : context.Height) > 0;
            case "color":
            case "aspect-ratio":
            case "display-mode":
            case "orientation":
            case "resolution":
            case "prefers-color-scheme":
            case "overflow-block":
                return true;
            default: return false;
        }
    }

    // Range syntax: at most two range operators, flipping when the feature name is on the right.
    private static bool Range(string s, MediaContext context)
    {
        // Flip is used when the value sits left of the feature. For example, "600px < width" is
        // evaluated as width > 600px.
        static string Flip(string op) => op switch { "<" => ">", "<=" => ">=", ">" => "<", ">=" => "<=", _ => op };
        // A feature name is letters and hyphens only and cannot end in a digit, so "600px" and
        // "1.5" are never taken as names.
        static bool IsFeatureName(string t) => t.Length > 0 && (char.IsLetter(t[0]) || t[0] == '-')
            && !char.IsDigit(t[^1]) && t.All(ch => char.IsLetter(ch) || ch == '-');
        var values = new List<string>();
        var operators = new List<string>();
        int start = 0;
        // The scan splits at each operator character and joins "<=" and ">=" into one token. For
        // example, "400px <= width < 800px" gives values ["400px", "width", "800px"] and operators
        // ["<=", "<"].
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c is '<' or '=' or '>')
            {
                values.Add(s[start..i].Trim());
                string op = c.ToString();
                if (c != '=' && i + 1 < s.Length && s[i + 1] == '=') { op += "="; i++; }
                operators.Add(op);
                start = i + 1;
            }
        }
        values.Add(s[start..].Trim());
        // With two values the feature may be on either side, and when neither side looks like a
        // feature name the term is false.
        if (values.Count == 2)
            return IsFeatureName(values[0])
                ? Compare(values[0], operators[0], values[1], context)
                : IsFeatureName(values[1]) && Compare(values[1], Flip(operators[0]), values[0], context);
        // Three values need the feature in the middle and both operators pointing the same way,
        // with no equality. The example above becomes Compare(width, ">=", 400px) &&
        // Compare(width, "<", 800px), and "400px < width > 800px" is false.
        return values.Count == 3 && IsFeatureName(values[1]) && operators[0][0] == operators[1][0]
            && operators[0][0] != '=' && Compare(values[1], Flip(operators[0]), values[0], context)
            && Compare(values[1], operators[1], values[2], context);
    }

    // Numeric features compare against the context's fixed values, sizes in CSS px from the page size in
    // points; all other features are matched as discrete values, for equality only.
    private static bool Compare(string feature, string op, string value, MediaContext context)
    {
        double actual;
        double expected;
        switch (feature)
        {
            case "width":
            case "height":
            case "device-width":
            case "device-height":
                context.UsedSize = true;
                // Dividing by 0.75 turns points into CSS px (1pt = 4/3 px). For example, a 595pt
                // page width becomes about 793.3px. The device- variants use the same page size.
                actual = (feature.EndsWith("width", StringComparison.Ordinal) ? context.Width : context.Height) / 0.75;
                if (!TryLengthPx(value, out expected)) return false;
                break;
            case "aspect-ratio":
            case "device-aspect-ratio":
                context.UsedSize = true;
                // Height is floored at 0.001 so a zero-height page still gives a finite ratio. For
                // example, 595 by 842 gives about 0.707, which "aspect-ratio < 1" matches.
                actual = context.Width / Math.Max(0.001, context.Height);
                if (!TryRatio(value, out expected)) return false;
                break;
            case "resolution":
                // The fixed values are resolution 1dppx, color 8 and monochrome, color-index and
                // grid 0. So "min-resolution: 2dppx" and "monochrome" ranges do not match, while
                // "min-color: 1" does.
                actual = 1.0;
                if (!TryResolution(value, out expected)) return false;
                break;
            case "color":
                actual = 8.0;
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out expected)) return false;
                break;
            case "monochrome" or "color-index" or "grid":
                actual = 0.0;
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out expected)) return false;
                break;
            default:
                // Non-numeric features only support equality, so a range such as "orientation >
                // portrait" is false.
                return op == "=" && Discrete(feature, value, context);
        }
        // The 1e-6 tolerance keeps boundary values matching despite floating-point rounding.
        // Equality accepts values within that margin, and strict comparisons must clear it.
        return op switch {
            "=" => Math.Abs(actual - expected) < 1e-6,
            "<" => actual < expected - 1e-6,
            "<=" => actual <= expected + 1e-6,
            ">" => actual > expected + 1e-6,
            ">=" => actual >= expected - 1e-6,
            _ => false,
        };
    }

    // Each discrete feature matches its single fixed value; orientation follows the page size.
    private static bool Discrete(string feature, string value, MediaContext context)
    {
        switch (feature)
        {
            case "orientation":
                context.UsedSize = true;
                // A square page counts as portrait.
                return value == (context.Height >= context.Width ? "portrait" : "landscape");
            case "prefers-color-scheme": return value == "light";
            case "prefers-reduced-data" or "prefers-reduced-motion" or "prefers-reduced-transparency"
                or "prefers-contrast": return value == "no-preference";
            case "any-pointer" or "forced-colors" or "inverted-colors" or "overflow-inline" or "hover" or "any-hover"
                or "scripting" or "pointer" or "update": return value == "none";
            case "overflow-block": return value == "paged";
            // scan never matches, whatever the value.
            case "scan": return false;
            case "display-mode": return value == "browser";
            case "dynamic-range" or "video-dynamic-range": return value == "standard";
            case "color-gamut": return value == "srgb";
            default: return false;
        }
    }

    private static bool TryLengthPx(string v, out double px)
    {
        px = 0;
        v = v.Trim();
        int split = 0;
        // The numeric prefix takes digits, signs and dots, and takes e or E only when a digit
        // follows. So "1e3px" reads 1000 with unit px, while "2em" reads 2 with unit em.
        while (split < v.Length && (char.IsDigit(v[split]) || v[split] is '+' or '-' or '.' || v[split] is 'E' or 'e'
                && split + 1 < v.Length && char.IsDigit(v[split + 1]))) split++;
        // A value with no numeric prefix, such as "px" or "auto", fails here.
        if (!double.TryParse(v.AsSpan(0, split), NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return false;
        // Factors convert to CSS px, with em and rem taken as 16px. A unitless value is accepted
        // only when it is zero, and unknown units fail.
        double factor = v[split..] switch {
            "px" => 1,
            "" => number == 0 ? 1 : double.NaN,
            "em" or "rem" => 16,
            "ex" => 7.344,
            "ch" => 8,
            "pt" => 96.0 / 72,
            "pc" => 16,
            "in" => 96,
            "cm" => 96.0 / 2.54,
            "mm" => 96.0 / 25.4,
            "q" => 96.0 / 101.6,
            _ => double.NaN,
        };
        if (double.IsNaN(factor)) return false;
        px = number * factor;
        return true;
    }

    /// <summary>
    /// For example, "16/9" gives about 1.778 and "1.5" gives 1.5. More than one slash or a zero
    /// denominator fails.
    /// </summary>
    internal static bool TryRatio(string v, out double ratio)
    {
        ratio = 0;
        string[] parts = v.Split('/');
        if (!double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double numerator))
            return false;
        double denominator = 1;
        if (parts.Length == 2 && !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out denominator))
            return false;
        if (parts.Length > 2 || denominator == 0) return false;
        ratio = numerator / denominator;
        return true;
    }

    private static bool TryResolution(string v, out double dppx)
    {
        dppx = 0;
        v = v.Trim();
        // Units are tried in order, and "dppx" comes before "x" because it also ends in x. For
        // example, "192dpi" gives 2 and "96x" gives 96.
        foreach ((string unit, double factor) in new[] { ("dppx", 1.0), ("dpcm", 2.54 / 96), ("dpi", 1.0 / 96), ("x", 1.0) })
            if (v.EndsWith(unit, StringComparison.Ordinal))
            {
                if (!double.TryParse(v.AsSpan(0, v.Length - unit.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) return false;
                dppx = number * factor;
                return true;
            }
        return false;
    }

    /// <summary>
    /// Counts parentheses starting at the one at open and returns the index of the parenthesis that
    /// brings the depth back to zero. It returns -1 when the string ends first. Quoted parentheses
    /// are counted like any other.
    /// </summary>
    internal static int MatchingParen(string s, int open)
    {
        int depth = 0;
        for (int i = open; i < s.Length; i++)
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && --depth == 0) return i;
        return -1;
    }
}

// State for paged output: the counters target-counter() asks for, the page lookup by id, the running
// strings, the current page, counter snapshots and the footnote page numbering.
internal sealed class PagedContent
{
    public readonly HashSet<string> WantedCounters = new(StringComparer.Ordinal);
    public bool UsesTargets;
    public Func<string, int?>? PageOfId;
    public RunningStrings? Running;
    public int CurrentPage;
    public readonly Dictionary<string, Dictionary<string, int>> CounterSnapshots = new(StringComparer.Ordinal);
    public int? FootnotePageReset;
    public Func<int, int?>? FootnotePageOf;
}

// One assignment of a named string on an element, with its value and a key.
internal sealed record StringAssignment(Element Element, string Name, string Value, string Key);

// Named running strings, each assignment recorded with its page, its position on that page and its value,
// in page order.
internal sealed class RunningStrings
{
    /// <summary>
    /// Per name, the list keeps the order in which the constructor received the assignments, and
    /// Get relies on that order being by page.
    /// </summary>
    private readonly Dictionary<string, List<(int Page, float Position, string Value)>> _byName = new(StringComparer.Ordinal);

    public RunningStrings(IEnumerable<(string Name, int Page, float Position, string Value)> assignments)
    {
        foreach ((string name, int page, float position, string value) in assignments)
        {
            // Assignments are appended without sorting, so they must arrive in page order for
            // Get's early break to be correct.
            if (!_byName.TryGetValue(name, out var entries)) _byName[name] = entries = new();
            entries.Add((page, position, value));
        }
    }

    // The value of a running string on a page under the policy: first (default), start, last or first-except.
    public string Get(string name, int page, string policy)
    {
        // An unknown name gives an empty string under every policy.
        if (!_byName.TryGetValue(name, out var entries)) return "";
        string carried = "";
        string? first = null;
        string? last = null;
        bool firstAtStart = false;
        foreach ((int at, float position, string value) in entries)
        {
            // The last assignment on any earlier page carries into this page, and the loop stops
            // at the first later page.
            if (at < page) carried = value;
            else if (at > page) break;
            else
            {
                // Only the first assignment on the page is checked against 0.5 to decide whether
                // it counts as at the start of the page.
                if (first is null) { first = value; firstAtStart = position <= 0.5f; }
                last = value;
            }
        }
        // For example, with "A" carried from earlier pages and "B" at position 0.8 then "C" on
        // this page: the default gives B, last gives C, start gives A, and first-except gives "".
        // With no assignment on the page, every policy gives the carried value.
        return policy switch {
            "last" => last ?? carried,
            "start" => firstAtStart ? first! : carried,
            "first-except" => first is not null ? "" : carried,
            _ => first ?? carried,
        };
    }
}

// Maps -webkit- prefixed property names to their standard names.
internal static class PrefixedProperties
{
    /// <summary>
    /// Only the listed -webkit- names map, so an unlisted prefixed name and any standard name give
    /// null.
    /// </summary>
    public static string? Unprefixed(string name) => name switch {
        "-webkit-align-content" => "align-content", "-webkit-align-items" => "align-items",
        "-webkit-align-self" => "align-self", "-webkit-backface-visibility" => "backface-visibility",
        "-webkit-background-origin" => "background-origin", "-webkit-background-size" => "background-size",
        "-webkit-border-after" => "border-block-end", "-webkit-border-after-color" => "border-block-end-color",
        "-webkit-border-after-style" => "border-block-end-style", "-webkit-border-after-width" => "border-block-end-width",
        "-webkit-border-before" => "border-block-start", "-webkit-border-before-color" => "border-block-start-color",
        "-webkit-border-before-style" => "border-block-start-style", "-webkit-border-before-width" => "border-block-start-width",
        "-webkit-border-bottom-left-radius" => "border-bottom-left-radius", "-webkit-border-bottom-right-radius" => "border-bottom-right-radius",
        "-webkit-border-end" => "border-inline-end", "-webkit-border-end-color" => "border-inline-end-color",
        "-webkit-border-end-style" => "border-inline-end-style", "-webkit-border-end-width" => "border-inline-end-width",
        "-webkit-border-radius" => "border-radius", "-webkit-border-start" => "border-inline-start",
        "-webkit-border-start-color" => "border-inline-start-color", "-webkit-border-start-style" => "border-inline-start-style",
        "-webkit-border-start-width" => "border-inline-start-width", "-webkit-border-top-left-radius" => "border-top-left-radius",
        "-webkit-border-top-right-radius" => "border-top-right-radius", "-webkit-box-shadow" => "box-shadow",
        "-webkit-box-sizing" => "box-sizing", "-webkit-clip-path" => "clip-path",
        "-webkit-column-count" => "column-count", "-webkit-column-gap" => "column-gap",
        "-webkit-column-rule" => "column-rule", "-webkit-column-rule-color" => "column-rule-color",
        "-webkit-column-rule-style" => "column-rule-style", "-webkit-column-rule-width" => "column-rule-width",
        "-webkit-column-span" => "column-span", "-webkit-column-width" => "column-width",
        "-webkit-columns" => "columns", "-webkit-filter" => "filter",
        "-webkit-flex" => "flex", "-webkit-flex-basis" => "flex-basis",
        "-webkit-flex-direction" => "flex-direction", "-webkit-flex-flow" => "flex-flow",
        "-webkit-flex-grow" => "flex-grow", "-webkit-flex-shrink" => "flex-shrink",
        "-webkit-flex-wrap" => "flex-wrap", "-webkit-font-feature-settings" => "font-feature-settings",
        "-webkit-hyphenate-character" => "hyphenate-character", "-webkit-justify-content" => "justify-content",
        "-webkit-logical-height" => "block-size", "-webkit-logical-width" => "inline-size",
        "-webkit-margin-after" => "margin-block-end", "-webkit-margin-before" => "margin-block-start",
        "-webkit-margin-end" => "margin-inline-end", "-webkit-margin-start" => "margin-inline-start",
        "-webkit-max-logical-height" => "max-block-size", "-webkit-max-logical-width" => "max-inline-size",
        "-webkit-min-logical-height" => "min-block-size", "-webkit-min-logical-width" => "min-inline-size",
        "-webkit-opacity" => "opacity", "-webkit-order" => "order",
        "-webkit-padding-after" => "padding-block-end", "-webkit-padding-before" => "padding-block-start",
        "-webkit-padding-end" => "padding-inline-end", "-webkit-padding-start" => "padding-inline-start",
        "-webkit-perspective" => "perspective", "-webkit-perspective-origin" => "perspective-origin",
        "-webkit-shape-image-threshold" => "shape-image-threshold", "-webkit-shape-margin" => "shape-margin",
        "-webkit-shape-outside" => "shape-outside", "-webkit-transform" => "transform",
        "-webkit-transform-origin" => "transform-origin", "-webkit-transform-style" => "transform-style",
        _ => null,
    };

    // Maps a column-break-before/after/inside value to the matching break-before/after/inside value;
    // null when there is none.
    public static string? ColumnBreak(string value) => value.Trim().ToLowerInvariant() switch {
        "always" => "column", "avoid" => "avoid-column", "auto" => "auto",
        { } keyword when CssParser.IsCssWideKeyword(keyword) => keyword,
        _ => null,
    };
}

// An attribute condition of a selector.
internal sealed class AttrCondition
{
    public string Name = "";
    public AttrOp Op;
    public string Value = "";
    /// <summary>
    /// When set, the attribute value is compared without regard to case.
    /// </summary>
    public bool IgnoreCase;
}

/// <summary>
/// A selector's pseudo-class condition: a kind, two integers, optional selector and language lists,
/// and a Memoize flag.
/// </summary>
internal sealed class PseudoCondition
{
    public PseudoKind Kind;
    public int A, B;
    public Selector[]? List;
    public string[]? Langs;
    public bool Memoize;
}
