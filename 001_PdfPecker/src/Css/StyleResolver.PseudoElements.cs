/*
 * Resolves pseudo-element styles and builds their boxes (::before/::after, ::first-letter,
 * ::first-line, ::marker), keeps CSS counter instances, and applies several properties whose
 * keyword handling needs care, such as hyphenate-limit-chars, line-clamp and writing-mode. Each
 * pseudo-element resolver works on the shared declaration buffer in the same order: reset _count,
 * Collect matching UA rules and then author rules, stop when nothing matched, sort, then Compute
 * against the host's style. Generated boxes are spliced into the host's Children list: ::before at
 * the front, ::after at the end, and the first letter split out of the first text node. Counter
 * state lives in _counters as a stack of instances per name, and the caller's scope set marks the
 * names established on the current box. Font properties get their own pass so that font-relative
 * and metric units resolve against them.
 */
using PdfPecker.Html;
using PdfPecker.Layout;

namespace PdfPecker.Css;

internal sealed partial class StyleResolver
{
    /// <summary>
    /// unset copies the parent just as inherit does, and initial resets to the default triple. A
    /// value that fails to parse leaves the current limits untouched, so the declaration is
    /// dropped.
    /// </summary>
    private static void ApplyHyphenateLimitChars(
        ComputedStyle s,
        ComputedStyle parent,
        in DeclaredValue d
    )
    {
        if (d.Inherit || d.Lower == "unset")
            s.HyphenateLimitChars = parent.HyphenateLimitChars;
        else if (d.Lower == "initial")
            s.HyphenateLimitChars = default;
        else if (ParseHyphenateLimitChars(d.Lower) is { } limits)
            s.HyphenateLimitChars = limits;
    }

    /// <summary>
    /// <c>[auto | &lt;integer&gt;]{1,3}</c> as three integers, 0 for auto; a
    /// missing third value copies the second.
    /// </summary>
    internal static HyphenateLimits? ParseHyphenateLimitChars(string lower)
    {
        // Tokens are split on any whitespace, and at most three values fill v in order.
        Span<int> v = stackalloc int[3];
        var n = 0;
        foreach (var tok in lower.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
        {
            // A fourth token makes the whole value invalid.
            if (n == 3)
                return null;
            if (tok == "auto")
                v[n++] = 0;
            else if (HyphenateLimit(tok) is { } k)
                v[n++] = k;
            else
                return null;
        }
        if (n == 0)
            return null;
        // With one value the second becomes auto (0) and the third copies it. So "5" gives (5, 0,
        // 0), "6 3" gives (6, 3, 3) and "auto 2 4" gives (0, 2, 4).
        if (n == 1)
            v[1] = 0;
        if (n < 3)
            v[2] = v[1];
        return new HyphenateLimits(v[0], v[1], v[2]);
    }

    /// <summary>
    /// Accepts one optional leading '+' followed only by ASCII digits, so '-', decimals and units
    /// are rejected. A digit string too long to parse is treated as MaxBookmarkLevel, other values
    /// are capped at it, and zero yields null; e.g. "+007" gives 7.
    /// </summary>
    private static int? HyphenateLimit(string token)
    {
        var t = token.AsSpan(token.StartsWith('+') ? 1 : 0);
        if (t.IsEmpty)
            return null;
        foreach (var c in t)
            if (c is < '0' or > '9')
                return null;
        var k = Invariant.TryParseInt(t, out var n) ? Math.Min(n, MaxBookmarkLevel) : MaxBookmarkLevel;
        return k >= 1 ? k : null;
    }

    private static void ApplyBookmarkLevel(
        ComputedStyle s,
        ComputedStyle parent,
        in DeclaredValue d
    )
    {
        // Null means no declared level (initial and unset), while none is stored as 0, so the two
        // stay distinguishable.
        if (d.Inherit)
        {
            s.BookmarkLevel = parent.BookmarkLevel;
            return;
        }
        if (d.Lower is "initial" or "unset")
        {
            s.BookmarkLevel = null;
            return;
        }
        if (d.Lower == "none")
        {
            s.BookmarkLevel = 0;
            return;
        }
        // <bookmark-level> = <integer [1,∞]> | none: zero, negatives and
        // non-integers drop the declaration, and large values are capped.
        if (
            int.TryParse(
                d.Lower,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var n
            ) && n > 0
        )
        {
            s.BookmarkLevel = Math.Min(n, MaxBookmarkLevel);
        }
    }

    private static void ApplyLineClamp(ComputedStyle s, in DeclaredValue d)
    {
        // Any value that is not a positive integer, keywords such as none included, sets 0.
        // Positive values are capped at 10000, e.g. "3" gives 3 and "20000" gives 10000.
        s.LineClamp = int.TryParse(d.Lower, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) && n > 0 ? Math.Min(n, 10000) : 0;
    }

    private static void ApplyLineClampShorthand(
        ComputedStyle s,
        ComputedStyle parent,
        in DeclaredValue d
    )
    {
        // The original-case value is tokenised so the ellipsis string keeps its case; the lowered
        // form is used only for keyword checks.
        var tok = CssParser.Tokens(d.Value.Trim());
        // Only the two-token form, a count followed by an ellipsis, is parsed here. Any other
        // token count, or an inherited value, goes through the single-integer path.
        if (tok.Count != 2 || d.Inherit)
        {
            ApplyLineClamp(s, d);
            return;
        }
        // A non-positive or unparsable count drops the declaration without touching LineClamp or
        // BlockEllipsis.
        if (
            !int.TryParse(
                tok[0],
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var lines
            ) || lines <= 0
        )
        { return; }
        // A malformed ellipsis drops the whole declaration.
        if (!ApplyBlockEllipsis(s, parent, tok[1], tok[1].ToLowerInvariant(), false))
            return;
        // Set only after the ellipsis succeeded, so "3 none" yields LineClamp 3 with an empty
        // BlockEllipsis, while a bad second token changes neither.
        s.LineClamp = Math.Min(lines, 10000);
    }

    /// <summary>Returns false only for a malformed value.</summary>
    private static bool ApplyBlockEllipsis(
        ComputedStyle s,
        ComputedStyle parent,
        string value,
        string lower,
        bool inherit
    )
    {
        if (inherit)
        {
            s.BlockEllipsis = parent.BlockEllipsis;
            return true;
        }
        // auto, initial and unset map to null and none maps to the empty string, so the two
        // outcomes stay distinct.
        if (lower is "auto" or "initial" or "unset")
        {
            s.BlockEllipsis = null;
            return true;
        }
        if (lower == "none")
        {
            s.BlockEllipsis = "";
            return true;
        }
        // The original-case value is unquoted so the mark keeps its letters; when the result is
        // null nothing is assigned.
        var mark = GeneratedContent.UnquoteMark(value);
        if (mark == null)
            return false;
        s.BlockEllipsis = mark;
        return true;
    }

    /// <summary>
    /// A non-auto length wins before any keyword is checked. Otherwise inherit copies both the
    /// parent's length and its kind. Keywords set only the kind and leave VerticalAlignLength as it
    /// was, and an unrecognised value keeps the current alignment.
    /// </summary>
    private void ApplyVerticalAlign(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (TryParseLength(d.Lower, d.Em, _rootFontSize, out var len, _vw, _vh) && !len.IsAuto)
        {
            s.VerticalAlign = VerticalAlign.Length;
            s.VerticalAlignLength = len;
            return;
        }
        if (d.Lower == "inherit")
            s.VerticalAlignLength = parent.VerticalAlignLength;
        s.VerticalAlign = d.Lower switch
        {
            "baseline" => VerticalAlign.Baseline,
            "sub" => VerticalAlign.Sub,
            "super" => VerticalAlign.Super,
            "top" => VerticalAlign.Top,
            "middle" => VerticalAlign.Middle,
            "bottom" => VerticalAlign.Bottom,
            "text-top" => VerticalAlign.TextTop,
            "text-bottom" => VerticalAlign.TextBottom,
            "inherit" => parent.VerticalAlign,
            _ => s.VerticalAlign,
        };
    }

    /// <summary>
    /// Values other than the four listed, unset included, leave Rtl as it was.
    /// </summary>
    private static void ApplyDirection(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        s.Rtl = d.Lower switch
        {
            "rtl" => true,
            "ltr" => false,
            "inherit" => parent.Rtl,
            "initial" => false,
            _ => s.Rtl,
        };
    }

    /// <summary>
    /// The legacy values lr, rl, lr-tb and rl-tb map onto horizontal-tb, and tb and tb-rl map onto
    /// vertical-rl. unset inherits from the parent, and anything unrecognised keeps the current
    /// mode.
    /// </summary>
    private static void ApplyWritingMode(
        ComputedStyle s,
        ComputedStyle parent,
        in DeclaredValue d
    )
    {
        s.WritingMode = d.Lower switch
        {
            "horizontal-tb" or "lr" or "rl" or "lr-tb" or "rl-tb" or "initial" =>
                WritingMode.HorizontalTb,
            "tb" or "tb-rl" or "vertical-rl" => WritingMode.VerticalRl,
            "vertical-lr" => WritingMode.VerticalLr,
            "sideways-rl" => WritingMode.SidewaysRl,
            "sideways-lr" => WritingMode.SidewaysLr,
            "unset" or "inherit" => parent.WritingMode,
            _ => s.WritingMode,
        };
    }

    /// <summary>
    /// The -webkit- forms are aliases of the standard keywords. Only inherit consults the parent,
    /// and unknown values, initial included, keep the current setting.
    /// </summary>
    private static void ApplyUnicodeBidi(
        ComputedStyle s,
        ComputedStyle parent,
        in DeclaredValue d
    )
    {
        s.UnicodeBidi = d.Lower switch
        {
            "normal" => UnicodeBidi.Normal,
            "embed" => UnicodeBidi.Embed,
            "isolate" or "-webkit-isolate" => UnicodeBidi.Isolate,
            "bidi-override" => UnicodeBidi.BidiOverride,
            "isolate-override" or "-webkit-isolate-override" => UnicodeBidi.IsolateOverride,
            "plaintext" or "-webkit-plaintext" => UnicodeBidi.Plaintext,
            "inherit" => parent.UnicodeBidi,
            _ => s.UnicodeBidi,
        };
    }

    /// <summary>
    /// Where a ::first-line rule applies: the rule is selected against the
    /// actual first formatted line, so the box may open arbitrarily deep.
    /// Descent is bounded so self-nesting cannot recurse.
    /// </summary>
    private static Element FirstLineHolder(Element e)
    {
        // The guard bounds the descent to 32 levels even when the block chain keeps going.
        for (int guard = 0; guard < 32; guard++)
        {
            Element? next = null;
            foreach (var c in e.Children)
            {
                // Whitespace-only text is skipped, but any other first child decides. Only an
                // in-flow, non-generated, non-detached, non-floated block or list-item element is
                // descended into; anything else ends the walk at the current element.
                if (c is TextNode t && string.IsNullOrWhiteSpace(t.Text))
                    continue;
                if (
                    c is not Element { Generated: false, Detached: false, Style: { Display: Display.Block or Display.ListItem, Floated: false } } ce1
                    || ce1.Style.OutOfFlow
                )
                    break;
                next = ce1;
                break;
            }
            if (next == null)
                break;
            e = next!;
        }
        return e;
    }

    /// <summary>
    /// The cascaded style of a host's pseudo-element, or null when no rule
    /// matches it.
    /// </summary>
    private ComputedStyle? PseudoStyle(Element host, PseudoElement which, string name)
    {
        // Resetting _count discards the declarations left in the shared buffer by the previous
        // resolution.
        _count = 0;
        if (UaIndex.Value.PseudoElements is { } uaPseudo)
            Collect(uaPseudo, host, TierUa, TierUaImportant, which);
        if (_author.PseudoElements is { } pseudo)
            Collect(pseudo, host, TierAuthor, TierAuthorImportant, which);
        if (_count == 0)
            return null;
        // The _registeredEach entries are pushed only after something matched, at UA tier with k
        // as their order. SortDeclarations then ranks them against the collected rules.
        for (var k = 0; k < _registeredEach!.Count; k++)
            Push(TierUa, 0, 0, k, _registeredEach[k]);
        SortDeclarations();
        return Compute(name, host.Style);
    }

    /// <summary>A copy of the style, displayed inline.</summary>
    private static ComputedStyle Inlined(ComputedStyle s)
    {
        var c = s.Clone();
        c.Display = Display.Inline;
        return c;
    }

    private static bool CanHaveGenerated(Element e)
    {
        // Returns false for void, replaced, embedded and metadata element names, for table, row,
        // row-group and column displays (cells are not listed), for display none, and for any
        // element IsSvgElement accepts.
        return e.Name is not ("#document" or "img" or "wbr" or "svg" or "br" or "input" or "video" or "audio" or "embed" or "style" or "title" or "select" or "iframe" or "canvas" or "object" or "script" or "textarea" or "meta" or "link" or "head" or "html")
            && e.Style.Display is not (Display.Table or Display.TableRow or Display.TableRowGroup or Display.TableHeaderGroup or Display.TableFooterGroup or Display.TableColumn or Display.TableColumnGroup or Display.None)
            && !IsSvgElement(e);
    }

    /// <summary>
    /// The scope set is passed by reference, so counter names established on this box are recorded
    /// for the caller.
    /// </summary>
    private void Generate(Element host, PseudoElement which, ref HashSet<string>? scope)
    {
        _count = 0;
        if (UaIndex.Value.PseudoElements is { } uaPseudo)
            Collect(uaPseudo, host, TierUa, TierUaImportant, which);
        if (_author.PseudoElements is { } pseudo)
            Collect(pseudo, host, TierAuthor, TierAuthorImportant, which);
        if (_count == 0)
            return;
        for (var k = 0; k < _registeredEach!.Count; k++)
            Push(TierUa, 0, 0, k, _registeredEach[k]);
        SortDeclarations();
        var s = Compute(which == PseudoElement.Before ? "::before" : "::after", host.Style);
        // When content is null or display is none, no box is built and counters are left
        // untouched.
        if (s.Content == null || s.Display == Display.None)
            return;
        // Counters are updated before the content is evaluated below, and _countersUsed records
        // that some box touched them.
        if (s.CounterReset != null || s.CounterSet != null || s.CounterIncrement != null)
        {
            _countersUsed = true;
            ApplyCounters(s, ref scope);
        }
        var box = new Element(which == PseudoElement.Before ? "::before" : "::after")
        {
            Generated = true,
            Style = s,
            Parent = host,
        };
        // If image content fails, the box is dropped. An empty evaluated string still yields an
        // inserted box, just without a text child.
        if (GeneratedContent.HasImage(s.Content))
        {
            if (!GenerateWithImages(box, host, s.Content))
                return;
        }
        else
        {
            var generated = GeneratedContent.Evaluate(s.Content, host, this, s);
            if (generated == null)
                return;
            if (generated.Length > 0)
                box.AppendChild(new TextNode(generated));
        }
        if (which == PseudoElement.Before)
            host.Children.Insert(0, box);
        else
            host.Children.Add(box);
    }

    /// <summary>
    /// Builds the box's children from content holding images: url() tokens
    /// become img elements and the rest becomes text, while a sole gradient
    /// becomes a background of the box.
    /// </summary>
    private bool GenerateWithImages(Element box, Element host, string content)
    {
        // Once GeneratedBudget is spent, the box is kept but left empty. Each call charges the
        // content's length: e.g. a budget of 10 and a 25-character content leaves -15, which stops
        // image building in every later call.
        if (GeneratedBudget <= 0)
            return true;
        GeneratedBudget -= content.Length;
        var parts = CssParser.Tokens(content);
        // Alternative text after "/" is dropped.
        var slash = parts.IndexOf("/");
        if (slash >= 0)
            parts.RemoveRange(slash, parts.Count - slash);
        var s = box.Style!;
        // A lone valid gradient becomes the first background layer, ahead of any existing layers,
        // in a cloned style, and no children are created.
        if (parts.Count == 1)
            if (
                CssGradient.Parse(parts[0], s.Color, s.FontSize, _rootFontSize, _vw, _vh) is { } sole
            )
            {
                s = box.Style = s.Clone();
                var bgs = new BackgroundImage[(s.BackgroundImages?.Length ?? 0) + 1];
                bgs[0] = new BackgroundImage { Gradient = sole };
                s.BackgroundImages?.CopyTo(bgs, 1);
                s.BackgroundImages = bgs;
                return true;
            }
        var text = new System.Text.StringBuilder();
        var ok = true;
        // Text gathered before an image is flushed as its own run.
        void flushText()
        {
            if (text.Length > 0)
            {
                // Each text run gets its own #text wrapper holding a child style of the box, and
                // the trailing separator space is trimmed.
                var txt = new Element("#text") { Generated = true, Style = s.CreateChild(), Parent = box };
                txt.AppendChild(new TextNode(text.ToString().TrimEnd()));
                box.AppendChild(txt);
                _ = text.Clear();
            }
        }

        // url() tokens flush pending text and then add an img. Other gradient tokens are only
        // validated, and an invalid one fails the whole box. The remaining tokens are joined with
        // single spaces, so A url(p) B gives a text run A, an img, and a text run B.
        foreach (var lexeme in parts)
        {
            if (CssBackground.Url(lexeme) is { } url)
            {
                flushText();
                var img = new Element("img")
                {
                    Generated = true,
                    Style = s.CreateChild(),
                    Parent = box,
                };
                img.AddAttribute("src", url);
                box.AppendChild(img);
            }
            else if (lexeme.Contains("gradient(", StringComparison.OrdinalIgnoreCase))
            {
                if (
                    CssGradient.Parse(lexeme, s.Color, s.FontSize, _rootFontSize, _vw, _vh) == null
                )
                    return false;
            }
            else
                _ = text.Append(lexeme).Append(' ');
            if (!ok)
                return false;
        }
        flushText();
        return ok;
    }

    /// <summary>
    /// The float shares its host's box, so decls are swapped to the pseudo-name
    /// around the computation rather than bundled per-host.
    /// </summary>
    private void GenerateFirstLetter(Element host)
    {
        _count = 0;
        if (UaIndex.Value.PseudoElements is { } uaPseudo)
            Collect(uaPseudo, host, TierUa, TierUaImportant, PseudoElement.FirstLetter);
        if (_author.PseudoElements is { } pseudo)
            Collect(pseudo, host, TierAuthor, TierAuthorImportant, PseudoElement.FirstLetter);
        if (_count == 0)
            return;
        // Without a first letter, the collected declarations are cleared from _decls and nothing
        // is generated.
        if (FindFirstText(host) is not var (holder, ti, rs, rl))
        {
            Array.Clear(_decls!, 0, _count);
            return;
        }
        var t = (TextNode)holder.Children[ti];
        SortDeclarations();
        // The nearest ::first-line between the holder and the host styles the
        // letter's parent.
        var parent = holder.Style;
        Element? flCarrier = holder;
        while (flCarrier != null)
        {
            if (flCarrier.FirstLine is { } fl)
            {
                parent = fl.Map(holder.Style);
                break;
            }
            flCarrier = ReferenceEquals(flCarrier, host) ? null : flCarrier.Parent;
        }
        var s = Compute(FirstLetterName, parent);
        // Initial-letter sizing applies only to letters that are not absolutely or fixed
        // positioned, and the style is cloned before it changes.
        if (
            s.InitialLetterSize > 0f
            && s.Position is not (Position.Absolute or Position.Fixed)
        )
        {
            s = s.Clone();
            // Metrics come from the paragraph around the letter.
            MakeInitialLetter(s, ParagraphStyle(holder, host, false));
        }
        // A floated letter, including one floated by MakeInitialLetter, or an absolute or fixed
        // one becomes a block; otherwise it stays inline.
        if (s.Float == FloatSide.None && s.Position is not (Position.Absolute or Position.Fixed))
            s.Display = Display.Inline;
        else
            s.Display = Display.Block;
        // The text node is split around the run. E.g. "  (H)ello" with run (2, 3) leaves "  " in
        // place, inserts the box holding "(H)" after it, then a new node "ello"; no trailing node
        // is added when the run ends the text.
        var pe = new Element(FirstLetterName) { Generated = true, Style = s, Parent = holder };
        pe.AppendChild(new TextNode(t.Text.Substring(rs, rl)));
        var rest2 = t.Text.Substring(rs + rl);
        t.Text = t.Text[..rs];
        holder.Children.Insert(ti + 1, pe);
        if (rest2.Length > 0)
            holder.Children.Insert(ti + 2, new TextNode(rest2) { Parent = holder });
    }

    /// <summary>
    /// Turns the letter into a sunk initial: it floats to the paragraph's
    /// start side and its size is fitted so its cap height spans N-1 line
    /// heights plus the paragraph's cap height, stepping down in small steps
    /// until it fits.
    /// </summary>
    private static void MakeInitialLetter(ComputedStyle s, ComputedStyle paragraph)
    {
        // N is capped at MaxInitialLetterLines. A declared float is kept; otherwise the letter
        // floats to the start side, right for RTL, and is marked as sunk.
        var N = s.InitialLetterSize = Math.Min(s.InitialLetterSize, MaxInitialLetterLines);
        if (s.Float == FloatSide.None)
        {
            s.Float = paragraph.Rtl ? FloatSide.Right : FloatSide.Left;
            s.Floated = s.InitialLetterSunk = true;
        }
        float target = CapHeight(paragraph) * paragraph.TextSize;
        var n1lh = paragraph.LineHeight * (N - 1);
        float need = n1lh + target;
        var cap = CapHeight(s);
        // Without a usable cap height or need, sizing is skipped, but the float set above remains.
        if (cap <= 0f || need <= 0f)
            return;
        // The first guess scales the size by the needed cap height over the current one. E.g.
        // paragraph cap 0.7, TextSize 10, LineHeight 12 and N 3 give target 7, n1lh 24 and need
        // 31. With a letter cap of 0.7 the guess is about 44.3 times FontSize/TextSize.
        float size = need / cap * s.FontSize / s.TextSize;
        // Each step shrinks the size by InitialLetterStep until the cap fits, bounded by
        // MaxInitialLetterSteps and by staying above one step. On a fit the loop breaks before the
        // decrement, so the fitting size is kept.
        for (int i = 0; i < MaxInitialLetterSteps && size > InitialLetterStep; size -= InitialLetterStep, i++)
        {
            s.FontSize = size;
            s.InvalidateFont();
            if (CapHeight(s) * s.TextSize <= n1lh + target)
                break;
        }
        s.FontSize = size;
        s.InvalidateFont();
        s.VerticalAlign = VerticalAlign.Baseline;
        s.LineHeightKind = LineHeightKind.Normal;
    }

    /// <summary>
    /// Uses the cap height of the style's unit font, falling back to its ascent when the font
    /// reports none.
    /// </summary>
    private static float CapHeight(ComputedStyle s)
    {
        var f = s.UnitFont();
        var c = f.Metric(Fonts.FontMetric.CapHeight);
        return c > 0f ? c : f.Ascent;
    }

    /// <summary>
    /// Style of the paragraph the letter sits inside: inline and contents
    /// wrappers between the owner and the host are passed over, and the
    /// nearest ::first-line is applied when firstLine is set.
    /// </summary>
    internal static ComputedStyle ParagraphStyle(Element owner, Element host, bool firstLine)
    {
        var e = owner;
        // Climbs while the current box is inline or display: contents, stopping at host or when
        // the parent has no style.
        while (e != host && e.Parent?.Style != null && e.Style is { Display: Display.Inline } or { Contents: true })
            e = e.Parent!;
        // The ::first-line search runs from the paragraph box up to host inclusive and maps the
        // nearest one onto the paragraph's own style.
        if (firstLine)
            for (Element? c = e; c != null; c = ReferenceEquals(c, host) ? null : c.Parent)
                if (c.FirstLine is { } fl)
                    return fl.Map(e.Style);
        return e.Style;
    }

    /// <summary>
    /// Finds the first non-whitespace text and the run of the first letter in
    /// it: leading punctuation, the letter with its combining marks, and
    /// punctuation following it.
    /// </summary>
    private static (Element holder, int childIndex, int runStart, int runLength)? FindFirstText(
        Element e
    )
    {
        for (int k = 0; k < e.Children.Count; k++)
        {
            switch (e.Children[k])
            {
                case TextNode t:
                {
                    var text = t.Text;
                    int i = 0;
                    while (i < text.Length && char.IsWhiteSpace(text[i]))
                        i++;
                    // Whitespace-only text is passed over in favour of the next child.
                    if (i == text.Length)
                        break;
                    int rs = i;
                    while (i < text.Length && IsFirstLetterPunctuation(text, i))
                        i++;
                    // Punctuation followed by whitespace or by the end of the text leaves no
                    // letter, e.g. "( x".
                    if (i == text.Length || char.IsWhiteSpace(text[i]))
                        return null;
                    // A surrogate pair counts as one letter, and any combining marks after it join
                    // it.
                    i += char.IsSurrogatePair(text, i) ? 2 : 1;
                    while (
                        i < text.Length
                        && char.GetUnicodeCategory(text[i])
                            is System.Globalization.UnicodeCategory.NonSpacingMark
                                or System.Globalization.UnicodeCategory.SpacingCombiningMark
                                or System.Globalization.UnicodeCategory.EnclosingMark
                    )
                        i++;
                    // Punctuation following the first letter also belongs
                    // to the letter box.
                    while (i < text.Length && IsFirstLetterPunctuation(text, i))
                        i++;
                    return (e, k, rs, i - rs);
                }

                // Hidden, floated, and absolute or fixed children are skipped. The first other
                // child element ends the search and its recursive result, even null, is returned,
                // so text in later siblings is never reached.
                case Element ce:
                    if (
                        ce.Style is
                        {
                            Display: not Display.None,
                            Float: FloatSide.None,
                            Position: not (Position.Absolute or Position.Fixed),
                        }
                    )
                    {
                        // Replaced or form-like content before any text means there is no first
                        // letter.
                        if (
                            ce.Name
                            is "br"
                                or "img"
                                or "svg"
                                or "input"
                                or "video"
                                or "audio"
                                or "embed"
                                or "select"
                                or "button"
                                or "iframe"
                                or "canvas"
                                or "object"
                                or "textarea"
                        )
                            return null;
                        // An existing ::first-letter box stops the search, so GenerateFirstLetter
                        // adds no second one.
                        if (ce.Name == FirstLetterName)
                            return null;
                        // Only inline, block and list-item children are searched; any other
                        // display ends the search.
                        return ce.Style.Display is Display.Inline or Display.Block or Display.ListItem
                            ? FindFirstText(ce)
                            : null;
                    }
                    break;
            }
        }
        return null;
    }

    /// <summary>
    /// ::first-line is selected against the actual first formatted line, which
    /// may sit in a descendant block: that box adopts the per-line style on
    /// FirstLine, mapped onto the box's own inheritance.
    /// </summary>
    private void ResolveFirstLine(Element host)
    {
        _count = 0;
        if (UaIndex.Value.PseudoElements is { } uaPseudo)
            Collect(uaPseudo, host, TierUa, TierUaImportant, PseudoElement.FirstLine);
        if (_author.PseudoElements is { } pseudo)
            Collect(pseudo, host, TierAuthor, TierAuthorImportant, PseudoElement.FirstLine);
        if (_count == 0)
            return;
        SortDeclarations();
        // The style is computed against host.Style, and the carrier is the deepest first in-flow
        // block reached through FirstBlockChild.
        var s = Compute("::first-line", host.Style);
        var carrier = host;
        for (var next = FirstBlockChild(carrier); next != null; next = FirstBlockChild(carrier))
            carrier = next;
        // ??= keeps a FirstLine already set on the carrier, so the first one assigned prevails.
        carrier.FirstLine ??= new FirstLineStyle(host.Style, s);
    }

    /// <summary>
    /// Finds the child block that holds the first line. Non-whitespace text first means the line is
    /// in e itself. Whitespace text and hidden, floated, positioned or unstyled elements are
    /// skipped, and the first remaining element is returned only if it is block or list-item.
    /// </summary>
    private static Element? FirstBlockChild(Element e)
    {
        foreach (var c in e.Children)
        {
            if (c is TextNode t)
            {
                if (string.IsNullOrWhiteSpace(t.Text))
                    continue;
                return null;
            }
            if (
                c is Element { Style: { } cs } ce1
                && cs.Display != Display.None
                && cs.Float == FloatSide.None
                && cs.Position is not (Position.Absolute or Position.Fixed)
            )
                return cs.Display is Display.Block or Display.ListItem ? ce1 : null;
        }
        return null;
    }

    /// <summary>
    /// Counts open, close, initial-quote, final-quote and other punctuation; dashes and connector
    /// punctuation are not included.
    /// </summary>
    private static bool IsFirstLetterPunctuation(string text, int k)
    {
        return char.GetUnicodeCategory(text[k])
            is System.Globalization.UnicodeCategory.OpenPunctuation
                or System.Globalization.UnicodeCategory.ClosePunctuation
                or System.Globalization.UnicodeCategory.InitialQuotePunctuation
                or System.Globalization.UnicodeCategory.FinalQuotePunctuation
                or System.Globalization.UnicodeCategory.OtherPunctuation;
    }

    /// <summary>
    /// Resolves the ::marker style and content of a list item; both are
    /// cleared when no rule matches.
    /// </summary>
    private void ResolveMarker(Element e)
    {
        _count = 0;
        if (UaIndex.Value.PseudoElements is { } uaPseudo)
            Collect(uaPseudo, e, TierUa, TierUaImportant, PseudoElement.Marker);
        if (_author.PseudoElements is { } pseudo)
            Collect(pseudo, e, TierAuthor, TierAuthorImportant, PseudoElement.Marker);
        if (_count == 0)
        {
            e.MarkerStyle = null;
            e.MarkerContent = null;
            return;
        }
        SortDeclarations();
        var s = Compute("::marker", e.Style);
        e.MarkerStyle = s;
        // Content is evaluated against the list item with a null style argument, unlike
        // ::before/::after.
        e.MarkerContent =
            s.Content == null ? null : GeneratedContent.Evaluate(s.Content, e, this, null);
    }

    /// <summary>
    /// Innermost wins: the scope set records names established on this box.
    /// </summary>
    private void ApplyCounters(ComputedStyle s, ref HashSet<string>? scope)
    {
        // For counter-reset, a name already established on this box overwrites its innermost
        // instance; otherwise a new instance is pushed and recorded in scope. Nesting is capped at
        // MaxQuoteStrings instances, and beyond that the reset is ignored.
        if (s.CounterReset != null)
            foreach (var op in s.CounterReset)
                if (scope != null && (scope.Contains(op.Name)))
                    _counters[op.Name][^1] = op.Value;
                else
                {
                    if (!_counters.TryGetValue(op.Name, out var stack))
                        _counters[op.Name] = stack = [];
                    if (stack.Count < MaxQuoteStrings)
                    {
                        stack.Add(op.Value);
                        (scope ??= new(StringComparer.Ordinal)).Add(op.Name);
                    }
                }
        // Increments and then sets follow, each acting on the innermost instance and creating one
        // at 0 when none exists; e.g. reset c 5 with increment c 2 on the same box leaves 7.
        if (s.CounterIncrement != null)
            foreach (var op in s.CounterIncrement)
            {
                var stack = Instance(op.Name, ref scope);
                stack[^1] += op.Value;
            }
        if (s.CounterSet != null)
            foreach (var op in s.CounterSet)
            {
                var stack = Instance(op.Name, ref scope);
                stack[^1] = op.Value;
            }
    }

    /// <summary>The counter's instances, with one created at 0 on this box
    /// when there is none.</summary>
    private List<int> Instance(string name, ref HashSet<string>? scope)
    {
        if (!_counters.TryGetValue(name, out var stack))
            _counters[name] = stack = [];
        // An existing instance, even one from an ancestor, is reused; only an empty stack gets a
        // new instance scoped to this box.
        if (stack.Count == 0)
        {
            stack.Add(0);
            (scope ??= new(StringComparer.Ordinal)).Add(name);
        }
        return stack;
    }

    /// <summary>
    /// Replaces every instance of the name with a single one holding value; no scope set is
    /// updated.
    /// </summary>
    internal void SetCounter(string name, int value) => _counters[name] = [value];

    /// <summary>
    /// Returns the live instance list, outermost first and innermost last, or an empty list for an
    /// unknown name.
    /// </summary>
    internal IReadOnlyList<int> CounterValues(string name) =>
        _counters.TryGetValue(name, out var s) ? s : [];

    /// <summary>
    /// True when any collected declaration carries metric units.
    /// </summary>
    private bool HasMetricUnit()
    {
        for (int i = 0; i < _count!; i++)
            if (_decls![i].MetricUnits)
                return true;
        return false;
    }

    /// <summary>
    /// Applies font properties ahead of the rest, line-height in a second
    /// pass, so font-relative units resolve against them.
    /// </summary>
    private void ApplyFontPropertiesFirst(
        ComputedStyle s,
        ComputedStyle parent,
        (int Index, AllKeyword Kind) all
    )
    {
        // _applied grows to at least _count, doubling when that is larger, e.g. 8 slots and 11
        // declarations give 16.
        if (_applied!.Length < _count)
            _applied = new bool[Math.Max(_count, _applied.Length * 2)];
        // Pass 0 applies the font properties other than line-height and pass 1 applies only
        // line-height, each in sorted declaration order, so later declarations override earlier
        // ones. Declarations holding var() or reset by an all keyword are left out.
        for (int pass = 0; pass < 2; pass++)
            for (int k = 0; k < _count!; k++)
            {
                var d = _decls![k];
                bool line = d.Property == "line-height";
                if (
                    line != (pass == 1)
                    || !IsFontProperty(d.Property)
                    || d.HasVar
                    || ResetByAll(k, all)
                )
                    continue;
                _applied[k] = true;
                // Metric units in line-height resolve against the parent, while other font
                // properties resolve against the style being built.
                Apply(
                    s,
                    parent,
                    d.Property,
                    d.MetricUnits ? RewriteMetricUnits(d.Value, s, line ? parent : s) : d.Value
                );
            }
    }

    private static bool IsFontProperty(string property)
    {
        // font-size is not in this list.
        return property switch
        {
            "font-family" or "font-weight" or "line-height" or "font-style"
                or "font-stretch" or "font-variation-settings" or "font-optical-sizing"
                => true,
            _ => false,
        };
    }

    private string RewriteMetricUnits(string value, ComputedStyle fontOf, ComputedStyle lineHeightOf)
    {
        // Each unit found by CssUnits.Rewrite is replaced by the value MetricUnit gives for the
        // two styles.
        return CssUnits.Rewrite(value, unit => MetricUnit(unit, fontOf, lineHeightOf));
    }
}
