/*
 * Builds the registries of counter styles that list-style-type values resolve against. The
 * predefined styles are assembled once into a shared instance from small builders for numeric,
 * alphabetic, bullet, fixed, additive and grouped CJK styles. From copies that table and layers
 * the author's counter-style rules over it. Define resolves each rule on demand: it recursively
 * defines the rule it extends first and memoizes every result, so the order of the rules doesn't
 * matter, and a loop of `extends` falls back to decimal. TryGet accepts either an anonymous
 * symbols() function or an ident, and an unknown ident resolves to decimal.
 */
using System.Globalization;

namespace PdfPecker.Css;

// CSS Counter Styles Level 3 (@counter-style): resolution of the predefined styles,
// `extends` and their cycle detection, and `symbols()` anonymous styles.
internal sealed class CounterStyles
{
    /// <summary>
    /// Keyed ordinally. From gives each author registry its own copy of this map, so Define's
    /// writes never reach the shared Predefined table.
    /// </summary>
    private readonly Dictionary<string, CounterStyle> _styles;

    private CounterStyles(Dictionary<string, CounterStyle> styles)
    {
        this._styles = styles;
    }

    // Resolves the author's counter-style rules into a registry, defining each
    // (and, through `extends`, its base) exactly once.
    public static CounterStyles From(IReadOnlyList<CounterStyleRule> rules)
    {
        // With no rules, the shared instance itself is returned; nothing is defined into it on
        // this path.
        if (rules.Count == 0)
        {
            return Predefined;
        }
        Dictionary<string, CounterStyleRule> byName = new(StringComparer.Ordinal);
        foreach (CounterStyleRule rule in rules)
        {
            // The indexer overwrites, so of two rules with the same name only the later one is
            // defined.
            byName[rule.Name] = rule;
        }
        // Starting from a copy means an author rule named, for example, decimal replaces the
        // built-in style only in this registry.
        CounterStyles resolved = new(new Dictionary<string, CounterStyle>(Predefined._styles, StringComparer.Ordinal));
        // A memo shared by all Define calls, so each name is applied once even when several rules
        // extend it.
        Dictionary<string, CounterStyle> built = new(StringComparer.Ordinal);
        foreach (string name in byName.Keys)
        {
            resolved.Define(name, byName, built);
        }
        return resolved;
    }

    // The styles a rule extends resolve through the predefined styles and the
    // author's other counter-style rules (whatever order they came in).
    private CounterStyle? Define(string name, Dictionary<string, CounterStyleRule> rules, Dictionary<string, CounterStyle> built)
    {
        // A hit may be null when Apply rejected the rule; returning here stops the `extends`
        // recursion from applying a rule again.
        if (built.TryGetValue(name, out CounterStyle? done))
        {
            return done;
        }
        CounterStyleRule rule = rules[name];
        CounterStyle? style;
        if (rule.Extends is { } extends)
        {
            CounterStyle? baseStyle = null;
            // In a loop such as a→b→a, neither rule looks up its base, and each is applied over a
            // clone of decimal. A chain that only enters another loop still resolves its own base,
            // and this same check handles the loop's members.
            if (!InLoop(name, rules))
            {
                // An author rule of exactly that name is defined first. If there is none, or it
                // was rejected, FindStyle searches this registry instead, so a rejected author
                // rule named decimal leaves the built-in decimal as the base.
                baseStyle = rules.ContainsKey(extends) ? Define(extends, rules, built) : null;
                baseStyle ??= FindStyle(extends);
            }
            // Apply works on a clone, so the base style is not altered. A missing or looping base
            // uses the predefined decimal, never an author override of it.
            style = rule.Apply((baseStyle ?? Predefined.Get("decimal")).Clone());
        }
        else
        {
            // Without extends, the rule starts from a blank CounterStyle, so anything it doesn't
            // set keeps CounterStyle's defaults.
            style = rule.Apply(new CounterStyle());
        }
        // Stored before the null check so that a rejected rule is memoized as null and not
        // retried.
        built[name] = style!;
        if (style is null)
        {
            return null;
        }
        // Only a successful style is named, owned and registered; a rejected rule leaves any
        // built-in of the same name in place.
        style.Name = name;
        style.Owner = this;
        this._styles[name] = style;
        return style;
    }

    // True when following the `extends` chain from the rule leads back to it.
    private static bool InLoop(string name, Dictionary<string, CounterStyleRule> rules)
    {
        // seen catches a cycle that doesn't include name. Walking a→b→c→b visits b, c, then b
        // again, and returns false instead of looping forever.
        HashSet<string> seen = new(StringComparer.Ordinal);
        string? base_ = rules[name].Extends;
        // The walk ends at the first base that isn't an author rule, because a predefined style
        // cannot lead back into the chain.
        while (base_ is not null && rules.TryGetValue(base_, out CounterStyleRule? rule))
        {
            // For a→b→a: base_ starts at b, is added to seen, moves on to a, and equals name, so
            // the result is true.
            if (base_ == name)
            {
                return true;
            }
            if (!seen.Add(base_))
            {
                return false;
            }
            base_ = rule.Extends;
        }
        return false;
    }

    // A name collides with a predefined style only ASCII-case-insensitively.
    private CounterStyle? FindStyle(string name)
    {
        // An exact, case-sensitive hit covers author names and the lower-case built-in names.
        if (this._styles.TryGetValue(name, out CounterStyle? style))
        {
            return style;
        }
        // Lower-casing is tried only for predefined names. "Disc" finds disc (or an author
        // override of disc), while "FOO" does not find an author style named foo.
        return this._styles.TryGetValue(name.ToLowerInvariant(), out CounterStyle? folded) && IsPredefinedName(name) ? folded : null;
    }

    /// <summary>
    /// Checks the shared predefined table, not this registry, so author names never count as
    /// predefined.
    /// </summary>
    private static bool IsPredefinedName(string name) => Predefined._styles.ContainsKey(name.ToLowerInvariant());

    /// <summary> True when this registry holds a style of that name. </summary>
    public bool IsDefined(string name) => this._styles.ContainsKey(name);

    public CounterStyle Get(string name)
    {
        // TryGet fails only on malformed input, because unknown idents already come back as
        // decimal. That failure also yields this registry's decimal, which may be an author
        // override.
        return TryGet(name, out CounterStyle? style) ? style! : this._styles["decimal"];
    }

    /// <summary>
    /// A <c>list-style-type</c> that names a counter style: a defined name (an author's
    /// @counter-style, or one of the predefined ones) or an anonymous
    /// <c>symbols()</c> style.
    /// </summary>
    public bool TryGet(string value, out CounterStyle? style)
    {
        style = null;
        string text = value.Trim();
        // The function name matches in any case. text[8..^1] strips the eight characters of
        // "symbols(" and the closing parenthesis, so symbols(cyclic "*") hands `cyclic "*"` to
        // Anonymous.
        if (text.StartsWith("symbols(", StringComparison.OrdinalIgnoreCase) && text.EndsWith(')'))
        {
            CounterStyle? anonymous = Anonymous(text[8..^1]);
            if (anonymous is null)
            {
                return false;
            }
            style = anonymous;
            return true;
        }
        if (!IsIdent(text))
        {
            return false;
        }
        // A valid but unknown ident still succeeds and resolves to decimal.
        style = FindStyle(text) ?? this._styles["decimal"];
        return true;
    }

    // `symbols( [ <symbols-type> ]? <string>+ )` (CSS Counter Styles Level 3 §2.2),
    // an anonymous counter style.
    private static CounterStyle? Anonymous(string args)
    {
        List<string> toks = CssParser.Tokens(args);
        CounterSystem system = CounterSystem.Symbolic;
        int first = 0;
        // A leading token that isn't quoted must be a symbols-type keyword; when there is none,
        // the system stays symbolic.
        if (toks.Count > 0 && toks[0].Length > 0 && toks[0][0] is not ('"' or '\''))
        {
            switch (toks[0].ToLowerInvariant())
            {
                case "cyclic": system = CounterSystem.Cyclic; break;
                case "numeric": system = CounterSystem.Numeric; break;
                case "alphabetic": system = CounterSystem.Alphabetic; break;
                case "symbolic": system = CounterSystem.Symbolic; break;
                case "fixed": system = CounterSystem.Fixed; break;
                // An unknown keyword invalidates the whole function, not just that token.
                default: return null;
            }
            first = 1;
        }
        List<string> symbols = new();
        for (int i = first; i < toks.Count; i++)
        {
            // Every remaining token has to unquote to a string; any other token makes the style
            // invalid.
            if (GeneratedContent.UnquoteMark(toks[i]) is not { } symbol)
            {
                return null;
            }
            symbols.Add(symbol);
        }
        // && binds tighter than ||: an empty list is always invalid, and numeric or alphabetic
        // need two symbols. So symbols(numeric "0") returns null, while symbols(cyclic "*") gives
        // a one-symbol cyclic style.
        if (symbols.Count == 0 || system is CounterSystem.Numeric or CounterSystem.Alphabetic && symbols.Count < 2)
        {
            return null;
        }
        // Anonymous styles have an empty name, a single-space suffix and no Owner, since they are
        // never registered.
        return new CounterStyle { Name = "", System = system, Symbols = symbols.ToArray(), Suffix = " " };
    }

    // An ident: after an optional leading '-', a letter, '-', '_' or non-ASCII character,
    // then only letters, digits, '-', '_' or non-ASCII characters.
    internal static bool IsIdent(string s)
    {
        if (s.Length == 0)
        {
            return false;
        }
        // A lone "-" fails because start reaches the end; "-1x" fails because a digit follows the
        // '-'.
        int start = s[0] == '-' ? 1 : 0;
        if (start >= s.Length || !(char.IsLetter(s[start]) || s[start] is '-' or '_' || s[start] > 127))
        {
            return false;
        }
        // This rescans from index 0, so the first characters are checked again and pass. The > 127
        // test admits every non-ASCII character.
        return s.All(c => char.IsLetterOrDigit(c) || c is '-' or '_' || c > 127);
    }

    // -------- predefined counter styles (CSS Counter Styles Level 3) ---------

    // Keyed by ordinal name: the built-in lookup is ASCII case-insensitive (see
    // FindStyle), but authors' counter-style names match case-sensitively.
    private static Dictionary<string, CounterStyle> BuildPredefined()
    {
        // Grapheme clusters, one symbol each.
        static string[] Chars(string s)
        {
            List<string> symbols = new();
            // Splits by text element, so a surrogate pair or a letter with combining marks stays
            // one symbol.
            TextElementEnumerator en = StringInfo.GetTextElementEnumerator(s);
            while (en.MoveNext())
            {
                symbols.Add((string)en.Current);
            }
            return symbols.ToArray();
        }

        CounterStyle Bullet(string name, string symbol) => new()
        {
            Name = name,
            System = CounterSystem.Cyclic,
            Symbols = new[] { symbol },
            Suffix = " ",
        };

        Dictionary<string, CounterStyle> table = new(StringComparer.Ordinal);
        void Add(CounterStyle s)
        {
            table[s.Name] = s;
        }
        // Numeric styles over a ten-symbol zero run.
        Add(Numeric("decimal", 48, ". "));
        Add(new CounterStyle { Name = "decimal-leading-zero", System = CounterSystem.Numeric, Symbols = ZeroRun(48, 10), PadLength = 2, PadSymbol = "0" });
        // Each number is the code point of the script's zero digit; Numeric takes the ten
        // consecutive code points from it as the symbols for 0–9.
        Add(Numeric("arabic-indic", 1632, ". "));
        Add(Numeric("persian", 1776, ". "));
        Add(Numeric("devanagari", 2406, ". "));
        Add(Numeric("bengali", 2534, ". "));
        Add(Numeric("gurmukhi", 2662, ". "));
        Add(Numeric("gujarati", 2790, ". "));
        Add(Numeric("oriya", 2918, ". "));
        Add(Numeric("tamil", 3046, ". "));
        Add(Numeric("telugu", 3174, ". "));
        Add(Numeric("kannada", 3302, ". "));
        Add(Numeric("malayalam", 3430, ". "));
        Add(Numeric("thai", 3664, ". "));
        Add(Numeric("lao", 3792, ". "));
        Add(Numeric("tibetan", 3872, ". "));
        Add(Numeric("myanmar", 4160, ". "));
        // The two names for the same system.
        Add(Numeric("khmer", 6112, ". "));
        Add(Numeric("cambodian", 6112, ". "));
        Add(Numeric("mongolian", 6160, ". "));
        // Limited to values from 0 to int.MaxValue; the fixed and CJK styles below name
        // cjk-decimal as their fallback.
        Add(new CounterStyle { Name = "cjk-decimal", System = CounterSystem.Numeric, Symbols = Chars("〇一二三四五六七八九"), Suffix = "、", Range = new[] { (0L, (long)int.MaxValue) } });
        Add(Alphabetic("lower-alpha", ZeroRun(97, 26)));
        Add(Alphabetic("lower-latin", ZeroRun(97, 26)));
        Add(Alphabetic("upper-alpha", ZeroRun(65, 26)));
        Add(Alphabetic("upper-latin", ZeroRun(65, 26)));
        Add(Alphabetic("lower-greek", Chars("αβγδεζηθικλμνξοπρστυφχψω")));
        Add(Alphabetic("hiragana", Chars("あいうえおかきくけこさしすせそたちつてとなにぬねのはひふへほまみむめもやゆよらりるれろわゐゑをん"), "、"));
        Add(Alphabetic("hiragana-iroha", Chars("いろはにほへとちりぬるをわかよたれそつねならむうゐのおくやまけふこえてあさきゆめみしゑひもせす"), "、"));
        Add(Alphabetic("katakana", Chars("アイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワヰヱヲン"), "、"));
        Add(Alphabetic("katakana-iroha", Chars("イロハニホヘトチリヌルヲワカヨタレソツネナラムウヰノオクヤマケフコエテアサキユメミシヱヒモセス"), "、"));
        // Cyclic with a single symbol, so every value yields that symbol followed by a space.
        Add(Bullet("disc", "•"));
        Add(Bullet("circle", "◦"));
        Add(Bullet("square", "■"));
        Add(Bullet("disclosure-open", "▾"));
        Add(Bullet("disclosure-closed", "▸"));
        Add(new CounterStyle { Name = "cjk-earthly-branch", System = CounterSystem.Fixed, Symbols = Chars("子丑寅卯辰巳午未申酉戌亥"), Suffix = "、", Fallback = "cjk-decimal" });
        Add(new CounterStyle { Name = "cjk-heavenly-stem", System = CounterSystem.Fixed, Symbols = Chars("甲乙丙丁戊己庚辛壬癸"), Suffix = "、", Fallback = "cjk-decimal" });
        (int weight, string name)[] roman =
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
            (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        };
        // Weights descend and include the subtractive pairs, so 1994 is M + CM + XC + IV. The
        // range stops at 3999, MMMCMXCIX.
        Add(Additive("upper-roman", roman, 1, 3999));
        Add(Additive("lower-roman", roman.Select(r => (r.weight, r.name.ToLowerInvariant())).ToArray(), 1, 3999));
        CounterStyle Longhand(string name, string digits, string marks, string zero, bool informalOne, string negative, string suffix)
        {
            List<(int Weight, string Symbol)> symbols = new();
            // Ranks run from thousands (i = 2) down to tens (i = 0), with Pow10(i + 1) as the
            // place value, and each rank lists 9 down to 1. The weights therefore descend through
            // 9000…1000, 900…10, 9…1, then 0.
            for (int i = 2; i >= 0; i--)
            {
                int unit = (int)CounterStyle.Pow10(i + 1);
                for (int n = 9; n >= 1; n--)
                {
                    // digits holds the digits 1–9 at indexes 0–8, and marks holds the ten, hundred
                    // and thousand marks at 0–2. With informalOne the digit is dropped for n = 1,
                    // so japanese-informal writes 10 as 十, while japanese-formal writes 壱拾.
                    symbols.Add((n * unit, (informalOne && n == 1 ? "" : digits[n - 1].ToString()) + marks[i]));
                }
            }
            for (int n = 9; n >= 1; n--)
            {
                symbols.Add((n, digits[n - 1].ToString()));
            }
            symbols.Add((0, zero));
            // That makes 37 symbols in all. The ±9999 range matches the largest mark (thousands),
            // and values outside it go to cjk-decimal.
            return new CounterStyle
            {
                Name = name,
                System = CounterSystem.Additive,
                AdditiveSymbols = symbols.ToArray(),
                Range = new[] { (-9999L, 9999L) },
                NegativePrefix = negative,
                Suffix = suffix,
                Fallback = "cjk-decimal",
            };
        }
        // Stores the ten digits indexed by their value (zero first) and the five place marks one
        // per string, instead of additive weights.
        CounterStyle Grouped(string name, CounterSystem system, string digits, string marks, bool informal, string negative, string suffix) => new()
        {
            Name = name,
            System = system,
            Symbols = digits.Select(v => v.ToString()).ToArray(),
            ChineseMarkers = marks.Select(w => w.ToString()).ToArray(),
            ChineseInformal = informal,
            NegativePrefix = negative,
            Suffix = suffix,
            Fallback = "cjk-decimal",
        };
        // Both names are built from the same first code point, so they produce identical symbols.
        foreach (string name in new[] { "armenian", "upper-armenian" })
        {
            // 99999999 is the limit of eight ranks; the largest weight Armenian yields is 9 ×
            // 10^7.
            Add(Additive(name, Armenian(0x531), 1, 99999999));
        }
        Add(Additive("lower-armenian", Armenian(0x561), 1, 99999999));
        // Weights descend from 10000 to 1, so 19999 = 10000 + 9000 + 900 + 90 + 9 stays within
        // range.
        Add(Additive("georgian", Symbols("10000 ჵ 9000 ჰ 8000 ჯ 7000 ჴ 6000 ხ 5000 ჭ 4000 წ 3000 ძ 2000 ც 1000 ჩ 900 შ 800 ყ 700 ღ 600 ქ 500 ფ 400 ჳ 300 ტ 200 ს 100 რ 90 ჟ 80 პ 70 ო 60 ჲ 50 ნ 40 მ 30 ლ 20 კ 10 ი 9 თ 8 ჱ 7 ზ 6 ვ 5 ე 4 დ 3 გ 2 ბ 1 ა"), 1, 19999));
        // The table lists 19 to 15 with two-letter symbols between 20 and 10, keeping the weights
        // in descending order.
        Add(new CounterStyle
        {
            Name = "hebrew",
            System = CounterSystem.Hebrew,
            Range = new[] { (0L, 999999L) },
            AdditiveSymbols = Symbols("400 ת 300 ש 200 ר 100 ק 90 צ 80 פ 70 ע 60 ס 50 נ 40 מ 30 ל 20 כ 19 יט 18 יח 17 יז 16 טז 15 טו 10 י 9 ט 8 ח 7 ז 6 ו 5 ה 4 ד 3 ג 2 ב 1 א"),
        });
        Add(new CounterStyle { Name = "ethiopic-numeric", System = CounterSystem.Ethiopic, Suffix = "/ " });
        Add(Longhand("japanese-informal", "一二三四五六七八九", "十百千", "〇", true, "マイナス", "、"));
        Add(Longhand("japanese-formal", "壱弐参四伍六七八九", "拾百阡", "零", false, "マイナス", "、"));
        Add(Grouped("korean-hangul-formal", CounterSystem.Korean, "영일이삼사오육칠팔구", "십백천만억", false, "마이너스 ", ", "));
        Add(Grouped("korean-hanja-informal", CounterSystem.Korean, "零一二三四五六七八九", "十百千萬億", true, "마이너스 ", ", "));
        Add(Grouped("korean-hanja-formal", CounterSystem.Korean, "零壹貳參四五六七八九", "拾百仟萬億", false, "마이너스 ", ", "));
        Add(Grouped("simp-chinese-informal", CounterSystem.Chinese, "零一二三四五六七八九", "十百千万亿", true, "负", "、"));
        Add(Grouped("simp-chinese-formal", CounterSystem.Chinese, "零壹贰叁肆伍陆柒捌玖", "拾佰仟万亿", false, "负", "、"));
        Add(Grouped("trad-chinese-informal", CounterSystem.Chinese, "零一二三四五六七八九", "十百千萬億", true, "負", "、"));
        Add(Grouped("trad-chinese-formal", CounterSystem.Chinese, "零壹貳參肆伍陸柒捌玖", "拾佰仟萬億", false, "負", "、"));
        Add(Grouped("cjk-ideographic", CounterSystem.Chinese, "零一二三四五六七八九", "十百千萬億", true, "負", "、"));
        return table;
    }

    /// <summary>
    /// The only static field, built once on first use; every From call without rules returns this
    /// same instance.
    /// </summary>
    public static readonly CounterStyles Predefined = new CounterStyles(BuildPredefined());

    // Consecutive single-codepoint symbols from a first code point.
    internal static string[] ZeroRun(int first, int count) => Enumerable.Range(first, count).Select(c => ((char)c).ToString()).ToArray();

    // A plain numeric style: a ten-symbol run from its zero digit.
    internal static CounterStyle Numeric(string name, int zero, string suffix = ". ") => new()
    {
        Name = name,
        System = CounterSystem.Numeric,
        Symbols = ZeroRun(zero, 10),
        Suffix = suffix,
    };

    internal static CounterStyle Alphabetic(string name, string[] symbols, string suffix = ". ") => new()
    {
        Name = name,
        System = CounterSystem.Alphabetic,
        Symbols = symbols,
        Suffix = suffix,
    };

    // The Armenian letter numbers: an additive system laid over a run of 36 consecutive
    // letters for 1-9, 10-90, 100-900 and 1000-9000; the higher ranks repeat those
    // letters with a combining circumflex.
    internal static (int Weight, string Symbol)[] Armenian(int first)
    {
        List<(int Weight, string Symbol)> symbols = new();
        // Descending i gives descending weights, with rank = i / 9 and digit = i % 9 + 1: i = 0 is
        // 1, i = 9 is 10, and i = 71 is 9 × 10^7.
        for (int i = 71; i >= 0; i--)
        {
            int rank = i / 9;
            int digit = i % 9 + 1;
            // Letters wrap every 36 entries, so i = 40 (weight 50000) reuses the letter of i = 4
            // (weight 5) with the combining mark.
            symbols.Add(((int)CounterStyle.Pow10(rank) * digit, (char)(first + i % 36) + (i >= 36 ? "̂" : "")));
        }
        return symbols.ToArray();
    }

    internal static CounterStyle Additive(string name, (int Weight, string Symbol)[] symbols, long low, long high) => new()
    {
        Name = name,
        System = CounterSystem.Additive,
        AdditiveSymbols = symbols,
        Range = new[] { (low, high) },
    };

    // A space-separated "<number> <symbol>" list.
    internal static (int Weight, string Symbol)[] Symbols(string list)
    {
        // Empty entries are dropped, so repeated spaces don't shift the pairs; an unpaired
        // trailing token is ignored because the count is parts.Length / 2.
        string[] parts = list.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        (int Weight, string Symbol)[] symbols = new (int, string)[parts.Length / 2];
        for (int i = 0; i < symbols.Length; i++)
        {
            // Even indexes are weights parsed with the invariant culture, which throws on a
            // non-number; odd indexes are the symbols.
            symbols[i] = (int.Parse(parts[2 * i], CultureInfo.InvariantCulture), parts[2 * i + 1]);
        }
        return symbols;
    }
}
