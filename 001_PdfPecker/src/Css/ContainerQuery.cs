using System.Buffers;
using System.Text;
using PdfPecker.Html;

namespace PdfPecker.Css;

/// <summary>
/// A parsed @container condition tree: the size queries --
/// (width|inline-size|height|block-size|aspect-ratio|orientation) -- are evaluated against the
/// container's laid-out box, the style queries -- style(--x: value | --x) -- against its
/// custom properties, combinable by not/and/or.
/// </summary>
internal sealed class ContainerQuery
{
    /// <summary>Deepest accepted nesting of conditions; bounds the recursion of parsing.</summary>
    private const int MaxDepth = 16;

    /// <summary>The named container this query targets, or null for the nearest one.</summary>
    public readonly string Name;

    /// <summary>Whether the query tests the container's inline (w) size.</summary>
    public readonly bool NeedsWidth;

    /// <summary>Whether the query tests the container's block (h) size.</summary>
    public readonly bool NeedsHeight;

    /// <summary>Whether the query tests any size of the container.</summary>
    public bool NeedsSize => NeedsWidth || NeedsHeight;

    readonly Node _condition;

    ContainerQuery(string name, Node condition)
    {
        Name = name;
        _condition = condition;
        // The axes are gathered once here so that Accepts can check a container's type without
        // walking the tree again.
        condition.Axes(ref NeedsWidth, ref NeedsHeight);
    }

    /// <summary>The parsed prelude (the text between <c>@container</c> and its block) -- optional
    /// container-name, then '(' condition ')', combinable by not/and/or.
    /// Null for an empty prelude, a malformed condition or an empty feature parenthesis.</summary>
    public static ContainerQuery Parse(string prelude)
    {
        string s = prelude.Trim();
        if (s.Length == 0)
        {
            return null;
        }
        string name = null;
        if (s[0] != '(')
        {
            // The first word runs up to whitespace or '(', so in 'card(' the word 'card' ends
            // right at the parenthesis.
            int start = 0;
            while (start < s.Length && !char.IsWhiteSpace(s[start]) && s[start] != '(')
            {
                start++;
            }
            string word = s.Substring(0, start);
            // A container-name is any custom ident (not none/and/not/or/CSS-wide keyword) and cannot
            // open with a digit -- '@container 42 (...) { }' is an invalid condition, not a name.
            if (!word.Equals("not", StringComparison.OrdinalIgnoreCase)
                && (start >= s.Length || s[start] != '('))
            {
                if (!IsName(word))
                {
                    return null;
                }
                name = word;
                s = s.Substring(start).Trim();
            }
        }
        Node node = ParseCondition(s, 0, false);
        return node == null ? null : new ContainerQuery(name, node);
    }

    /// <summary>A <name> token is an @container name: any custom ident that is not a filler or CSS-wide
    /// keyword, does not open with a digit and is not another query keyword.</summary>
    internal static bool IsName(string word)
    {
        // '-1a' is refused just like '1a', because an ident cannot begin with a hyphen and then a
        // digit.
        if (word.Length == 0 || char.IsDigit(word[0])
            || (word.Length > 1 && word[0] == '-' && char.IsDigit(word[1])))
        {
            return false;
        }
        foreach (char c in word)
        {
            // Non-ASCII characters are let through whatever they are; only ASCII punctuation other
            // than '-' and '_' rules a word out.
            if (!char.IsLetterOrDigit(c) && c != '-' && c != '_' && c <= 127)
            {
                return false;
            }
        }
        switch (word.ToLowerInvariant())
        {
            case "none":
            case "and":
            case "not":
            case "or":
            case "initial":
            case "inherit":
            case "default":
            case "unset":
            case "revert":
            case "revert-layer":
                return false;
            default:
                return true;
        }
    }

    /// <summary>Whether (a container collecting) the styled node qualifies: its established containment
    /// and its name filter both hold.</summary>
    public bool Accepts(ComputedStyle container)
    {
        if (Name != null
            && (container.ContainerNames == null || Array.IndexOf(container.ContainerNames, Name) < 0))
        {
            return false;
        }
        // A height test needs size containment; a container of type normal answers no size test.
        return !NeedsHeight || container.ContainerType == ContainerType.Size
            ? !(NeedsWidth && container.ContainerType == ContainerType.Normal) : false;
    }

    /// <summary>Whether the container's condition holds for it, resolved against the element's laid-out
    /// box (<see cref="PdfPecker.Html.Element.ContainerWidth"/>/<see cref="PdfPecker.Html.Element.ContainerHeight"/>),
    /// its own font sizes (the size units) and the custom properties in effect on it (the style queries).</summary>
    public bool Matches(Element container, float rootFontSize)
    {
        ComputedStyle s = container.Style;
        Context c = new(container.ContainerWidth, container.ContainerHeight, s.FontSize, rootFontSize, s.CustomProperties);
        // An unknown result (a NaN size or an unparsable length) counts as no match, the same as
        // false.
        return _condition.Evaluate(c) == true;
    }

    static Node ParseCondition(string s, int depth, bool style)
    {
        s = s.Trim();
        if (s.Length == 0 || depth > MaxDepth)
        {
            return null;
        }
        if (StartsWithNot(s))
        {
            // Cutting three characters is safe because StartsWithNot has already seen 'not'
            // followed by whitespace or '('.
            string inner = s.Substring(3).Trim();
            // not only negates one fully parenthesized in_condition leaf -- "not a and b" is invalid.
            int start = inner.IndexOf('(');
            // The negated group must close at the very end of the text, so 'not (a) and (b)' is
            // rejected rather than read as '(not a) and b'.
            if (start < 0 || MediaQuery.MatchingParen(inner, start) != inner.Length - 1)
            {
                return null;
            }
            Node node = ParseCondition(inner, depth + 1, style);
            return node == null ? null : new Not(node);
        }
        List<Node> nodes = [];
        string op = null;
        int pos = 0;
        while (true)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
            {
                pos++;
            }
            if (pos >= s.Length)
            {
                return null;
            }
            int kwStart = pos;
            // A keyword in front of '(' names a function; letters, digits and '-' are read as part
            // of that name.
            while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || s[pos] == '-'))
            {
                pos++;
            }
            if (pos >= s.Length || s[pos] != '(')
            {
                return null;
            }
            int close = MediaQuery.MatchingParen(s, pos);
            if (close < 0)
            {
                return null;
            }
            Node node;
            if (kwStart == pos)
            {
                // A primary: '(in_condition)' or '(<size-feature>)'.
                node = ParseInParens(s.Substring(pos, close - pos + 1), depth + 1, style);
            }
            else if (!style && s.Substring(kwStart, pos - kwStart).Equals("style", StringComparison.OrdinalIgnoreCase))
            {
                // 'style(...)', not within another style query.
                node = ParseStyleQuery(s.Substring(pos + 1, close - pos - 1).Trim(), depth + 1);
            }
            else
            {
                node = null;
            }
            if (node == null)
            {
                return null;
            }
            nodes.Add(node);
            pos = close + 1;
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
            {
                pos++;
            }
            if (pos >= s.Length)
            {
                break;
            }
            int opStart = pos;
            while (pos < s.Length && char.IsLetter(s[pos]))
            {
                pos++;
            }
            string word = s.Substring(opStart, pos - opStart).ToLowerInvariant();
            // Because '&&' binds tighter than '||', this reads as: not and/or at all, or a
            // different keyword from the one already in use.
            if (word != "and" && word != "or" || op != null && op != word)
            {
                // A bare feature list (no keyword) or mixed and/or (needs parentheses).
                return null;
            }
            op = word;
        }
        // A single term is returned as it is, with no junction wrapped around it, so '((width >
        // 1px))' reduces to the bare comparison.
        return nodes.Count == 1 ? nodes[0] : new Junction([.. nodes], op == "or");
    }

    static bool StartsWithNot(string s) =>
        s.StartsWith("not", StringComparison.OrdinalIgnoreCase) && s.Length > 3
        && (char.IsWhiteSpace(s[3]) || s[3] == '(');

    /// <summary>
    /// One '(...)' term inside an @container condition: ranges, boolean features and width:/height: comparisons.
    /// </summary>
    static Node ParseInParens(string s, int depth, bool style)
    {
        string inner = s.Substring(1, s.Length - 2).Trim();
        if (inner.Length == 0)
        {
            // Empty parentheses are invalid.
            return null;
        }
        // A nested condition: another parenthesized group, a negation or a style query.
        if (inner[0] == '(' || StartsWithNot(inner)
            || (!style && inner.StartsWith("style(", StringComparison.OrdinalIgnoreCase)))
        {
            return ParseCondition(inner, depth, style);
        }
        if (style)
        {
            // <style-feature>: a bare '--name', or '--name: value'.
            return ParseStyleFeature(inner);
        }
        // Size features are matched in lower case, so the value text (units, 'portrait') is
        // lowered with them. Style features are handled earlier and keep their case.
        string token = inner.ToLowerInvariant();
        int colon = token.IndexOf(':');
        if (colon >= 0)
        {
            string feature = token.Substring(0, colon).Trim();
            string value = token.Substring(colon + 1).Trim();
            if (value.Length == 0)
            {
                return null;
            }
            // Legacy <size-feature>: width/height, with optional min-/max- prefix (CSS3).
            string prefix = "=";
            if (feature.StartsWith("min-", StringComparison.Ordinal))
            {
                prefix = ">=";
                feature = feature.Substring(4);
            }
            else if (feature.StartsWith("max-", StringComparison.Ordinal))
            {
                prefix = "<=";
                feature = feature.Substring(4);
            }
            Feature f = FeatureOf(feature);
            // Orientation takes no min-/max- prefix; Create also accepts it only with '='.
            return prefix != "=" && f == Feature.Orientation ? null : Comparison.Create(f, prefix, value);
        }
        if (token.AsSpan().IndexOfAny(RangeOperators) >= 0)
        {
            return ParseRange(token);
        }
        Feature flag = FeatureOf(token);
        return flag == Feature.None ? null : new BooleanFeature(flag);
    }

    /// <summary>
    /// style(condition | feature): true where the styled node has a custom property equal to the given value
    /// ('style(--scheme: dark)') or a value at all ('style(--compact)').
    /// </summary>
    static Node ParseStyleQuery(string s, int depth)
    {
        if (s.Length == 0)
        {
            return null;
        }
        // A nested style condition rather than one bare feature: 'style((--a) or (--b))'.
        return s[0] == '(' || StartsWithNot(s) ? ParseCondition(s, depth, true) : ParseStyleFeature(s);
    }

    static StyleFeature ParseStyleFeature(string s)
    {
        int colon = s.IndexOf(':');
        string name = (colon < 0 ? s : s.Substring(0, colon)).Trim();
        // Only a custom property is accepted as a style feature.
        if (!name.StartsWith("--", StringComparison.Ordinal) || name.Length == 2)
        {
            return null;
        }
        if (colon < 0)
        {
            return new StyleFeature(name, null);
        }
        // Custom properties compare as raw text, with whitespace runs collapsed.
        string value = s.Substring(colon + 1).Trim();
        return value.Length == 0 ? null : new(name, NormalizeSpace(value));
    }

    /// <summary>Collapses whitespace runs to one space, as computed custom property values do.</summary>
    static string NormalizeSpace(string v)
    {
        StringBuilder sb = new(v.Length);
        bool space = false;
        string trimmed = v.Trim();
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            if (char.IsWhiteSpace(c))
            {
                space = true;
                continue;
            }
            if (space)
            {
                sb.Append(' ');
            }
            space = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Range syntax: 'a < width', 'width >= a', 'a <= width <= b'.</summary>
    static Node ParseRange(string s)
    {
        List<string> ops = [];
        List<string> ids = [];
        int start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c is '<' or '=' or '>')
            {
                ids.Add(s.Substring(start, i - start).Trim());
                string op = c.ToString();
                // '<=' and '>=' are read as one operator, while '=' never joins a following '=';
                // 'a == b' therefore leaves an empty operand and is rejected below.
                if (c != '=' && i + 1 < s.Length && s[i + 1] == '=')
                {
                    op += "=";
                    i++;
                }
                ops.Add(op);
                start = i + 1;
            }
        }
        ids.Add(s.Substring(start).Trim());
        if (ids.Exists(p => p.Length == 0))
        {
            return null;
        }

        // Flip mirrors an operator when the feature stands on its right: '10px < width' becomes
        // 'width > 10px'.
        static string Flip(string op) => op switch
        {
            "<" => ">",
            "<=" => ">=",
            ">" => "<",
            ">=" => "<=",
            _ => op,
        };

        if (ids.Count == 2)
        {
            // The size feature on either side; 'a <= width' flips to 'width >= a'.
            Feature f0 = FeatureOf(ids[0]);
            if (f0 != Feature.None && f0 != Feature.Orientation)
            {
                return Comparison.Create(f0, ops[0], ids[1]);
            }
            Feature f1 = FeatureOf(ids[1]);
            return f1 != Feature.None && f1 != Feature.Orientation ? Comparison.Create(f1, Flip(ops[0]), ids[0]) : null;
        }
        // Both operators must point the same way and neither may be '='; 'a < width > b' and 'a =
        // width = b' are rejected.
        if (ids.Count == 3 && ops[0][0] == ops[1][0] && ops[0][0] != '=')
        {
            // Double range: 'a <= width <= b'; the two operators point the same way.
            Feature f = FeatureOf(ids[1]);
            if (f == Feature.None || f == Feature.Orientation)
            {
                return null;
            }
            Comparison lo = Comparison.Create(f, Flip(ops[0]), ids[0]);
            Comparison hi = Comparison.Create(f, ops[1], ids[2]);
            return lo != null && hi != null ? new Junction([lo, hi], false) : null;
        }
        return null;
    }

    static Feature FeatureOf(string name) => name.Trim() switch
    {
        "width" or "inline-size" => Feature.Width,
        "height" or "block-size" => Feature.Height,
        "aspect-ratio" => Feature.AspectRatio,
        "orientation" => Feature.Orientation,
        _ => Feature.None,
    };

    // The container units -- cqw cqh cqi cqb cqmin cqmax -- are
    // relative to the container a size query is collecting, falling back to the page area.
    // Thread-static by design: a value always resolves on the caller's render thread, one resolution
    // at a time, while concurrent renders each see their own.

    [ThreadStatic]
    static float t_cqWidth;

    [ThreadStatic]
    static float t_cqHeight;

    [ThreadStatic]
    static bool t_cqSet;

    /// <summary>Installs the box the container units resolve against, returning the previous one.</summary>
    internal static (bool, float, float) SetUnits(float width, float height)
    {
        (bool, float, float) saved = (t_cqSet, t_cqWidth, t_cqHeight);
        t_cqSet = true;
        t_cqWidth = width;
        t_cqHeight = height;
        return saved;
    }

    /// <summary>Reinstalls <see cref="SetUnits"/>' saved box.</summary>
    internal static void RestoreUnits((bool, float, float) saved)
    {
        (t_cqSet, t_cqWidth, t_cqHeight) = saved;
    }

    static readonly SearchValues<char> RangeOperators = SearchValues.Create("<>=");

    /// <summary>The length of a container unit under the installed box (or the page area without one).</summary>
    internal static float? UnitValue(string unit, float vw, float vh)
    {
        // Anything not starting with 'cq' returns null, so the caller can go on to try the other
        // units.
        if (unit.Length < 3 || unit[0] != 'c' || unit[1] != 'q')
        {
            return null;
        }
        // A NaN side of the installed box falls back to the page area on that axis alone, so a
        // container that only has a known width still resolves cqh against the page height.
        float w = t_cqSet && !float.IsNaN(t_cqWidth) ? t_cqWidth : vw;
        float h = t_cqSet && !float.IsNaN(t_cqHeight) ? t_cqHeight : vh;
        return unit switch
        {
            "cqw" or "cqi" => w,
            "cqh" or "cqb" => h,
            "cqmin" => MathF.Min(w, h),
            "cqmax" => MathF.Max(w, h),
            _ => null,
        };
    }

    /// <summary>Whether a value uses a container unit.</summary>
    internal static bool HasContainerUnit(string value)
    {
        // A unit follows a number: 'cq' after a digit or '.', followed by the unit's next letter.
        for (int i = value.IndexOf("cq", StringComparison.OrdinalIgnoreCase); i > 0; i = value.IndexOf("cq", i + 2, StringComparison.OrdinalIgnoreCase))
        {
            char before = value[i - 1];
            // Checking only the letter after 'cq' is enough to cover cqw, cqh, cqi, cqb and both
            // cqmin and cqmax.
            if ((char.IsDigit(before) || before == '.') && i + 2 < value.Length
                    && char.ToLowerInvariant(value[i + 2]) is 'w' or 'h' or 'i' or 'b' or 'm')
            {
                return true;
            }
        }
        return false;
    }

    enum Feature : byte
    {
        None,
        Width,
        Height,
        AspectRatio,
        Orientation,
    }

    /// <summary>One node of a condition tree.</summary>
    abstract class Node
    {
        public abstract bool? Evaluate(in Context c);
        public virtual void Axes(ref bool width, ref bool height) { }

        protected static void FeatureAxes(Feature f, ref bool width, ref bool height)
        {
            // Aspect-ratio and orientation read both sides of the box, so they mark both axes as
            // needed.
            if (f is Feature.Width or Feature.AspectRatio or Feature.Orientation)
            {
                width = true;
            }
            if (f is Feature.Height or Feature.AspectRatio or Feature.Orientation)
            {
                height = true;
            }
        }
    }

    /// <summary><c>not c</c></summary>
    sealed class Not(Node inner) : Node
    {
        /// <summary>
        /// Negating an unknown stays unknown, so 'not (width &gt; 10px)' on a container with no
        /// laid-out width still fails to match.
        /// </summary>
        public override bool? Evaluate(in Context c) => inner.Evaluate(c) is bool v ? !v : null;
        public override void Axes(ref bool width, ref bool height) => inner.Axes(ref width, ref height);
    }

    /// <summary><c>a and b and ...</c> / <c>a or b or ...</c></summary>
    sealed class Junction(Node[] parts, bool or) : Node
    {
        public override bool? Evaluate(in Context c)
        {
            bool anyUnknown = false;
            foreach (Node part in parts)
            {
                bool? v = part.Evaluate(c);
                if (v == null)
                {
                    anyUnknown = true;
                }
                else if (v.Value == or)
                {
                    // The first decisive part settles the junction, so parts after it are never
                    // evaluated; a true part ends an or, a false part ends an and.
                    return or;
                }
            }
            // With no part decisive, any unknown part makes the whole unknown; otherwise and
            // yields true and or yields false, so 'a or b' with a unknown and b false stays
            // unknown.
            return anyUnknown ? null : !or;
        }

        public override void Axes(ref bool width, ref bool height)
        {
            foreach (Node part in parts)
            {
                part.Axes(ref width, ref height);
            }
        }
    }

    /// <summary>A <c>style(--name)</c> or <c>style(--name: value)</c> feature test against the styled node's computed values.</summary>
    sealed class StyleFeature(string name, string value) : Node
    {
        public override bool? Evaluate(in Context c)
        {
            // A blank value counts as unset.
            string v = c.Vars != null && c.Vars.TryGetValue(name, out string computed) && computed.Trim().Length > 0 ? computed : null;
            // The query value was already collapsed when it was parsed, so only the computed side
            // is collapsed here before the two are compared.
            return value == null ? v != null : v != null && NormalizeSpace(v) == value;
        }
    }

    /// <summary>A boolean <c>&lt;media-feature&gt;</c> in parens, e.g. <c>@container (width)</c>.</summary>
    sealed class BooleanFeature(Feature feature) : Node
    {
        public override bool? Evaluate(in Context c)
        {
            // Each feature checks only the axes it reads, so (width) is still known when the
            // height is NaN.
            if (feature != Feature.Height && float.IsNaN(c.Width) || feature != Feature.Width && float.IsNaN(c.Height))
            {
                return null;
            }
            return feature switch
            {
                Feature.Width => c.Width != 0,
                Feature.Height => c.Height != 0,
                Feature.AspectRatio => c.Width != 0 && c.Height != 0,
                _ => true,
            };
        }

        public override void Axes(ref bool width, ref bool height) => FeatureAxes(feature, ref width, ref height);
    }

    /// <summary>A comparison feature <c>width ROP length-or-ratio</c>.</summary>
    sealed class Comparison : Node
    {
        private Comparison(Feature feature, string op, string value)
        {
            _feature = feature;
            _op = op;
            _value = value;
        }

        public static Comparison Create(Feature feature, string op, string value) => feature switch
        {
            Feature.Width or Feature.Height =>
                StyleResolver.TryParseLength(value, 16f, 16f, out var len, 5.9528f, 8.4189f) && !len.IsAuto && !len.IsPercent
                ? new Comparison(feature, op, value) : null,
            Feature.AspectRatio => MediaQuery.TryRatio(value, out _) ? new Comparison(feature, op, value) : null,
            Feature.Orientation when op == "=" && value is "portrait" or "landscape" => new Comparison(feature, op, value),
            _ => null,
        };

        public override void Axes(ref bool width, ref bool height) => FeatureAxes(_feature, ref width, ref height);

        public override bool? Evaluate(in Context c)
        {
            double a, b;
            double eps = 1e-6;
            switch (_feature)
            {
                case Feature.Width:
                case Feature.Height:
                    float t = _feature == Feature.Width ? c.Width : c.Height;
                    if (float.IsNaN(t) || !StyleResolver.TryParseLength(_value, c.Em, c.Rem, out var len, 5.9528f, 8.4189f) || len.IsAuto || len.IsPercent)
                    {
                        return null;
                    }
                    // Compared in CSS pixels, the container size rounded to 1/64 px.
                    a = Math.Round(t / 0.75 * 64) / 64;
                    b = len.Value / 0.75;
                    // Sizes are compared with a 1/64 px tolerance; aspect ratios keep the 1e-6 set
                    // above.
                    eps = 1.0 / 64;
                    break;
                case Feature.AspectRatio:
                    // A zero or NaN height leaves the ratio unknown instead of dividing by zero.
                    if (float.IsNaN(c.Width) || float.IsNaN(c.Height) || c.Height <= 0
                        || !MediaQuery.TryRatio(_value, out b))
                    {
                        return null;
                    }
                    a = (double)c.Width / c.Height;
                    break;
                case Feature.Orientation:
                    if (float.IsNaN(c.Width) || float.IsNaN(c.Height))
                    {
                        return null;
                    }
                    // A square box, where height equals width, counts as portrait.
                    return _value == (c.Height >= c.Width ? "portrait" : "landscape");
                default:
                    return null;
            }
            bool eq = Math.Abs(a - b) < eps;
            return _op switch
            {
                "=" => eq,
                "<" => a < b,
                "<=" => a < b || eq,
                ">" => a > b,
                ">=" => a > b || eq,
                _ => null,
            };
        }

        readonly Feature _feature;
        readonly string _op;
        readonly string _value;
    }

    readonly record struct Context(float Width, float Height, float Em, float Rem, CssVarScope Vars);
}
