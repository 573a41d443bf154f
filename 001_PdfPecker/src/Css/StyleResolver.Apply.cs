/*
 * Turns one declared CSS value, given as a DeclaredValue with its lower-cased text, raw text, em
 * size and inherit flag, into fields of a ComputedStyle, reading the computed parent when the
 * value inherits. Each Apply method handles one property or a small family of them. For most of
 * them a value they don't recognize leaves the current field alone, so the declaration is ignored.
 * The instance methods read the resolver's root font size and viewport fields to resolve relative
 * lengths. CopyProperty copies the matching fields from another computed style and returns true
 * for every property it lists, because a var pattern always matches, and false for any other
 * property.
 */
using System.Globalization;

namespace PdfPecker.Css;

    internal sealed partial class StyleResolver
{
    /// <summary>Copy one inherited (or reset-able) property from a computed parent. Returns false for properties this doesn't handle.</summary>
    private static bool CopyProperty(ComputedStyle s, ComputedStyle from, string prop) => prop switch
    {
        "margin-top" => (s.MarginTop = from.MarginTop) is var _,
        "margin-right" => (s.MarginRight = from.MarginRight) is var _,
        "margin-bottom" => (s.MarginBottom = from.MarginBottom) is var _,
        "margin-left" => (s.MarginLeft = from.MarginLeft) is var _,
        "padding-top" => (s.PaddingTop = from.PaddingTop) is var _,
        "padding-right" => (s.PaddingRight = from.PaddingRight) is var _,
        "padding-bottom" => (s.PaddingBottom = from.PaddingBottom) is var _,
        "padding-left" => (s.PaddingLeft = from.PaddingLeft) is var _,
        "width" => (s.Width = from.Width) is var _,
        "height" => (s.Height = from.Height) is var _,
        "min-width" => (s.MinWidth = from.MinWidth) is var _,
        "min-height" => (s.MinHeight = from.MinHeight) is var _,
        "max-width" => (s.MaxWidth = from.MaxWidth) is var _,
        "max-height" => (s.MaxHeight = from.MaxHeight) is var _,
        "top" => (s.Top = from.Top) is var _,
        "right" => (s.Right = from.Right) is var _,
        "bottom" => (s.Bottom = from.Bottom) is var _,
        "left" => (s.Left = from.Left) is var _,
        "box-sizing" => (s.BorderBox = from.BorderBox) is var _,
        "visibility" => (s.Visible = from.Visible) is var _,
        "image-orientation" => (s.ImageOrientationNone = from.ImageOrientationNone) is var _,
        "border-top-width" => (s.BorderTopWidth = from.BorderTopWidth) is var _,
        "border-right-width" => (s.BorderRightWidth = from.BorderRightWidth) is var _,
        "border-bottom-width" => (s.BorderBottomWidth = from.BorderBottomWidth) is var _,
        "border-left-width" => (s.BorderLeftWidth = from.BorderLeftWidth) is var _,
        "border-top-style" => (s.BorderTopStyle = from.BorderTopStyle) is var _,
        "border-right-style" => (s.BorderRightStyle = from.BorderRightStyle) is var _,
        "border-bottom-style" => (s.BorderBottomStyle = from.BorderBottomStyle) is var _,
        "border-left-style" => (s.BorderLeftStyle = from.BorderLeftStyle) is var _,
        "border-top-color" => (s.BorderTopColor = from.BorderTopColor) is var _,
        "border-right-color" => (s.BorderRightColor = from.BorderRightColor) is var _,
        "border-bottom-color" => (s.BorderBottomColor = from.BorderBottomColor) is var _,
        "border-left-color" => (s.BorderLeftColor = from.BorderLeftColor) is var _,
        "outline-style" => (s.OutlineStyle = from.OutlineStyle, s.OutlineAuto = from.OutlineAuto) is var _,
        "outline-width" => (s.OutlineWidth = from.OutlineWidth) is var _,
        "outline-color" => (s.OutlineColor = from.OutlineColor) is var _,
        "outline-offset" => (s.OutlineOffset = from.OutlineOffset) is var _,
        "color" => (s.Color = from.Color) is var _,
        "background-color" => (s.BackgroundColor = from.BackgroundColor) is var _,
        "opacity" => (s.Opacity = from.Opacity) is var _,
        "box-shadow" => (s.BoxShadows = from.BoxShadows) is var _,
        "text-shadow" => (s.TextShadows = from.TextShadows) is var _,
        "-webkit-text-fill-color" => (s.TextFillColor = from.TextFillColor) is var _,
        "-webkit-text-stroke-width" => (s.TextStrokeWidth = from.TextStrokeWidth) is var _,
        "-webkit-text-stroke-color" => (s.TextStrokeColor = from.TextStrokeColor) is var _,
        "paint-order" => (s.PaintStrokeFirst = from.PaintStrokeFirst) is var _,
        "font-family" => (s.FontFamily = from.FontFamily, s.FontFamilyName = from.FontFamilyName) is var _,
        "font-weight" => (s.FontWeight = from.FontWeight, s.Bold = from.Bold) is var _,
        "font-style" => (s.Italic = from.Italic) is var _,
        "line-height" => (s.LineHeightKind = from.LineHeightKind, s.LineHeightValue = from.LineHeightValue) is var _,
        "text-align" => (s.TextAlign = from.TextAlign, s.BlockAlign = from.BlockAlign) is var _,
        "text-indent" => (s.TextIndent = from.TextIndent) is var _,
        "initial-letter" => (s.InitialLetterSize = from.InitialLetterSize, s.InitialLetterSink = from.InitialLetterSink) is var _,
        "text-justify" => (s.TextJustify = from.TextJustify) is var _,
        "text-spacing-trim" => (s.TextSpacingTrim = from.TextSpacingTrim) is var _,
        "text-decoration-skip-ink" => (s.SkipInk = from.SkipInk) is var _,
        "text-underline-position" => (s.UnderlinePosition = from.UnderlinePosition) is var _,
        "text-transform" => (s.TextTransform = from.TextTransform) is var _,
        "letter-spacing" => (s.LetterSpacing = from.LetterSpacing) is var _,
        "word-spacing" => (s.WordSpacing = from.WordSpacing) is var _,
        "white-space" => (s.WhiteSpace = from.WhiteSpace) is var _,
        "vertical-align" => (s.VerticalAlign = from.VerticalAlign, s.VerticalAlignLength = from.VerticalAlignLength) is var _,
        "list-style-position" => (s.ListStylePositionInside = from.ListStylePositionInside) is var _,
        "flex-grow" => (s.FlexGrow = from.FlexGrow) is var _,
        "flex-shrink" => (s.FlexShrink = from.FlexShrink) is var _,
        "flex-basis" => (s.FlexBasis = from.FlexBasis) is var _,
        "order" => (s.Order = from.Order) is var _,
        "row-gap" => (s.RowGap = from.RowGap) is var _,
        "column-gap" => (s.ColumnGap = from.ColumnGap) is var _,
        _ => false,
    };

    private static void ApplyDisplay(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Maps the keyword to a Display, with null meaning the value is not recognized. Flow-root,
        // the legacy -webkit boxes, contents and inline-table fold into existing layout kinds, and
        // the flags set below tell them apart.
        Display? v = d.Lower switch
        {
            "block" => Display.Block,
            "flow-root" => Display.Block, // formatting root, same layout
            "flex" or "block flex" or "-webkit-flex" => Display.Flex,
            "grid" or "block grid" => Display.Grid,
            "inline-flex" or "inline flex" or "-webkit-inline-flex" => Display.InlineFlex,
            "inline-grid" or "inline grid" => Display.InlineGrid,
            "inline" or "contents" => Display.Inline,
            "inline-block" => Display.InlineBlock,
            "-webkit-box" => Display.Flex,
            "-webkit-inline-box" => Display.InlineFlex,
            "list-item" => Display.ListItem,
            "table" or "inline-table" => Display.Table,
            "table-row" => Display.TableRow,
            "table-cell" => Display.TableCell,
            "table-row-group" => Display.TableRowGroup,
            "table-header-group" => Display.TableHeaderGroup,
            "table-footer-group" => Display.TableFooterGroup,
            "table-caption" => Display.TableCaption,
            "table-column" => Display.TableColumn,
            "table-column-group" => Display.TableColumnGroup,
            "none" => Display.None,
            "unset" or "initial" => Display.Inline,
            "inherit" => parent.Display,
            _ => null,
        };
        // An unknown display value leaves Display and the InlineTable, Contents and LegacyBox
        // flags exactly as they were.
        if (v == null)
        {
            return;
        }

        s.Display = v.Value;
        // Flow-root lays out as Block and only adds the formatting-root flag. This code never
        // clears that flag.
        if (d.Lower is "flow-root")
        {
            s.FormattingRoot = true;
        }

        // Inline-table maps to Display.Table, so this flag is what makes it inline. Tracing
        // "inline-table": Display is Table, so InlineTable is true. A later "block" recomputes it
        // to false.
        s.InlineTable = s.Display == Display.Table && (d.Lower == "inline-table"
            || (d.Lower is "inherit" && parent.InlineTable));
        // Each recognized value recomputes this flag and LegacyBox, so any value other than
        // inherit or the matching keyword clears them.
        s.Contents = d.Lower == "contents" || (d.Lower == "inherit" && parent.Contents);
        s.LegacyBox = d.Lower is "-webkit-box" or "-webkit-inline-box"
            || (d.Lower == "inherit" && parent.LegacyBox);
    }

    private void ApplyWidth(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Intrinsic sizing keywords are not a Length: keep the property out of the length pipeline
        // (width stays auto there) and record the keyword.
        SizeKeyword keyword = d.Lower switch
        {
            "min-content" or "-webkit-min-content" => SizeKeyword.MinContent,
            "max-content" or "-webkit-max-content" => SizeKeyword.MaxContent,
            "fit-content" or "-webkit-fit-content" or "-moz-fit-content" => SizeKeyword.FitContent,
            _ => SizeKeyword.None,
        };
        // An intrinsic keyword forces Width to auto and stores the keyword beside it. Layout sees
        // an auto width together with the recorded keyword.
        if (keyword != SizeKeyword.None)
        {
            s.Width = Length.Auto;
            s.WidthKeyword = keyword;
            return;
        }

        // On inherit the parent's Width is passed in as the value to copy.
        SetLength(ref s.Width, d.Lower, d.Em, d.Inherit ? parent.Width : null);
        // Tracing "min-content" followed by an unparsable value: Width stays auto and the value is
        // not "auto", so WidthKeyword stays MinContent. A later "auto" or "100px" clears it.
        if (d.Inherit)
        {
            s.WidthKeyword = parent.WidthKeyword;
        }
        else if (d.Lower == "auto" || !s.Width.IsAuto)
        {
            s.WidthKeyword = SizeKeyword.None; // keyword applies only while the fallback width is auto
        }
    }

    private static void ApplyInitialLetter(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Size and sink are always copied or reset together, so they can't come from different
        // declarations.
        if (d.Lower is "inherit")
        {
            s.InitialLetterSize = parent.InitialLetterSize;
            s.InitialLetterSink = parent.InitialLetterSink;
            return;
        }

        // A size of 0 together with sink 0 stands for no initial letter.
        if (d.Lower is "normal" or "initial" or "unset")
        {
            s.InitialLetterSize = 0;
            s.InitialLetterSink = 0;
            return;
        }

        // A null result, for example from a lone "drop", skips both assignments.
        if (ParseInitialLetter(d.Lower) is var (size, sink))
        {
            s.InitialLetterSize = size;
            s.InitialLetterSink = sink;
        }
        // A single keyword is invalid (both normal and raise/drop need a size): the declaration is ignored.
    }

    /// <summary>&lt;number&gt; &lt;integer&gt;?, in either order, or &lt;number&gt; raise/drop.</summary>
    internal static (float Size, int Sink)? ParseInitialLetter(string lower)
    {
        // Splitting drops empty pieces, so runs of spaces between tokens don't count as tokens.
        string[] tokens = lower.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Only one or two tokens can form a valid value.
        if (tokens.Length is > 2 or 0)
        {
            return null;
        }

        // When the first of two tokens is "drop" or "raise", the number is read from the second
        // token.
        int numberAt = tokens.Length == 2 && tokens[0] is "drop" or "raise" ? 1 : 0;
        // The size must parse as a finite invariant-culture float of at least 1. For example "0.5"
        // returns null.
        if (!float.TryParse(tokens[numberAt], NumberStyles.Float, CultureInfo.InvariantCulture, out float size)
            || !float.IsFinite(size) || size < 1)
        {
            return null;
        }

        // A bare number such as "3" yields (3, 0).
        if (tokens.Length == 1)
        {
            return (size, 0);
        }

        // Tracing "raise 2": numberAt is 1 and size is 2, and the other token is "raise", so the
        // result is (2, 1).
        string other = tokens[1 - numberAt];
        // Drop gives sink 0, the same result as a bare number.
        if (other == "drop")
        {
            return (size, 0);
        }

        if (other == "raise")
        {
            return (size, 1);
        }

        // A second token that is not a keyword must be an integer of at least 1. "3 2" yields (3,
        // 2), while "3 0" and "3 2.5" yield null.
        return numberAt > 0 || !Invariant.TryParseInt(other, out int sink) || sink < 1
            ? null
            : ((float, int)?)(size, sink);
    }

    private static void ApplyFloat(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // An unknown value maps to the current Float, so the assignment below leaves it unchanged.
        FloatSide side = d.Lower switch
        {
            "left" or "inline-start" => FloatSide.Left,
            "right" or "inline-end" => FloatSide.Right,
            "none" or "footnote" => FloatSide.None,
            "inherit" => parent.Float,
            _ => s.Float,
        };
        s.Float = side;
        // Footnote is only recomputed for recognized values. "footnote" sets FloatSide.None with
        // Footnote true, so Floated ends up false for a footnote.
        if (d.Lower is "left" or "none" or "inline-start" or "right" or "inline-end" or "footnote" or "inherit")
        {
            s.Footnote = d.Lower == "footnote" || (d.Inherit && parent.Footnote);
        }
        // Unrecognized value: leave float untouched.

        s.Floated = s.Float != FloatSide.None;
    }

    private static void ApplyClear(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Both sides are copied from the parent so they stay paired.
        if (d.Inherit)
        {
            s.ClearLeft = parent.ClearLeft;
            s.ClearRight = parent.ClearRight;
            return;
        }

        // Any other value, including "none" and unknown text, clears both sides. For example
        // "inline-start" sets only ClearLeft, while "both" sets both sides.
        s.ClearLeft = d.Lower is "left" or "both" or "inline-start";
        s.ClearRight = d.Lower is "right" or "both" or "inline-end";
    }

    private void ApplyShapeOutside(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // The parent's ShapeOutside object is shared by reference, not rebuilt.
        if (d.Inherit)
        {
            s.ShapeOutside = parent.ShapeOutside;
            return;
        }

        if (d.Lower is "none" or "initial" or "unset")
        {
            s.ShapeOutside = null;
            return;
        }

        // An image is tried first. The value must be a single token, and background-image parsing
        // must return exactly one layer that is not null.
        BackgroundImage? image;
        if (CssParser.Tokens(d.Lower).Count == 1
            && ParseBackgroundImage(d.Value, s) is [var single]
            && (image = single) != null)
        {
            s.ShapeOutside = new ShapeOutside { Image = image };
            return;
        }

        // If no image matches, the value is parsed as a basic shape with the shape-outside option
        // and the current em, root and viewport sizes. If that parse also fails, nothing is
        // changed.
        if (ClipShape.Parse(d.Value, d.Em, _rootFontSize, _vw, _vh, shapeOutside: true) is { } shape)
        {
            s.ShapeOutside = new ShapeOutside { Shape = shape };
        }
        // anything else is invalid: the declaration is ignored
    }

    private void ApplyShapeMargin(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.ShapeMargin = parent.ShapeMargin;
            return;
        }

        if (d.Lower is "initial" or "unset")
        {
            s.ShapeMargin = Length.Zero;
            return;
        }

        // The length must parse and must not be auto. A plain negative length such as "-4px" is
        // ignored, while a calc length passes whatever its stored Value is.
        if (TryParseLength(d.Lower, d.Em, _rootFontSize, out Length length, _vw, _vh) && !length.IsAuto
            && (length.Unit == LengthUnit.Calc || !(length.Value < 0)))
        {
            s.ShapeMargin = length;
        }
    }

    private static void ApplyShapeImageThreshold(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.ShapeImageThreshold = parent.ShapeImageThreshold;
            return;
        }

        if (d.Lower is "initial" or "unset")
        {
            s.ShapeImageThreshold = 0;
            return;
        }

        // A parsed value is clamped to 0..1, so 1.5 is stored as 1 and -2 as 0. A value that does
        // not parse is ignored.
        if (TryParseNumberOrPercent(d.Lower, out float value))
        {
            s.ShapeImageThreshold = Math.Clamp(value, 0, 1);
        }
    }

    private static void ApplyPosition(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Sticky is laid out as relative. Unknown keywords keep the current Position.
        s.Position = d.Lower switch
        {
            "relative" or "sticky" => Position.Relative,
            "absolute" => Position.Absolute,
            "fixed" => Position.Fixed,
            "static" => Position.Static,
            "inherit" => parent.Position,
            _ => s.Position,
        };
    }

    private static void ApplyZIndex(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // "auto" is checked before inherit and stores null, meaning no explicit stack level.
        if (d.Lower == "auto")
        {
            s.ZIndex = null;
            return;
        }

        if (d.Inherit)
        {
            s.ZIndex = parent.ZIndex;
        }
        else
        {
            // Only an invariant-culture integer, with an optional sign, replaces ZIndex. For
            // example "1.5" is ignored.
            if (int.TryParse(d.Lower, NumberStyles.Integer, CultureInfo.InvariantCulture, out int z))
            {
                s.ZIndex = z;
            }
        }
    }

    /// <summary>hidden/auto/scroll/overlay also establish a block formatting context.</summary>
    private static void ApplyOverflow(ComputedStyle s, ComputedStyle parent, string prop, in DeclaredValue d)
    {
        // Hidden, scroll, auto and overlay all collapse to Hidden, so no scrolling is modelled.
        // Unlike most properties here, an unknown token resets the axis to Visible instead of
        // keeping the current value.
        Overflow Parse(string t, Overflow inherited) => t switch
        {
            "visible" => Overflow.Visible,
            "clip" => Overflow.Clip,
            "hidden" or "scroll" or "auto" or "overlay" => Overflow.Hidden,
            "inherit" => inherited,
            _ => Overflow.Visible,
        };

        // The keyword scan runs before the axes are parsed, so even overflow-x or overflow-y with
        // a clipping keyword marks a formatting root. This code never clears that flag.
        string[] tokens = d.Lower.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (string t in tokens)
        {
            if (t is "hidden" or "auto" or "scroll" or "overlay")
            {
                s.FormattingRoot = true;
            }
        }

        // An empty value changes neither axis.
        if (tokens.Length == 0)
        {
            return;
        }

        // Both the shorthand and overflow-x take the horizontal value from the first token.
        if (prop != "overflow-y")
        {
            s.OverflowX = Parse(tokens[0], parent.OverflowX);
        }

        // Tracing "overflow: hidden visible": X is Hidden and Y is Visible. "overflow: clip" gives
        // Clip on both axes, and "overflow-y: scroll" reads token 0, giving Hidden.
        if (prop != "overflow-x")
        {
            // overflow: a b  -> x is a, y is b; one keyword -> both
            s.OverflowY = Parse(tokens[prop == "overflow" && tokens.Length > 1 ? 1 : 0], parent.OverflowY);
        }
    }

    private static void ApplyAspectRatio(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // The ratio and its auto flag are copied together so they stay consistent.
        if (d.Inherit)
        {
            s.AspectRatio = parent.AspectRatio;
            s.AspectRatioAuto = parent.AspectRatioAuto;
            return;
        }

        // If ParseAspectRatio fails, both fields are left unchanged.
        if (ParseAspectRatio(d.Lower, out float ratio, out bool auto))
        {
            s.AspectRatio = ratio;
            s.AspectRatioAuto = auto;
        }
    }

    private static void ApplyObjectFit(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Unknown values keep the current ObjectFit.
        s.ObjectFit = d.Lower switch
        {
            "fill" => ObjectFit.Fill,
            "contain" => ObjectFit.Contain,
            "cover" => ObjectFit.Cover,
            "none" => ObjectFit.None,
            "scale-down" => ObjectFit.ScaleDown,
            "inherit" => parent.ObjectFit,
            _ => s.ObjectFit,
        };
    }

    private void ApplyObjectPosition(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // Both axes are always set as a pair, either from the parent or from one successful parse.
        if (d.Inherit)
        {
            s.ObjectPositionX = parent.ObjectPositionX;
            s.ObjectPositionY = parent.ObjectPositionY;
        }
        else if (CssBackground.Position(d.Lower, d.Em, _rootFontSize, _vw, _vh) is var (x, y))
        {
            s.ObjectPositionX = x;
            s.ObjectPositionY = y;
        }
    }

    private static void ApplyContainerType(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        // The revert keywords are treated like initial here, giving Normal. Unknown values keep
        // the current type.
        s.ContainerType = d.Lower switch
        {
            "inline-size" => ContainerType.InlineSize,
            "size" => ContainerType.Size,
            "normal" or "revert" or "initial" or "unset" or "revert-layer" => ContainerType.Normal,
            "inherit" => parent.ContainerType,
            _ => s.ContainerType,
        };
    }

    private static void ApplyContainerName(ComputedStyle s, ComputedStyle parent, in DeclaredValue d)
    {
        if (d.Inherit)
        {
            s.ContainerNames = parent.ContainerNames;
            return;
        }

        // A null list means the element has no container names.
        if (d.Lower is "none" or "initial" or "unset" or "revert" or "revert-layer")
        {
            s.ContainerNames = null;
        }
        else if (CssParser.ContainerNamesValid(d.Value))
        {
            // Names are split from the raw value on whitespace, so their case is kept. An invalid
            // list leaves the previous names in place.
            s.ContainerNames = d.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        }
        // invalid names: keep the current ones
    }

    private void ApplyBorderSpacing(ref float target, in DeclaredValue d)
    {
        // The caller passes the field to fill through the ref parameter. A value that does not
        // parse leaves that field unchanged.
        if (TryParseLength(d.Lower, d.Em, _rootFontSize, out Length length, _vw, _vh))
        {
            // The length is resolved with both reference arguments set to zero and then converted
            // to layout units.
            target = ToLayoutUnits(length.Resolve(0f, 0f));
        }
    }
}
