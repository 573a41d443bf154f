/*
 * Parses an @counter-style rule into a name, an optional extended style and a map of raw
 * descriptor text, then overlays those descriptors on a CounterStyle passed in by the caller.
 * Parse checks only the name and the "extends" form of system. Apply checks the system, the symbol
 * lists and the other descriptors, and returns null when the rule as a whole is invalid. The
 * private Try* helpers and Symbol turn descriptor text into typed values and give null or false on
 * any bad term, so a rejected value is distinct from a missing one.
 */
using System.Globalization;

namespace PdfPecker.Css;

/// <summary>An @counter-style rule: a named list-style. <see cref="Parse"/> checks the
/// descriptors; <see cref="Apply"/> writes onto a resolved <see cref="CounterStyle"/>.</summary>
internal sealed class CounterStyleRule
{
    /// <summary>
    /// The trimmed prelude, lowercased when it matches a predefined style name and otherwise kept
    /// in its own case.
    /// </summary>
    public string Name = "";
    /// <summary>
    /// Null unless system is exactly "extends &lt;ident&gt;"; in that case Apply leaves system and
    /// symbols alone and keeps those already on the style it receives.
    /// </summary>
    public string Extends;
    /// <summary>
    /// Raw descriptor text keyed by lowercased property; a repeated descriptor overwrites the
    /// earlier one, so the last declaration wins.
    /// </summary>
    private readonly Dictionary<string, string> _descriptors = new(StringComparer.Ordinal);

    public static CounterStyleRule Parse(string prelude, string body)
    {
        var name = prelude.Trim();
        // The reserved check runs on the lowercased name, so "Decimal" or "NONE" is rejected just
        // like "decimal".
        if (!CounterStyles.IsIdent(name) || Reserved.Contains(name.ToLowerInvariant()))
            return null;
        // A predefined name with a different case is a redefinition the spec bans:
        // canonicalize, so `extends` resolution finds the built-in.
        if (CounterStyles.Predefined.IsDefined(name.ToLowerInvariant()))
            name = name.ToLowerInvariant();
        var rule = new CounterStyleRule { Name = name };
        foreach (var decl in CssParser.SplitTopLevel(CssParser.StripComments(body), ';'))
        {
            var colon = decl.IndexOf(':');
            // A piece with no colon (-1) or an empty property name (0) is skipped rather than
            // failing the rule.
            if (colon <= 0)
                continue;
            var property = decl[..colon].Trim().ToLowerInvariant();
            var value = decl[(colon + 1)..].Trim();
            // Empty values are never stored, so Apply treats "prefix:" as if the descriptor were
            // absent.
            if (value.Length > 0)
                rule._descriptors[property] = value;
        }

        if (rule._descriptors.TryGetValue("system", out var systemValue))
        {
            var tokens = CssParser.Tokens(systemValue);
            // Only the two-token extends form is checked here; any other system value stays in the
            // map and TrySystem validates it during Apply.
            if (tokens.Count == 2 && tokens[0].Equals("extends", StringComparison.OrdinalIgnoreCase))
            {
                // An extending style may not itself carry symbols.
                if (!CounterStyles.IsIdent(tokens[1])
                    || rule._descriptors.ContainsKey("symbols")
                    || rule._descriptors.ContainsKey("additive-symbols"))
                    return null;
                rule.Extends = tokens[1];
                if (CounterStyles.Predefined.IsDefined(tokens[1].ToLowerInvariant()))
                    rule.Extends = tokens[1].ToLowerInvariant();
            }
        }
        return rule;
    }

    /// <summary>Applies this rule onto <paramref name="s"/> (extends is
    /// already resolved by the caller).</summary>
    internal CounterStyle Apply(CounterStyle s)
    {
        // With no extends, the rule must define its own system and symbols. A missing or bad one
        // makes the whole rule invalid (null), unlike the per-descriptor pruning below.
        if (Extends is null)
        {
            // System descriptor: absent = symbolic; an invalid one drops the rule.
            s.System = CounterSystem.Symbolic;
            if (_descriptors.TryGetValue("system", out var systemValue) && !TrySystem(systemValue, s))
                return null;
            if (s.System == CounterSystem.Additive)
            {
                if (!(_descriptors.TryGetValue("additive-symbols", out var as1)
                      && TryAdditive(as1) is { } additive))
                    return null;
                s.AdditiveSymbols = additive;
            }
            else
            {
                if (!(_descriptors.TryGetValue("symbols", out var syms)
                      && TrySymbols(syms) is { Length: > 0 } symbols))
                    return null;
                // Numeric and alphabetic need at least two symbols, so numeric with only "0" is
                // dropped; cyclic, fixed and symbolic accept one.
                if (s.System is CounterSystem.Numeric or CounterSystem.Alphabetic && symbols.Length < 2)
                    return null;
                s.Symbols = symbols;
            }
        }

        // Each case writes its own fields, so the dictionary's enumeration order doesn't change
        // the result; system, symbols and unknown names fall through the switch untouched.
        foreach (var (property, value) in _descriptors)
            switch (property)
            {
                // A descriptor that fails to parse prunes alone (spec error
                // handling); the rest of the rule keeps applying.
                case "prefix":
                    if (Symbol(value) is { } prefix)
                        s.Prefix = prefix;
                    break;
                case "suffix":
                    if (Symbol(value) is { } suffix)
                        s.Suffix = suffix;
                    break;
                case "negative":
                {
                    var tokens = CssParser.Tokens(value);
                    // One or two symbol terms: "(" ")" gives prefix "(" and suffix ")", while a
                    // single "-" sets the suffix to "".
                    if (tokens.Count is >= 1 and <= 2 && Symbol(tokens[0]) is { } np
                        && (tokens.Count == 1 || Symbol(tokens[1]) is not null))
                    {
                        s.NegativePrefix = np;
                        s.NegativeSuffix = tokens.Count == 2 ? Symbol(tokens[1]) : "";
                    }
                    break;
                }
                case "range":
                    // auto resets any range taken over from the extended style; an unparsable list
                    // leaves the existing range in place.
                    if (value.Equals("auto", StringComparison.OrdinalIgnoreCase))
                        s.Range = null;
                    else if (TryRange(value) is { } ranges)
                        s.Range = ranges;
                    break;
                case "pad":
                {
                    var tokens = CssParser.Tokens(value);
                    if (tokens.Count != 2)
                        break;
                    // The integer may come first or second. width is the index of the token that
                    // parses as an integer, so 3 "0" gives width 0 and "0" 3 gives width 1; the
                    // other token is the pad symbol.
                    var width = int.TryParse(tokens[0], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var a) ? 0 : 1;
                    if (int.TryParse(tokens[width], NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out var length) && length >= 0
                        && Symbol(tokens[1 - width]) is { } padSymbol)
                    {
                        s.PadLength = length;
                        s.PadSymbol = padSymbol;
                    }
                    break;
                }
                case "fallback":
                    // Only an identifier is accepted; it isn't checked here against any defined
                    // style.
                    if (CounterStyles.IsIdent(value))
                        s.Fallback = value;
                    break;
            }
        return s;
    }

    /// <summary>
    /// s.System is set before the token count is checked, so on a false return s already holds the
    /// new system; Apply returns null in that case.
    /// </summary>
    private static bool TrySystem(string value, CounterStyle s)
    {
        var tokens = CssParser.Tokens(value.ToLowerInvariant());
        if (tokens.Count == 0)
            return false;
        switch (tokens[0])
        {
            case "cyclic":
                s.System = CounterSystem.Cyclic;
                return tokens.Count == 1;
            case "numeric":
                s.System = CounterSystem.Numeric;
                return tokens.Count == 1;
            case "alphabetic":
                s.System = CounterSystem.Alphabetic;
                return tokens.Count == 1;
            case "symbolic":
                s.System = CounterSystem.Symbolic;
                return tokens.Count == 1;
            case "additive":
                s.System = CounterSystem.Additive;
                return tokens.Count == 1;
            // fixed sets First to 1 by default; "fixed 5" sets it to 5, and a non-integer second
            // token fails.
            case "fixed":
                s.System = CounterSystem.Fixed;
                s.First = 1;
                if (tokens.Count == 2)
                {
                    if (!int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture,
                            out var first))
                        return false;
                    s.First = first;
                }
                return tokens.Count <= 2;
            default:
                return false;
        }
    }

    /// <summary>
    /// A single token that isn't a valid symbol discards the whole list; an empty list also gives
    /// null.
    /// </summary>
    private static string[] TrySymbols(string value)
    {
        var list = new List<string>();
        foreach (var token in CssParser.Tokens(value))
            if (Symbol(token) is { } s)
                list.Add(s);
            else
                return null;
        return list.Count > 0 ? list.ToArray() : null;
    }

    /// <summary>Each symbol paired with its weight; weights must be non-negative
    /// integers, strictly descending.</summary>
    private static (int Weight, string Symbol)[] TryAdditive(string value)
    {
        var list = new List<(int Weight, string Symbol)>();
        foreach (var pair in CssParser.SplitTopLevel(value, ','))
        {
            var tokens = CssParser.Tokens(pair.Trim());
            if (tokens.Count != 2)
                return null;
            // As in pad, weight and symbol may appear in either order. "10 X, 5 V, 1 I" parses; "1
            // I, 5 V" fails the descending check because 5 is not below 1.
            var weight = int.TryParse(tokens[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var a) ? 0 : 1;
            if (!int.TryParse(tokens[weight], NumberStyles.Integer, CultureInfo.InvariantCulture, out var w)
                || w < 0 || Symbol(tokens[1 - weight]) is not { } sym)
                return null;
            // Equal weights fail too, so a weight of 0 can only be the last pair.
            if (list.Count > 0 && w >= list[^1].Weight)
                return null;
            list.Add((w, sym));
        }
        return list.Count > 0 ? list.ToArray() : null;
    }

    /// <summary>
    /// Comma-separated low/high pairs, where "infinite" maps to long.MinValue as a low bound and
    /// long.MaxValue as a high bound: "1 10, 20 infinite" gives (1,10) and (20,long.MaxValue). A
    /// reversed pair, a pair without exactly two tokens or an empty list makes the whole value
    /// null.
    /// </summary>
    private static (long Low, long High)[] TryRange(string value)
    {
        var list = new List<(long, long)>();
        foreach (var pair in CssParser.SplitTopLevel(value, ','))
        {
            var tokens = CssParser.Tokens(pair.Trim().ToLowerInvariant());
            if (tokens.Count != 2)
                return null;
            long low;
            if (tokens[0] == "infinite")
                low = long.MinValue;
            else if (!long.TryParse(tokens[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out low))
                return null;
            long high;
            if (tokens[1] == "infinite")
                high = long.MaxValue;
            else if (!long.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out high))
                return null;
            if (low > high)
                return null;
            list.Add((low, high));
        }
        return list.Count > 0 ? list.ToArray() : null;
    }

    /// <summary>A non-empty string / identifier term, unquoted; function terms
    /// are rejected (marker text is character data).</summary>
    private static string Symbol(string token)
    {
        var t = token.Trim();
        if (t.Length == 0)
            return null;
        // A term that starts with a quote is unquoted as a string.
        if (t[0] is '"' or '\'')
            return GeneratedContent.UnquoteMark(t);
        // Unquoted text with a parenthesis or a quote is refused, which rules out functions such
        // as url() or attr().
        if (t.Contains('(') || t.Contains('"') || t.Contains('\''))
            return null;
        // A CSS identifier, backslash escapes included (\3001 etc.).
        return t.Contains('\\') ? GeneratedContent.UnquoteMark("\"" + t + "\"") : GeneratedContent.Cut(t, 64);
    }

    /// <summary>The spec's reserved names — predefined counter-styles (and the
    /// CSS-wide keywords) may not be redefined.</summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "decimal", "disc", "square", "circle", "disclosure-open", "disclosure-closed",
        "none", "inherit", "initial", "unset", "default", "revert", "revert-layer"
    };
}
