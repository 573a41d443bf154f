/*
 * Turns legacy HTML and SVG presentational attributes into CSS declarations for the style
 * resolver, and holds helpers for the `all` shorthand and CSS-wide keywords. AddHints clears the
 * shared _scratch list, collects hints into it through Hint, then pushes each one at TierHint with
 * its list position as the order index; SVG elements take a separate path and return early. Table
 * cells read cellpadding, border, bordercolor and rules from their nearest ancestor table. FindAll
 * locates the governing `all` declaration among _decls, ResetByAll decides which earlier
 * declarations it cancels, and StartingStyle and ApplyCssWideKeyword build the ComputedStyle a
 * keyword starts from.
 */
using PdfPecker.Html;
using PdfPecker.Layout;
using PdfPecker.Text;

namespace PdfPecker.Css;

internal sealed partial class StyleResolver
{
    /// <summary>Derives presentational hints (CSS 2.1 §6.4.4) from HTML attributes.</summary>
    private void AddHints(Element e)
    {
        // Elements without attributes usually produce no hints, but td and th can take table-level
        // hints, bdi derives its direction from its own text, and an implied body receives zero
        // margins, so those carry on.
        if (e.Attributes.Count == 0 && e.Name != "td" && e.Name != "th" && e.Name != "bdi" && !e.ImpliedBody)
        {
            return;
        }

        // _scratch is shared across calls; clearing it keeps the previous element's hints from
        // being pushed again.
        _scratch.Clear();
        if (e.HasAttribute("dir") || e.Name == "bdi")
        {
            DirHints(e);
        }

        // lang wins over xml:lang when both are present; a value that trims to nothing, such as
        // lang="  ", becomes "und".
        if ((e.GetAttribute("lang") ?? e.GetAttribute("xml:lang")) is { } l)
        {
            Hint(LangProperty, l.Trim() is { Length: > 0 } t ? t : "und");
        }

        // SVG elements take only SVG presentation attributes plus the direction and lang hints
        // above, then return so none of the HTML cases below apply.
        if (IsSvgElement(e))
        {
            SvgHints(e);
            for (var i = 0; i < _scratch.Count; i++)
            {
                // The loop index becomes the declaration's order within the hint tier, so hints
                // keep the order in which Hint added them.
                Push(TierHint, 0, 0, i, _scratch[i], 0);
            }
            return;
        }

        var generic = false;
        switch (e.Name)
        {
            case "body":
                // Only a body marked ImpliedBody gets the zeroed margins; a body written in the
                // markup keeps whatever the style sheets give it.
                if (e.ImpliedBody)
                {
                    Hint("margin-top", "0px"); Hint("margin-right", "0px"); Hint("margin-bottom", "0px"); Hint("margin-left", "0px");
                }
                if (e.GetAttribute("bgcolor") is { } bg)
                {
                    Hint("background-color", bg);
                }
                if (e.GetAttribute("text") is { } text)
                {
                    Hint("color", text);
                }
                break;

            case "table":
                // PxOrPercent keeps percentages and adds px to numbers: width="80%" stays "80%",
                // width="600" becomes "600px".
                if (e.GetAttribute("width") is { } tw) Hint("width", PxOrPercent(tw));
                if (e.GetAttribute("height") is { } th) Hint("height", PxOrPercent(th));
                if (e.GetAttribute("bgcolor") is { } tbg) Hint("background-color", tbg);
                if (e.GetAttribute("cellspacing") is { } cs)
                {
                    Hint("border-spacing-h", PxOrPercent(cs));
                    Hint("border-spacing-v", PxOrPercent(cs));
                }
                if (e.GetAttribute("border") is { } tb)
                {
                    // A bare border attribute means 1px; border="0" yields "0px" and adds no
                    // border hints, while border="3" sets 3px on all four sides.
                    var bw = tb.Length == 0 ? "1px" : PxOrPercent(tb);
                    if (bw != "0px")
                    {
                        var color = BorderColorAttr(e);
                        foreach (var side in (string[])["top", "right", "bottom", "left"])
                        {
                            Hint("border-" + side + "-width", bw);
                            // Without bordercolor the table border is gray outset; with one it is
                            // solid in that colour.
                            Hint("border-" + side + "-style", color is null ? "outset" : "solid");
                            Hint("border-" + side + "-color", color ?? "gray");
                        }
                    }
                }
                // Any recognised rules value, including "none", switches the table to collapsed
                // borders.
                if (RulesAttr(e) is not null)
                {
                    Hint("border-collapse", "collapse");
                }
                // align="left" or "right" floats the table; align="center" is turned into auto
                // side margins by AlignHint.
                FloatHint(e.GetAttribute("align"));
                AlignHint(e.GetAttribute("align"), block: true);
                break;

            case "thead": case "tbody": case "tfoot": case "tr":
                if (e.GetAttribute("bgcolor") is { } rbg) Hint("background-color", rbg);
                // On row groups and rows, align maps through LegacyTextAlign, so align="center"
                // becomes -webkit-center; valign is only lowercased.
                if (e.GetAttribute("align") is { } ra) Hint("text-align", LegacyTextAlign(ra));
                if (e.GetAttribute("valign") is { } rv) Hint("vertical-align", rv.ToLowerInvariant());
                break;

            case "td" or "th":
                if (e.GetAttribute("width") is { } cw) Hint("width", PxOrPercent(cw));
                if (e.GetAttribute("height") is { } ch) Hint("height", PxOrPercent(ch));
                if (e.GetAttribute("bgcolor") is { } cbg) Hint("background-color", cbg);
                if (e.GetAttribute("align") is { } ca) Hint("text-align", LegacyTextAlign(ca));
                if (e.GetAttribute("valign") is { } cv) Hint("vertical-align", cv.ToLowerInvariant());
                // nowrap is checked for presence only; its value is ignored.
                if (e.HasAttribute("nowrap")) Hint("white-space", "nowrap");
                // Cells with no ancestor table skip the table-derived padding and borders.
                if (FindTable(e) is { } t)
                {
                    if (t.GetAttribute("cellpadding") is { } pa)
                    {
                        foreach (var sd in (string[])["top", "right", "bottom", "left"])
                        {
                            Hint("padding-" + sd, PxOrPercent(pa));
                        }
                    }
                    // A cell gets a 1px border whenever the table's border attribute is empty or
                    // not zero, whatever the table's own width: border="4" still gives cells 1px.
                    if (t.GetAttribute("border") is { } tbr && (tbr.Length == 0 || PxOrPercent(tbr) != "0px"))
                    {
                        var color = BorderColorAttr(t);
                        foreach (var sd in (string[])["top", "right", "bottom", "left"])
                        {
                            Hint("border-" + sd + "-width", "1px");
                            // Cell borders are gray inset without bordercolor and solid in that
                            // colour with it.
                            Hint("border-" + sd + "-style", color is null ? "inset" : "solid");
                            Hint("border-" + sd + "-color", color ?? "gray");
                        }
                    }
                    // rules hints are added after the border hints, so for the same side they take
                    // later positions in the hint list. rules="rows" gives 1px solid top and
                    // bottom and 0px none left and right; "none" and "groups" turn every side off.
                    if (RulesAttr(t) is { } rules)
                    {
                        bool cols = rules is "cols" or "all", rows = rules is "rows" or "all";
                        var color = BorderColorAttr(t) ?? "gray";
                        foreach (var sd in (string[])["top", "right", "bottom", "left"])
                        {
                            var on = sd is "left" or "right" ? cols : rows;
                            Hint("border-" + sd + "-width", on ? "1px" : "0px");
                            Hint("border-" + sd + "-style", on ? "solid" : "none");
                            Hint("border-" + sd + "-color", color);
                        }
                    }
                }
                break;

            case "font":
                if (e.GetAttribute("color") is { } fc) Hint("color", fc);
                if (e.GetAttribute("face") is { } ff) Hint("font-family", ff);
                // size goes through FontSizeAttr, so size="+1" gives large.
                if (e.GetAttribute("size") is { } fs) Hint("font-size", FontSizeAttr(fs));
                break;

            case "hr":
                if (e.GetAttribute("width") is { } hrw) Hint("width", PxOrPercent(hrw));
                // size is used only when it parses as an integer.
                if (e.GetAttribute("size") is { } sz && Invariant.TryParseInt(sz, out var hs))
                {
                    // size="1" or less sets the bottom border width to 0; size="5" gives a height
                    // of 3px, the size minus two.
                    if (hs <= 1) Hint("border-bottom-width", "0"); else Hint("height", hs - 2 + "px");
                }
                var hrc = e.GetAttribute("color");
                // A color or noshade attribute makes all four borders solid and fills the
                // background, gray when no color is given.
                if (hrc is not null || e.HasAttribute("noshade"))
                {
                    foreach (var sd in (string[])["top", "right", "bottom", "left"])
                    {
                        Hint("border-" + sd + "-style", "solid");
                        Hint("border-" + sd + "-color", hrc ?? "gray");
                    }
                    Hint("background-color", hrc ?? "gray");
                }
                // Only left and right change margins here; other align values on hr add nothing.
                switch (e.GetAttribute("align")?.Trim().ToLowerInvariant())
                {
                    case "left": Hint("margin-left", "0px"); Hint("margin-right", "auto"); break;
                    case "right": Hint("margin-left", "auto"); Hint("margin-right", "0px"); break;
                }
                break;

            case "img" or "embed" or "object":
                if (e.GetAttribute("width") is { } iw) Hint("width", PxOrPercent(iw));
                if (e.GetAttribute("height") is { } ih) Hint("height", PxOrPercent(ih));
                // hspace sets both side margins and vspace both vertical margins, each through
                // PxOrPercent.
                if (e.GetAttribute("hspace") is { } hs2)
                {
                    Hint("margin-left", PxOrPercent(hs2));
                    Hint("margin-right", PxOrPercent(hs2));
                }
                if (e.GetAttribute("vspace") is { } vs)
                {
                    Hint("margin-top", PxOrPercent(vs));
                    Hint("margin-bottom", PxOrPercent(vs));
                }
                FloatHint(e.GetAttribute("align"));
                AlignHint(e.GetAttribute("align"), block: true);
                break;

            // List types are mapped per element by ListTypeAttr; generic is set so align and
            // bgcolor are handled as well.
            case "ol" or "ul" or "li":
                if (e.GetAttribute("type") is { } type && ListTypeAttr(type.Trim(), e.Name) is { } ty)
                {
                    Hint("list-style-type", ty);
                }
                generic = true;
                break;

            case "br":
                // clear="left" or "right" passes through lowercased, "all" and "both" become both;
                // any other value adds nothing.
                switch (e.GetAttribute("clear")?.Trim().ToLowerInvariant())
                {
                    case "left": case "right": Hint("clear", e.GetAttribute("clear")!.Trim().ToLowerInvariant()); break;
                    case "all" or "both": Hint("clear", "both"); break;
                }
                break;

            // An input whose control is not a Field does not match this case and falls to default,
            // so it gets only the generic align and bgcolor hints.
            case "input" when e.Control is { Kind: ControlKind.Field }:
                // The field width comes from FieldChars, converted by FieldWidthEm and written in
                // em through Em.
                if (FormControls.FieldChars(e) is { } chars3)
                {
                    Hint(ControlWidthProperty, Em(FormControls.FieldWidthEm(chars3)));
                }
                break;

            case "textarea":
                if (FormControls.FieldChars(e) is { } chars)
                {
                    Hint(ControlWidthProperty, Em(FormControls.FieldWidthEm(chars)));
                }
                break;

            // A select not shown as a List falls to default. Example: Rows = 4 gives 4 × 1.275 =
            // 5.1, so the height is "calc(5.1em + 2px)".
            case "select" when e.Control is { Kind: ControlKind.List }:
                Hint("height", "calc(" + Em(e.Control.Rows * 1.275f) + " + 2px)");
                Hint("padding-top", "0px");
                Hint("padding-bottom", "0px");
                Hint("padding-left", "0px");
                Hint("padding-right", "16px");
                break;

            default:
                generic = true;
                break;
        }

        // Reached by ol, ul, li and every element name without a case of its own.
        if (generic)
        {
            if (e.GetAttribute("align") is { } a2)
            {
                Hint("text-align", LegacyTextAlign(a2));
            }
            if (e.GetAttribute("bgcolor") is { } bg2)
            {
                Hint("background-color", bg2);
            }
        }

        for (var i = 0; i < _scratch.Count; i++)
        {
            Push(TierHint, 0, 0, i, _scratch[i], 0);
        }
    }

    private static string? SvgUrl(string v, string lower)
    {
        // lower is the lowercased value, so "URL(" matches too, while the path is cut from v with
        // its case intact.
        if (!lower.StartsWith("url(", StringComparison.Ordinal))
        {
            return null;
        }

        var close = v.IndexOf(')');
        // A ')' at index 4 means "url()" with nothing inside, which gives null. Example: url("#g")
        // has ')' at 8, so Substring(4, 4) takes the four characters inside, quotes included, and
        // trimming the quotes leaves #g.
        return close <= 4 ? null : v.Substring(4, close - 4).Trim().Trim('"', '\'');
    }

    /// <summary>
    /// Keywords map to fixed percentages; any other value must be a non-negative number followed by
    /// %, so "80%" gives 80 while "-5%" or "wide" give null.
    /// </summary>
    internal static float? FontStretchPercent(string v) => v switch
    {
        "ultra-condensed" => 50,
        "extra-condensed" => 62.5f,
        "condensed" => 75,
        "semi-condensed" => 87.5f,
        "normal" => 100,
        "semi-expanded" => 112.5f,
        "expanded" => 125,
        "extra-expanded" => 150,
        "ultra-expanded" => 200,
        _ => v.EndsWith('%') && float.TryParse(v.AsSpan(0, v.Length - 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var p) && p >= 0 ? p : null
    };

    /// <summary>
    /// value is a comma-separated font-feature-settings list and tag a four-character feature tag.
    /// Each matching entry overwrites result, so the last match wins, and null means the tag never
    /// appears.
    /// </summary>
    private static bool? FeatureSetting(string value, string tag)
    {
        bool? result = null;
        foreach (var item in value.Split(','))
        {
            var s = item.Trim();
            // An omitted value or "on" is true; a numeric setting is true unless it is 0.
            if (s.Length < 6 || (s[0] != '"' && s[0] != '\'') || s[5] != s[0] || s.Substring(1, 4) != tag)
                continue;
            // The setting starts after the closing quote at index 5: for "liga" 0 the rest is 0
            // and the result false.
            var v = s[6..].Trim();
            result = v is "" or "on" || Invariant.TryParseInt(v, out var n) && n != 0;
        }
        return result;
    }

    /// <summary>
    /// True for an element in an SVG context this engine lays out. Foreign content inside <c>foreignObject</c> is outside that engine and stays subject to the XHTML presentational-hint set.
    /// </summary>
    internal static bool IsSvgElement(Element e)
    {
        if (e.Name == "svg")
        {
            return true;
        }
        // The nearest ancestor that is either foreignobject or svg decides, so an element under a
        // foreignObject inside an svg gets false. Names are compared in lower case.
        for (var a = e.Parent; a != null; a = a.Parent)
        {
            if (a.Name == "foreignobject")
            {
                return false;
            }
            if (a.Name == "svg")
            {
                return true;
            }
        }
        return false;
    }

    private void SvgHints(Element e)
    {
        foreach (var (name, value) in e.Attributes)
        {
            // Names listed in SvgPresentationAttributes pass through as properties unchanged;
            // text-decoration is renamed to text-decoration-line.
            if (SvgPresentationAttributes.Contains(name))
            {
                Hint(name, value);
            }
            else if (name == "text-decoration")
            {
                Hint("text-decoration-line", value);
            }
            else if (e.Name == "svg" && name is "width" or "height" && e.Parent?.Name != "svg")
            {
                Hint(name, SvgLength(value));
            }
        }
    }

    /// <summary>SVG lengths are user units; CSS reads a bare number as px.</summary>
    private static string SvgLength(string v)
    {
        // Examples: "100" becomes "100px", while "50%" or "10PX" fail the float parse and come
        // back lowercased as "50%" and "10px".
        v = v.Trim();
        return float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
            ? v + "px"
            : v.ToLowerInvariant();
    }

    private void DirHints(Element e)
    {
        var dir = e.GetAttribute("dir")?.Trim().ToLowerInvariant();
        // dir="ltr" or "rtl" is used after trimming and lowercasing. dir="auto", or a bdi without
        // a valid dir, computes direction from content; any other value on a non-bdi element adds
        // no hints at all.
        if (dir is not ("ltr" or "rtl"))
        {
            if (dir != "auto" && e.Name != "bdi")
            {
                return;
            }
            // Unicode bidi rules P2-P3: the first strong character in the element's own text,
            // skipping nested isolates, scripts and styles; defaulting to ltr.
            dir = FirstStrongDirection(e) ? "rtl" : "ltr";
        }
        Hint("direction", dir);
        // bdo gets a direction but no unicode-bidi hint; every other element given a direction
        // here is isolated.
        if (e.Name != "bdo")
        {
            Hint("unicode-bidi", "isolate");
        }
    }

    /// <summary>Unicode bidi rules P2-P3: the first strong character in element order, skipping subtrees of elements with a dir attribute and of bdi, script and style elements.</summary>
    internal static bool FirstStrongDirection(Element e)
    {
        // Returns true for right-to-left. Children are scanned in order and the first strong
        // character ends the search; a text node with no L, R or AL character moves on to the next
        // child.
        foreach (var child in e.Children)
        {
            switch (child)
            {
                case TextNode tn:
                    foreach (var ch in tn.Text)
                    {
                        var bc = UnicodeTables.Bidi(ch);
                        if (bc == BidiClass.L)
                        {
                            // Class L means left-to-right, so false; R and AL mean right-to-left,
                            // so true.
                            return false;
                        }
                        if (bc is BidiClass.R or BidiClass.AL)
                        {
                            return true;
                        }
                    }
                    break;
                // Nested elements are searched through FirstStrongRtl unless they are script,
                // style or bdi or carry their own dir; when it returns true, its rtl value is the
                // answer.
                case Element el when el.Name is not ("script" or "style" or "bdi") && !el.HasAttribute("dir") && FirstStrongRtl(el, out var rtl):
                    return rtl;
            }
        }
        // No strong character anywhere gives false, the ltr default.
        return false;
    }

    private void FloatHint(string? align)
    {
        // Only left and right become float; center, absent and other values add nothing.
        switch (align?.Trim().ToLowerInvariant())
        {
            case "left":
            case "right":
                Hint("float", align.Trim().ToLowerInvariant());
                break;
        }
    }

    /// <summary>
    /// Returns null when the value has no mapping for the element.
    /// </summary>
    private static string? ListTypeAttr(string type, string element)
    {
        // Case-sensitive for letters: value="i" and value="I" differ. For <ul>, the value is a bullet style; a digit or letter does not map to one and is ignored rather than rendered as a string bullet.
        if (element != "ul")
        {
            // ol and li accept the numeric and letter codes, so an ol with type="I" gives
            // upper-roman.
            switch (type)
            {
                case "1": return "decimal";
                case "a": return "lower-alpha";
                case "A": return "upper-alpha";
                case "i": return "lower-roman";
                case "I": return "upper-roman";
            }
        }
        // An ol accepts nothing else, so type="disc" on an ol gives null.
        if (element == "ol")
        {
            return null;
        }
        // ul and li accept the bullet names in any case: type="Square" gives "square", while a ul
        // with type="1" gives null.
        var low = type.ToLowerInvariant();
        return low is "disc" or "circle" or "square" ? low : null;
    }

    private static string LegacyTextAlign(string align)
    {
        // Examples: "Center" and "middle" give -webkit-center, "LEFT" gives -webkit-left, and
        // "justify" passes through lowercased.
        var a = align.Trim().ToLowerInvariant();
        return a switch
        {
            "left" => "-webkit-left",
            "right" => "-webkit-right",
            "center" or "middle" => "-webkit-center",
            _ => a,
        };
    }

    /// <summary>Recognised HTML4 `rules` values, matched case-insensitively.</summary>
    private static string? RulesAttr(Element table)
    {
        var r = table.GetAttribute("rules")?.Trim().ToLowerInvariant();
        // Unrecognised values return null, so they neither collapse borders nor draw cell rules.
        return r is "none" or "groups" or "rows" or "cols" or "all" ? r : null;
    }

    /// <summary>
    /// A bordercolor that trims to nothing counts as absent, keeping the gray outset or inset
    /// defaults.
    /// </summary>
    private static string? BorderColorAttr(Element table) =>
        table.GetAttribute("bordercolor")?.Trim() is { Length: > 0 } c ? c : null;

    private void AlignHint(string? align, bool block)
    {
        if (align is null)
        {
            return;
        }
        // left and right fall through here without hints; FloatHint covers them.
        var a = align.ToLowerInvariant();
        // AddHints passes block: true for tables and replaced elements, so center becomes auto
        // side margins for them.
        if (a == "center" && block)
        {
            // Block-level centering only; `text-align: center` applies to all elements, including inline ones.
            Hint("margin-left", "auto");
            Hint("margin-right", "auto");
            return;
        }
        // middle, top and bottom pass to vertical-align in lower case.
        if (a is "middle" or "top" or "bottom")
        {
            Hint("vertical-align", a);
        }
    }

    /// <summary>
    /// Parses a UA style sheet fragment.
    /// </summary>
    private static Declaration[] Fallback(string css)
    {
        // Declarations keep the order in which the parser appends them.
        var list = new List<Declaration>();
        CssParser.ParseDeclarations(css, list);
        return list.ToArray();
    }

    private void StyledControlFallback(Element e, int authorStart)
    {
        // Only these four form controls take a fallback.
        if (e.Name is not ("input" or "textarea" or "select" or "button"))
        {
            return;
        }

        // Only applies when an author declaration touches the background or border.
        var hasAuthor = false;
        // Declarations from authorStart to _count are the author ones; the loop stops at the first
        // that sets a background or border property.
        for (var i = authorStart; i < _count && !hasAuthor; i++)
        {
            var p = _decls[i].Property;
            // border-collapse and border-spacing start with "border" but are excluded;
            // background-color or border-top-width count.
            hasAuthor = p.StartsWith("background", StringComparison.Ordinal) ||
                        (p.StartsWith("border", StringComparison.Ordinal) && p is not ("border-collapse" or "border-spacing"));
        }
        if (!hasAuthor)
        {
            return;
        }

        var type = e.Name == "input" ? e.GetAttribute("type")?.Trim().ToLowerInvariant() : null;
        // A submit/reset/button <input> draws as a button, not a field.
        var button = e.Name == "button" || type is "submit" or "reset" or "button";
        // Buttons, including input type submit, reset or button, use ButtonFallback; input types
        // checkbox, radio, image, range, color, hidden and file get none; other inputs, including
        // those with no type, use FieldFallback; textarea and select use SquareFallback.
        var fallback = button ? ButtonFallback : e.Name switch
        {
            "input" when type is "checkbox" or "radio" or "image" or "range" or "color" or "hidden" or "file" => null,
            "input" => FieldFallback,
            _ => SquareFallback,
        };
        if (fallback is null)
        {
            return;
        }
        for (var i = 0; i < fallback.Length; i++)
        {
            // Pushed at the UA tier with UnlayeredRank and fixed key values, position i keeping
            // the fallback order.
            Push(TierUa, 0xFFFFF, 0xFFFFF, i, fallback[i], UnlayeredRank);
        }
        if (button && !e.HasAttribute("disabled"))
        {
            // The colour declarations continue the index after the fallback ones and are skipped
            // for disabled buttons.
            for (var i = 0; i < ButtonFallbackColor.Length; i++)
            {
                Push(TierUa, 0xFFFFF, 0xFFFFF, fallback.Length + i, ButtonFallbackColor[i], UnlayeredRank);
            }
        }
    }

    private void Hint(string property, string value)
    {
        // Each property and value pair creates one Declaration, reused by every later element with
        // the same hint.
        if (!_hintCache.TryGetValue((property, value), out var d))
        {
            _hintCache[(property, value)] = d = new Declaration(property, value, false);
        }
        _scratch.Add(d);
    }

    private static Element? FindTable(Element e)
    {
        // Nearest ancestor table, or null when the cell is outside any.
        for (var a = e.Parent; a is not null; a = a.Parent)
        {
            if (a.Name == "table")
            {
                return a;
            }
        }
        return null;
    }

    private static string Em(float n)
    {
        // Up to three decimals in invariant culture: 5.1f gives "5.1em", 2f gives "2em".
        return n.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "em";
    }

    private static string PxOrPercent(string v)
    {
        v = v.Trim();
        // A percentage is returned as it is after trimming.
        if (v.EndsWith('%'))
        {
            return v;
        }
        var n = 0;
        // Only the leading run of digits and dots is kept: "120abc" gives "120px", " 3 " gives
        // "3px", and "abc" or "" gives "0px".
        while (n < v.Length && (char.IsDigit(v[n]) || v[n] == '.'))
        {
            n++;
        }
        return n > 0 ? v[..n] + "px" : "0px";
    }

    private static string FontSizeAttr(string v)
    {
        v = v.Trim();
        // HTML4 §15.2.2: +n/-n are relative to the user's size (3) and clamp to 1..7.
        int n;
        // Examples: "+2" gives 5, x-large; "-5" gives -2, clamped to 1, x-small; "7" gives 48px;
        // an unparseable value such as "big" falls back to 3, medium.
        if (v.StartsWith('+') && Invariant.TryParseInt(v.AsSpan(1), out var up))
        {
            n = 3 + up;
        }
        else if (v.StartsWith('-') && Invariant.TryParseInt(v.AsSpan(1), out var down))
        {
            n = 3 - down;
        }
        else if (!Invariant.TryParseInt(v, out n))
        {
            n = 3;
        }
        return Math.Clamp(n, 1, 7) switch
        {
            1 => "x-small", 2 => "small", 3 => "medium", 4 => "large", 5 => "x-large", 6 => "xx-large", _ => "48px",
        };
    }

    /// <summary>
    /// Built once, as a child of the root style when there is one, and cached in _initialStyle.
    /// </summary>
    private ComputedStyle InitialStyle => _initialStyle ??= (_rootStyle ?? new ComputedStyle()).CreateChild();

    private (int Index, AllKeyword Keyword) FindAll()
    {
        // Scans from the last declaration backwards, so the highest-index `all` with a recognised
        // keyword wins; a value such as all: foo is skipped and the search continues earlier.
        // Returns index -1 when none applies.
        for (var i = _count - 1; i >= 0; i--)
        {
            if (_decls[i].Property != "all")
            {
                continue;
            }
            var keyword = _decls[i].Value.Trim().ToLowerInvariant() switch
            {
                "unset" => AllKeyword.Unset,
                "initial" => AllKeyword.Initial,
                "inherit" => AllKeyword.Inherit,
                "revert" or "revert-layer" => AllKeyword.Revert,
                _ => AllKeyword.None,
            };
            if (keyword != AllKeyword.None)
            {
                return (i, keyword);
            }
        }
        return (-1, AllKeyword.None);
    }

    private bool ResetByAll(int i, (int Index, AllKeyword Keyword) all)
    {
        // Declarations at or after the all declaration's index are kept, as is every one when no
        // all was found, since the index is then -1.
        if (i >= all.Index)
        {
            return false;
        }
        var p = _decls[i].Property;
        // direction, unicode-bidi, the lang and control-width properties and custom properties
        // starting with -- are never reset by all.
        if (p is "direction" or "unicode-bidi" or LangProperty or ControlWidthProperty || p.StartsWith("--", StringComparison.Ordinal))
        {
            return false;
        }
        // unset, initial and inherit reset every other earlier declaration.
        if (all.Keyword != AllKeyword.Revert)
        {
            return true;
        }
        // The origin tier sits in the key bits from 60 up; revert resets only non-UA declarations,
        // so UA and UA important ones still apply.
        var origin = _keys[i] >> 60;
        return origin is not (TierUa or TierUaImportant);
    }

    private ComputedStyle StartingStyle(ComputedStyle parent, AllKeyword all)
    {
        switch (all)
        {
            // all: initial starts from a copy of the initial style but takes from the parent the
            // parent font size and baseline shift, direction, language, hyphenation, fonts, page
            // name and custom properties.
            case AllKeyword.Initial:
                var initial = InitialStyle.Clone();
                initial.ParentFontSize = parent.FontSize;
                initial.ParentBaselineShift = parent.ChildBaselineShift;
                initial.ParentStyle = parent;
                initial.Rtl = parent.Rtl;
                initial.Lang = parent.Lang;
                initial.Hyphenation = parent.Hyphenation;
                initial.Fonts = parent.Fonts;
                initial.MissingFonts = parent.MissingFonts;
                initial.PageName = parent.PageName;
                initial.CustomProperties = parent.CustomProperties;
                return initial;
            case AllKeyword.Inherit:
                // all: inherit copies the whole parent, then resets UnicodeBidi to Normal and
                // clears CanvasBackground.
                var inherited = parent.Clone();
                inherited.ParentFontSize = parent.FontSize;
                inherited.ParentBaselineShift = parent.ChildBaselineShift;
                inherited.ParentStyle = parent;
                inherited.UnicodeBidi = UnicodeBidi.Normal;
                inherited.CanvasBackground = false;
                return inherited;
            default:
                // unset, revert and no all keyword start from a plain child of the parent.
                return parent.CreateChild();
        }
    }

    private bool ApplyCssWideKeyword(ComputedStyle s, ComputedStyle parent, string prop, string lower)
    {
        ComputedStyle source;
        // inherit copies from the parent, initial from the cached InitialStyle, unset from a fresh
        // child of the parent.
        switch (lower)
        {
            case "inherit":
                source = parent;
                break;
            case "initial":
                source = InitialStyle;
                break;
            case "unset":
                source = parent.CreateChild();
                break;
            // Any other value returns false without touching s, leaving the caller to treat it as
            // an ordinary value.
            default:
                return false;
        }
        return CopyProperty(s, source, prop);
    }
}
