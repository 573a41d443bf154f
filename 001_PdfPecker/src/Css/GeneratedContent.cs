/*
 * Turns a CSS content value into plain text by scanning it left to right for quoted strings, quote
 * keywords and functions, and appending each result to one builder. Evaluate charges both the
 * value and its output against the resolver's shared GeneratedBudget. EvaluateCore tokenizes the
 * value, using FindClose and SplitArgs to pull out function arguments that Function then acts on.
 * Quote keywords move resolver.QuoteDepth, so quote nesting carries from one evaluation to the
 * next in the order they run. Target functions set flags and record wanted counters on the
 * resolver's paged state.
 */
using PdfPecker.Html;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PdfPecker.Css;

/// <summary>
/// Evaluates the value of a ::before or ::after content property. Values return text; resources
/// (url(), gradients) add nothing here.
/// </summary>
static class GeneratedContent
{
    /// <summary>
    /// Cap on one evaluation's output: keyword output stops growing once past it, and the final
    /// result is truncated to it.
    /// </summary>
    const int MaxLength = 10000;
    internal const int MaxDocumentLength = 4_000_000;
    /// <summary>
    /// Leader patterns are bracketed by this pair; Function turns any copy of either inside a
    /// pattern into a space, so each pair delimits exactly one pattern.
    /// </summary>
    internal const char LeaderStart = '\uFFF9';
    internal const char LeaderEnd = '\uFFFB';

    // Quote pairs from the CLDR quotation data.
    static readonly string[] English = ["“", "”", "‘", "’"];
    /// <summary>
    /// Keys are lowercase with hyphens, matching what QuotesFor normalizes to; each array is outer
    /// open, outer close, inner open, inner close.
    /// </summary>
    static readonly Dictionary<string, string[]> LanguageQuotes =
        new(StringComparer.Ordinal)
        {
            ["de"] = ["„", "“", "‚", "‘"],
            ["cs"] = ["„", "“", "‚", "‘"],
            ["sk"] = ["„", "“", "‚", "‘"],
            ["sl"] = ["„", "“", "‚", "‘"],
            ["hr"] = ["„", "“", "‚", "‘"],
            ["et"] = ["„", "“", "‚", "‘"],
            ["sr"] = ["„", "“", "‘", "‘"],  // Serbian also uses «»
            ["bg"] = ["„", "“", "„", "“"],  // …and «»
            ["lt"] = ["„", "“", "„", "“"],
            ["fr"] = ["«", "»", "«", "»"],  // French also uses “”
            ["fr-ch"] = ["«", "»", "‹", "›"],
            ["fr-ca"] = ["«", "»", "”", "“"],
            ["it"] = ["«", "»", "“", "”"],
            ["el"] = ["«", "»", "“", "”"],
            ["ca"] = ["«", "»", "“", "”"],
            ["nb"] = ["«", "»", "‘", "’"],
            ["nn"] = ["«", "»", "‘", "’"],
            ["no"] = ["«", "»", "‘", "’"],
            ["ru"] = ["«", "»", "„", "“"],
            ["uk"] = ["«", "»", "„", "“"],
            ["nl"] = ["‘", "’", "‘", "’"],
            ["sv"] = ["”", "”", "’", "’"],
            ["fi"] = ["”", "”", "’", "’"],
            ["he"] = ["”", "”", "’", "’"],
            ["pl"] = ["„", "”", "«", "»"],
            ["hu"] = ["„", "”", "»", "«"],
            ["ro"] = ["„", "”", "«", "»"],  // Romanian also uses “”
            ["ja"] = ["「", "」", "『", "』"],
            ["zh-hant"] = ["「", "」", "『", "』"],
            ["ar"] = ["”", "“", "’", "‘"],
        };

    /// <summary>
    /// Normalizes the tag, then drops trailing subtags until a key matches: "fr_CA" becomes
    /// "fr-ca", which matches directly, while "de-at" misses and falls back to "de". A blank or
    /// unknown tag gets English.
    /// </summary>
    static string[] QuotesFor(string? lang)
    {
        if (string.IsNullOrEmpty(lang)) return English;
        // RFC 5646 tags descend to their primary subtag: "de-at" uses the German quotes.
        var key = lang.Trim().ToLowerInvariant().Replace('_', '-');
        for (; key.Length > 0; key = key[..key.LastIndexOf('-')])
        {
            if (LanguageQuotes.TryGetValue(key, out var quotes)) return quotes;
            // Stops before slicing when no hyphen is left, since LastIndexOf would return -1 and
            // the slice would throw; "en" misses once and ends up English.
            if (key.LastIndexOf('-') < 0) break;
        }
        return English;
    }

    // open-quote etc. track the nesting level, clamping at the deepest pair.
    // The :lang-style quote pairs, in document order: two per depth level.
    static string Quote(ComputedStyle? style, int depth, bool open)
    {
        var pairs = style?.Quotes;
        // With no quotes property, language pairs give only two levels: depth 0 uses indexes 0/1
        // and deeper levels 2/3, e.g. a close at depth 3 gives min(3,1)<<1 + 1 = 3.
        if (pairs == null) return QuotesFor(style?.Lang)[(Math.Min(depth, 1) << 1) + (open ? 0 : 1)];
        if (pairs.Length == 0) return "";
        // Deeper nesting reuses the last declared pair: with four strings, depth 5 clamps to level
        // 1, which is indexes 2 and 3.
        var level = Math.Min(depth, pairs.Length / 2 - 1);
        return pairs[(level << 1) + (open ? 0 : 1)];
    }

    // A counter that finds nothing is still rendered, with a value of 0: a repeat entry that
    // declares no counter at all, and any cross reference made from inside the content itself,
    // where the element being laid out has not been numbered yet.

    /// <summary>True when the value draws a bitmap, not text.</summary>
    public static bool HasImage(string value) =>
        value.Contains("url(", StringComparison.OrdinalIgnoreCase) ||
        value.Contains("gradient(", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns "" once the budget is spent, or null when the value is invalid; a failing value
    /// still costs its own length.
    /// </summary>
    public static string? Evaluate(string value, Element host, StyleResolver resolver, ComputedStyle? style = null)
    {
        // Generated content has to stop eventually: the value and the text it yields
        // both count against the budget.
        if (resolver.GeneratedBudget <= 0) return "";
        resolver.GeneratedBudget -= value.Length;
        var text = EvaluateCore(value, host, resolver, style);
        if (text == null) return null;
        // Budget 100 and a value of length 30 leave 70, so a 90-character result is cut to 70 and
        // the budget reaches 0; Math.Max covers a value longer than what was left.
        if (text.Length > resolver.GeneratedBudget) text = Cut(text, Math.Max(0, resolver.GeneratedBudget));
        resolver.GeneratedBudget -= text.Length;
        return text;
    }

    static string? EvaluateCore(string value, Element host, StyleResolver resolver, ComputedStyle? style)
    {
        // The element whose own style says how its quotes show, even inside a function.
        style ??= host.Style;
        var sb = new StringBuilder();
        int i = 0; int n = value.Length;
        while (i < n)
        {
            char c = value[i];
            // Whitespace only separates tokens, so adjacent strings join without a space.
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // An unterminated string invalidates the whole value.
            if (c is '"' or '\'') { if (!ReadString(value, ref i, sb)) return null; continue; }

            // identifier or function; letters first
            int start = i;
            while (i < n && (char.IsLetterOrDigit(value[i]) || value[i] is '-' or '_')) i++;
            // Lowercasing makes keywords and function names case-insensitive.
            string name = value[start..i].ToLowerInvariant();
            // A character that starts neither a string nor a name, such as a stray comma,
            // invalidates the value.
            if (name.Length == 0) return null;
            if (i < n && value[i] == '(')
            {
                // FindClose returns -1 when the brackets never balance, and the value is rejected.
                int close = FindClose(value, i);
                if (close < 0) return null;
                var args = SplitArgs(value[(i + 1)..close]);
                i = close + 1;
                // An unknown function or bad arguments rejects the whole value, not just that
                // part.
                if (!Function(name, args, host, resolver, sb)) return null;
            }
            else
            {
                switch (name)
                {
                    // Open uses the current depth and then increments; close decrements first. Two
                    // opens then two closes therefore pick levels 0, 1, 1, 0 and pair correctly.
                    case "open-quote": sb.Append(Quote(style, resolver.QuoteDepth, true)); resolver.QuoteDepth++; break;
                    case "close-quote":
                        // Extra closes stay at depth 0 and keep emitting the outer closing quote.
                        if (resolver.QuoteDepth > 0) resolver.QuoteDepth--;
                        sb.Append(Quote(style, resolver.QuoteDepth, false));
                        break;
                    // These two move the depth without emitting text, so later quotes still nest
                    // correctly.
                    case "no-open-quote": resolver.QuoteDepth++; break;
                    case "no-close-quote": if (resolver.QuoteDepth > 0) resolver.QuoteDepth--; break;
                    default: return null;
                }
                // Checked only after keywords; function output is bounded by the truncation below.
                if (sb.Length > MaxLength) break;
            }
        }
        return sb.Length <= MaxLength ? sb.ToString() : sb.ToString(0, MaxLength);
    }

    /// <summary>
    /// Returns false to reject the whole value; true means valid, even when nothing was appended.
    /// </summary>
    static bool Function(string name, List<string> args, Element host,
        StyleResolver resolver, StringBuilder sb)
    {
        static string Trimmed(string s) => s.Trim();
        switch (name)
        {
            case "attr":
            {
                if (args.Count == 0) return false;
                // Only the first space-separated word is used, so "data-x string" reads data-x; a
                // missing attribute appends "".
                var attr = Trimmed(args[0]).Split(' ')[0].ToLowerInvariant();
                sb.Append(host.GetAttribute(attr) ?? "");
                return true;
            }
            case "counter":
            {
                int argc = args.Count;
                if (argc is < 1 or > 2) return false;
                // The innermost (last) value is used, or 0 when no counter is found.
                var values = resolver.CounterValues(args[0]);
                // "none" succeeds with a null style, so the counter renders as "".
                if (!TryStyle(resolver, argc == 2 ? args[1] : "decimal", out var style)) return false;
                sb.Append(Format(style, values.Count > 0 ? values[^1] : 0));
                return true;
            }
            case "counters":
            {
                int argc = args.Count;
                if (argc is < 2 or > 3) return false;
                // The separator must be a quoted string; ReadString reads it starting from its
                // opening quote.
                if (args[1].Length == 0 || args[1][0] is not ('"' or '\'')) return false;
                var separator = new StringBuilder();
                int pos = 0;
                if (!ReadString(args[1], ref pos, separator)) return false;
                var values = resolver.CounterValues(args[0]);
                if (!TryStyle(resolver, argc == 3 ? args[2] : "decimal", out var style)) return false;
                // Values [1,2,3] with ". " give "1. 2. 3"; with no counter, a single 0 is
                // formatted.
                if (values.Count == 0) sb.Append(Format(style, 0));
                for (int k = 0; k < values.Count; k++)
                {
                    if (k > 0) sb.Append(separator);
                    sb.Append(Format(style, values[k]));
                }
                return true;
            }
            case "string":
            {
                int argc = args.Count;
                if (argc is < 1 or > 2) return false;
                var paged = resolver.Paged;
                // Without running strings, nothing is appended but the value stays valid; the
                // retrieval mode defaults to "first".
                if (paged.Running is { } run)
                    sb.Append(run.Get(Trimmed(args[0]), paged.CurrentPage, argc == 2 ? Trimmed(args[1]).ToLowerInvariant() : "first"));
                return true;
            }
            case "content":
            {
                // With no argument, this reads the host's own collapsed text.
                var which = args.Count > 0 ? Trimmed(args[0]).ToLowerInvariant() : "text";
                sb.Append(TextOf(host, which));
                return true;
            }
            case "target-counter":
            {
                int argc = args.Count;
                if (argc is < 2 or > 3) return false;
                var paged0 = resolver.Paged;
                // Set before the arguments are checked, so even a rejected call marks the document
                // as using targets.
                paged0.UsesTargets = true;
                string? id = TargetId(args[0], host);
                string counterName = Trimmed(args[1]);
                if (!TryStyle(resolver, argc == 3 ? args[2] : "decimal", out var style)) return false;
                int value = 0;
                if (id != null)
                {
                    // The page number comes from the PageOfId callback; with no callback or no
                    // match, it is 0.
                    if (counterName == "page") { value = paged0.PageOfId?.Invoke(id) ?? 0; }
                    else
                    {
                        // Other counters are registered as wanted and read from the snapshot
                        // stored for the id, or 0 if none exists yet.
                        paged0.WantedCounters.Add(counterName);
                        if (paged0.CounterSnapshots.TryGetValue(id, out var snap) &&
                            snap.TryGetValue(counterName, out int viaIncrement)) value = viaIncrement;
                    }
                }
                sb.Append(Format(style, value));
                return true;
            }
            case "target-text":
            {
                int argc = args.Count;
                if (argc is < 1 or > 2) return false;
                var paged0 = resolver.Paged;
                paged0.UsesTargets = true;
                string? id = TargetId(args[0], host);
                var target = id != null ? resolver.ElementById(host, id) : null;
                if (target != null)
                {
                    var which = argc == 2 ? Trimmed(args[1]).ToLowerInvariant() : "content";
                    // "content" maps to the target's own text; before, after and first-letter pass
                    // through to TextOf.
                    sb.Append(TextOf(target, which == "content" ? "text" : which));
                }
                return true;
            }
            case "leader":
            {
                if (args.Count != 1) return false;
                var arg = Trimmed(args[0]);
                // Keywords map to fixed patterns, and a quoted argument is unquoted; anything
                // else, or an empty string, rejects the value.
                string? chars = arg.ToLowerInvariant() switch
                {
                    "dotted" => ". ",
                    "solid" => "_",
                    "space" => " ",
                    _ => arg.Length > 0 && arg[0] is '"' or '\'' ? UnquoteString(arg) : null
                };
                if (string.IsNullOrEmpty(chars)) return false;
                // Private sentinels around the pattern: they do not render, and the place
                // where fill happens is the one place that knows the measure.
                sb.Append(LeaderStart).Append(chars.Replace(LeaderStart, ' ').Replace(LeaderEnd, ' ')).Append(LeaderEnd);
                return true;
            }
            case "url":
            case "image-set":
            case "linear-gradient":
            case "radial-gradient":
                // Image functions are accepted so the value stays valid, but they contribute no
                // text.
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// An unknown style name fails and rejects the value; the name is trimmed but not lowercased
    /// before lookup.
    /// </summary>
    static bool TryStyle(StyleResolver resolver, string name, out CounterStyle? style)
    {
        style = null;
        var key = name.Trim();
        if (key.Equals("none", StringComparison.OrdinalIgnoreCase)) return true;
        if (!resolver.CounterStyles.TryGet(key, out var s)) return false;
        style = s;
        return true;
    }

    static string Format(CounterStyle? style, int value) => style?.Represent(value) ?? "";

    /// <summary>
    /// Reads the reference from attr(name) on the host, from url(...) quoted or bare, or from a
    /// quoted string. It needs '#' plus at least one character and percent-decodes the rest, so
    /// "#sec%201" gives "sec 1".
    /// </summary>
    static string? TargetId(string arg, Element host)
    {
        string v = arg.Trim();
        string raw;
        if (v.StartsWith("attr(", StringComparison.OrdinalIgnoreCase) && v.EndsWith(')'))
            raw = host.GetAttribute(v[5..^1].Trim().Split(' ')[0].ToLowerInvariant()) ?? "";
        else if (v.StartsWith("url(", StringComparison.OrdinalIgnoreCase) && v.EndsWith(')'))
            raw = UnquoteString(v[4..^1].Trim()) ?? v[4..^1].Trim();
        else raw = UnquoteString(v) ?? "";
        raw = raw.Trim();
        if (raw.Length < 2 || raw[0] != '#') return null;
        string id = raw[1..];
        // If unescaping throws, the id is used as written.
        try { return Uri.UnescapeDataString(id); } catch (UriFormatException) { return id; }
    }


    /// <summary>Text of a ::before/::after child, or the element's own text for "content".</summary>
    internal static string TextOf(Element e, string which)
    {
        (string pseudo, int part) = which switch
        {
            "before" => ("::before", 0),
            "after" => ("::after", 0),
            "first-letter" => ("", 1),
            _ => ("", 2)
        };
        // Part 2 is the element's own text, part 1 its first character, and part 0 a generated
        // pseudo child.
        if (part == 2) return OwnText(e);
        if (part == 1)
        {
            // First letter of the block's own text.
            string own = OwnText(e);
            if (own.Length == 0) return "";
            // A surrogate pair is kept whole, so a leading emoji returns two code units.
            return char.IsSurrogatePair(own, 0) ? own[..2] : own[..1];
        }
        foreach (var child in e.Children)
        {
            // The first generated child named ::before or ::after supplies the collapsed text.
            if (child is Element ce && ce.Generated && ce.Name == pseudo)
                return Collapse(ce.InnerText());
        }
        return "";
    }

    /// <summary>Text directly in this block, descending into inline children.</summary>
    static string OwnText(Element e)
    {
        var sb = new StringBuilder();
        CollectText(e, sb);
        return Collapse(sb.ToString());
    }

    /// <summary>
    /// Drops leading and trailing whitespace and turns each inner run into one space: "  a \n b  "
    /// becomes "a b".
    /// </summary>
    static string Collapse(string text)
    {
        var sb = new StringBuilder(text.Length);
        bool space = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c)) { if (sb.Length > 0) space = true; continue; }
            if (space) { sb.Append(' '); space = false; }
            sb.Append(c);
        }
        return sb.ToString();
    }

    internal static string? UnquoteString(string v)
    {
        int i = 0; var sb = new StringBuilder();
        // The whole input must be one quoted string: i == v.Length rejects trailing text, so "a"x
        // gives null.
        return v.Length >= 2 && v[0] is '"' or '\'' && ReadString(v, ref i, sb) && i == v.Length ? sb.ToString() : null;
    }

    // A string-set value is cut to this length.
    internal const int MaxMarkLength = 64;

    internal static string? UnquoteMark(string v)
    {
        string? s = UnquoteString(v);
        // Values for string-set are capped at MaxMarkLength, keeping surrogate pairs whole.
        return s == null ? null : Cut(s, MaxMarkLength);
    }

    // Cuts to the length without leaving half of a surrogate pair behind.
    internal static string Cut(string s, int length)
    {
        if (s.Length <= length) return s;
        // "ab😀" cut to 3 ends on a high surrogate, so it becomes "ab".
        if (length > 0 && char.IsHighSurrogate(s[length - 1])) length--;
        return s[..length];
    }

    /// <summary>
    /// i must point at the opening quote and ends just past the closing quote; returns false when
    /// the input ends first.
    /// </summary>
    static bool ReadString(string v, ref int i, StringBuilder sb)
    {
        char quote = v[i++];
        while (i < v.Length)
        {
            char c = v[i];
            if (c == quote) { i++; return true; }
            // A raw newline does not end a string; it is kept as it is.
            if (c == '\\' && i + 1 < v.Length)
            {
                i++;
                if (Uri.IsHexDigit(v[i]))
                {
                    int b = i;
                    while (i < v.Length && i - b < 6 && Uri.IsHexDigit(v[i])) i++;
                    int cp = int.Parse(v.AsSpan(b, i - b), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    if (i < v.Length && v[i] == ' ') i++;
                    sb.Append(char.ConvertFromUtf32(cp == 0 || cp > 0x10FFFF || cp is >= 0xD800 and <= 0xDFFF ? 0xFFFD : cp));
                }
                else
                {
                    // A backslash before a line break drops the break.
                    if (v[i] is '\n' or '\r') i++;
                    else sb.Append(v[i++]);
                }
                continue;
            }
            sb.Append(c); i++;
        }
        return false;
    }

    // The bracket closing the function at open, matching strings and nested brackets.
    static int FindClose(string v, int open)
    {
        // Depth rises at the opening bracket itself, so the match is the bracket that brings it
        // back to 0. Inside quotes a backslash skips the next character, so an escaped quote does
        // not end the string.
        int depth = 0; char q = '\0';
        for (int j = open; j < v.Length; j++)
        {
            char c = v[j];
            if (q != '\0') { if (c == '\\') j++; else if (c == q) q = '\0'; continue; }
            if (c is '"' or '\'') { q = c; continue; }
            if (c == '(') depth++;
            else if (c == ')' && --depth == 0) return j;
        }
        return -1;
    }

    /// <summary>
    /// Commas inside quotes do not split. Empty input gives no arguments, while "a," gives "a" and
    /// "".
    /// </summary>
    static List<string> SplitArgs(string s)
    {
        var args = new List<string>(); int start = 0; char q = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (q != '\0') { if (c == '\\') i++; else if (c == q) q = '\0'; continue; }
            if (c is '"' or '\'') q = c;
            else if (c == ',') { args.Add(s[start..i].Trim()); start = i + 1; }
        }
        string last = s[start..].Trim();
        if (last.Length > 0 || args.Count > 0) args.Add(last);
        return args;
    }

    /// <summary>
    /// Appends text nodes verbatim and recurses into elements, skipping generated pseudo elements
    /// so their text is not counted as the element's own.
    /// </summary>
    internal static void CollectText(Element e, StringBuilder sb)
    {
        foreach (var node in e.Children)
        {
            if (node is TextNode t) sb.Append(t.Text);
            else if (node is Element ce && !ce.Generated) CollectText(ce, sb);
        }
    }
}
