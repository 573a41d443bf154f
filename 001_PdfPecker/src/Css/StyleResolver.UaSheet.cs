using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;
using PdfPecker.Html;
using PdfPecker.Text;

namespace PdfPecker.Css;

// Resolves each element's computed style: defaults, inheritance, the UA sheet, author rules
// matched against the DOM, inline styles. Inherited values flow from parent to child, so resolution walks the
// tree in document order, carrying the parent's computed style down.
internal sealed partial class StyleResolver
{
    // A CSS length in points: a number and its unit, or a math function, measured against the given em, rem and
    // viewport sizes. A percentage stays a percentage; a unit it does not know fails.
    public static bool TryParseLength(
        string v,
        float em,
        float rem,
        out Length len,
        float vw = 5.9528f,
        float vh = 8.4189f) {
        // Null is not accepted, since v.Length is read first; an empty value fails.
        len = default;
        if (v.Length == 0) {
            return false;
        }
        // Only the exact texts "auto" and "0" take these shortcuts; "0px" or "auto " go through
        // the full parse below.
        if (v == "auto") {
            len = Length.Auto;
            return true;
        }
        if (v == "0") {
            len = Length.Zero;
            return true;
        }

        // A value ending in ')' is never read as a number and unit. It is either a math function
        // or a failure.
        if (v[v.Length - 1] == ')') {
            return CssMath.IsMathFunction(v) && CssMath.TryParseLength(v, em, rem, vw, vh, out len);
        }

        // The unit is the run of trailing letters and '%'. For "1e2px" the scan stops at the '2',
        // giving 100 and "px".
        var unitLength = v.Length;
        while (unitLength > 0 && (char.IsLetter(v[unitLength - 1]) || v[unitLength - 1] == '%')) {
            unitLength--;
        }

        // Fails for a unit with no number before it, such as "px" or "%".
        if (unitLength == 0) { return false; }
        // Invariant culture fixes the decimal point. "1,5px" fails rather than reading a decimal
        // comma, and NumberStyles.Float allows a sign and an exponent.
        if (!float.TryParse(v.AsSpan(0, unitLength), NumberStyles.Float, CultureInfo.InvariantCulture, out var num)) {
            return false;
        }

        var unit = v.AsSpan(unitLength);
        float pt;
        // The match is case-sensitive, so an uppercase unit such as "PX" skips these cases and
        // reaches the default branch.
        switch (unit.ToString()) {
            case "px":
                pt = num * InitialLetterStep;
                break;
            case "pt":
                pt = num;
                break;
            // A bare number is scaled the same as px.
            case "":
                pt = num * InitialLetterStep;
                break;
            case "em":
                pt = num * em;
                break;
            case "rem":
                pt = num * rem;
                break;
            case "ex": // an approximation, a bit over half the em is typical
                pt = num * em * 0.5f;
                break;
            case "ch": // an approximation to the figure width, also about half the em
                pt = num * em * 0.5f;
                break;
            // A percentage is not resolved here; the caller applies it to whatever it is a
            // percentage of.
            case "%":
                len = new Length(num, LengthUnit.Percent);
                return true;


            // Absolute units are fixed ratios to the 72pt inch. For example, 2in = 144pt.
            case "in":
                pt = num * 72f;
                break;
            // 2.54cm = 72pt, so 1cm is about 28.35pt.
            case "cm":
                pt = num * 72f / 2.54f;
                break;
            case "mm":
                pt = num * 72f / 25.4f;
                break;
            // A quarter-millimetre, so 101.6q = 25.4mm = 72pt.
            case "q":
                pt = num * 72f / 101.6f;
                break;
            // 1pc = 12pt, so 6pc = 72pt.
            case "pc":
                pt = num * 12f;
                break;
            // The inline and block axes are taken as horizontal and vertical.
            case "vw" or "vi":
                pt = num * vw;
                break;
            case "vh" or "vb":
                pt = num * vh;
                break;
            case "vmin":
                // With the default sizes, vw is the smaller, so 10vmin = 59.528pt.
                pt = num * Math.Min(vw, vh);
                break;
            case "vmax":
                pt = num * Math.Max(vw, vh);
                break;
            // Cap height, line height and the root variants below are fixed shares of the em or
            // rem, because no font metrics are read here. For example, 2lh at em 12 = 27.6pt.
            case "cap":
                pt = num * em * 0.7f;
                break;
            // One ideographic advance is taken as a full em.
            case "ic":
                pt = num * em;
                break;
            case "lh":
                pt = num * em * 1.15f;
                break;
            case "rex" or "rch":
                pt = num * rem * 0.5f;
                break;
            case "rcap":
                pt = num * rem * 0.7f;
                break;
            case "ric":
                pt = num * rem;
                break;
            case "rlh":
                pt = num * rem * 1.15f;
                break;
            default:
                float scale;
                // Prefixed viewport units are tried first, then container query units. A unit
                // neither recognises makes the whole value fail.
                if (ViewportUnit(unit.ToString(), vw, vh) is { } viewport) {
                    scale = viewport;
                } else if (ContainerQuery.UnitValue(unit.ToString(), vw, vh) is { } container) {
                    scale = container;
                } else {
                    return false;
                }

                pt = num * scale;
                break;
        }

        // Everything but a percentage or auto leaves as absolute points. An em is fixed at the
        // size passed in, so a later font-size change does not rescale it.
        len = Length.Pt(pt);
        return true;
    }

    /// <summary>
    /// The d, l and s prefixes are stripped, so the small, large and dynamic forms all measure the
    /// one viewport. For example, "dvmin" gives min(vw, vh). A unit of that length with no such
    /// meaning, such as "deg", becomes "eg" and yields null.
    /// </summary>
    private static float? ViewportUnit(string unit, float vw, float vh) {
        if (unit.Length >= 3 && unit.Length <= 5 && unit[0] is 'd' or 'l' or 's') {
            unit = unit[1..];
        }

        return unit switch {
            "vw" or "vi" => vw,
            "vh" or "vb" => vh,
            "vmin" => Math.Min(vw, vh),
            "vmax" => Math.Max(vw, vh),
            _ => null
        };
    }

    private static readonly char[] WhitespaceSeparators = [' ', '\t', '\n', '\r'];

    // The stylesheet of the engine itself, in the cascade at specificity (0, 0, 0) with source order kept, so the
    // author's rules wins, as the UA origin does in a browser.
    private static readonly Lazy<RuleIndex> UaIndex = new Lazy<RuleIndex>(() => {
        // The Lazy builds this sheet once, on first use, and every later resolution shares the
        // same index.
        var ua = new Stylesheet();
        CssParser.ParseStylesheet(
            // Chrome's html.css, the widths, the margins and the white space Chrome's own UA sheet gives the elements
            // a page's CSS is laid out against, and the headings, the lists and the form controls a page's text
            // expects of their own.
            """

            html, address, blockquote, body, center, dialog, div, figure, figcaption, footer, form, header, hr, legend,
            main, nav, p, pre, section, article, aside, hgroup, details, summary, fieldset, dl, dt, dd, menu, ol, ul,
            h1, h2, h3, h4, h5, h6, listing, plaintext, xmp, search { display: block; }
            head, script, style, title, meta, link, base, template, noscript, datalist, param, area, map, [hidden] { display: none; }
            li { display: list-item; }
            table { display: table; border-collapse: separate; border-spacing: 2px; box-sizing: border-box; }
            caption { display: table-caption; text-align: center; }
            thead { display: table-header-group; vertical-align: middle; }
            tbody { display: table-row-group; vertical-align: middle; }
            tfoot { display: table-footer-group; vertical-align: middle; }
            tr { display: table-row; vertical-align: inherit; }
            td, th { display: table-cell; padding: 1px; vertical-align: inherit; }
            th { font-weight: bold; text-align: center; }
            col { display: table-column; }
            /* A form the parser left empty in a table or row (HTML rendering §15.3.8) takes no cell. */
            table > form, thead > form, tbody > form, tfoot > form, tr > form { display: none; }
            colgroup { display: table-column-group; }

            body { margin: 8px; }
            p, dl { margin: 1em 0; }
            blockquote, figure { margin: 1em 40px; }
            dd { margin-inline-start: 40px; }
            address { font-style: italic; }
            center { text-align: -webkit-center; }
            h1 { font-size: 2em; margin: 0.67em 0; font-weight: bold; }
            h2 { font-size: 1.5em; margin: 0.83em 0; font-weight: bold; }
            h3 { font-size: 1.17em; margin: 1em 0; font-weight: bold; }
            h4 { font-size: 1em; margin: 1.33em 0; font-weight: bold; }
            h5 { font-size: 0.83em; margin: 1.67em 0; font-weight: bold; }
            h6 { font-size: 0.67em; margin: 2.33em 0; font-weight: bold; }
            h1, h2, h3, h4, h5, h6 { break-after: avoid; } /* keep a heading on the page of the text it introduces */
            ul, ol, menu { margin: 1em 0; padding-inline-start: 40px; }
            ul { list-style-type: disc; }
            ol { list-style-type: decimal; }
            ul ul, ol ul { list-style-type: circle; margin-top: 0; margin-bottom: 0; }
            ol ol, ul ol { margin-top: 0; margin-bottom: 0; }
            ul ul ul, ol ul ul, ul ol ul, ol ol ul { list-style-type: square; }
            pre, listing, xmp, plaintext { font-family: monospace; white-space: pre; margin: 1em 0; }
            code, kbd, samp, tt, var { font-family: monospace; }
            var { font-style: italic; }
            hr { border: 1px inset; margin: 0.5em auto; color: gray; }
            b, strong { font-weight: bold; }
            i, em, cite, dfn { font-style: italic; }
            u, ins { text-decoration: underline; }
            s, strike, del { text-decoration: line-through; }
            a:link { color: #0000EE; text-decoration: underline; }
            small { font-size: smaller; }
            big { font-size: larger; }
            sub { vertical-align: sub; font-size: smaller; }
            sup { vertical-align: super; font-size: smaller; }
            mark { background-color: yellow; color: black; }
            nobr { white-space: nowrap; }
            bdi, output { unicode-bidi: isolate; }
            bdo { unicode-bidi: isolate-override; }
            img { display: inline; }
            fieldset { margin: 0 2px; padding: 0.35em 0.75em 0.625em; border: 2px groove #c0c0c0; }
            legend { padding: 0 2px; }
            /* Form controls, drawn as Chrome prints them; their values are laid out in pdf-field-value children. */
            input, select, button, textarea {
              display: inline-block; font-family: sans-serif; font-size: 13.333px; font-weight: normal; font-style: normal;
              color: black; line-height: normal; letter-spacing: normal; word-spacing: normal; text-transform: none;
              text-indent: 0; text-align: left; text-shadow: none; white-space: normal;
            }
            input, select, textarea { background-color: white; border: 1px solid #767676; }
            input { padding: 2px 3px; border-radius: 2px; -pdfpecker-control-width: 13.275em; }
            input[type=hidden], input[type=image], input[type=file], input[type=range], input[type=color] { display: none; }
            input[type=checkbox], input[type=radio] { width: 13px; height: 13px; padding: 0; box-sizing: border-box; }
            input[type=checkbox] { margin: 3px 3px 3px 4px; border-radius: 2px; }
            input[type=radio] { margin: 3px 3px 0 5px; border-radius: 50%; }
            input[type=submit], input[type=reset], input[type=button], button {
              -pdfpecker-control-width: auto; padding: 2px 7px; border: 1px solid #767676; border-radius: 3px; background-color: #efefef; text-align: center; box-sizing: border-box;
            }
            textarea { font-family: monospace; padding: 2px; -pdfpecker-control-width: 13.275em; border-radius: 2px; }
            select { padding: 0; border-radius: 2px; box-sizing: border-box; }
            input[disabled], textarea[disabled], select[disabled], button[disabled] { color: #6d6d6d; border-color: #c3c3c3; }
            pdf-field-value { display: block; white-space: pre; }
            /* Progress bars and meters: a rounded track and a bar in it, as Chrome prints them. */
            progress, meter { display: inline-block; box-sizing: border-box; height: 1em; padding: 0.25em 0; vertical-align: -0.2em; }
            progress { width: 10em; }
            meter { width: 5em; }
            pdf-gauge { display: block; box-sizing: border-box; height: 100%; border: 1px solid #b2b2b2; border-radius: 0.25em; background-color: #efefef; }
            meter > pdf-gauge { border-color: #cacaca; }
            pdf-gauge-value { display: block; box-sizing: border-box; height: 100%; background-color: #107c10; border-radius: calc(0.25em - 1px) 0 0 calc(0.25em - 1px); }
            progress pdf-gauge-value { height: calc(100% + 2px); margin: -1px 0 0 -1px; border: 1px solid #3b75ba; border-right: 0; border-radius: 0.25em 0 0 0.25em; background-color: #0075ff; }
            pdf-gauge-value[suboptimal] { background-color: #ffb900; }
            pdf-gauge-value[even-less-good] { background-color: #d83b01; }
            /* The first summary of a details element is its label, with a disclosure triangle; a closed details shows only that. */
            details > summary:first-of-type { display: list-item; counter-increment: list-item 0; list-style: disclosure-closed inside; }
            details[open] > summary:first-of-type { list-style-type: disclosure-open; }
            pdf-field-value[placeholder] { color: #757575; }
            pdf-field-value[sizer] { visibility: hidden; height: 0; }
            pdf-field-value[option] { padding: 1px 2px; }
            pdf-field-value[selected] { background-color: #cecece; }
            /* Chrome keeps room inside a drop-down (4px before the text, 20px after it for the arrow and 1px above and below) and
               inside a date field (1px above and below) in addition to the padding a page gives the control. */
            pdf-field-value[combo] { padding: 0 20px 0 4px; }
            pdf-field-value[combo]:not([sizer]) { padding-top: 1px; padding-bottom: 1px; }
            input[type=date] pdf-field-value, input[type=month] pdf-field-value, input[type=week] pdf-field-value,
            input[type=datetime-local] pdf-field-value { padding: 1px 0; }
            textarea pdf-field-value { white-space: pre-wrap; overflow-wrap: break-word; }
            option, optgroup { display: none; }
            q::before { content: open-quote; }
            q::after { content: close-quote; }
            /* CSS footnotes (float: footnote), numbered by the footnote counter: a superscript call in the text, as Prince and
               WeasyPrint show it, and a marker before the footnote. */
            ::footnote-call { content: counter(footnote); vertical-align: super; font-size: 83%; }
            ::footnote-marker { content: counter(footnote) ". "; }

            """,
            ua, href: null);
        // The index keeps the UA rules in the order they appear in the text above.
        return new RuleIndex(ua);
    });

    // The SVG presentation properties. They are not inherited values, but a value on an ancestor <svg> or <g> still
    // applies to the element it draws with, so an SVG parent carries them down however the CSS above it inherits.
    private static readonly HashSet<string> SvgPresentationAttributes = new(StringComparer.Ordinal) {
        "fill", "stroke", "stroke-width", "fill-opacity", "stroke-opacity", "fill-rule", "stroke-linecap",
        "stroke-linejoin", "stroke-miterlimit", "opacity", "display", "visibility", "color", "clip-path",
        "clip-rule", "text-anchor", "dominant-baseline", "alignment-baseline", "font-size", "font-family",
        "font-weight", "font-style", "letter-spacing", "mask", "mask-type", "filter", "marker", "marker-start",
        "marker-mid", "marker-end", "flood-color", "flood-opacity", "lighting-color", "color-interpolation-filters",
        "direction", "unicode-bidi", "stroke-dasharray", "stroke-dashoffset",
    };

    // The fallback appearance of an input or a button: its border, padding and corner Chrome gives a page's own styles.
    // It is appended to the element's declarations, and since a page's own border or padding outranks the defaults,
    // only the ones the page left out are used.
    private static readonly Declaration[] FieldFallback = Fallback("border-width: 2px; border-style: inset; padding: 1px 2px; border-radius: 0");
    private static readonly Declaration[] ButtonFallback = Fallback("border-width: 2px; border-style: outset; padding: 1px 6px; border-radius: 0");
    private static readonly Declaration[] ButtonFallbackColor = Fallback("border-color: black");
    private static readonly Declaration[] SquareFallback = Fallback("border-radius: 0");

    /// <summary>
    /// Splits a list on spaces, tabs, line breaks, form feeds or commas, the separators an SVG dash
    /// array may use.
    /// </summary>
    private static readonly SearchValues<char> DashSeparators = SearchValues.Create(" \t\r\n\u000C,");
    /// <summary>
    /// Positions here pair index for index with KeywordPx and MonospaceKeywordPx. For example,
    /// "large", at index 4, is 18px, or 16px for a monospace family.
    /// </summary>
    private static readonly string[] FontSizeKeywords = ["xx-small", "x-small", "small", "medium", "large", "x-large", "xx-large", "xxx-large"];

    // The size each keyword stands for, in the whole pixels Chrome resolves the keyword to at its default size, for
    // a proportional family and for a monospace one.
    private static readonly byte[] KeywordPx = [9, 10, 13, 16, 18, 24, 32, 48];
    /// <summary>
    /// Monospace sizes run smaller. "medium" is 13px here against 16px in KeywordPx.
    /// </summary>
    private static readonly byte[] MonospaceKeywordPx = [9, 10, 12, 13, 16, 20, 26, 39];

    // Whether an element's first strong character is right to left: its own text, looking through child elements
    // but not script, style or bdi elements or those with a dir of their own. False when no strong character is found.
    internal static bool FirstStrongRtl(Element e, out bool rtl) {
        // Children are read in document order, so the first strong character in reading order
        // decides.
        foreach (var node in e.Children) {
            if (node is TextNode text) {
                var s = text.Text;
                for (var j = 0; j < s.Length; j++) {
                    // Only L, R and AL end the search. Digits, punctuation and other weak or
                    // neutral characters are passed over.
                    switch (UnicodeTables.Bidi(s[j])) {
                        case BidiClass.L:
                            rtl = false;
                            return true;
                        case BidiClass.R or BidiClass.Al:
                            rtl = true;
                            return true;
                    }
                }
            } else if (node is Element child
                       && child.Name is not ("script" or "style" or "bdi")
                       && !child.HasAttribute("dir")
                       && FirstStrongRtl(child, out rtl)) {
                return true;
            }
        }

        // When no strong character is found, the false result tells the caller to ignore rtl.
        rtl = false;
        return false;
    }

    /// <summary>
    /// A cache key: the parent's computed style and the exact declaration objects, both by
    /// identity. Equal text in distinct Declaration objects makes distinct keys.
    /// </summary>
    private sealed class StyleKey : IEquatable<StyleKey> {
        private ComputedStyle _parent;
        private int _count;
        private int _hash;

        // The comparison views the declarations without a copy; a key that will be cached freezes its own first.
        public void Set(ComputedStyle parent, Declaration[] decls, int count) {
            // The caller's array is held without a copy. Only the first count entries count, so a
            // longer buffer may be passed.
            _parent = parent;
            _decls = decls;
            _count = count;
            HashCode h = default;
            // Identity hashes agree with the reference comparisons in Equals. A null parent hashes
            // to 0.
            h.Add(RuntimeHelpers.GetHashCode(parent));
            for (var i = 0; i < count; i++) {
                h.Add(RuntimeHelpers.GetHashCode(decls[i]));
            }
            _hash = h.ToHashCode();
        }

        // The cached key owns its arrays, exactly sized, so an answer stays valid as the resolver moves on.
        public StyleKey Freeze() =>
            new() { _parent = _parent, _decls = _decls.AsSpan(0, _count).ToArray(), _count = _count, _hash = _hash };

        public bool Equals(StyleKey other) {
            // The hash and the count reject most mismatches before the per-declaration loop. An
            // equal count keeps the loop inside both arrays.
            if (other == null || other._hash != _hash || !ReferenceEquals(other._parent, _parent)
                              || other._count != _count) {
                return false;
            }
            for (var i = 0; i < _count; i++) {
                if (!ReferenceEquals(_decls[i], other._decls[i])) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Any object that is not a StyleKey compares unequal.
        /// </summary>
        public override bool Equals(object obj) => Equals(obj as StyleKey);
        public override int GetHashCode() => _hash;

        private Declaration[] _decls = [];
    }

    private enum AllKeyword : byte {
        None,
        Unset,
        Initial,
        Inherit,
        Revert
    }

    // A declaration's value, trimmed and lowercased once, shared by the walk's several passes and the caches it
    // feeds instead of a re-trim and a re-lowercase per lookup.
    private readonly struct DeclaredValue {
        public DeclaredValue(string raw, float em) {
            var value = raw.Trim();
            // Math is folded before lowercasing, so Value and Lower hold the same folded text.
            if (CssMath.HasMath(value)) {
                value = CssMath.FoldNumbers(value);
            }

            // Value keeps its case, for text where case matters, such as font names or content
            // strings.
            Value = value;
            // Lowercased with the invariant culture, so the result does not depend on the current
            // culture's casing rules.
            Lower = value.ToLowerInvariant();
            Em = em;
            // Tested on the lowered form, so "INHERIT" counts too.
            Inherit = Lower == "inherit";
        }

        public string Value { get; }
        public string Lower { get; }
        public float Em { get; }
        public bool Inherit { get; }
    }
}

// One @page rule: a selector and the declarations a page taking it gets, in order.
internal sealed class PageRule {
    public List<Declaration> Footnote;

    public string Name = "";   // The named page the rule is for, empty for none

    // The page pseudo-class the rule is for, such as :first, :left or :right, empty for none
    public string Selector = "";

    public readonly List<Declaration> Declarations = [];
    public readonly Dictionary<string, List<Declaration>> MarginBoxes = new(StringComparer.Ordinal);

    // A page name outweighs a pseudo-class; :first and :blank outweigh :left and :right.
    public int Specificity {
        get {
            // For example, "@page chapter:first" scores 4 + 2 = 6, a bare ":left" scores 1, and an
            // unknown pseudo-class adds nothing.
            var s = Name.Length > 0 ? 4 : 0;
            s += this.Selector switch {
                ":first" or ":blank" => 2,
                ":left" or ":right" => 1,
                _ => 0
            };

            return s;
        }
    }
}

// A registered custom property, with the value a use takes where no declaration sets it.
internal sealed record RegisteredProperty(string Name, string InitialValue, bool Inherits);
