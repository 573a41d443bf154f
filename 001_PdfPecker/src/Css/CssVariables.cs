using System.Text;

namespace PdfPecker.Css;

/// <summary>Custom property (CSS Variables L1) substitution for <c>var()</c>.</summary>
/// <remarks>
/// <para>Substitution works on the value text. An undefined <c>--x</c> takes the fallback. With no
/// fallback, the reference makes the whole value invalid (<see langword="null"/>). Quoted
/// parentheses and commas neither end a reference nor split its fallback.</para>
///
/// <para><see cref="CssVarScope"/> chains the scopes, and <see cref="Compute"/> builds one for an
/// element. A reference cycle among an element's own declarations leaves every name on the cycle
/// undefined.</para>
/// </remarks>
internal static class CssVariables
{
    /// <summary>Cap on nested substitution: a <c>var()</c> can name another <c>var()</c>, and a fallback
    /// can hold one, so the expansion recurses. Deep enough for any real chain, shallow enough that
    /// pathological input stops well short of exhausting the stack.</summary>
    private const int MaxDepth = 32;

    /// <summary>Cap on a computed value's length. Each expansion can double the text
    /// (<c>--a:var(--b) var(--b); --b:var(--c) var(--c)...</c>), so a few lines of hostile CSS could
    /// otherwise grow without bound. Backstops the depth cap. (<c>internal</c>: a test pins the
    /// boundary.)</summary>
    internal const int MaxLength = 1_048_576;

    /// <summary>Substitute every <c>var(--name, fallback)</c> in <paramref name="value"/> from
    /// <paramref name="vars"/>. Returns <see langword="null"/> when a reference is undefined and has no
    /// fallback: the declaration is then invalid.</summary>
    public static string? Substitute(string value, CssVarScope vars, int depth = 0)
        => Substitute(value, vars, null, depth);

    /// <summary>
    /// The private overload carries the element's own declarations so a name it declares resolves
    /// through its cycle detection; the public entry passes none.
    /// </summary>
    private static string? Substitute(string value, CssVarScope vars, OwnValues? own, int depth)
    {
        // Both caps fail closed: an over-deep or over-long expansion invalidates the declaration
        // rather than truncating it.
        if (depth > MaxDepth || value.Length > MaxLength) return null;
        int i = value.IndexOf("var(", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return value;

        var sb = new StringBuilder(value.Length + 16);
        int cursor = 0;
        while (i >= 0)
        {
            // A preceding letter/digit/hyphen means this is the tail of an identifier (`--foovar(--x)`),
            // not a function call.
            if (i > 0 && (char.IsLetterOrDigit(value[i - 1]) || value[i - 1] == '-'))
            { i = value.IndexOf("var(", i + 4, StringComparison.OrdinalIgnoreCase); continue; }

            // open indexes the "(" after "var", so for "var(--x)" at 0, open is 3 and args runs
            // from 4 to the closing paren.
            int open = i + 3;
            int close = MatchingParen(value, open);
            // An unclosed var( makes the whole value invalid.
            if (close < 0) return null;

            // Text between the previous reference and this one is copied verbatim.
            sb.Append(value, cursor, i - cursor);
            string args = value[(open + 1)..close];
            int comma = TopLevelComma(args);
            // Without a top-level comma the whole argument is the name; "var(--x,)" gives an empty
            // fallback, which still counts as one.
            string name = (comma < 0 ? args : args[..comma]).Trim();
            string? fallback = comma < 0 ? null : args[(comma + 1)..].Trim();

            string? rep = null;
            // The scope lookup only confirms the name holds a non-empty value; the value itself is
            // taken from own.Resolve so the cycle check sees it.
            if (own is not null && own.Declares(name))
            {
                // A name the element declares itself resolves through its own declarations, which
                // detect reference cycles among them.
                if (vars.TryGetValue(name, out string? staleAtOwnDepth) && staleAtOwnDepth.Length > 0)
                    rep = own.Resolve(name, depth + 1);
            }
            else
            {
                // Any other name takes the value the scope holds for it.
                if (vars is not null && vars.TryGetValue(name, out string? raw) && raw.Length > 0)
                    rep = Substitute(raw, vars, own, depth + 1);
            }
            // An empty value counts as undefined here, so the fallback applies to it as well.
            rep ??= fallback is null ? null : Substitute(fallback, vars, own, depth + 1);
            // Checks growth before appending so a single huge expansion cannot push the builder
            // past the cap.
            if (rep is null || sb.Length + rep.Length > MaxLength) return null;

            sb.Append(rep);
            cursor = close + 1;
            i = value.IndexOf("var(", cursor, StringComparison.OrdinalIgnoreCase);
        }
        sb.Append(value, cursor, value.Length - cursor);
        // The trailing text can still push the result over the cap.
        return sb.Length > MaxLength ? null : sb.ToString();
    }

    /// <summary>Build the custom-property scope of an element: inherit <paramref name="inherited"/>,
    /// then the element's own declarations, each resolved against the element's raw values.</summary>
    public static CssVarScope Compute(CssVarScope? inherited, List<KeyValuePair<string, string>> own)
    {
        // This raw scope holds the declared text before var() so resolution can see every sibling
        // declaration regardless of order.
        var scope = new CssVarScope(inherited);
        // `initial` and `inherit` are matched case-insensitively.
        var raw = new OwnValues(scope, own);
        foreach (var (name, v) in own)
        {
            string vt = v.Trim();
            // A null entry shadows any inherited value for the name.
            if (vt.Equals("initial", StringComparison.OrdinalIgnoreCase)) scope.Set(name, null);
            else if (vt.Equals("inherit", StringComparison.OrdinalIgnoreCase))
            {
                // `inherit` copies the ancestor's value; with none, the name stays undefined.
                scope.Set(name, inherited is not null && inherited.TryGetValue(name, out string? it) ? it : null);
            }
            else scope.Set(name, vt);
        }
        // A fresh scope keeps unresolved raw text from leaking to descendants; only resolved
        // values, or null for invalid ones, are stored.
        var ownScope = new CssVarScope(inherited);
        // The declarations resolve against the complete raw set, into a scope of their own.
        foreach (var (name, _) in own) ownScope.Set(name, raw.Resolve(name, 0));
        return ownScope;
    }

    /// <summary>The index of the parenthesis closing the one at <paramref name="open"/>, or -1.
    /// Parentheses inside quoted strings do not count.</summary>
    private static int MatchingParen(string s, int open)
    {
        int level = 0;
        char quote = '\0';
        for (int i = open; i < s.Length; i++)
        {
            char ch = s[i];
            if (quote != '\0')
            {
                // A backslash skips the next character, so an escaped quote does not end the
                // string.
                if (ch == '\\') i++;
                else if (ch == quote) quote = '\0';
            }
            else if (ch == '"' || ch == '\'') quote = ch;
            else if (ch == '(') level++;
            else if (ch == ')' && --level == 0) return i;
        }
        // Unbalanced input yields -1, which callers treat as invalid.
        return -1;
    }

    /// <summary>The index of the first comma outside parentheses and quoted strings, or -1.</summary>
    private static int TopLevelComma(string s)
    {
        int level = 0;
        char quote = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (quote != '\0')
            {
                // Same quoting rule as MatchingParen, so both agree on where strings lie.
                if (ch == '\\') i++;
                else if (ch == quote) quote = '\0';
            }
            else if (ch == '"' || ch == '\'') quote = ch;
            else if (ch == '(') level++;
            else if (ch == ')') level--;
            else if (ch == ',' && level == 0) return i;
        }
        return -1;
    }

    /// <summary>The element's own custom-property values, before <c>var()</c>, and their resolution.
    /// Each name is resolved once and cached; names on a reference cycle resolve to
    /// <see langword="null"/>.</summary>
    private sealed class OwnValues
    {
        private readonly CssVarScope _raw;
        private readonly Dictionary<string, string?> _resolved = new(StringComparer.Ordinal);
        private readonly List<string> _active = new();
        private readonly HashSet<string> _cyclic = new(StringComparer.Ordinal);
        private readonly HashSet<string> _names;

        public OwnValues(CssVarScope raw, List<KeyValuePair<string, string>> own)
        {
            _raw = raw;
            _names = NamesOf(own);
        }

        private static HashSet<string> NamesOf(List<KeyValuePair<string, string>> own)
        {
            var names = new HashSet<string>(own.Count, StringComparer.Ordinal);
            foreach (var (name, _) in own) names.Add(name);
            return names;
        }

        public bool Declares(string name) => _names.Contains(name);

        /// <summary>The value <c>--name</c> sees at computed-value time: undefined when the name has no
        /// value in the raw scope, when a reference in its value is undefined without a fallback, or
        /// when its value refers back to it, directly or through other names.</summary>
        public string? Resolve(string name, int depth)
        {
            // A cached null also answers, so a name found cyclic or invalid is never resolved
            // twice.
            if (_resolved.TryGetValue(name, out string? hit)) return hit;

            // _active is the current resolution path; finding the name on it means a cycle closes
            // here.
            int onPath = _active.IndexOf(name);
            if (onPath >= 0)
            {
                // The names the cycle passes through are the ones to drop.
                for (int i = onPath; i < _active.Count; i++) _cyclic.Add(_active[i]);
                // The null returned mid-cycle is not cached, so names that merely reference the
                // cycle can still fall back.
                return null;
            }
            string? raw;
            if (!_raw.TryGetValue(name, out raw))
            { _resolved[name] = null; return null; }

            // Values without var() need no path tracking and are cached as written.
            if (!CssParser.HasVar(raw)) return _resolved[name] = raw;

            _active.Add(name);
            string? computed = Substitute(raw, _raw, this, depth);
            // Popped before the cyclic check so the path stays a true stack even when Substitute
            // returns early.
            _active.RemoveAt(_active.Count - 1);
            // A name marked cyclic while its own value was expanding becomes undefined, even if a
            // fallback produced text.
            return _resolved[name] = _cyclic.Contains(name) ? null : computed;
        }
    }
}
