/*
 * Resolves font and text CSS declarations onto a ComputedStyle, using the parent style for inherit
 * and for parent-relative values such as larger, bolder and em sizes. Each Apply method reads a
 * DeclaredValue (the raw Value, the lowercased Lower, an Inherit flag and an Em base) and writes
 * one or more style fields; many unrecognized values leave the field as it was. Font size keeps a
 * keyword index and an absolute flag next to the pixel size, so AdjustForMonospace can re-pick or
 * rescale the size when the family switches to or from bare monospace. Some properties write
 * shared fields, so whichever is applied later wins: NoLigatures, WhiteSpace, OverflowWrap and
 * TextAlignLast. Length parsing relies on the instance fields _rootFontSize, _vw and _vh, and the
 * decoration methods set _decorationLineSet.
 */
using System.Globalization;

namespace PdfPecker.Css;

/// <summary>Resolves CSS property values into <see cref="ComputedStyle"/>.</summary>
internal sealed partial class StyleResolver
{
    private void ApplyFontSize(ComputedStyle s, ComputedStyle parent, string value)
    {
        string v = value.Trim().ToLowerInvariant();
        // IndexOf returns -1 when the value is not a keyword, so adding 1 gives a 1-based keyword
        // index where 0 means no match; that index is what FontSizeKeyword and KeywordFontSize
        // expect.
        int idx = Array.IndexOf(FontSizeKeywords, v) + 1;
        if (idx > 0)
        {
            // A keyword size is not absolute, so a later switch to monospace can re-pick it from
            // the monospace table.
            s.FontSizeKeyword = (byte)idx;
            s.FontSizeAbsolute = false;
            s.FontSize = KeywordFontSize(idx, false);
            return;
        }
        switch (v)
        {
            case "larger":
                // Parent-relative steps of a factor of 1.2: a 16px parent gives 19.2px here and
                // about 13.33px for smaller. The keyword is cleared because the result no longer
                // matches any table entry.
                s.FontSize = parent.FontSize * 1.2f;
                s.FontSizeKeyword = 0;
                s.FontSizeAbsolute = parent.FontSizeAbsolute;
                break;
            case "smaller":
                s.FontSize = parent.FontSize / 1.2f;
                s.FontSizeKeyword = 0;
                s.FontSizeAbsolute = parent.FontSizeAbsolute;
                break;
            case "inherit":
            case "unset":
                // unset acts like inherit here, and all three size fields are copied so the
                // monospace logic sees the parent's state.
                s.FontSize = parent.FontSize;
                s.FontSizeKeyword = parent.FontSizeKeyword;
                s.FontSizeAbsolute = parent.FontSizeAbsolute;
                break;
            case "initial":
                // initial always takes keyword index 4 from the non-monospace table.
                s.FontSize = KeywordFontSize(4, false);
                s.FontSizeKeyword = 4;
                s.FontSizeAbsolute = false;
                break;
            default:
                // The parent's font size is the em base, so 2em under a 10px parent resolves to
                // 20px; an unparsable value or auto leaves the size unchanged.
                if (TryParseLength(v, parent.FontSize, _rootFontSize, out var l, _vw, _vh)
                    && !l.IsAuto)
                {
                    // Negative results are clamped to 0.
                    s.FontSize = Math.Max(0, l.Resolve(parent.FontSize, 0));
                    s.FontSizeKeyword = 0;
                    // Once a size is absolute, descendants that use relative units stay absolute.
                    // For example 12px sets the flag, while 1.5em only copies the parent's flag.
                    s.FontSizeAbsolute = parent.FontSizeAbsolute
                                         || !IsFontRelative(v);
                }
                break;
        }
    }

    /// <summary>
    /// keyword is 1-based, so index 1 reads the first table entry; the table value is scaled by
    /// InitialLetterStep.
    /// </summary>
    private static float KeywordFontSize(int keyword, bool monospace) =>
        (monospace ? MonospaceKeywordPx : KeywordPx)[keyword - 1] * InitialLetterStep;

    private static bool IsFontRelative(string v)
    {
        // Percent, em, ex and ch follow the parent's font size; rem is excluded because it follows
        // the root size.
        if (v.EndsWith('%')) return true;
        if (v.StartsWith("calc(", StringComparison.Ordinal)
            || v.StartsWith("min(", StringComparison.Ordinal)
            || v.StartsWith("max(", StringComparison.Ordinal)
            || v.StartsWith("clamp(", StringComparison.Ordinal))
        {
            // Math functions count as non-relative, so a calc() font size marks the size absolute
            // even if it contains em.
            return false;
        }
        return (v.EndsWith("em", StringComparison.Ordinal)
                && !v.EndsWith("rem", StringComparison.Ordinal))
               || v.EndsWith("ex", StringComparison.Ordinal)
               || v.EndsWith("ch", StringComparison.Ordinal);
    }

    /// <summary>
    /// Browsers render keyword sizes in monospace fonts one size down, so a
    /// <c>font-family: monospace</c> change (e.g. on <c>&lt;code&gt;</c>)
    /// re-picks the keyword size instead of scaling the inherited one.
    /// </summary>
    private static void AdjustForMonospace(ComputedStyle s, ComputedStyle parent,
        string family)
    {
        // Only a family that is exactly monospace, ignoring case and surrounding spaces, counts; a
        // list such as monospace, serif does not.
        bool mono = IsBareMonospace(family);
        bool parentMono = IsBareMonospace(parent.FontFamilyName);
        // Absolute sizes are never adjusted, and nothing happens when neither the element nor its
        // parent uses bare monospace.
        if (s.FontSizeAbsolute || (!mono && !parentMono)) return;
        if (s.FontSizeKeyword > 0)
        {
            // A keyword size is looked up again in the table for the new family instead of being
            // scaled.
            s.FontSize = KeywordFontSize(s.FontSizeKeyword, mono);
        }
        else if (mono != parentMono)
        {
            // A relative size crossing between monospace and other families is rescaled: an
            // inherited 20px becomes 16.25px on entering monospace, and 13px becomes 16px on
            // leaving it.
            s.FontSize *= mono ? 13f / 16f : 16f / 13f;
        }
    }

    private static bool IsBareMonospace(string? family) =>
        family != null && family.Trim().Equals("monospace",
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The raw declared string is stored in FontFamilyName, which AdjustForMonospace compares
    /// later; the mapped font is stored separately.
    /// </summary>
    private static void ApplyFontFamily(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.FontFamily = parent.FontFamily;
            s.FontFamilyName = parent.FontFamilyName;
            return;
        }
        s.FontFamily = MapFontFamily(d.Value, s.FontFamily);
        s.FontFamilyName = d.Value;
    }

    private static void ApplyFontWeight(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        // bolder steps up from the parent (a 300 parent gives 400, 500 gives 700, 600 gives 900)
        // and lighter steps down (500 gives 100, 700 gives 400, 800 gives 700). A number inside
        // the accepted range is used directly, and anything else keeps the current weight.
        s.FontWeight = d.Lower switch
        {
            "bold" => 700,
            "normal" => 400,
            "bolder" => parent.FontWeight < 350 ? 400
                : parent.FontWeight < 550 ? 700 : Math.Max(900, parent.FontWeight),
            "lighter" => parent.FontWeight < 100 ? parent.FontWeight
                : parent.FontWeight < 550 ? 100 : parent.FontWeight < 750 ? 400 : 700,
            "inherit" => parent.FontWeight,
            _ => Invariant.TryParseInt(d.Lower.AsSpan(), out var weight)
                 && weight is >= 1 and <= MaxBookmarkLevel ? weight : s.FontWeight
        };
        // The Bold flag follows the resolved weight, so 600 and above count as bold and 599 does
        // not.
        s.Bold = s.FontWeight >= 600;
    }

    private static void ApplyFontStretch(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        // A value that FontStretchPercent cannot map leaves the stretch unchanged.
        if (d.Inherit)
            s.FontStretch = parent.FontStretch;
        else if (FontStretchPercent(d.Lower) is { } percent)
            s.FontStretch = percent;
    }

    /// <summary>
    /// oblique is treated the same as italic, and unrecognized values keep the current flag.
    /// </summary>
    private static void ApplyFontStyle(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.Italic = d.Lower switch
        {
            "italic" or "oblique" => true,
            "normal" => false,
            "inherit" => parent.Italic,
            _ => s.Italic
        };

    /// <summary>
    /// Reset keywords clear the settings to null; any other value is kept in its original case and
    /// is not validated here.
    /// </summary>
    private static void ApplyFontVariationSettings(ComputedStyle s,
        ComputedStyle parent, in DeclaredValue d) => s.FontVariationSettings =
        d.Inherit ? parent.FontVariationSettings
            : d.Lower is "normal" or "initial" or "unset" ? null : d.Value;

    /// <summary>
    /// Unlike most mappers in this file, an unrecognized value resets the caps mode to 0 instead of
    /// keeping the current one.
    /// </summary>
    private static void ApplyFontVariantCaps(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.SmallCaps = d.Lower switch
        {
            "small-caps" or "petite-caps" => 1,
            "all-small-caps" or "all-petite-caps" => 2,
            "inherit" => parent.SmallCaps,
            _ => (byte)0
        };

    private static void ApplyFontVariantLigatures(ComputedStyle s,
        ComputedStyle parent, in DeclaredValue d)
    {
        string v = d.Lower;
        if (d.Inherit)
        {
            s.NoLigatures = parent.NoLigatures;
            return;
        }
        if (v is "normal" or "initial" or "unset")
        {
            s.NoLigatures = false;
            return;
        }
        if (v == "none")
        {
            s.NoLigatures = true;
            return;
        }
        // no-common-ligatures must be tested first because it contains common-ligatures as a
        // substring. Values naming neither, such as discretionary-ligatures alone, leave the flag
        // unchanged.
        if (v.Contains("no-common-ligatures"))
        {
            s.NoLigatures = true;
        }
        else if (v.Contains("common-ligatures"))
        {
            s.NoLigatures = false;
        }
    }

    /// <summary>
    /// Non-reset values are stored as the lowercased string and are not validated here.
    /// </summary>
    private static void ApplyFontVariantNumeric(ComputedStyle s,
        ComputedStyle parent, in DeclaredValue d) => s.FontVariantNumeric = d.Lower switch
        {
            "inherit" => parent.FontVariantNumeric,
            "normal" or "initial" or "unset" => null,
            _ => d.Lower
        };

    private static void ApplyFontFeatureSettings(ComputedStyle s,
        ComputedStyle parent, in DeclaredValue d)
    {
        // Inherit copies the ligature and kerning flags as well, because those flags are derived
        // from this property.
        if (d.Inherit)
        {
            s.NoLigatures = parent.NoLigatures;
            s.NoKerning = parent.NoKerning;
            s.FontFeatureSettings = parent.FontFeatureSettings;
            return;
        }
        // FeatureSetting returns null when the tag is absent, so only liga and kern entries that
        // are present change the flags; this can override a value set earlier by
        // font-variant-ligatures.
        if (FeatureSetting(d.Lower, "liga") is { } liga)
            s.NoLigatures = !liga;
        if (FeatureSetting(d.Lower, "kern") is { } kern)
            s.NoKerning = !kern;
        s.FontFeatureSettings = d.Lower is "normal" or "initial" or "unset"
            ? null : d.Value;
    }

    private void ApplyLineHeight(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.LineHeightKind = parent.LineHeightKind;
            s.LineHeightValue = parent.LineHeightValue;
            return;
        }
        // normal only changes the kind; the stored value is left as it was.
        if (d.Lower == "normal")
        {
            s.LineHeightKind = LineHeightKind.Normal;
            return;
        }
        // A unitless number is tried before the length parser, so 1.5 becomes a factor and not a
        // length.
        if (float.TryParse(d.Lower, NumberStyles.Float, CultureInfo.InvariantCulture,
                out float num))
        {
            // float.TryParse accepts Infinity and NaN; such factors are ignored.
            if (!float.IsFinite(num))
                return;
            s.LineHeightKind = LineHeightKind.Factor;
            s.LineHeightValue = num;
        }
        else if (TryParseLength(d.Lower, d.Em, _rootFontSize, out var l, _vw, _vh)
                 && !l.IsAuto)
        {
            // A length is stored as an absolute value, so descendants that inherit it get the
            // computed amount instead of rescaling a factor to their own font size.
            s.LineHeightKind = LineHeightKind.Absolute;
            s.LineHeightValue = l.Resolve(d.Em, 0);
        }
    }

    private static void ApplyTextAlign(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        // The -webkit- forms and middle map onto the ordinary alignments, and unrecognized values
        // keep the current alignment.
        s.TextAlign = d.Lower switch
        {
            "left" => TextAlign.Left,
            "right" => TextAlign.Right,
            "center" => TextAlign.Center,
            "justify" or "justify-all" => TextAlign.Justify,
            "start" => TextAlign.Start,
            "end" => TextAlign.End,
            "-webkit-left" => TextAlign.Left,
            "-webkit-right" => TextAlign.Right,
            "-webkit-center" => TextAlign.Center,
            "middle" => TextAlign.Center,
            "inherit" => parent.TextAlign,
            _ => s.TextAlign
        };
        // justify-all also justifies the last line.
        if (d.Lower == "justify-all")
            s.TextAlignLast = TextAlign.Justify;
        // The -webkit- forms also align block children through BlockAlign, while the standard
        // keywords clear it to null. Any other value keeps it.
        s.BlockAlign = d.Lower switch
        {
            "-webkit-left" => TextAlign.Left,
            "-webkit-right" => TextAlign.Right,
            "-webkit-center" => TextAlign.Center,
            "inherit" => parent.BlockAlign,
            "justify" or "start" or "end" or "left" or "right" or "center"
                or "middle" or "justify-all" => null,
            _ => s.BlockAlign
        };
    }

    /// <summary>
    /// auto and the reset keywords clear the override to null, so the last line follows TextAlign.
    /// </summary>
    private static void ApplyTextAlignLast(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.TextAlignLast = d.Lower switch
        {
            "auto" or "initial" or "unset" => null,
            "start" => TextAlign.Start,
            "end" => TextAlign.End,
            "left" => TextAlign.Left,
            "right" => TextAlign.Right,
            "center" => TextAlign.Center,
            "justify" => TextAlign.Justify,
            "inherit" => parent.TextAlignLast,
            _ => s.TextAlignLast
        };

    /// <summary>
    /// distribute is treated as inter-character.
    /// </summary>
    private static void ApplyTextJustify(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.TextJustify = d.Lower switch
        {
            "auto" => TextJustify.Auto,
            "none" => TextJustify.None,
            "inter-word" => TextJustify.InterWord,
            "inter-character" or "distribute" => TextJustify.InterCharacter,
            "inherit" => parent.TextJustify,
            _ => s.TextJustify
        };

    private static void ApplyTextSpacingTrim(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.TextSpacingTrim = d.Lower switch
        {
            "normal" => TextSpacingTrim.Normal,
            "space-all" => TextSpacingTrim.SpaceAll,
            "space-first" => TextSpacingTrim.SpaceFirst,
            "trim-start" => TextSpacingTrim.TrimStart,
            "inherit" => parent.TextSpacingTrim,
            _ => s.TextSpacingTrim,
        };

    private void ApplyTextIndent(ComputedStyle s, in DeclaredValue d)
    {
        // A percentage becomes 0 and other lengths are resolved with zero bases; inherit, auto and
        // unparsable values are left to TryParseLength, and when it fails the indent stays the
        // same.
        if (TryParseLength(d.Lower, d.Em, _rootFontSize, out var l, _vw, _vh))
            s.TextIndent = l.IsPercent ? 0f : l.Resolve(0, 0);
    }

    private static void ApplyTextTransform(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.TextTransform = d.Lower switch
        {
            "uppercase" => TextTransform.Uppercase,
            "lowercase" => TextTransform.Lowercase,
            "capitalize" => TextTransform.Capitalize,
            "none" => TextTransform.None,
            "inherit" => parent.TextTransform,
            _ => s.TextTransform
        };

    private void ApplyTextDecorationLine(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.TextDecoration = parent.TextDecoration;
            return;
        }
        // Flags are rebuilt from scratch, so none or an unknown token list sets None; for example
        // underline overline sets both flags.
        TextDecoration td = TextDecoration.None;
        foreach (var t in CssParser.Tokens(d.Lower))
        {
            if (t == "underline") td |= TextDecoration.Underline;
            else if (t == "line-through") td |= TextDecoration.LineThrough;
            else if (t == "overline") td |= TextDecoration.Overline;
        }
        s.TextDecoration = td;
        // Records on the resolver instance that a decoration line was set during this resolution.
        _decorationLineSet = true;
    }

    private void ApplyTextDecorationColor(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.DecorationColor = parent.DecorationColor;
            return;
        }
        if (d.Lower == "currentcolor")
        {
            // null means the decoration follows the text color; that path also sets
            // _decorationLineSet.
            s.DecorationColor = null;
            _decorationLineSet = true;
        }
        else if (CssColor.TryParse(d.Value, s.Color, out uint c))
            s.DecorationColor = c;
    }

    private static void ApplyTextDecorationStyle(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.DecorationStyle = d.Lower switch
        {
            "solid" => DecorationStyle.Solid,
            "double" => DecorationStyle.Double,
            "dotted" => DecorationStyle.Dotted,
            "dashed" => DecorationStyle.Dashed,
            "wavy" => DecorationStyle.Wavy,
            "inherit" => parent.DecorationStyle,
            _ => s.DecorationStyle
        };

    private static void ApplySkipInk(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.SkipInk = d.Lower switch
        {
            "auto" => SkipInk.Auto,
            "none" => SkipInk.None,
            "all" => SkipInk.All,
            "inherit" => parent.SkipInk,
            _ => s.SkipInk
        };

    private static void ApplyUnderlinePosition(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        // Values not listed, including unknown ones, leave the position unchanged.
        switch (d.Lower)
        {
            case "inherit": s.UnderlinePosition = parent.UnderlinePosition; break;
            // left or right alone maps to Auto, and any pairing with under maps to Under. The
            // match is on the exact string, so extra spaces are not accepted.
            case "initial" or "auto" or "left" or "unset" or "right":
                s.UnderlinePosition = UnderlinePosition.Auto;
                break;
            case "from-font": s.UnderlinePosition = UnderlinePosition.FromFont; break;
            case "under" or "under left" or "left under" or "under right"
                or "right under":
                s.UnderlinePosition = UnderlinePosition.Under;
                break;
        }
    }

    private void ApplyTextDecorationThickness(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.DecorationThickness = parent.DecorationThickness;
            return;
        }
        if (d.Lower is "auto" or "from-font" or "initial" or "unset")
        {
            s.DecorationThickness = null;
            return;
        }
        // The parsed length is stored unresolved, using the original-case Value, so it is resolved
        // later wherever it is used.
        if (TryParseLength(d.Value, d.Em, _rootFontSize, out var l, _vw, _vh)
            && !l.IsAuto)
        {
            s.DecorationThickness = l;
        }
    }

    private void ApplyTextUnderlineOffset(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.UnderlineOffset = parent.UnderlineOffset;
            return;
        }
        // auto and the reset keywords clear the offset to null.
        if (d.Lower is "auto" or "initial" or "unset")
        {
            s.UnderlineOffset = null;
            return;
        }
        if (TryParseLength(d.Value, d.Em, _rootFontSize, out var l, _vw, _vh)
            && !l.IsAuto)
        {
            s.UnderlineOffset = l;
        }
    }

    private static void ApplyTextOverflow(ComputedStyle s, in DeclaredValue d)
    {
        var tokens = CssParser.Tokens(d.Value.Trim());
        // inherit is ignored entirely, and values with zero or more than two tokens are rejected.
        if (d.Inherit || tokens.Count is < 1 or > 2)
            return;
        // With two values only the last token is used, so clip ellipsis behaves like ellipsis.
        string keyword = tokens[^1];
        // A quoted string becomes the marker text; unrecognized keywords leave the value
        // unchanged.
        if (GeneratedContent.UnquoteMark(keyword) is { } mark)
        {
            s.TextOverflow = mark;
        }
        else if (keyword.Equals("ellipsis", StringComparison.OrdinalIgnoreCase))
        {
            s.TextOverflow = "…";
        }
        else if (keyword.Equals("clip", StringComparison.OrdinalIgnoreCase)
                 || keyword.Equals("initial", StringComparison.OrdinalIgnoreCase))
        {
            s.TextOverflow = null;
        }
    }

    private void ApplyLetterSpacing(ComputedStyle s, in DeclaredValue d)
    {
        // normal means zero extra spacing; lengths are resolved with zero bases.
        if (d.Lower == "normal") { s.LetterSpacing = 0; return; }
        if (TryParseLength(d.Lower, d.Em, _rootFontSize, out var l, _vw, _vh))
            s.LetterSpacing = l.Resolve(0, 0);
    }

    private void ApplyWordSpacing(ComputedStyle s, in DeclaredValue d)
    {
        if (d.Lower == "normal") { s.WordSpacing = 0; return; }
        if (TryParseLength(d.Lower, d.Em, _rootFontSize, out var l, _vw, _vh))
            s.WordSpacing = l.Resolve(0, 0);
    }

    private void ApplyTabSize(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.TabSize = parent.TabSize;
            return;
        }
        // A non-negative integer is a count of spaces, capped at MaxQuoteStrings; a negative
        // integer goes on to the length check.
        if (int.TryParse(d.Lower, NumberStyles.Integer, CultureInfo.InvariantCulture,
                out int n) && n >= 0)
        {
            s.TabSize = Math.Min(n, MaxQuoteStrings);
            return;
        }
        if (TryParseLength(d.Value, d.Em, _rootFontSize, out var l, _vw, _vh)
            && !l.IsAuto && !l.IsPercent)
        {
            // A length is converted into a whole number of space widths,
            // including letter and word spacing.
            float spaceWidth = Math.Max(0.01f,
                s.Font.CharWidth(' ', s.FontSize) + s.LetterSpacing
                + s.WordSpacing);
            // For example, a length with Value 32 and a space width of 4 gives 8 spaces; the
            // result is rounded and clamped to the same cap as the integer form.
            s.TabSize = Math.Clamp((int)MathF.Round(l.Value / spaceWidth),
                0, MaxQuoteStrings);
        }
    }

    /// <summary>
    /// break-spaces is treated as pre-wrap.
    /// </summary>
    private static void ApplyWhiteSpace(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.WhiteSpace = d.Lower switch
        {
            "normal" => WhiteSpace.Normal,
            "nowrap" => WhiteSpace.NoWrap,
            "pre" => WhiteSpace.Pre,
            "pre-wrap" or "break-spaces" => WhiteSpace.PreWrap,
            "pre-line" => WhiteSpace.PreLine,
            "inherit" => parent.WhiteSpace,
            _ => s.WhiteSpace
        };

    private static void ApplyTextWrap(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        if (d.Inherit)
        {
            // inherit copies the parent's whole WhiteSpace, including how it collapses spaces, and
            // not only its wrapping.
            s.WhiteSpace = parent.WhiteSpace;
            s.TextWrap = parent.TextWrap;
            return;
        }
        bool? mode = null;
        TextWrapStyle? style = null;
        // At most one wrap-mode token and one style token are accepted. A repeated or unknown
        // token aborts with no change, so wrap wrap or foo leaves the style as it was.
        foreach (var t in CssParser.Tokens(d.Lower))
        {
            if (mode == null && WrapMode(t) is { } m) mode = m;
            else if (style == null && WrapStyle(t) is { } st) style = st;
            else return; // Unrecognized; leave the existing behavior untouched.
        }
        if (mode == null && style == null) return;
        // A missing mode means wrap and a missing style means Auto: balance gives wrapping with
        // Balance, and nowrap gives no wrapping with Auto.
        s.WhiteSpace = WithWrapMode(s.WhiteSpace, mode ?? true);
        s.TextWrap = style ?? TextWrapStyle.Auto;
    }

    private static void ApplyTextWrapMode(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        // inherit takes only the parent's wrapping and keeps this element's own space handling.
        if (d.Inherit)
            s.WhiteSpace = WithWrapMode(s.WhiteSpace, Wraps(parent.WhiteSpace));
        else if (WrapMode(d.Lower) is { } m)
            s.WhiteSpace = WithWrapMode(s.WhiteSpace, m);
    }

    private static void ApplyTextWrapStyle(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        if (d.Inherit)
            s.TextWrap = parent.TextWrap;
        else if (WrapStyle(d.Lower) is { } st)
            s.TextWrap = st;
    }

    private static bool? WrapMode(string t) => t switch
    {
        "wrap" => true,
        "nowrap" => false,
        _ => null
    };

    private static TextWrapStyle? WrapStyle(string t) => t switch
    {
        "auto" or "stable" => TextWrapStyle.Auto,
        "balance" => TextWrapStyle.Balance,
        "pretty" => TextWrapStyle.Pretty,
        _ => null
    };

    /// <summary>
    /// PreLineNoWrap is not in this list, so it counts as non-wrapping, like NoWrap and Pre.
    /// </summary>
    private static bool Wraps(WhiteSpace ws) =>
        ws == WhiteSpace.Normal || ws == WhiteSpace.PreWrap ||
        ws == WhiteSpace.PreLine;

    /// <summary>Changes whether the given white-space behavior wraps.</summary>
    private static WhiteSpace WithWrapMode(WhiteSpace ws, bool wrap) => ws switch
    {
        WhiteSpace.Normal or WhiteSpace.NoWrap =>
            wrap ? WhiteSpace.Normal : WhiteSpace.NoWrap,
        WhiteSpace.Pre or WhiteSpace.PreWrap =>
            wrap ? WhiteSpace.PreWrap : WhiteSpace.Pre,
        _ => wrap ? WhiteSpace.PreLine : WhiteSpace.PreLineNoWrap
    };

    private static void ApplyOverflowWrap(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.OverflowWrap = d.Lower switch
        {
            "normal" => OverflowWrap.Normal,
            "break-word" => OverflowWrap.BreakWord,
            "anywhere" => OverflowWrap.Anywhere,
            "inherit" => parent.OverflowWrap,
            _ => s.OverflowWrap
        };

    private static void ApplyWordBreak(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        switch (d.Lower)
        {
            case "normal": s.WordBreak = WordBreak.Normal; break;
            case "break-all": s.WordBreak = WordBreak.BreakAll; break;
            case "keep-all": s.WordBreak = WordBreak.KeepAll; break;
            // The break-word keyword also writes OverflowWrap as Anywhere, overriding any earlier
            // overflow-wrap value.
            case "break-word":
                s.WordBreak = WordBreak.Normal;
                s.OverflowWrap = OverflowWrap.Anywhere;
                break;
            // Values not listed leave the word-break unchanged.
            case "inherit": s.WordBreak = parent.WordBreak; break;
        }
    }

    private static void ApplyLineBreak(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d) => s.LineBreak = d.Lower switch
        {
            "auto" => LineBreak.Auto,
            "loose" => LineBreak.Loose,
            "normal" => LineBreak.Normal,
            "strict" => LineBreak.Strict,
            "anywhere" => LineBreak.Anywhere,
            "inherit" => parent.LineBreak,
            _ => s.LineBreak
        };

    private static void ApplyHyphens(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        // 'none' keeps words whole; 'auto' permits automatic hyphenation.
        s.NoHyphens = d.Inherit ? parent.NoHyphens : d.Lower == "none";
        // A value such as manual clears both flags.
        s.HyphensAuto = d.Inherit ? parent.HyphensAuto : d.Lower == "auto";
    }

    private static void ApplyHyphenateCharacter(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.HyphenateCharacter = parent.HyphenateCharacter;
            return;
        }
        if (d.Lower is "auto" or "initial" or "unset")
        {
            s.HyphenateCharacter = null;
            return;
        }
        // Only a <string> value is accepted.
        if (GeneratedContent.UnquoteMark(d.Value) is { } mark)
            s.HyphenateCharacter = mark;
    }

    private static void ApplyQuotes(ComputedStyle s, ComputedStyle parent,
        in DeclaredValue d)
    {
        // unset inherits the parent's marks.
        if (d.Inherit || d.Lower == "unset")
        {
            s.Quotes = parent.Quotes;
            return;
        }
        if (d.Lower is "auto" or "initial")
        {
            s.Quotes = null; // Use the default quote marks.
            return;
        }
        if (d.Lower == "none")
        {
            s.Quotes = Array.Empty<string>(); // No quote marks at any depth.
            return;
        }
        // Pairs of <string> values; an odd count is malformed.
        var tokens = CssParser.Tokens(d.Value);
        if (tokens.Count == 0 || tokens.Count % 2 != 0
            || tokens.Count > MaxQuoteStrings) return;
        var marks = new string[tokens.Count];
        for (int i = 0; i < marks.Length; i++)
        {
            if (GeneratedContent.UnquoteMark(tokens[i]) is { } mark)
                marks[i] = mark;
            else return; // Only <string> values are permitted.
        }
        s.Quotes = marks;
    }
}
