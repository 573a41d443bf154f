/*
 * Turns CSS text into rules, page rules, font faces, counter styles and registered properties on a
 * Stylesheet. Comments are stripped first. A RuleListParser then walks a CssReader span: at-rules
 * go to conditional blocks, @import, @page, @font-face, @property or @counter-style, and style
 * rules go to ParseStyleBlock, which also unfolds &-nesting. Declaration text is split at
 * top-level semicolons, parsed by TryParseDeclaration and expanded by Expand into longhands that
 * carry the declaration's !important flag. A RuleScope value carries the sheet, cascade layer,
 * container query chain and nesting depth down the recursion, while the sheet holds shared state
 * (CurrentHref, ImportChain, ImportCount, NextOrder) that Import saves and restores around each
 * imported parse.
 */
namespace PdfPecker.Css;

/// <summary>
/// Parses the CSS subset: qualified rules, at-rules (@media, @supports,
/// @layer, @container, @import), comments; property shorthands are expanded at parse time.
/// </summary>
internal static class CssParser
{
    /// <summary>Maximum @import nesting depth.</summary>
    private const int MaxImportNesting = 8;
    /// <summary>Maximum number of @import rules read from one document.</summary>
    private const int MaxImports = 64;
    /// <summary>Maximum number of @property registrations read from one document.</summary>
    private const int MaxRegisteredProperties = 1024;
    /// <summary>Maximum number of @counter-style definitions read from one document.</summary>
    private const int MaxCounterStyles = 1024;
    /// <summary>Maximum nesting of block at-rules and nested style rules; deeper blocks are ignored.</summary>
    private const int MaxBlockNesting = 16;
    /// <summary>Maximum number of selectors produced by &-expansion of one nested style rule.</summary>
    private const int MaxNestedSelectors = 256;
    /// <summary>Maximum total characters of &-expanded selector text produced by one nested style rule.</summary>
    private const int MaxNestedSelectorChars = 16 * 1024;

    /// <summary>Enters a grouping at-rule whose conditions apply (@container, @media, @supports, @layer); false for any other.</summary>
    private static bool TryEnterConditionalBlock(
        string name, string prelude, in RuleScope scope, out RuleScope inner)
    {
        // The default result is a child scope with the enclosing layer and containers, so the
        // media and supports cases can return without touching it and still get a deeper Depth.
        inner = scope.Inside(scope.Layer, scope.Containers);
        switch (name)
        {
            case "container":
                {
                    // A container prelude that fails to parse rejects the block; ParseBlockRule
                    // then has no case for "container", so the block's contents are dropped.
                    ContainerQuery? query = ContainerQuery.Parse(prelude);
                    if (query is null)
                        return false;
                    // A new array is built instead of changing the outer one, so sibling blocks
                    // that share the outer chain keep their own; an outer chain [A] with a nested
                    // query B gives [A, B] inside while the outer scope still holds [A].
                    ContainerQuery[] chain = scope.Containers is null
                        ? [query]
                        : [.. scope.Containers, query];
                    // Set as soon as any container block parses, whether or not its body yields
                    // rules.
                    scope.Sheet.HasContainerRules = true;
                    inner = scope.Inside(scope.Layer, chain);
                    return true;
                }
            case "media":
                // A false result skips the whole block, because ParseBlockRule has no fallback
                // case for media or supports.
                return MediaQuery.Matches(prelude, scope.Sheet.Media);
            case "supports":
                return CssSupports.Evaluate(prelude);
            case "layer":
                Stylesheet sheet = scope.Sheet;
                CascadeLayer parent = scope.Layer;
                // An empty prelude ("@layer { ... }") takes a fresh anonymous name from the sheet,
                // so every unnamed layer block becomes its own layer.
                string layerName = prelude.Length == 0 ? sheet.AnonymousLayerName() : prelude;
                CascadeLayer layer = LayerFor(sheet, parent, layerName);
                inner = scope.Inside(layer, scope.Containers);
                return true;
            default:
                return false;
        }
    }

    /// <summary>Descends a dot-separated layer name from the parent (the sheet root at the top level), creating missing segments.</summary>
    private static CascadeLayer LayerFor(Stylesheet sheet, CascadeLayer parent, string name)
    {
        // At top level the parent is null and names start at the sheet's layer root. For "a.b"
        // under parent P the loop walks P.a and then P.a.b; empty segments, as in "a..b", are
        // skipped.
        CascadeLayer current = parent ?? sheet.LayerRoot;
        foreach (string segment in name.Split('.'))
        {
            string part = segment.Trim();
            if (part.Length > 0)
                current = current.Child(part);
        }
        return current;
    }

    private static void Import(string prelude, Stylesheet sheet, CascadeLayer layer)
    {
        // With no loader, an import chain already 8 deep, or 64 imports already read, the import
        // is ignored without reading the prelude.
        if (sheet.ImportLoader is null || sheet.ImportChain.Count >= MaxImportNesting
                                       || sheet.ImportCount >= MaxImports)
            return;
        if (!TryReadImportTarget(prelude.Trim(), out string url, out bool plainString, out string clauses))
            return;
        // A target that is empty or only whitespace, such as url(  ), is ignored.
        if (url.Trim().Length == 0)
            return;
        if (!TryReadImportLayer(ref clauses, sheet, layer, out CascadeLayer inner)
            || !ImportSupported(ref clauses)
            || (clauses.Length > 0 && !MediaQuery.Matches(clauses, sheet.Media)))
            return;
        // The count rises before the loader runs, so a load that returns null or hits a cycle
        // still uses up one of the 64 imports.
        sheet.ImportCount++;
        (string Text, string Resolved)? loaded = sheet.ImportLoader(url, plainString ? sheet.CurrentHref : null);
        // A resolved target already on the chain (a imports b, b imports a) stops the cycle
        // without parsing it again.
        if (loaded is not var (text, resolved) || sheet.ImportChain.Contains(resolved))
            return;
        sheet.ImportChain.Add(resolved);
        string outer = sheet.CurrentHref;
        // CurrentHref is switched so imports inside the imported text see the imported sheet's
        // href instead of the outer one.
        sheet.CurrentHref = resolved;
        try
        {
            string imported = StripComments(text);
            // A fresh depth-0 scope resets the nesting budget and lets the imported text start
            // with its own @import rules; the layer is the one chosen by the layer clause.
            ParseRules(imported, 0, imported.Length, new RuleScope(sheet, inner, null, 0));
        }
        finally
        {
            // Restored in finally so the outer href and chain are back in place even if parsing
            // the imported text throws.
            sheet.CurrentHref = outer;
            sheet.ImportChain.RemoveAt(sheet.ImportChain.Count - 1);
        }
    }

    /// <summary>Reads the @import target: a string or a url(...) with its balanced closing paren, and trims the remaining clause list.</summary>
    private static bool TryReadImportTarget(string prelude, out string target, out bool plainString, out string clauses)
    {
        target = ""; plainString = false; clauses = "";
        int end;
        if (prelude.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
        {
            // Index 3 is the '(' of "url(". For "url(a.css) screen" the closing paren is at 9, the
            // target is "a.css" after unquoting and the clauses are "screen".
            end = MediaQuery.MatchingParen(prelude, 3);
            if (end < 0)
                return false;
            target = Unquote(prelude[4..end].Trim());
        }
        else if (prelude.Length > 0 && (prelude[0] == '"' || prelude[0] == '\''))
        {
            // A quoted target runs to the next occurrence of the opening quote character.
            end = prelude.IndexOf(prelude[0], 1);
            if (end < 0)
                return false;
            target = prelude[1..end];
            plainString = true;
        }
        else
            return false;
        clauses = prelude[(end + 1)..].TrimStart();
        return true;
    }

    /// <summary>Strips a leading layer or layer(name) clause, resolving the import into that layer (missing segments are created).</summary>
    private static bool TryReadImportLayer(ref string clauses, Stylesheet sheet, CascadeLayer layer, out CascadeLayer into)
    {
        into = layer;
        // "layer" counts only as a whole word: bare "layer", "layer(...)" or "layer" followed by
        // whitespace; any other text returns true with the clauses untouched and the current layer
        // kept.
        if (!(clauses.StartsWith("layer", StringComparison.OrdinalIgnoreCase)
              && (clauses.Length == 5 || clauses[5] == '(' || char.IsWhiteSpace(clauses[5]))))
            return true;
        string name = "";
        if (clauses.Length > 5 && clauses[5] == '(')
        {
            int end = MediaQuery.MatchingParen(clauses, 5);
            // An unbalanced "layer(" or an empty "layer()" rejects the whole import.
            if (end < 0)
                return false;
            name = clauses[6..end].Trim();
            if (name.Length == 0)
                return false;
            clauses = clauses[(end + 1)..].TrimStart();
        }
        else
            clauses = clauses[5..].TrimStart();
        // A bare "layer" clause gets a new anonymous name, so each such import lands in a separate
        // layer.
        into = LayerFor(sheet, layer, name.Length == 0 ? sheet.AnonymousLayerName() : name);
        return true;
    }

    /// <summary>Strips a leading supports(...) clause and reports whether the import's feature condition holds.</summary>
    private static bool ImportSupported(ref string clauses)
    {
        if (!clauses.StartsWith("supports(", StringComparison.OrdinalIgnoreCase))
            return true;
        // Index 8 is the '(' of "supports(", and the evaluated text keeps its parentheses, e.g.
        // "(display: grid)". An unbalanced or false condition drops the import.
        int end = MediaQuery.MatchingParen(clauses, 8);
        if (end < 0 || !CssSupports.Evaluate(clauses[8..(end + 1)]))
            return false;
        clauses = clauses[(end + 1)..].TrimStart();
        return true;
    }

    /// <summary>
    /// Strips one pair of matching outer quotes; "'a" or "'a\"" stay as they are.
    /// </summary>
    private static string Unquote(string s)
    {
        return s.Length >= 2 && (s[0] == '"' || s[0] == '\'') && s[^1] == s[0] ? s[1..^1] : s;
    }

    private static void ParseFontFace(string body, Stylesheet sheet)
    {
        // An @font-face whose body yields no declarations is not recorded.
        List<Declaration> decls = [];
        ParseDeclarations(body, decls);
        if (decls.Count > 0)
            sheet.FontFaces.Add(decls);
    }

    private static void ParseCounterStyle(string prelude, string body, Stylesheet sheet)
    {
        // The cap is checked before parsing, so definitions past the 1024th are never parsed.
        if (sheet.CounterStyles.Count >= MaxCounterStyles)
            return;
        if (CounterStyleRule.Parse(prelude, body) is { } rule)
            sheet.CounterStyles.Add(rule);
    }

    /// <summary>Handles @property --name with descriptors syntax, inherits, and initial-value.</summary>
    private static void ParseProperty(string prelude, string body, Stylesheet sheet)
    {
        string name = prelude.Trim();
        // The name needs the "--" prefix and at least one more character.
        if (!name.StartsWith("--", StringComparison.Ordinal) || name.Length < 3)
            return;
        string? initial = null;
        string? syntax = null;
        bool? inherits = null;
        foreach (string decl in SplitTopLevel(body, ';'))
        {
            int colon = decl.IndexOf(':');
            if (colon <= 0)
                continue;
            string prop = decl[..colon].Trim().ToLowerInvariant();
            string value = decl[(colon + 1)..].Trim();
            switch (prop)
            {
                case "initial-value": initial = value; break;
                // Outer quotes and spaces are trimmed from syntax, so "'<length>'" becomes
                // <length>.
                case "syntax": syntax = value.Trim('"', '\'', ' '); break;
                case "inherits":
                    // Only true or false are accepted; any other value leaves inherits null, which
                    // rejects the registration below.
                    inherits = value.ToLowerInvariant() switch { "true" => true, "false" => false, _ => null };
                    break;
            }
        }
        // Both syntax and inherits are required; initial-value is optional here and left for
        // CssPropertySyntax.Accepts to judge.
        if (inherits is not { } inherit || syntax is null)
            return;
        if (!CssPropertySyntax.Accepts(syntax, initial))
            return;
        if (sheet.RegisteredProperties.Count >= MaxRegisteredProperties)
            return;
        // A later registration of the same name replaces the earlier one, but the cap is checked
        // first, so once 1024 are stored even a replacement is dropped.
        sheet.RegisteredProperties.RemoveAll(p => p.Name == name);
        // An empty initial-value is stored as null.
        sheet.RegisteredProperties.Add(new RegisteredProperty(name, string.IsNullOrEmpty(initial) ? null : initial, inherit));
    }

    public static void ParseStylesheet(string css, Stylesheet sheet, string? href = null)
    {
        // Comments are stripped once here; every nested reader and declaration split after this
        // works on comment-free text.
        css = StripComments(css);
        // The caller's href is saved and restored in finally, so a call made while another parse
        // is running leaves CurrentHref as it was.
        string? outer = sheet.CurrentHref;
        sheet.CurrentHref = href;
        try
        {
            ParseRules(css, 0, css.Length, new RuleScope(sheet, null, null, 0));
        }
        finally
        {
            sheet.CurrentHref = outer;
        }
    }

    private static void ParseRules(string text, int start, int end, in RuleScope scope)
    {
        // The reader is bounded to [start, end), so a nested call sees only the text of its block.
        new RuleListParser(new CssReader(text, start, end), scope).Parse();
    }

    /// <summary>
    /// Passed down by value through every nested block; Depth grows by one per entered block or
    /// nested style rule and CanNest stops descent at MaxBlockNesting (16).
    /// </summary>
    private readonly record struct RuleScope(Stylesheet Sheet, CascadeLayer? Layer, ContainerQuery[]? Containers, int Depth)
    {
        public bool CanNest => Depth < MaxBlockNesting;

        /// <summary>
        /// Depth grows on every call, including entry into a layer or a media block, so every kind
        /// of block draws on the same budget.
        /// </summary>
        public RuleScope Inside(CascadeLayer? layer, ContainerQuery[]? containers) =>
            new(Sheet, layer, containers, Depth + 1);
    }

    /// <summary>
    /// Reads one list of rules from its reader, dispatching each to at-rule or style-rule handling
    /// until the reader is exhausted.
    /// </summary>
    private ref struct RuleListParser
    {
        private CssReader _reader;
        private readonly RuleScope _scope;
        private bool _importsAllowed;

        public RuleListParser(CssReader reader, in RuleScope scope)
        {
            _reader = reader;
            _scope = scope;
            // Imports are possible only in a top-level list, at the start of a sheet or an
            // imported sheet, never inside blocks.
            _importsAllowed = scope.Depth == 0;
        }

        public void Parse()
        {
            while (true)
            {
                _reader.SkipWhitespace();
                if (_reader.AtEnd)
                    return;
                // Stray closing braces and HTML comment markers are skipped one token at a time
                // instead of starting a rule.
                if (_reader.Skip('}') || _reader.Skip("<!--") || _reader.Skip("-->"))
                    continue;
                if (_reader.Skip('@'))
                    ParseAtRule();
                else
                    ParseStyleRule();
            }
        }

        private void ParseAtRule()
        {
            string name = _reader.ReadAtRuleName();
            int brace = _reader.IndexOfOutsideQuotes('{');
            // The semicolon is searched only before the first brace, so "@import 'a.css'; .x{}" is
            // a statement, while the semicolons inside "@media print { a { b: c; } }" are never
            // seen here.
            int semicolon = _reader.IndexOfOutsideQuotes(';', _reader.Position, brace < 0 ? _reader.End : brace);
            if (semicolon >= 0)
            {
                ParseStatement(name, _reader.Text(_reader.Position, semicolon));
                _reader.MoveTo(semicolon + 1);
                return;
            }
            // With neither a semicolon nor a brace the at-rule runs to the end of the input, and
            // all remaining text is consumed.
            if (brace < 0)
            {
                // A statement that ends without a semicolon: only an @import still imports a rest.
                if (name == "import" && _importsAllowed)
                    Import(_reader.RemainingText(), _scope.Sheet, _scope.Layer);
                _reader.MoveTo(_reader.End);
                return;
            }
            // Any block at-rule, even one whose condition fails, ends the window for later @import
            // statements.
            _importsAllowed = false;
            string prelude = _reader.Text(_reader.Position, brace).Trim();
            int close = _reader.MatchingBrace(brace);
            ParseBlockRule(name, prelude, brace, close);
            _reader.MoveTo(close + 1);
        }

        /// <summary>A bare at-rule statement: @layer names and @import are honored.</summary>
        private void ParseStatement(string name, string prelude)
        {
            // Statements with a semicolon end here: layer declarations create each named layer
            // under the current layer, and other names besides import and charset close the import
            // window.
            switch (name)
            {
                case "layer":
                    foreach (string part in SplitTopLevel(prelude, ','))
                        LayerFor(_scope.Sheet, _scope.Layer, part.Trim());
                    break;
                case "import":
                    if (!_importsAllowed) break;
                    CssParser.Import(prelude, _scope.Sheet, _scope.Layer);
                    break;
                case "charset":
                    break;
                default:
                    _importsAllowed = false;
                    break;
            }
        }

        private void ParseBlockRule(string name, string prelude, int brace, int close)
        {
            // The depth budget is checked before the condition; past 16 levels a conditional block
            // falls to the switch, which has no case for it, so its contents are dropped. @page,
            // @font-face, @property and @counter-style are still read at any depth.
            if (_scope.CanNest && TryEnterConditionalBlock(name, prelude, in _scope, out RuleScope inner))
            {
                // The inner parser gets a reader over the text between the braces and the inner
                // scope, with its own import window that starts closed.
                new RuleListParser(_reader.Inside(brace, close), inner).Parse();
                return;
            }
            switch (name)
            {
                case "page":
                    CssParser.ParsePage(prelude, _reader.Text(brace + 1, close), _scope.Sheet);
                    break;
                case "font-face":
                    CssParser.ParseFontFace(_reader.Text(brace + 1, close), _scope.Sheet);
                    break;
                case "property":
                    CssParser.ParseProperty(prelude, _reader.Text(brace + 1, close), _scope.Sheet);
                    break;
                case "counter-style":
                    CssParser.ParseCounterStyle(prelude, _reader.Text(brace + 1, close), _scope.Sheet);
                    break;
            }
        }

        private void ParseStyleRule()
        {
            // Any style rule closes the import window, even one that turns out to have no brace.
            _importsAllowed = false;
            int brace = _reader.IndexOfOutsideQuotes('{');
            // A selector with no block, such as a trailing "a, b", discards the rest of the input.
            if (brace < 0)
            {
                _reader.MoveTo(_reader.End);
                return;
            }
            int close = _reader.MatchingBrace(brace);
            // Selectors split only at top-level commas, so ":is(a, b)" or "[data-x='a,b']" stay
            // whole.
            List<string> selectors = new(SplitTopLevel(_reader.Text(_reader.Position, brace), ','));
            for (int i = 0; i < selectors.Count; i++)
                selectors[i] = selectors[i].Trim();
            // The reader moves past the block before the block is parsed, because ParseStyleBlock
            // works on its own copy of the span.
            _reader.MoveTo(close + 1);
            CssParser.ParseStyleBlock(_reader.Inside(brace, close), selectors, in _scope);
        }
    }

    /// <summary>Parses a block's contents: declarations first, then &-nested rules against the block's selectors.</summary>
    private static void ParseStyleBlock(CssReader block, List<string> selectors, in RuleScope scope)
    {
        // A block without any '{' is parsed as declarations in one step.
        if (block.IndexOfOutsideQuotes('{') < 0)
        {
            // Common case: declarations only; no copies of the span or the selector list.
            AddRule(block.RemainingText(), selectors, scope);
            return;
        }
        // Declarations accumulate across nested rules and dump at the next nested rule.
        int planStart = block.Position;
        while (!block.AtEnd)
        {
            int brace = block.IndexOfOutsideQuotes('{');
            if (brace < 0)
                break;
            // Text from planStart to planEnd is flushed as a rule with the block's own selectors
            // before the nested rule is handled, so those declarations get a lower NextOrder than
            // the nested rule's; text from planEnd to the brace is the nested rule's prelude.
            int planEnd = block.StartOfPrelude(brace, planStart);
            if (planEnd > planStart)
                AddRule(block.Text(planStart, planEnd), selectors, scope);
            int close = block.MatchingBrace(brace);
            string prelude = block.Text(planEnd, brace).Trim();
            // Past the depth budget the nested rule is skipped, but the reader still moves past
            // its braces so the declarations after it are kept.
            if (scope.CanNest)
                ParseNestedRule(prelude, block.Inside(brace, close), selectors, scope);
            block.MoveTo(close + 1);
            planStart = block.Position;
        }
        // Declarations after the last nested rule form one more rule with the same selectors and a
        // later order.
        if (planStart < block.End)
            AddRule(block.Text(planStart, block.End), selectors, scope);
    }

    /// <summary>Parses a &-nested declaration or rule against the enclosing block's selectors.</summary>
    private static void ParseNestedRule(string prelude, CssReader block, List<string> selectors, in RuleScope scope)
    {
        // A nested at-rule applies its condition to the same selectors: "a { @media print { color:
        // red } }" gives an a rule that holds only when the media matches. Non-conditional nested
        // at-rules are dropped.
        if (prelude.StartsWith('@'))
        {
            // The reader starts after the '@' so ReadAtRuleName sees the name directly.
            CssReader atRule = new(prelude, 1, prelude.Length);
            if (TryEnterConditionalBlock(atRule.ReadAtRuleName(), atRule.RemainingText().Trim(), scope, out RuleScope inner))
                ParseStyleBlock(block, selectors, inner);
            return;
        }
        // &-expansion is bounded: each nested rule only looks at its enclosing block's
        // selectors and appends at most MaxNestedSelectors, so a deeply nested selector
        // list cannot multiply across levels. Relative combinators (&.sel, &:hover) substitute
        // rather than prefix.
        if (prelude.Length > 0)
            ParseStyleBlock(block, NestedSelectors(selectors, prelude), scope.Inside(scope.Layer, scope.Containers));
    }

    private static void AddRule(string body, List<string> selectors, in RuleScope scope)
    {
        // A body of only whitespace adds no rule and consumes no order numbers.
        if (string.IsNullOrWhiteSpace(body))
            return;
        // With ShareDeclarations set, the array comes from SharedDeclarations.Get keyed by the
        // body text instead of a fresh parse; either way one array is shared by every selector of
        // the rule.
        Declaration[] decls = scope.Sheet.ShareDeclarations ? SharedDeclarations.Get(body) : Parse(body);
        if (decls.Length == 0)
            return;
        foreach (string raw in selectors)
        {
            // Each selector is parsed on its own; one that fails is skipped without affecting the
            // others, and each rule added takes the next NextOrder value.
            Selector? selector = Selector.Parse(raw);
            if (selector != null)
                scope.Sheet.Rules.Add(new StyleRule(selector, decls, scope.Sheet.NextOrder++, scope.Layer, scope.Containers));
        }
    }

    private static Declaration[] Parse(string body)
    {
        List<Declaration> raw = [];
        ParseDeclarations(body, raw);
        return raw.ToArray();
    }

    /// <summary>Combines a comma-separated nested rule's selectors with each parent: &amp; substitutes the parent, otherwise a descendant.</summary>
    private static List<string> NestedSelectors(List<string> parents, string nested)
    {
        // Output runs nested-major: parents [".a", ".b"] with nested "&:hover, p" give ".a:hover",
        // ".b:hover", ".a p", ".b p".
        List<string> list = new();
        long chars = 0;
        foreach (string n in SplitTopLevel(nested, ','))
        {
            string nested2 = n.Trim();
            if (nested2.Length == 0)
                continue;
            int ampersands = 0;
            foreach (char c in nested2)
                if (c == '&')
                    ampersands++;
            foreach (string parent in parents)
            {
                // Reaching either cap returns the selectors collected so far instead of none.
                if (list.Count >= MaxNestedSelectors)
                    return list;
                // The size adds the parent length once per ampersand (at least once), slightly
                // over the real length: nested "& + &" (5 chars, 2 ampersands) with parent ".card"
                // (5) counts 15 for ".card + .card" (13).
                long size = nested2.Length + (long)Math.Max(ampersands, 1) * parent.Length;
                if (chars + size > MaxNestedSelectorChars)
                    return list;
                chars += size;
                // Every '&' is replaced; with none the parent is prefixed as a descendant with a
                // space.
                list.Add(ampersands > 0 ? nested2.Replace("&", parent) : parent + " " + nested2);
            }
        }
        return list;
    }

    /// <summary>Parses name: value declarations, expanding known shorthands into longhands.</summary>
    public static void ParseDeclarations(string body, List<Declaration> output)
    {
        // Comments are stripped again because public callers such as ParsePage or external code
        // may pass raw text.
        body = StripComments(body);
        foreach (string part in SplitTopLevel(body, ';'))
        {
            // Each malformed part is skipped alone; valid neighbours are still expanded.
            if (TryParseDeclaration(part, out string name,
                    out string value, out bool important))
                Expand(name, value, important, output);
        }
    }

    /// <summary>Splits one declaration at the colon, lowercases a non-custom name, and peels a trailing !important.</summary>
    private static bool TryParseDeclaration(string text, out string name, out string value, out bool important)
    {
        name = value = "";
        important = false;
        // The split is at the first colon, so "a:b:c" yields name "a" and value "b:c"; a missing
        // or leading colon rejects the part.
        int colon = text.IndexOf(':');
        if (colon <= 0)
            return false;
        name = text[..colon].Trim();
        bool custom = name.StartsWith("--", StringComparison.Ordinal);
        // Custom property names keep their case; all others are lowercased.
        if (!custom)
            name = name.ToLowerInvariant();
        value = text[(colon + 1)..].Trim();
        // The last '!' is used: "red ! IMPORTANT" sets important and leaves "red".
        int bang = value.LastIndexOf('!');
        if (bang >= 0 && value.AsSpan(bang + 1).Trim().Equals("important", StringComparison.OrdinalIgnoreCase))
        {
            important = true;
            value = value[..bang].TrimEnd();
        }
        // A '!' still at top level, as in "red !foo", rejects a non-custom declaration; custom
        // properties keep it in the value.
        if (!custom && HasBang(value))
            return false;
        // A custom property is accepted even with an empty value, so "--x:" yields "--x" with "".
        return (name.Length > 0 && value.Length > 0) || custom;
    }

    /// <summary>Whether a '!' remains at parenthesis depth 0 outside strings; escaped characters are skipped.</summary>
    private static bool HasBang(string value)
    {
        // Values without any '!' return at once without a scan.
        if (value.IndexOf('!') < 0)
            return false;
        int depth = 0;
        char quote = '\0';
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // A backslash skips the next character, so "\!" never counts.
            if (c == '\\')
                i++;
            else if (quote != '\0')
            {
                if (c == quote)
                    quote = '\0';
            }
            else if (c == '"' || c == '\'')
                quote = c;
            else if (c == '(')
                depth++;
            else if (c == ')')
                depth = Math.Max(0, depth - 1);
            else if (c == '!' && depth == 0)
                return true;
        }
        return false;
    }

    public static bool HasVar(string value) => value.IndexOf("var(", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>A validated container-name list, or none (validity check only: the parsed names are discarded).</summary>
    internal static bool ContainerNamesValid(string names)
    {
        // A null separator array splits on any whitespace; RemoveEmptyEntries drops the gaps.
        string[] parts = names.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1 && parts[0].Equals("none", StringComparison.OrdinalIgnoreCase))
            return true;
        // An empty or blank list is invalid; every name must pass ContainerQuery.IsName.
        return parts.Length > 0 && Array.TrueForAll(parts, ContainerQuery.IsName);
    }

    internal static bool IsBorderStyle(string s) => s is "none" or "hidden" or "dashed" or "dotted"
        or "double" or "groove" or "outset" or "solid" or "ridge" or "inset";

    private static void ParsePage(string prelude, string body, Stylesheet sheet)
    {
        if (!TryParsePageSelectors(prelude, out List<(string Name, string Pseudo)> selectors))
            return;
        // The body is parsed once into the first selector's rule; the other selectors get copies
        // of it.
        PageRule primary = new() { Name = selectors[0].Name, Selector = selectors[0].Pseudo };
        ParsePageBody(body, primary);
        foreach ((string name, string pseudo) in selectors)
        {
            // A selector equal to the first one, including a duplicate of it, reuses the same
            // instance instead of a copy.
            PageRule rule = name == primary.Name && pseudo == primary.Selector
                ? primary
                : CopyPageRule(primary, name, pseudo);
            sheet.PageRules.Add(rule);
            // A selector with no name and no pseudo-class, as in bare "@page", also adds its
            // declarations to PageDeclarations.
            if (name.Length == 0 && pseudo.Length == 0)
                sheet.PageDeclarations.AddRange(rule.Declarations);
        }
    }

    private static bool TryParsePageSelectors(string prelude, out List<(string Name, string Pseudo)> selectors)
    {
        selectors = [];
        // An empty prelude splits into one empty string, which gives a single anonymous selector
        // ("", "").
        foreach (string raw in prelude.Split(','))
        {
            string selector = raw.Trim();
            int colon = selector.IndexOf(':');
            string name = colon < 0 ? selector : selector[..colon].TrimEnd();
            // The pseudo keeps its colon and is lowercased; ":first:left" is not in the list, so
            // it rejects the whole rule.
            string pseudo = colon < 0 ? "" : selector[colon..].ToLowerInvariant();
            if (pseudo.Length > 0 && pseudo is not (":first" or ":left" or ":right" or ":blank"))
                return false;
            // One invalid name rejects the whole @page rule, not only that selector.
            if (name.Length > 0 && !IsPageName(name))
                return false;
            selectors.Add((name, pseudo));
        }
        return true;
    }

    private static void ParsePageBody(string body, PageRule rule)
    {
        // The body is scanned for nested @-blocks; text between them is gathered in own as the
        // page's own declarations.
        CssReader reader = new(body, 0, body.Length);
        var own = new System.Text.StringBuilder();
        int copyFrom = 0;
        while (!reader.AtEnd)
        {
            int at = reader.IndexOfOutsideQuotes('@');
            if (at < 0)
                break;
            int brace = reader.IndexOfOutsideQuotes('{', at, reader.End);
            if (brace < 0)
                break;
            // Text before each @-block goes to own followed by ';', so a declaration before the
            // block cannot run into one after it.
            own.Append(body, copyFrom, at - copyFrom).Append(';');
            int close = reader.MatchingBrace(brace);
            // The prelude is lowercased; unknown @-blocks are dropped along with their contents.
            string prelude = reader.Text(at + 1, brace).Trim().ToLowerInvariant();
            if (PageMarginBoxNames.Contains(prelude))
                ParseDeclarations(reader.Text(brace + 1, close), MarginBox(rule, prelude));
            else if (prelude == "footnote")
                ParseDeclarations(reader.Text(brace + 1, close), rule.Footnote ??= []);
            reader.MoveTo(close + 1);
            copyFrom = reader.Position;
        }
        own.Append(body, copyFrom, body.Length - copyFrom);
        // All text outside the nested blocks is parsed as the page's own declarations in one pass.
        ParseDeclarations(own.ToString(), rule.Declarations);
    }

    private static List<Declaration> MarginBox(PageRule rule, string name)
    {
        // A margin box named twice in one body adds to the same list.
        if (!rule.MarginBoxes.TryGetValue(name, out List<Declaration>? list))
        {
            list = [];
            rule.MarginBoxes[name] = list;
        }
        return list;
    }

    /// <summary>
    /// Own declarations go into a new list, but each margin box list and the footnote list are the
    /// same objects as the source's.
    /// </summary>
    private static PageRule CopyPageRule(PageRule rule, string name, string pseudo)
    {
        PageRule copy = new() { Name = name, Selector = pseudo };
        copy.Declarations.AddRange(rule.Declarations);
        foreach ((string box, List<Declaration> decls) in rule.MarginBoxes)
            copy.MarginBoxes[box] = decls;
        copy.Footnote = rule.Footnote;
        return copy;
    }

    /// <summary>
    /// Margin box names matched against the lowercased @-block prelude inside a page body.
    /// </summary>
    internal static readonly HashSet<string> PageMarginBoxNames = new(StringComparer.Ordinal)
    {
        "top-left-corner", "top-left", "top-center", "top-right", "top-right-corner",
        "bottom-left-corner", "bottom-left", "bottom-center", "bottom-right", "bottom-right-corner",
        "left-top", "left-middle", "left-bottom", "right-top", "right-middle", "right-bottom",
    };

    internal static bool IsPageName(string name)
    {
        // "auto" is rejected in any case; a name must start with a letter, '-' or '_' and hold
        // only letters, digits, '-' and '_'.
        if (name.Length == 0 || name.Equals("auto", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!(char.IsLetter(name[0]) || name[0] is '-' or '_'))
            return false;
        foreach (char c in name)
        {
            if (!(char.IsLetterOrDigit(c) || c is '-' or '_'))
                return false;
        }
        return true;
    }

    public static string StripComments(string css)
    {
        int first = css.IndexOf("/*", StringComparison.Ordinal);
        if (first < 0)
            return css;
        var sb = new System.Text.StringBuilder(css.Length);
        int copyFrom = 0;
        int open = first;
        while (open >= 0)
        {
            sb.Append(css, copyFrom, open - copyFrom);
            int close = css.IndexOf("*/", open + 2, StringComparison.Ordinal);
            // An unterminated comment drops everything to the end of the text.
            if (close < 0)
            {
                copyFrom = css.Length;
                break;
            }
            copyFrom = close + 2;
            open = css.IndexOf("/*", copyFrom, StringComparison.Ordinal);
        }
        if (copyFrom < css.Length)
            sb.Append(css, copyFrom, css.Length - copyFrom);
        return sb.ToString();
    }

    /// <summary>Splits at separator characters that sit at depth 0, outside quotes and functions.</summary>
    public static List<string> SplitTopLevel(string s, char separator)
    {
        List<string> parts = [];
        int depth = 0;
        int start = 0;
        char quote = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            // Inside a string a backslash skips the next character, so an escaped quote does not
            // end it.
            if (quote != '\0')
            {
                if (c == quote)
                    quote = '\0';
                else if (c == '\\')
                    i++;
                continue;
            }
            if (c == '"' || c == '\'')
                quote = c;
            else if (c == '(' || c == '[')
                depth++;
            else if (c == ')' || c == ']')
                depth--;
            else if (c == separator && depth == 0)
            {
                // Empty parts such as the gap in "a;;b" are dropped; parts of only whitespace are
                // kept for callers to trim.
                if (i > start)
                    parts.Add(s[start..i]);
                start = i + 1;
            }
        }
        if (start < s.Length)
            parts.Add(s[start..]);
        return parts;
    }

    /// <summary>Splits a value list at whitespace outside strings and functions, which keep their spacing.</summary>
    public static List<string> Tokens(string s)
    {
        // Splits "1px calc(2px + 3px) 'a b'" into "1px", "calc(2px + 3px)" and "'a b'". Empty
        // tokens are never produced.
        List<string> parts = new(4);
        int depth = 0;
        // start is -1 while no token is open; the first non-space character opens one.
        int start = -1;
        char quote = '\0';
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (quote != '\0')
            {
                if (c == quote)
                    quote = '\0';
                continue;
            }
            if (IsTokenSpace(c) && depth == 0)
            {
                if (start >= 0)
                {
                    parts.Add(s[start..i]);
                    start = -1;
                }
                continue;
            }
            if (start < 0)
                start = i;
            if (c == '"' || c == '\'')
                quote = c;
            else if (c == '(')
                depth++;
            else if (c == ')')
                depth--;
        }
        if (start >= 0)
            parts.Add(s[start..]);
        return parts;
    }

    /// <summary>
    /// Only space, tab, newline and carriage return separate tokens.
    /// </summary>
    private static bool IsTokenSpace(char c) => c is ' ' or '\t' or '\n' or '\r';

    /// <summary>
    /// A width is a keyword or anything starting with a digit or '.'; lower must not be empty,
    /// which Tokens guarantees.
    /// </summary>
    private static bool IsLineWidth(string lower) =>
        lower is "thin" or "medium" or "thick" || char.IsDigit(lower[0]) || lower[0] == '.';

    /// <summary>Expands a shorthand into longhands; unknown names pass through unchanged. A declaration carrying a CSS-wide keyword applies uniformly to its expansion.</summary>
    internal static void Expand(string name, string value, bool important, List<Declaration> output)
    {
        var longhands = new LonghandWriter(output, important);
        // Vendor prefixes are removed first, so a prefixed shorthand expands like its plain form.
        name = PrefixedProperties.Unprefixed(name) ?? name;
        // Custom properties and any value holding var() are added whole, since their parts are not
        // known before substitution.
        if (name.StartsWith("--", StringComparison.Ordinal) || HasVar(value))
        {
            longhands.Add(name, value);
            return;
        }
        // first marks where this declaration's longhands start in the shared output list.
        int first = output.Count;
        // With a CSS-wide keyword every longhand emitted below is rewritten to the trimmed keyword
        // after expansion.
        bool keyword = IsCssWideKeyword(value);
        switch (name)
        {
            case "container":
                ExpandContainer(value, longhands);
                break;
            case "inset": ExpandFourSides(value, "", "", longhands); break;
            case "margin": case "padding":
                ExpandFourSides(value, name + "-", "", longhands); break;
            case "margin-inline":
            case "padding-block":
            case "padding-inline":
            case "margin-block":
            case "inset-inline":
            case "inset-block":
                ExpandStartEnd(name, "", value, longhands);
                break;
            case "border-inline-width": case "border-inline-style": case "border-inline-color":
            case "border-block-width": case "border-block-style": case "border-block-color":
                // "border-inline-width" splits into "border-inline" and "-width", giving
                // border-inline-start-width and border-inline-end-width.
                ExpandStartEnd(name[..name.LastIndexOf('-')], name[name.LastIndexOf('-')..], value, longhands);
                break;
            case "border-inline":
            case "border-block":
                ExpandLogicalBorderAxis(name, value, longhands);
                break;
            case "border-radius":
                ExpandBorderRadius(value, longhands);
                break;
            case "border-width": case "border-style": case "border-color":
                // For "border-width" the suffix is "-width", giving border-top-width and so on.
                ExpandFourSides(value, "border-", name["border".Length..], longhands); break;
            case "border": ExpandBorder(value, longhands); break;
            case "border-bottom": case "border-right": case "border-left":
            case "border-inline-start": case "border-block-start": case "border-top":
            case "border-inline-end": case "border-block-end":
                ExpandBorderSide(name, value, longhands);
                break;
            case "background": CssBackground.ExpandShorthand(value, longhands.Add); break;
            case "-webkit-mask": case "mask": CssMask.ExpandShorthand(value, longhands.Add); break;
            case "border-image": CssBorderImage.ExpandShorthand(value, longhands.Add); break;
            case "outline": ExpandOutline(value, longhands); break;
            case "font": ExpandFont(value, longhands); break;
            case "list-style": ExpandListStyle(value, longhands); break;
            case "page-break-before": case "page-break-inside": case "page-break-after":
                // "page-break-before: ALWAYS" becomes break-before "always"; values are only
                // lowercased.
                longhands.Add(name["page-".Length..], value.ToLowerInvariant());
                break;
            case "-webkit-column-break-before": case "-webkit-column-break-inside": case "-webkit-column-break-after":
                // A column-break value that ColumnBreak cannot map emits nothing.
                if (PrefixedProperties.ColumnBreak(value) is string breakValue)
                    longhands.Add(name["-webkit-column-".Length..], breakValue);
                break;
            case "text-decoration": ExpandTextDecoration(value, longhands); break;
            case "-webkit-text-stroke": ExpandTextStroke(value, longhands); break;
            case "border-spacing": ExpandPair(value, "border-spacing-h", "border-spacing-v", longhands); break;
            case "word-wrap": longhands.Add("overflow-wrap", value); break;
            case "-webkit-background-clip": longhands.Add("background-clip", value); break;
            case "-webkit-box-decoration-break": longhands.Add("box-decoration-break", value); break;
            case "flex": ExpandFlex(value, longhands); break;
            case "flex-flow": ExpandFlexFlow(value, longhands); break;
            case "gap": case "grid-gap": ExpandPair(value, "row-gap", "column-gap", longhands); break;
            case "grid-row-gap": longhands.Add("row-gap", value); break;
            case "grid-column-gap": longhands.Add("column-gap", value); break;
            case "grid-column": case "grid-row": ExpandGridLine(name, value, longhands); break;
            case "grid-area": ExpandGridArea(value, longhands); break;
            case "grid-template": ExpandGridTemplate(value, longhands); break;
            case "place-content": case "place-items": case "place-self":
                ExpandPlace(name, value, longhands); break;
            case "font-variant": ExpandFontVariant(value, longhands); break;
            case "column-rule": ExpandColumnRule(value, longhands); break;
            case "columns": ExpandColumns(value, longhands); break;
            default:
                // Other names pass through, with a mask vendor prefix removed when CssMask
                // recognizes one.
                longhands.Add(CssMask.Unprefixed(name) ?? name, value);
                break;
        }
        if (keyword)
        {
            string wide = value.Trim();
            // "border: initial" would otherwise make LineParts read "initial" as a color; this
            // loop sets all twelve side longhands and the border-image resets to "initial".
            for (int i = first; i < output.Count; i++)
                output[i] = new Declaration(output[i].Property, wide, important);
        }
    }

    internal static bool IsCssWideKeyword(string value)
    {
        var v = value.AsSpan().Trim();
        return v.Equals("inherit", StringComparison.OrdinalIgnoreCase)
               || v.Equals("initial", StringComparison.OrdinalIgnoreCase)
               || v.Equals("unset", StringComparison.OrdinalIgnoreCase)
               || v.Equals("revert", StringComparison.OrdinalIgnoreCase)
               || v.Equals("revert-layer", StringComparison.OrdinalIgnoreCase);
    }

    private static void ExpandContainer(string value, in LonghandWriter longhands)
    {
        string wide = value.Trim();
        string lower = wide.ToLowerInvariant();
        // A keyword sets both longhands directly; validation below does not apply to it.
        if (lower is "inherit" or "initial" or "unset" or "revert" or "revert-layer")
        {
            longhands.Add("container-name", wide);
            longhands.Add("container-type", wide);
            return;
        }
        int slash = wide.IndexOf('/');
        string names = (slash < 0 ? wide : wide[..slash]).Trim();
        // Without a slash the type is "normal": "sidebar / inline-size" gives names "sidebar" and
        // type "inline-size". A bad type or name list emits neither longhand.
        string type = slash < 0 ? "normal" : wide[(slash + 1)..].Trim();
        string typeLower = type.ToLowerInvariant();
        if (typeLower is not ("normal" or "size" or "inline-size") || !ContainerNamesValid(names))
            return;
        longhands.Add("container-name", names);
        longhands.Add("container-type", type);
    }

    private static readonly string[] Sides = ["top", "right", "bottom", "left"];
    private static readonly string[] Corners = ["top-left", "top-right", "bottom-right", "bottom-left"];

    private static void ExpandFourSides(string value, string prefix, string suffix, in LonghandWriter longhands)
    {
        List<string> parts = Tokens(value);
        // Only one to four tokens expand; more or none emit nothing, dropping the declaration.
        if (parts.Count is 0 or > 4)
            return;
        SideValues sides = new(parts);
        for (int i = 0; i < 4; i++)
            longhands.Add(prefix + Sides[i] + suffix, sides[i]);
    }

    private static void ExpandStartEnd(string name, string suffix, string value, in LonghandWriter longhands)
    {
        List<string> parts = Tokens(value);
        if (parts.Count is 0 or > 2)
            return;
        // A single token fills both ends, since parts[^1] is then parts[0].
        longhands.Add($"{name}-start{suffix}", parts[0]);
        longhands.Add($"{name}-end{suffix}", parts[^1]);
    }

    private static void ExpandLogicalBorderAxis(string name, string value, in LonghandWriter longhands)
    {
        // Both ends receive the same width, style and color.
        ExpandBorderSide(name + "-start", value, longhands);
        ExpandBorderSide(name + "-end", value, longhands);
    }

    private static void ExpandBorderRadius(string value, in LonghandWriter longhands)
    {
        int slash = value.IndexOf('/');
        List<string> horizontal = Tokens(slash < 0 ? value : value[..slash]);
        // Without a slash the vertical radii equal the horizontal. "10px 5px / 20px" gives
        // top-left "10px 20px", top-right "5px 20px", bottom-right "10px 20px", bottom-left "5px
        // 20px".
        List<string> vertical = slash < 0 ? horizontal : Tokens(value[(slash + 1)..]);
        if (horizontal.Count is 0 or > 4 || vertical.Count is 0 or > 4)
            return;
        SideValues x = new(horizontal);
        SideValues y = new(vertical);
        for (int i = 0; i < 4; i++)
        {
            // Equal radii collapse to one value, so "4px" gives "4px" instead of "4px 4px".
            string radius = x[i] == y[i] ? x[i] : x[i] + " " + y[i];
            longhands.Add("border-" + Corners[i] + "-radius", radius);
        }
    }

    /// <summary>Sets all four sides from one line value and resets border-image.</summary>
    private static void ExpandBorder(string value, in LonghandWriter longhands)
    {
        LineParts line = LineParts.Parse(value, false);
        foreach (string side in Sides)
        {
            longhands.Add("border-" + side + "-width", line.Width);
            longhands.Add("border-" + side + "-style", line.Style);
            longhands.Add("border-" + side + "-color", line.Color);
        }
        // Resetting border-image to initial lets a later border shorthand override an earlier
        // border-image.
        foreach (string longhand in CssBorderImage.Longhands)
            longhands.Add(longhand, "initial");
    }

    private static void ExpandBorderSide(string name, string value, in LonghandWriter longhands)
    {
        // Parts left out take LineParts defaults: "solid" gives medium width, solid style and
        // currentcolor.
        LineParts line = LineParts.Parse(value, false);
        longhands.Add(name + "-width", line.Width);
        longhands.Add(name + "-style", line.Style);
        longhands.Add(name + "-color", line.Color);
    }

    private static void ExpandOutline(string value, in LonghandWriter longhands)
    {
        // The outline flag lets "auto" count as a style.
        LineParts line = LineParts.Parse(value, true);
        longhands.Add("outline-width", line.Width);
        longhands.Add("outline-style", line.Style);
        longhands.Add("outline-color", line.Color);
    }

    private static void ExpandColumnRule(string value, in LonghandWriter longhands)
    {
        LineParts line = LineParts.Parse(value, false);
        longhands.Add("column-rule-width", line.Width);
        longhands.Add("column-rule-style", line.Style);
        longhands.Add("column-rule-color", line.Color);
    }

    /// <summary>Assigns position, image and type; a repeated component or too many "none" keywords drops the declaration.</summary>
    private static void ExpandListStyle(string value, in LonghandWriter longhands)
    {
        string? position = null;
        string? image = null;
        string? type = null;
        int nones = 0;
        foreach (string part in Tokens(value))
        {
            // Tokens are classed by keyword; a second position, image or type drops the whole
            // declaration.
            string lower = part.ToLowerInvariant();
            if (lower is "inside" or "outside")
            {
                if (position != null)
                    return;
                position = lower;
            }
            else if (lower == "none")
                nones++;
            else if (lower.StartsWith("url(", StringComparison.Ordinal)
                     || lower.Contains("gradient(", StringComparison.Ordinal)
                     || lower.StartsWith("image-set(", StringComparison.Ordinal))
            {
                if (image != null)
                    return;
                image = part;
            }
            else
            {
                if (type != null)
                    return;
                type = part;
            }
        }
        // "none" fills missing type or image: "none" gives both none, "none url(a.png)" gives type
        // none, and "none none disc" or "none disc url(a.png)" is rejected as ambiguous.
        if (nones > 2 || (nones == 2 && (type != null || image != null)) || (nones == 1 && type != null && image != null))
            return;
        if (nones > 0)
        {
            type ??= "none";
            image ??= "none";
        }
        // Missing parts fall back to outside, none and disc: "square inside" gives position
        // inside, image none, type square.
        longhands.Add("list-style-position", position ?? "outside");
        longhands.Add("list-style-image", image ?? "none");
        longhands.Add("list-style-type", type ?? "disc");
    }

    private static void ExpandTextDecoration(string value, in LonghandWriter longhands)
    {
        List<string> lines = [];
        string style = "solid";
        string thickness = "auto";
        string color = "currentcolor";
        // "underline dotted red" gives line underline, style dotted, thickness auto, color red;
        // unknown tokens become the color with their case kept, and the last one wins.
        foreach (string part in Tokens(value))
        {
            string lower = part.ToLowerInvariant();
            if (lower is "none" or "underline" or "overline" or "line-through" or "blink")
            {
                // "none" is taken but not listed, so an empty list writes "none".
                if (lower != "none")
                    lines.Add(lower);
            }
            else if (lower is "solid" or "double" or "dotted" or "dashed" or "wavy")
                style = lower;
            else if (lower is "auto" or "from-font" || char.IsDigit(lower[0]) || lower[0] == '.' || CssMath.IsMathFunction(lower))
                thickness = lower;
            else
                color = part;
        }
        longhands.Add("text-decoration-line", lines.Count == 0 ? "none" : string.Join(" ", lines));
        longhands.Add("text-decoration-style", style);
        longhands.Add("text-decoration-thickness", thickness);
        longhands.Add("text-decoration-color", color);
    }

    private static void ExpandTextStroke(string value, in LonghandWriter longhands)
    {
        string width = "0";
        string color = "currentcolor";
        foreach (string part in Tokens(value))
        {
            string lower = part.ToLowerInvariant();
            // "2px red" gives width 2px and color red; later tokens of the same kind override
            // earlier ones.
            if (IsLineWidth(lower) || CssMath.IsMathFunction(lower))
                width = lower;
            else
                color = part;
        }
        longhands.Add("-webkit-text-stroke-width", width);
        longhands.Add("-webkit-text-stroke-color", color);
    }

    private static void ExpandPair(string value, string first, string second, in LonghandWriter longhands)
    {
        List<string> parts = Tokens(value);
        if (parts.Count == 0)
            return;
        longhands.Add(first, parts[0]);
        // One value fills both longhands: "gap: 8px" gives row-gap and column-gap 8px.
        longhands.Add(second, parts.Count > 1 ? parts[1] : parts[0]);
    }

    private static void ExpandFlexFlow(string value, in LonghandWriter longhands)
    {
        foreach (string part in Tokens(value.ToLowerInvariant()))
        {
            // Only longhands for tokens present are emitted; any token that is not a direction is
            // taken as flex-wrap without checking.
            if (part is "row" or "row-reverse" or "column" or "column-reverse")
                longhands.Add("flex-direction", part);
            else
                longhands.Add("flex-wrap", part);
        }
    }

    private static void ExpandColumns(string value, in LonghandWriter longhands)
    {
        foreach (string part in Tokens(value.ToLowerInvariant()))
        {
            // "3 200px" gives column-count 3 and column-width 200px; "auto" emits nothing for
            // itself.
            if (Invariant.TryParseInt(part.AsSpan(), out _))
                longhands.Add("column-count", part);
            else if (part != "auto")
                longhands.Add("column-width", part);
        }
    }

    private static void ExpandGridLine(string name, string value, in LonghandWriter longhands)
    {
        List<string> parts = SplitTopLevel(value, '/');
        string start = parts.Count > 0 ? parts[0].Trim() : "auto";
        // "2 / span 3" gives start "2" and end "span 3"; a lone "main" gives end "main", a lone
        // "2" gives end auto.
        string end = parts.Count > 1 ? parts[1].Trim() : IdentOrAuto(start);
        longhands.Add(name + "-start", start);
        longhands.Add(name + "-end", end);
    }

    private static void ExpandGridArea(string value, in LonghandWriter longhands)
    {
        List<string> parts = SplitTopLevel(value, '/');
        string rowStart = PartOrAuto(parts, 0);
        // "a" fills all four lines with "a"; "1 / 2" gives row-start 1, column-start 2 and auto
        // for both ends, since numbers are not identifiers.
        string columnStart = parts.Count > 1 ? PartOrAuto(parts, 1) : IdentOrAuto(rowStart);
        string rowEnd = parts.Count > 2 ? PartOrAuto(parts, 2) : IdentOrAuto(rowStart);
        string columnEnd = parts.Count > 3 ? PartOrAuto(parts, 3) : IdentOrAuto(columnStart);
        longhands.Add("grid-row-start", rowStart);
        longhands.Add("grid-column-start", columnStart);
        longhands.Add("grid-row-end", rowEnd);
        longhands.Add("grid-column-end", columnEnd);
    }

    private static string PartOrAuto(List<string> parts, int index) =>
        parts.Count <= index ? "auto" : parts[index].Trim();

    /// <summary>A custom identifier repeats for the omitted end line; anything else becomes auto.</summary>
    private static string IdentOrAuto(string value)
    {
        string trimmed = value.Trim();
        if (trimmed.Length == 0 || !(char.IsLetter(trimmed[0]) || trimmed[0] is '-' or '_'))
            return "auto";
        // "auto" and anything starting with "span" are not identifiers here and give auto.
        if (trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("span", StringComparison.OrdinalIgnoreCase))
            return "auto";
        foreach (char c in trimmed)
        {
            if (!(char.IsLetterOrDigit(c) || c is '-' or '_'))
                return "auto";
        }
        return trimmed;
    }

    private static void ExpandPlace(string name, string value, in LonghandWriter longhands)
    {
        List<string> parts = Tokens(value);
        if (parts.Count == 0)
            return;
        string kind = name["place-".Length..];
        longhands.Add("align-" + kind, parts[0]);
        // "center" fills both; with more tokens align takes the first and justify the last.
        longhands.Add("justify-" + kind, parts.Count > 1 ? parts[^1] : parts[0]);
    }

    private static void ExpandFontVariant(string value, in LonghandWriter longhands)
    {
        string lower = value.Trim().ToLowerInvariant();
        // "none" sets ligatures to none and the rest to normal; the other listed keywords apply to
        // all five. "revert" takes the token path, and Expand then rewrites every longhand with
        // it.
        if (lower is "normal" or "none" or "inherit" or "initial" or "unset")
        {
            string other = lower == "none" ? "normal" : lower;
            longhands.Add("font-variant-caps", other);
            longhands.Add("font-variant-ligatures", lower);
            longhands.Add("font-variant-numeric", other);
            longhands.Add("font-variant-east-asian", other);
            longhands.Add("font-variant-position", other);
            return;
        }
        string caps = "normal";
        string position = "normal";
        List<string> ligatures = [];
        List<string> numeric = [];
        List<string> eastAsian = [];
        foreach (string part in Tokens(lower))
        {
            // Tokens are classed by keyword or suffix; unknown tokens are ignored, and several of
            // a list kind are joined with spaces.
            if (part is "small-caps" or "all-small-caps" or "petite-caps" or "all-petite-caps" or "unicase" or "titling-caps")
                caps = part;
            else if (part.EndsWith("ligatures", StringComparison.Ordinal) || part.EndsWith("contextual", StringComparison.Ordinal))
                ligatures.Add(part);
            else if (part.EndsWith("-nums", StringComparison.Ordinal) || part.EndsWith("-fractions", StringComparison.Ordinal)
                     || part is "ordinal" or "slashed-zero")
                numeric.Add(part);
            else if (part is "sub" or "super")
                position = part;
            else if (part is "jis78" or "jis83" or "jis90" or "jis04" or "simplified" or "full-width"
                     or "traditional" or "proportional-width" or "ruby")
                eastAsian.Add(part);
        }
        longhands.Add("font-variant-caps", caps);
        longhands.Add("font-variant-ligatures", ligatures.Count == 0 ? "normal" : string.Join(" ", ligatures));
        longhands.Add("font-variant-numeric", numeric.Count == 0 ? "normal" : string.Join(" ", numeric));
        longhands.Add("font-variant-east-asian", eastAsian.Count == 0 ? "normal" : string.Join(" ", eastAsian));
        longhands.Add("font-variant-position", position);
    }

    /// <summary>Splits rows / columns; with area strings, each string gets the row size after it (auto when none follows).</summary>
    private static void ExpandGridTemplate(string value, in LonghandWriter longhands)
    {
        string trimmed = value.Trim();
        // "none" resets rows, columns and areas together.
        if (trimmed.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            longhands.Add("grid-template-rows", "none");
            longhands.Add("grid-template-columns", "none");
            longhands.Add("grid-template-areas", "none");
            return;
        }
        List<string> parts = SplitTopLevel(trimmed, '/');
        string rows = parts.Count > 0 ? parts[0].Trim() : "";
        string columns = parts.Count > 1 ? parts[1].Trim() : "none";
        // Without any quoted area string the part before the slash is the rows value as written,
        // and the columns default to none.
        if (rows.IndexOf('"') < 0 && rows.IndexOf('\'') < 0)
        {
            longhands.Add("grid-template-rows", rows.Length > 0 ? rows : "none");
            longhands.Add("grid-template-columns", columns);
            longhands.Add("grid-template-areas", "none");
            return;
        }
        var areas = new System.Text.StringBuilder();
        var sizes = new System.Text.StringBuilder();
        bool rowWithoutSize = false;
        // "\"a a\" 40px \"b b\" / 1fr 1fr" gives areas "\"a a\" \"b b\"", rows "40px auto" and
        // columns "1fr 1fr"; a string with no size after it gets auto.
        foreach (string token in Tokens(rows))
        {
            if (token[0] is '"' or '\'')
            {
                if (rowWithoutSize)
                    sizes.Append(" auto");
                areas.Append(' ').Append(token);
                rowWithoutSize = true;
            }
            else if (token[0] == '[')
                sizes.Append(' ').Append(token);
            else
            {
                sizes.Append(' ').Append(token);
                rowWithoutSize = false;
            }
        }
        if (rowWithoutSize)
            sizes.Append(" auto");
        longhands.Add("grid-template-areas", areas.ToString().Trim());
        longhands.Add("grid-template-rows", sizes.ToString().Trim());
        longhands.Add("grid-template-columns", columns);
    }

    private static void ExpandFlex(string value, LonghandWriter longhands)
    {
        void AddFlex(string growValue, string shrinkValue, string basisValue)
        {
            longhands.Add("flex-grow", growValue);
            longhands.Add("flex-shrink", shrinkValue);
            longhands.Add("flex-basis", basisValue);
        }

        string lower = value.Trim().ToLowerInvariant();
        // The three keywords map to fixed triples; other values are read as numbers and a basis.
        switch (lower)
        {
            case "none": AddFlex("0", "0", "auto"); return;
            case "auto": AddFlex("1", "1", "auto"); return;
            case "initial": AddFlex("0", "1", "auto"); return;
        }
        string grow = "1";
        string shrink = "1";
        string basis = "0%";
        int numbers = 0;
        foreach (string part in Tokens(lower))
        {
            bool number = float.TryParse(part, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out _);
            // The first number is grow, the second shrink, and anything else is basis: "2" gives 2
            // 1 0%, "1 0 200px" gives 1 0 200px, "300px" gives 1 1 300px, and a third number such
            // as in "1 1 0" becomes basis "0".
            if (number && numbers == 0)
            {
                grow = part;
                numbers++;
            }
            else if (number && numbers == 1)
            {
                shrink = part;
                numbers++;
            }
            else
                basis = part;
        }
        AddFlex(grow, shrink, basis);
    }

    /// <summary>Reads style, weight, caps and stretch keywords, then size[/line-height] and the family; system fonts are ignored.</summary>
    private static void ExpandFont(string value, in LonghandWriter longhands)
    {
        string lower = value.Trim().ToLowerInvariant();
        // System font keywords emit no longhands, so the declaration has no effect.
        if (lower is "caption" or "icon" or "menu" or "message-box" or "small-caption" or "status-bar")
            return;
        List<string> parts = Tokens(value);
        string style = "normal";
        string weight = "normal";
        string lineHeight = "normal";
        string caps = "normal";
        string stretch = "normal";
        int i = 0;
        for (; i < parts.Count; i++)
        {
            // Leading keywords are read in any order until the first other token, which must be
            // the size; a numeric weight is three characters such as "700".
            string part = parts[i].ToLowerInvariant();
            if (part is "italic" or "oblique")
                style = part;
            else if (part is "bold" or "bolder" or "lighter"
                     || (part.Length == 3 && char.IsDigit(part[0]) && part.EndsWith("00", StringComparison.Ordinal)))
                weight = part;
            else if (part == "small-caps")
                caps = part;
            else if (part is "ultra-condensed" or "extra-condensed" or "condensed" or "semi-condensed"
                     or "extra-expanded" or "ultra-expanded" or "semi-expanded" or "expanded")
                stretch = part;
            else if (part != "normal")
                break;
        }
        // If keywords use up every token there is no size, and nothing is emitted.
        if (i >= parts.Count)
            return;
        string size;
        string sizeToken = parts[i++];
        int slash = sizeToken.IndexOf('/');
        // "12px/1.5" splits in place; "12px/ 1.5" takes the next token as line-height.
        if (slash >= 0)
        {
            size = sizeToken[..slash];
            lineHeight = sizeToken[(slash + 1)..];
            if (lineHeight.Length == 0 && i < parts.Count)
                lineHeight = parts[i++];
        }
        else
        {
            size = sizeToken;
            if (i < parts.Count && parts[i].StartsWith('/'))
            {
                // "12px / 1.5" and "12px /1.5" both give line-height 1.5; a lone trailing "/"
                // leaves normal.
                lineHeight = parts[i].Length > 1 ? parts[i][1..] : i + 1 < parts.Count ? parts[++i] : "normal";
                i++;
            }
        }
        // "italic bold 12px/1.5 Georgia, serif" gives family "Georgia, serif" after the tokens are
        // rejoined with single spaces.
        string family = string.Join(" ", parts.Skip(i));
        longhands.Add("font-style", style);
        longhands.Add("font-weight", weight);
        longhands.Add("font-size", size);
        longhands.Add("line-height", lineHeight);
        longhands.Add("font-variant-caps", caps);
        longhands.Add("font-stretch", stretch);
        longhands.Add("font-variant-numeric", "normal");
        longhands.Add("font-variant-east-asian", "normal");
        longhands.Add("font-variant-position", "normal");
        longhands.Add("font-kerning", "auto");
        longhands.Add("font-size-adjust", "none");
        // An empty family is emitted only for a CSS-wide keyword: "font: inherit" reads "inherit"
        // as the size, and Expand then rewrites every longhand, family included, to inherit.
        if (family.Length > 0 || IsCssWideKeyword(value))
            longhands.Add("font-family", family);
    }

    /// <summary>
    /// Carries the declaration's !important flag so every longhand a shorthand emits gets the same
    /// importance.
    /// </summary>
    private readonly struct LonghandWriter
    {
        private readonly List<Declaration> _output;
        private readonly bool _important;

        public LonghandWriter(List<Declaration> output, bool important)
        {
            _output = output;
            _important = important;
        }

        public void Add(string property, string value) => _output.Add(new Declaration(property, value, _important));
    }

    private readonly struct SideValues
    {
        private readonly string _top;
        private readonly string _right;
        private readonly string _bottom;
        private readonly string _left;

        /// <summary>
        /// Follows the one-to-four value rule: "1px 2px 3px" gives top 1px, right 2px, bottom 3px
        /// and left 2px; callers guarantee at least one value.
        /// </summary>
        public SideValues(List<string> values)
        {
            _top = values[0];
            _right = values.Count > 1 ? values[1] : values[0];
            _bottom = values.Count > 2 ? values[2] : values[0];
            _left = values.Count > 3 ? values[3] : _right;
        }

        /// <summary>
        /// Index 0 to 3 runs top, right, bottom, left, matching Sides; any other index returns
        /// left.
        /// </summary>
        public string this[int side] => side switch
        {
            0 => _top,
            1 => _right,
            2 => _bottom,
            _ => _left,
        };
    }

    private readonly record struct LineParts(string Width, string Style, string Color)
    {
        public static LineParts Parse(string value, bool outline)
        {
            // Defaults are medium, none and currentcolor, so "red" alone gives medium width and
            // none style.
            string width = "medium";
            string style = "none";
            string color = "currentcolor";
            foreach (string part in Tokens(value))
            {
                string lower = part.ToLowerInvariant();
                // Style is tested before width and width before color, and a later token of the
                // same kind wins: "1px solid red" gives 1px, solid, red, while any unrecognized
                // token becomes the color.
                if (IsBorderStyle(lower) || (outline && lower == "auto"))
                    style = lower;
                else if (IsLineWidth(lower) || (!outline && CssMath.IsMathFunction(lower)))
                    width = lower;
                else
                    color = part;
            }
            return new LineParts(width, style, color);
        }
    }
}
