/*
 * Turns each matched declaration for paint-related properties into fields on a ComputedStyle:
 * list-style images, page and column breaks, footnotes, colours and opacity, background layers,
 * border images, shadows, text stroke and fill, and SVG paint, stroke, dash and filter properties.
 * Each Apply method receives the style being built, usually the parent style, and a DeclaredValue
 * exposing the raw text (Value), a lower-cased copy (Lower), an inherit flag and the em size.
 * Length-bearing values are resolved on the spot against the instance fields _rootFontSize, _vw
 * and _vh, so those must be set before any Apply call. A value that does not parse usually leaves
 * the field as it was, so a later valid declaration or the earlier value stands.
 */
using System.Globalization;
using PdfPecker.Svg;

namespace PdfPecker.Css;

/// <summary>
/// Applies the declarations of each matched rule to an <see cref="ComputedStyle"/>.
/// Unknown properties and unparseable values are ignored: an invalid declaration must
/// not disturb the inherited or initial value.
/// </summary>
internal sealed partial class StyleResolver
{
    private void ApplyListStyleImage(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // The two fields move as a pair: whichever branch runs, a URL image and a gradient are
        // never both set, so the painter sees at most one source.
        if (d.Lower is "inherit" or "unset")
        {
            s.ListStyleImage = parent.ListStyleImage;
            s.ListStyleGradient = parent.ListStyleGradient;
        }
        else if (d.Lower is "none" or "initial")
        {
            s.ListStyleImage = null;
            s.ListStyleGradient = null;
        }
        else if (CssBackground.Url(d.Value) is { } href)
        {
            s.ListStyleImage = href;
            s.ListStyleGradient = null;
        }
        else if (d.Lower.Contains("gradient(", StringComparison.Ordinal))
        {
            s.ListStyleImage = null;
            // The gradient is resolved now against this element's colour, font size, root font
            // size and viewport, so it takes s.Color as set by the time this declaration is
            // applied.
            s.ListStyleGradient = CssGradient.Parse(d.Value, s.Color, s.FontSize, _rootFontSize, _vw, _vh);
        }
        else if (d.Lower.StartsWith("image-set(", StringComparison.Ordinal))
        {
            // image-set clears both fields rather than keeping the prior value; any value matching
            // no branch leaves both untouched.
            s.ListStyleImage = null;
            s.ListStyleGradient = null;
        }
    }

    /// <summary>
    /// Every declaration rewrites all four flags, so an unrecognised value such as "auto" clears
    /// any break or avoid set by an earlier rule. For example "left" sets PageBreakBefore and
    /// clears the other three.
    /// </summary>
    private static void ApplyBreakBefore(ComputedStyle s, in DeclaredValue d)
    {
        string v = d.Lower;
        s.PageBreakBefore = v is "always" or "page" or "left" or "right" or "recto" or "verso";
        s.AvoidBreakBefore = v is "avoid" or "avoid-page";
        s.ColumnBreakBefore = v == "column";
        s.AvoidColumnBreakBefore = v == "avoid-column";
    }

    /// <summary>
    /// Same mapping as the before side: a single keyword sets at most one of the four flags and
    /// clears the rest.
    /// </summary>
    private static void ApplyBreakAfter(ComputedStyle s, in DeclaredValue d)
    {
        string v = d.Lower;
        s.PageBreakAfter = v is "always" or "page" or "left" or "right" or "recto" or "verso";
        s.AvoidBreakAfter = v is "avoid" or "avoid-page";
        s.ColumnBreakAfter = v == "column";
        s.AvoidColumnBreakAfter = v == "avoid-column";
    }

    /// <summary>
    /// Both flags are overwritten on every declaration; "auto" or any other keyword clears them.
    /// </summary>
    private static void ApplyBreakInside(ComputedStyle s, in DeclaredValue d)
    {
        s.AvoidBreakInside = d.Lower is "avoid" or "avoid-page";
        s.AvoidColumnBreakInside = d.Lower == "avoid-column";
    }

    private static void ApplyOrphans(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.Orphans = parent.Orphans; return; }
        // Only positive integers are accepted; "0" or "-1" leaves the current count unchanged.
        if (Invariant.TryParseInt(d.Lower, out int n) && n > 0) s.Orphans = n;
    }

    private static void ApplyWidows(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.Widows = parent.Widows; return; }
        // Same rule as orphans: a count must be at least 1 to replace the current value.
        if (Invariant.TryParseInt(d.Lower, out int n) && n > 0) s.Widows = n;
    }

    private void ApplyPage(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // "auto" is treated like inherit, taking the parent's page name.
        if (d.Inherit || d.Lower == "auto") { s.PageName = parent.PageName; return; }

        var tokens = CssParser.Tokens(d.Value);

        // The value must be exactly one token that CssParser accepts as a page name; a list such
        // as "a b" is ignored.
        if (tokens is { Count: 1 } && CssParser.IsPageName(tokens[0]))
        {
            s.PageName = tokens[0];
            // UsedPageNames records that at least one element has asked for a named page; it is
            // only ever set true here.
            UsedPageNames = true;
        }
    }

    private static void ApplyFootnoteDisplay(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // An unknown keyword keeps the current display rather than resetting it.
        s.FootnoteDisplay = d.Inherit
            ? parent.FootnoteDisplay
            : d.Lower switch
            {
                "block" => FootnoteDisplay.Block,
                "inline" => FootnoteDisplay.Inline,
                "compact" => FootnoteDisplay.Compact,
                _ => s.FootnoteDisplay,
            };
    }

    private static void ApplyFootnotePolicy(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // As with display, unrecognised keywords leave the policy unchanged.
        s.FootnotePolicy = d.Inherit
            ? parent.FootnotePolicy
            : d.Lower switch
            {
                "auto" => FootnotePolicy.Auto,
                "line" => FootnotePolicy.Line,
                "block" => FootnotePolicy.Block,
                _ => s.FootnotePolicy,
            };
    }

    private static void ApplyColor(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.Color = parent.Color; return; }
        // Unlike background-color and the text fill and stroke colours, which pass s.Color, this
        // parse passes the parent's colour as its second argument.
        if (CssColor.TryParse(d.Value, parent.Color, out uint c)) s.Color = c;
    }

    private static void ApplyOpacity(ComputedStyle s, in DeclaredValue d)
    {
        if (TryParseNumberOrPercent(d.Lower, out float value))
        {
            // Out-of-range results are clamped, so 1.5 becomes 1 and -0.2 becomes 0.
            s.Opacity = Math.Clamp(value, 0f, 1f);
        }
    }

    private static void ApplyBackgroundColor(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BackgroundColor = parent.BackgroundColor; return; }
        if (CssColor.TryParse(d.Value, s.Color, out uint c)) s.BackgroundColor = c;
    }

    private static void ApplyBackgroundRepeat(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // BackgroundList parses the comma-separated layers; a null result leaves the existing
        // layers in place.
        s.BackgroundRepeats = d.Inherit
            ? parent.BackgroundRepeats
            : BackgroundList(d.Value, CssBackground.Repeat) ?? s.BackgroundRepeats;
    }

    private void ApplyBackgroundSize(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BackgroundSizes = parent.BackgroundSizes; return; }
        // The em size is copied to a local because a lambda cannot capture members of an in
        // parameter.
        float em = d.Em;
        s.BackgroundSizes = BackgroundList(
            d.Value, l => CssBackground.Size(l, em, _rootFontSize, _vw, _vh))
            ?? s.BackgroundSizes;
    }

    private void ApplyBackgroundPosition(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BackgroundPositionsX = parent.BackgroundPositionsX;
                         s.BackgroundPositionsY = parent.BackgroundPositionsY; return; }
        float em = d.Em;
        // The shorthand yields one (x, y) pair per layer, which is split below into two parallel
        // arrays in the same layer order.
        var both = BackgroundList(d.Value,
            l => CssBackground.Position(l, em, _rootFontSize, _vw, _vh));
        if (both is not null)
        {
            s.BackgroundPositionsX = [.. both.Select(p => p.Item1)];
            s.BackgroundPositionsY = [.. both.Select(p => p.Item2)];
        }
    }

    // Longhands share one parse but each owns its axis and reset.
    private void ApplyBackgroundPositionX(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BackgroundPositionsX = parent.BackgroundPositionsX; return; }
        float em = d.Em;
        // The true argument selects the horizontal axis; the Y longhand passes false.
        s.BackgroundPositionsX = BackgroundList(d.Value,
            l => CssBackground.Axis(l, true, em, _rootFontSize, _vw, _vh))
            ?? s.BackgroundPositionsX;
    }

    private void ApplyBackgroundPositionY(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BackgroundPositionsY = parent.BackgroundPositionsY; return; }
        float em = d.Em;
        s.BackgroundPositionsY = BackgroundList(d.Value,
            l => CssBackground.Axis(l, false, em, _rootFontSize, _vw, _vh))
            ?? s.BackgroundPositionsY;
    }

    private static void ApplyBackgroundOrigin(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        s.BackgroundOrigins = d.Inherit
            ? parent.BackgroundOrigins
            : BackgroundList(d.Value, l => CssBackground.Box(l.Trim().ToLowerInvariant()))
                ?? s.BackgroundOrigins;
    }

    private static void ApplyBackgroundClip(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        s.BackgroundClips = d.Inherit
            ? parent.BackgroundClips
            : BackgroundList(d.Value, l => CssBackground.Box(l.Trim().ToLowerInvariant()))
                ?? s.BackgroundClips;
    }

    private static void ApplyBackgroundAttachment(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.BackgroundFixed = parent.BackgroundFixed;
            return;
        }

        if (d.Lower is "initial" or "unset")
        {
            s.BackgroundFixed = null;
            return;
        }

        // Layers are mapped to true for fixed and false for scroll or local; an unknown keyword
        // yields null for that layer. For "scroll, fixed" the stored array is [false, true].
        if (BackgroundList(d.Lower, v => v.Trim() switch
        {
            "scroll" or "local" => false,
            "fixed" => true,
            _ => (bool?)null,
        }) is { } fixedLayers)
        {
            // No `fixed` layer means `scroll` everywhere, which is the default.
            s.BackgroundFixed = Array.IndexOf(fixedLayers, true) < 0 ? null : fixedLayers;
        }
    }

    // border-image-* are independent longhands and deliberately do not touch the
    // border-* pair that already paints underneath them.
    private void ApplyBorderImageSource(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BorderImageSource = parent.BorderImageSource; return; }
        if (d.Lower is "none" or "initial" or "unset") { s.BorderImageSource = null; return; }

        // One layer only.
        if (ParseBackgroundImage(d.Value, s) is [{ } image])
        {
            s.BorderImageSource = image;
        }
    }

    private static void ApplyBorderImageSlice(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.BorderImageSlice = parent.BorderImageSlice;
            s.BorderImageFill = parent.BorderImageFill;
            return;
        }

        if (d.Lower is "initial" or "unset") { s.BorderImageSlice = null; s.BorderImageFill = false; return; }
        // Slice returns a nullable tuple of sides and the fill flag; both are assigned together so
        // fill never outlives the slice it came with.
        if (CssBorderImage.Slice(d.Lower) is (var sides, var fill))
        {
            s.BorderImageSlice = sides;
            s.BorderImageFill = fill;
        }
    }

    private void ApplyBorderImageWidth(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BorderImageWidths = parent.BorderImageWidths; return; }
        if (d.Lower is "initial" or "unset") { s.BorderImageWidths = null; return; }
        // The false argument marks this as the width parse, the outset parse passes true; a null
        // result keeps the prior widths.
        s.BorderImageWidths = CssBorderImage.Widths(d.Lower, false, d.Em, _rootFontSize, _vw, _vh)
            ?? s.BorderImageWidths;
    }

    private void ApplyBorderImageOutset(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BorderImageOutsets = parent.BorderImageOutsets; return; }
        if (d.Lower is "initial" or "unset") { s.BorderImageOutsets = null; return; }
        s.BorderImageOutsets = CssBorderImage.Widths(d.Lower, true, d.Em, _rootFontSize, _vw, _vh)
            ?? s.BorderImageOutsets;
    }

    private static void ApplyBorderImageRepeat(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BorderImageRepeatX = parent.BorderImageRepeatX;
                         s.BorderImageRepeatY = parent.BorderImageRepeatY; return; }
        if (d.Lower is "initial" or "unset")
        {
            // Both axes reset to Stretch together.
            s.BorderImageRepeatX = s.BorderImageRepeatY = BorderImageRepeat.Stretch; return;
        }
        // Repeat returns a nullable pair; a single keyword presumably fills both axes, but both
        // are assigned only on success.
        if (CssBorderImage.Repeat(d.Lower) is (var x, var y)) { s.BorderImageRepeatX = x; s.BorderImageRepeatY = y; }
    }

    private void ApplyOutlineOffset(ComputedStyle s, in DeclaredValue d)
    {
        // Auto and percentage offsets are rejected; negative lengths are accepted.
        if (TryParseLength(d.Lower, d.Em, _rootFontSize, out Length offset, _vw, _vh)
            && !offset.IsAuto && !offset.IsPercent)
        {
            s.OutlineOffset = offset.Value;
        }
    }

    private void ApplyBoxShadow(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.BoxShadows = parent.BoxShadows; return; }

        BoxShadow[]? shadows = BoxShadow.Parse(d.Value, d.Em, _rootFontSize, _vw, _vh);
        // A null parse keeps the existing shadows, while an empty array is stored as null so that
        // "no shadows" has one representation.
        if (shadows is not null) s.BoxShadows = shadows.Length == 0 ? null : shadows;
    }

    private void ApplyTextStrokeWidth(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.TextStrokeWidth = parent.TextStrokeWidth; return; }
        if (d.Lower == "initial") { s.TextStrokeWidth = 0f; return; }

        if (d.Lower is "thin" or "medium" or "thick")
        {
            // Keywords map to fixed widths: thin 0.75, medium 2.25, thick 3.75.
            s.TextStrokeWidth = d.Lower == "thin" ? 0.75f : d.Lower == "medium" ? 2.25f : 3.75f;
            return;
        }

        if (TryParseLength(d.Lower, d.Em, _rootFontSize, out Length width, _vw, _vh)
            && !width.IsAuto && !width.IsPercent && width.Value >= 0f)
        {
            s.TextStrokeWidth = width.Value;
        }
    }

    private static void ApplyTextFillColor(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.TextFillColor = parent.TextFillColor;
            return;
        }

        // currentcolor and initial store null rather than a colour, so the text colour is looked
        // up when painting instead of being fixed here.
        if (d.Lower is "currentcolor" or "initial")
        {
            s.TextFillColor = null;
        }
        else if (CssColor.TryParse(d.Value, s.Color, out uint c))
        {
            s.TextFillColor = c;
        }
    }

    private static void ApplyTextStrokeColor(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.TextStrokeColor = parent.TextStrokeColor;
            return;
        }

        // Null means follow the text colour, as for the fill colour above.
        if (d.Lower is "currentcolor" or "initial")
        {
            s.TextStrokeColor = null;
        }
        else if (CssColor.TryParse(d.Value, s.Color, out uint c))
        {
            s.TextStrokeColor = c;
        }
    }

    // Markers have no paint. Only stroke ordering is represented.
    private static void ApplyPaintOrder(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.PaintStrokeFirst = parent.PaintStrokeFirst;
            return;
        }

        string[] words = d.Lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (words.Length != 0)
        {
            // Only stroke-before-fill ordering is tracked: "stroke fill" and "markers stroke" set
            // it, "fill stroke" or "normal" clear it.
            s.PaintStrokeFirst = words[0] == "stroke"
                || (words[0] == "markers" && words.Length > 1 && words[1] == "stroke");
        }
    }

    private void ApplyTextShadow(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.TextShadows = parent.TextShadows; return; }
        if (d.Lower == "initial") { s.TextShadows = null; return; }
        if (BoxShadow.Parse(d.Value, d.Em, _rootFontSize, _vw, _vh) is { } shadows)
        {
            // Text-shadow grammar forbids inset and spread outright. Drop the
            // whole value when any layer carries one instead of keeping a subset.
            if (!shadows.Any(t => t.Inset || t.Spread != 0f)) s.TextShadows = shadows.Length == 0 ? null : shadows;
        }
    }

    /// <summary>
    /// The current SvgFill and SvgFillUrl are read as argument values before the call, so
    /// ParsePaint gets the previous values as fallbacks even though it writes the same fields
    /// through the out parameters.
    /// </summary>
    private static void ApplyFill(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
        => ParsePaint(d.Value, s, d.Inherit ? parent.SvgFill : null,
                      d.Inherit ? parent.SvgFillUrl : null, d.Inherit, out s.SvgFill, out s.SvgFillUrl,
                      s.SvgFill, s.SvgFillUrl);

    /// <summary>
    /// Stroke mirrors fill: the parent's paint is passed only when inheriting, and the current
    /// stroke fields serve as fallbacks.
    /// </summary>
    private static void ApplyStroke(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
        => ParsePaint(d.Value, s, d.Inherit ? parent.SvgStroke : null,
                      d.Inherit ? parent.SvgStrokeUrl : null, d.Inherit, out s.SvgStroke, out s.SvgStrokeUrl,
                      s.SvgStroke, s.SvgStrokeUrl);

    private void ApplyStrokeWidth(ComputedStyle s, in DeclaredValue d)
    {
        // SVG presentation properties accept unitless user-space numbers as well as
        // CSS lengths. A CSS length is divided back into user units.
        if (float.TryParse(d.Lower, NumberStyles.Float, CultureInfo.InvariantCulture, out float userSpace))
        {
            // A plain number is taken as user units directly; negatives clamp to zero, so "-2"
            // becomes 0.
            s.SvgStrokeWidth = Math.Max(0, userSpace);
        }
        else if (TryParseLength(d.Lower, d.Em, _rootFontSize, out Length width, _vw, _vh)
                 && !width.IsAuto && !width.IsPercent)
        {
            // A CSS length is divided by InitialLetterStep to get user units and also clamped at
            // zero.
            s.SvgStrokeWidth = Math.Max(0, width.Value / InitialLetterStep);
        }
    }

    private static void ApplyFillOpacity(ComputedStyle s, in DeclaredValue d)
    {
        if (TryParseNumberOrPercent(d.Lower, out float value))
        {
            // Fill opacity is clamped into 0 to 1 as for opacity.
            s.SvgFillOpacity = Math.Clamp(value, 0f, 1f);
        }
    }

    private static void ApplyStrokeOpacity(ComputedStyle s, in DeclaredValue d)
    {
        if (TryParseNumberOrPercent(d.Lower, out float value))
        {
            // Stroke opacity is clamped the same way.
            s.SvgStrokeOpacity = Math.Clamp(value, 0f, 1f);
        }
    }

    private static void ApplyStrokeLineCap(ComputedStyle s, in DeclaredValue d) => s.SvgLineCap = d.Lower switch
    {
        "round" => SvgLineCap.Round,
        "square" => SvgLineCap.Square,
        "butt" => SvgLineCap.Butt,
        _ => s.SvgLineCap,
    };

    private static void ApplyStrokeLineJoin(ComputedStyle s, in DeclaredValue d) => s.SvgLineJoin = d.Lower switch
    {
        "round" => SvgLineJoin.Round,
        "bevel" => SvgLineJoin.Bevel,
        "miter" or "miter-clip" or "arcs" => SvgLineJoin.Miter,
        _ => s.SvgLineJoin,
    };

    private static void ApplyStrokeMiterLimit(ComputedStyle s, in DeclaredValue d)
    {
        // Values below 1 are ignored, so "0.5" keeps the current limit.
        if (float.TryParse(d.Lower, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
            && value >= 1f)
            s.SvgMiterLimit = value;
    }

    private void ApplyStrokeDashArray(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit) { s.SvgDashArray = parent.SvgDashArray; return; }
        if (d.Lower == "none") { s.SvgDashArray = null; return; }

        var lengths = new List<float>();
        List<bool>? percent = null;
        // The list is walked as a span: each item is cut at the next separator, parsed, and then
        // at most one comma plus surrounding whitespace is consumed.
        ReadOnlySpan<char> rest = d.Lower;
        while (true)
        {
            rest = rest.TrimStart(" \t\r\n\f");
            if (rest.IsEmpty)
            {
                // An empty list assigns nothing; the array is built only once the whole input
                // parsed.
                if (lengths.Count == 0) return;
                s.SvgDashArray = new SvgDashArray(lengths.ToArray(), percent?.ToArray());
                return;
            }
            int end = rest.IndexOfAny(DashSeparators);
            if (end < 0) end = rest.Length;
            // Any bad item, a negative value or more than SvgDashArray.MaxValues items abandons
            // the whole declaration.
            if (lengths.Count == SvgDashArray.MaxValues || !TryParseSvgLength(
                    rest[..end].ToString(), d.Em, out float value, out bool isPercent) || value < 0)
            {
                return;
            }
            // The percent list is created lazily at the first percentage and back-filled with
            // false for earlier items. For "5, 10%" it becomes [false, true]; with no percentages
            // it stays null.
            if (isPercent && percent is null) percent = new List<bool>(new bool[lengths.Count]);
            lengths.Add(value);
            percent?.Add(isPercent);

            rest = rest[end..].TrimStart(" \t\r\n\f");
            if (rest.IsEmpty || rest[0] != ',') continue;

            rest = rest[1..].TrimStart(" \t\r\n\f");
            // A trailing comma or two commas in a row, as in "5,,3", ends the loop without
            // assigning the dash array.
            if (rest.IsEmpty || rest[0] == ',') break;
        }
    }

    private void ApplyStrokeDashOffset(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.SvgDashOffset = parent.SvgDashOffset;
            s.SvgDashOffsetPercent = parent.SvgDashOffsetPercent;
            return;
        }
        // The offset and its percent flag are set together from one parse.
        if (TryParseSvgLength(d.Lower, d.Em, out float value, out bool percent))
        {
            s.SvgDashOffset = value;
            s.SvgDashOffsetPercent = percent;
        }
    }

    private bool TryParseSvgLength(string lower, float em, out float value, out bool percent)
    {
        // A trailing percent sign is stripped before the number parse, so "50%" yields 50 with
        // percent set.
        percent = lower.EndsWith('%');
        if (percent ? float.TryParse(lower.AsSpan(0, lower.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                    : float.TryParse(lower, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            // A number that parses but is not finite or exceeds 1,073,741,824 in magnitude fails
            // outright without trying the length parse.
            return float.IsFinite(value) && Math.Abs(value) <= 1_073_741_824;
        }
        var parse = TryParseLength(lower, em, _rootFontSize, out Length length, _vw, _vh);
        // Unit lengths are converted to user units by the same InitialLetterStep division as
        // stroke-width; auto and percent results fail.
        if (parse && !length.IsAuto && !length.IsPercent) { value = length.Value / InitialLetterStep; return true; }
        return false;
    }

    private static void ApplyFloodColor(ComputedStyle s, in DeclaredValue d)
    {
        // The colour parse receives s.Color, as background-color does; a failed parse keeps the
        // current flood colour.
        if (CssColor.TryParse(d.Value, s.Color, out uint color)) s.SvgFloodColor = color;
    }

    private static void ApplyFloodOpacity(ComputedStyle s, in DeclaredValue d)
    {
        // Flood opacity is clamped into 0 to 1.
        if (TryParseNumberOrPercent(d.Lower, out float value)) s.SvgFloodOpacity = Math.Clamp(value, 0f, 1f);
    }

    private static void ApplyLightingColor(ComputedStyle s, in DeclaredValue d)
    {
        // Parsed like the flood colour, against s.Color.
        if (CssColor.TryParse(d.Value, s.Color, out uint color)) s.SvgLightingColor = color;
    }

    private static void ApplyColorInterpolationFilters(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Only the literal "inherit" copies the parent; any other unknown keyword keeps the
        // current setting.
        s.SvgFilterSrgb = d.Lower switch
        {
            "srgb" => true,
            "linearrgb" or "auto" => false,
            "inherit" => parent.SvgFilterSrgb,
            _ => s.SvgFilterSrgb,
        };
    }

    private static void ApplyTextAnchor(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Anchors are stored as codes: 0 start, 1 middle, 2 end.
        s.SvgTextAnchor = d.Lower switch
        {
            "middle" => 1,
            "end" => 2,
            "start" => 0,
            "inherit" => parent.SvgTextAnchor,
            _ => s.SvgTextAnchor,
        };
    }

    private static void ApplySvgBaseline(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Baselines are stored as codes: 0 alphabetic, 1 central, 2 hanging, 3 ideographic, with
        // synonyms folded onto each.
        s.SvgBaseline = d.Lower switch
        {
            "middle" or "central" => 1,
            "hanging" or "text-before-edge" or "before-edge" => 2,
            "ideographic" or "text-after-edge" or "after-edge" => 3,
            "alphabetic" or "auto" or "baseline" => 0,
            "inherit" => parent.SvgBaseline,
            _ => s.SvgBaseline,
        };
    }
}
