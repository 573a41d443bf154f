/*
 * Applies one declared CSS property, given as a name and raw text, to the computed style being
 * built for an element. Apply wraps the text in a DeclaredValue, which holds the lowercased form,
 * an em basis taken from s.FontSize and an inherit flag. It then gives the CSS-wide keywords a
 * chance and switches on the exact property name. Logical properties such as margin-inline-start
 * or inset-block-end are rewritten to a physical property name and sent back through Apply, so
 * they reach the same branches as the physical names. Each branch either sets fields of s inline
 * or calls a per-property handler, most of which also get parent so they can copy inherited
 * values; unknown names are dropped.
 */
using System.Buffers;
using System.Collections.Concurrent;

namespace PdfPecker.Css;

internal sealed partial class StyleResolver
{
    /// <summary>
    /// s is the style being filled in and parent the parent element's computed style, read only
    /// when a branch copies an inherited value. prop is matched against lowercase literals with
    /// ordinary string equality, so a name in any other case, such as "Color", reaches the default
    /// branch and is ignored. raw is kept unchanged for the recursive calls made by the
    /// logical-property branches, which rebuild the DeclaredValue from it.
    /// </summary>
    private void Apply(ComputedStyle s, ComputedStyle parent, string prop, string raw)
    {
        // CSS-wide keywords first: ApplyCssWideKeyword settles inherit/initial/unset
        // unless it declines, in which case the property handler below runs.
        DeclaredValue d = new DeclaredValue(raw, s.FontSize);
        // vl is only a local copy of the lowercased value for the keyword test; every branch below
        // reads d directly.
        string vl = d.Lower;
        // When ApplyCssWideKeyword declines, the keyword text itself flows on into the switch.
        // That is why many branches check d.Inherit and pick the parent's field, and why some,
        // such as bookmark-label, still test for "initial" or "unset" themselves.
        if ((vl == "inherit" || vl == "initial" || vl == "unset") &&
            ApplyCssWideKeyword(s, parent, prop, d.Lower))
            return;
        // Matching is on the whole property name. Several names, such as overflow and its -x and
        // -y forms, or the -webkit- and -moz- aliases, share one case label and so one handler.
        switch (prop)
        {
            // Handlers that take both s and parent decide inheritance themselves. Branches that
            // assign a field inline below either copy the parent when d.Inherit is set or compute
            // the field from the value alone.
            case "display":
                ApplyDisplay(s, parent, d);
                return;
            case "float":
                ApplyFloat(s, parent, d);
                return;
            case "initial-letter":
                ApplyInitialLetter(s, parent, d);
                return;
            case "clear":
                ApplyClear(s, parent, d);
                return;
            case "shape-outside":
                ApplyShapeOutside(s, parent, d);
                return;
            case "shape-margin":
                ApplyShapeMargin(s, parent, d);
                return;
            case "shape-image-threshold":
                ApplyShapeImageThreshold(s, parent, d);
                return;
            case "position":
                ApplyPosition(s, parent, d);
                return;
            case "top":
                // The fourth argument is the fallback for inheritance: parent.Top when the
                // declared value inherits, otherwise null. The last flag is false for the four
                // offsets and the margins, and true for the paddings.
                SetLength(ref s.Top, d.Lower, d.Em, d.Inherit ? parent.Top : null, false);
                return;
            case "right":
                SetLength(ref s.Right, d.Lower, d.Em, d.Inherit ? parent.Right : null, false);
                return;
            case "bottom":
                SetLength(ref s.Bottom, d.Lower, d.Em, d.Inherit ? parent.Bottom : null, false);
                return;
            case "left":
                SetLength(ref s.Left, d.Lower, d.Em, d.Inherit ? parent.Left : null, false);
                return;
            case "z-index":
                ApplyZIndex(s, parent, d);
                return;
            case "overflow":
            case "overflow-x":
            case "overflow-y":
                // prop is passed along so the single overflow handler can tell the shorthand from
                // the -x and -y forms.
                ApplyOverflow(s, parent, prop, d);
                return;
            case "visibility":
                // Only "hidden" and "collapse" make the box invisible. Any other text, including
                // an unknown word or an "inherit" that reached here, sets Visible to true without
                // looking at parent.Visible.
                s.Visible = !(d.Lower is "hidden" or "collapse");
                return;
            case "box-sizing":
                // Any value other than "border-box", such as "content-box" or a misspelling,
                // leaves BorderBox false.
                s.BorderBox = d.Lower == "border-box";
                return;
            case "margin-top":
                SetLength(ref s.MarginTop, d.Lower, d.Em, d.Inherit ? parent.MarginTop : null, false);
                return;
            case "margin-right":
                SetLength(ref s.MarginRight, d.Lower, d.Em, d.Inherit ? parent.MarginRight : null, false);
                return;
            case "margin-bottom":
                SetLength(ref s.MarginBottom, d.Lower, d.Em, d.Inherit ? parent.MarginBottom : null, false);
                return;
            case "margin-left":
                SetLength(ref s.MarginLeft, d.Lower, d.Em, d.Inherit ? parent.MarginLeft : null, false);
                return;
            case "padding-top":
                // Paddings pass true as the last SetLength flag where margins pass false; the call
                // is otherwise the same shape.
                SetLength(ref s.PaddingTop, d.Lower, d.Em, d.Inherit ? parent.PaddingTop : null, true);
                return;
            case "padding-right":
                SetLength(ref s.PaddingRight, d.Lower, d.Em, d.Inherit ? parent.PaddingRight : null, true);
                return;
            case "padding-bottom":
                SetLength(ref s.PaddingBottom, d.Lower, d.Em, d.Inherit ? parent.PaddingBottom : null, true);
                return;
            case "padding-left":
                SetLength(ref s.PaddingLeft, d.Lower, d.Em, d.Inherit ? parent.PaddingLeft : null, true);
                return;
            case "margin-inline-start":
                // The logical name is turned into a physical one and Apply runs again with the
                // same raw text. PhysicalSide's result is joined to "margin-", so it has to be a
                // bare side word such as "left" for the new name to match a case. A name that
                // matches nothing ends in the default branch and is dropped. The recursion ends
                // after one step because physical names never map back to logical ones.
                Apply(s, parent, "margin-" + PhysicalSide(s, false, false), raw);
                return;
            case "margin-inline-end":
                Apply(s, parent, "margin-" + PhysicalSide(s, false, true), raw);
                return;
            case "padding-inline-start":
                // The arguments to PhysicalSide follow one pattern throughout: the second is false
                // for inline-axis names and true for block-axis names, and the third is false for
                // start and true for end.
                Apply(s, parent, "padding-" + PhysicalSide(s, false, false), raw);
                return;
            case "padding-inline-end":
                Apply(s, parent, "padding-" + PhysicalSide(s, false, true), raw);
                return;
            case "margin-block-start":
                Apply(s, parent, "margin-" + PhysicalSide(s, true, false), raw);
                return;
            case "margin-block-end":
                Apply(s, parent, "margin-" + PhysicalSide(s, true, true), raw);
                return;
            case "padding-block-start":
                Apply(s, parent, "padding-" + PhysicalSide(s, true, false), raw);
                return;
            case "padding-block-end":
                Apply(s, parent, "padding-" + PhysicalSide(s, true, true), raw);
                return;
            case "inset-inline-start":
                // For insets the side word is used on its own as the property name, so a result
                // like "top" lands directly on the top branch above.
                Apply(s, parent, PhysicalSide(s, false, false), raw);
                return;
            case "inset-inline-end":
                Apply(s, parent, PhysicalSide(s, false, true), raw);
                return;
            case "inset-block-start":
                Apply(s, parent, PhysicalSide(s, true, false), raw);
                return;
            case "inset-block-end":
                Apply(s, parent, PhysicalSide(s, true, true), raw);
                return;
            case "border-inline-start-width":
                // The border logical longhands build a full name around the side word, for example
                // "border-" + side + "-width". The value then goes through the physical width,
                // style or color branch, including SetHidden for styles.
                Apply(s, parent, "border-" + PhysicalSide(s, false, false) + "-width", raw);
                return;
            case "border-inline-end-width":
                Apply(s, parent, "border-" + PhysicalSide(s, false, true) + "-width", raw);
                return;
            case "border-block-start-width":
                Apply(s, parent, "border-" + PhysicalSide(s, true, false) + "-width", raw);
                return;
            case "border-block-end-width":
                Apply(s, parent, "border-" + PhysicalSide(s, true, true) + "-width", raw);
                return;
            case "border-inline-start-style":
                Apply(s, parent, "border-" + PhysicalSide(s, false, false) + "-style", raw);
                return;
            case "border-inline-end-style":
                Apply(s, parent, "border-" + PhysicalSide(s, false, true) + "-style", raw);
                return;
            case "border-block-start-style":
                Apply(s, parent, "border-" + PhysicalSide(s, true, false) + "-style", raw);
                return;
            case "border-block-end-style":
                Apply(s, parent, "border-" + PhysicalSide(s, true, true) + "-style", raw);
                return;
            case "border-inline-start-color":
                Apply(s, parent, "border-" + PhysicalSide(s, false, false) + "-color", raw);
                return;
            case "border-inline-end-color":
                Apply(s, parent, "border-" + PhysicalSide(s, false, true) + "-color", raw);
                return;
            case "border-block-start-color":
                Apply(s, parent, "border-" + PhysicalSide(s, true, false) + "-color", raw);
                return;
            case "border-block-end-color":
                Apply(s, parent, "border-" + PhysicalSide(s, true, true) + "-color", raw);
                return;
            case "border-start-start-radius":
                // PhysicalCorner's result is used as the whole property name, so it must be one of
                // the four physical radius names further down. Its first flag is the block-axis
                // start or end and its second the inline-axis start or end: start-end passes
                // (false, true).
                Apply(s, parent, PhysicalCorner(s, false, false), raw);
                return;
            case "border-start-end-radius":
                Apply(s, parent, PhysicalCorner(s, false, true), raw);
                return;
            case "border-end-start-radius":
                Apply(s, parent, PhysicalCorner(s, true, false), raw);
                return;
            case "border-end-end-radius":
                Apply(s, parent, PhysicalCorner(s, true, true), raw);
                return;
            case "inline-size":
                // The logical size names map to width and height with no call to PhysicalSide, so
                // the same physical property is targeted whatever s holds for writing mode or
                // direction.
                Apply(s, parent, "width", raw);
                return;
            case "block-size":
                Apply(s, parent, "height", raw);
                return;
            case "min-inline-size":
                Apply(s, parent, "min-width", raw);
                return;
            case "min-block-size":
                Apply(s, parent, "min-height", raw);
                return;
            case "max-inline-size":
                Apply(s, parent, "max-width", raw);
                return;
            case "max-block-size":
                Apply(s, parent, "max-height", raw);
                return;
            case "width":
                // Width goes through its own handler, while height is set directly with SetLength
                // using the parent's Height as the inherit fallback.
                ApplyWidth(s, parent, d);
                return;
            case "height":
                SetLength(ref s.Height, d.Lower, d.Em, d.Inherit ? parent.Height : null, false);
                return;
            case "min-width":
                // The min and max sizes pass null as the inherit fallback, so SetLength gets no
                // parent value to copy for them.
                SetLength(ref s.MinWidth, d.Lower, d.Em, null, false);
                return;
            case "min-height":
                SetLength(ref s.MinHeight, d.Lower, d.Em, null, false);
                return;
            case "max-width":
                // "none" is rewritten to "auto" before SetLength sees it. max-width: none is
                // therefore stored exactly as max-width: auto would be.
                SetLength(ref s.MaxWidth, d.Lower == "none" ? "auto" : d.Lower, d.Em, null, false);
                return;
            case "max-height":
                SetLength(ref s.MaxHeight, d.Lower == "none" ? "auto" : d.Lower, d.Em, null, false);
                return;
            case "aspect-ratio":
                ApplyAspectRatio(s, parent, d);
                return;
            case "object-fit":
                ApplyObjectFit(s, parent, d);
                return;
            case "object-position":
                ApplyObjectPosition(s, parent, d);
                return;
            case "container-type":
                ApplyContainerType(s, parent, d);
                return;
            case "container-name":
                ApplyContainerName(s, parent, d);
                return;
            case "table-layout":
                // These table and image switches are plain equality tests: "fixed" sets the flag,
                // and any other word, including "auto" or an inherit that reached here, clears it.
                s.TableLayoutFixed = d.Lower == "fixed";
                return;
            case "border-collapse":
                s.BorderCollapse = d.Lower == "collapse";
                return;
            case "caption-side":
                s.CaptionBottom = d.Lower == "bottom";
                return;
            case "empty-cells":
                s.EmptyCellsHide = d.Lower == "hide";
                return;
            case "image-orientation":
                s.ImageOrientationNone = d.Lower == "none";
                return;
            case "border-spacing-h":
                // The two border-spacing names are per-axis entries with no parent argument; each
                // writes one field by ref.
                ApplyBorderSpacing(ref s.BorderSpacingH, d);
                return;
            case "border-spacing-v":
                ApplyBorderSpacing(ref s.BorderSpacingV, d);
                return;
            case "font-family":
                ApplyFontFamily(s, parent, d);
                return;
            case "font-weight":
                ApplyFontWeight(s, parent, d);
                return;
            case "font-stretch":
                ApplyFontStretch(s, parent, d);
                return;
            case "font-style":
                ApplyFontStyle(s, parent, d);
                return;
            case "font-variation-settings":
                ApplyFontVariationSettings(s, parent, d);
                return;
            case "font-optical-sizing":
                // Inheritance copies the parent's flag; otherwise only "none" sets it, so "auto"
                // and unknown words clear it.
                s.FontOpticalSizingNone = d.Inherit ? parent.FontOpticalSizingNone : d.Lower == "none";
                return;
            case "font-variant-caps":
                ApplyFontVariantCaps(s, parent, d);
                return;
            case "font-variant-ligatures":
                ApplyFontVariantLigatures(s, parent, d);
                return;
            case "font-variant-numeric":
                ApplyFontVariantNumeric(s, parent, d);
                return;
            case "font-feature-settings":
                ApplyFontFeatureSettings(s, parent, d);
                return;
            case "font-kerning":
                ApplyFontKerning(s, parent, d);
                return;
            case "font-synthesis":
                ApplyFontSynthesis(s, parent, d);
                return;
            case "font-synthesis-weight":
                // The four font-synthesis longhands share one handler, and the FontSynthesis value
                // chooses which part is changed.
                ApplyFontSynthesisPart(s, parent, FontSynthesis.Weight, d);
                return;
            case "font-synthesis-style":
                ApplyFontSynthesisPart(s, parent, FontSynthesis.Style, d);
                return;
            case "font-synthesis-small-caps":
                ApplyFontSynthesisPart(s, parent, FontSynthesis.SmallCaps, d);
                return;
            case "font-synthesis-position":
                ApplyFontSynthesisPart(s, parent, FontSynthesis.Position, d);
                return;
            case "font-size-adjust":
                ApplyFontSizeAdjust(s, parent, d);
                return;
            case "font-variant-east-asian":
                ApplyFontVariantEastAsian(s, parent, d);
                return;
            case "font-variant-position":
                ApplyFontVariantPosition(s, parent, d);
                return;
            case "line-height":
                ApplyLineHeight(s, parent, d);
                return;
            case "text-align":
                ApplyTextAlign(s, parent, d);
                return;
            case "text-align-last":
                ApplyTextAlignLast(s, parent, d);
                return;
            case "text-justify":
                ApplyTextJustify(s, parent, d);
                return;
            case "text-spacing-trim":
                ApplyTextSpacingTrim(s, parent, d);
                return;
            case "text-indent":
                // Handlers given only s and d, as here and for letter and word spacing, have no
                // parent style available to copy from.
                ApplyTextIndent(s, d);
                return;
            case "text-transform":
                ApplyTextTransform(s, parent, d);
                return;
            case "text-decoration-line":
                ApplyTextDecorationLine(s, parent, d);
                return;
            case "text-decoration-color":
                ApplyTextDecorationColor(s, parent, d);
                return;
            case "text-decoration-style":
                ApplyTextDecorationStyle(s, parent, d);
                return;
            case "text-decoration-thickness":
                ApplyTextDecorationThickness(s, parent, d);
                return;
            case "text-underline-offset":
                ApplyTextUnderlineOffset(s, parent, d);
                return;
            case "text-decoration-skip-ink":
                ApplySkipInk(s, parent, d);
                return;
            case "text-underline-position":
                ApplyUnderlinePosition(s, parent, d);
                return;
            case "text-overflow":
                ApplyTextOverflow(s, d);
                return;
            case "letter-spacing":
                ApplyLetterSpacing(s, d);
                return;
            case "word-spacing":
                ApplyWordSpacing(s, d);
                return;
            case "tab-size":
            // -moz-tab-size is treated exactly like tab-size. The -webkit- forms of hyphens,
            // hyphenate-character and writing-mode below are handled the same way.
            case "-moz-tab-size":
                ApplyTabSize(s, parent, d);
                return;
            case "white-space":
                ApplyWhiteSpace(s, parent, d);
                return;
            case "text-wrap":
                ApplyTextWrap(s, parent, d);
                return;
            case "text-wrap-mode":
                ApplyTextWrapMode(s, parent, d);
                return;
            case "text-wrap-style":
                ApplyTextWrapStyle(s, parent, d);
                return;
            case "overflow-wrap":
                ApplyOverflowWrap(s, parent, d);
                return;
            case "word-break":
                ApplyWordBreak(s, parent, d);
                return;
            case "line-break":
                ApplyLineBreak(s, parent, d);
                return;
            case "hyphens":
            case "-webkit-hyphens":
                ApplyHyphens(s, parent, d);
                return;
            case "hyphenate-character":
            case "-webkit-hyphenate-character":
                ApplyHyphenateCharacter(s, parent, d);
                return;
            case "quotes":
                ApplyQuotes(s, parent, d);
                return;
            case "hyphenate-limit-chars":
                ApplyHyphenateLimitChars(s, parent, d);
                return;
            case "-webkit-line-clamp":
                // The prefixed -webkit-line-clamp and the unprefixed line-clamp go to different
                // handlers, and only the unprefixed one receives parent.
                ApplyLineClamp(s, d);
                return;
            case "line-clamp":
                ApplyLineClampShorthand(s, parent, d);
                return;
            case "block-ellipsis":
                // block-ellipsis gets the original-case text, the lowercased text and the inherit
                // flag as separate arguments rather than d itself.
                ApplyBlockEllipsis(s, parent, d.Value, d.Lower, d.Inherit);
                return;
            case "vertical-align":
                ApplyVerticalAlign(s, parent, d);
                return;
            case "direction":
                ApplyDirection(s, parent, d);
                return;
            case "unicode-bidi":
                ApplyUnicodeBidi(s, parent, d);
                return;
            case "writing-mode":
            case "-webkit-writing-mode":
                ApplyWritingMode(s, parent, d);
                return;
            case LangProperty:
                // Lang stores the original-case text unchanged and has no inherit branch, so an
                // "inherit" that reached here is stored as the literal word.
                s.Lang = d.Value;
                return;
            case ControlWidthProperty:
                // ControlWidthProperty is a constant name, not a standard CSS property; it is a
                // length with no inherit fallback.
                SetLength(ref s.ControlWidth, d.Lower, d.Em, null, false);
                return;
            case "flex-direction":
                ApplyFlexDirection(s, d);
                return;
            case "flex-wrap":
                ApplyFlexWrap(s, d);
                return;
            case "flex-grow":
                ApplyFlexGrow(s, d);
                return;
            case "flex-shrink":
                ApplyFlexShrink(s, d);
                return;
            case "flex-basis":
                ApplyFlexBasis(s, d);
                return;
            case "order":
                ApplyOrder(s, d);
                return;
            case "-webkit-box-orient":
            case "-webkit-box-direction":
            case "-webkit-box-pack":
            case "-webkit-box-align":
            case "-webkit-box-flex":
            case "-webkit-box-ordinal-group":
                // One handler serves all six legacy -webkit-box names, and prop tells it which one
                // it is setting.
                ApplyLegacyBox(s, parent, prop, d);
                return;
            case "justify-content":
                // Each alignment field is recomputed from its own current value and the new
                // lowercased keyword; parent's value is not consulted.
                s.JustifyContent = ParseAlign(d.Lower, s.JustifyContent);
                return;
            case "align-items":
                s.AlignItems = ParseAlign(d.Lower, s.AlignItems);
                return;
            case "align-content":
                s.AlignContent = ParseAlign(d.Lower, s.AlignContent);
                return;
            case "justify-items":
                s.JustifyItems = ParseAlign(d.Lower, s.JustifyItems);
                return;
            case "align-self":
                s.AlignSelf = ParseAlign(d.Lower, s.AlignSelf);
                return;
            case "justify-self":
                s.JustifySelf = ParseAlign(d.Lower, s.JustifySelf);
                return;
            case "row-gap":
            case "column-gap":
                ApplyGap(s, prop, d);
                return;
            case "grid-template-columns":
                // "none" clears the track list to null; any other text is parsed with the em basis
                // so em-based track sizes can be resolved.
                s.GridTemplateColumns = d.Lower == "none" ? null : ParseTrackList(d.Lower, d.Em);
                return;
            case "grid-template-rows":
                s.GridTemplateRows = d.Lower == "none" ? null : ParseTrackList(d.Lower, d.Em);
                return;
            case "grid-auto-columns":
                s.GridAutoColumns = ParseAutoTracks(d);
                return;
            case "grid-auto-rows":
                s.GridAutoRows = ParseAutoTracks(d);
                return;
            case "grid-auto-flow":
                ApplyGridAutoFlow(s, d);
                return;
            case "grid-template-areas":
                // Area strings are parsed from the original-case text, so area names keep their
                // case and can be matched against grid line names written in the same case.
                s.GridTemplateAreas = ParseGridAreas(d.Value);
                return;
            case "grid-column-start":
                // Grid placement lines are parsed from lowercased text, so named lines compare in
                // lower case.
                s.GridColumnStart = ParseGridLine(d.Lower);
                return;
            case "grid-column-end":
                s.GridColumnEnd = ParseGridLine(d.Lower);
                return;
            case "grid-row-start":
                s.GridRowStart = ParseGridLine(d.Lower);
                return;
            case "grid-row-end":
                s.GridRowEnd = ParseGridLine(d.Lower);
                return;
            case "column-count":
                ApplyColumnCount(s, d);
                return;
            case "column-width":
                ApplyColumnWidth(s, d);
                return;
            case "column-rule-style":
                // Column rules reuse the border parsers, and each receives the field's current
                // value as one of its arguments.
                s.ColumnRuleStyle = ParseBorderStyle(d.Lower, s.ColumnRuleStyle);
                return;
            case "column-rule-width":
                s.ColumnRuleWidth = BorderWidth(d.Lower, d.Em, s.ColumnRuleWidth);
                return;
            case "column-rule-color":
                // BorderColor receives the original-case text and s, as it does for the four
                // border colors.
                s.ColumnRuleColor = BorderColor(d.Value, s);
                return;
            case "column-span":
                // Only "all" makes a column span; "none" and unknown words clear it. column-fill
                // works the same way with "auto".
                s.ColumnSpanAll = d.Lower == "all";
                return;
            case "column-fill":
                s.ColumnFillAuto = d.Lower == "auto";
                return;
            case "color":
                ApplyColor(s, parent, d);
                return;
            case "opacity":
                ApplyOpacity(s, d);
                return;
            case "background-color":
                ApplyBackgroundColor(s, parent, d);
                return;
            case "background-image":
                // On inherit the parent's image list itself is assigned, not a copy. Otherwise the
                // original-case text is parsed so url() contents keep their case.
                s.BackgroundImages = d.Inherit ? parent.BackgroundImages : ParseBackgroundImage(d.Value, s);
                return;
            case "background-repeat":
                ApplyBackgroundRepeat(s, parent, d);
                return;
            case "background-size":
                ApplyBackgroundSize(s, parent, d);
                return;
            case "background-position":
                ApplyBackgroundPosition(s, parent, d);
                return;
            case "background-position-x":
                ApplyBackgroundPositionX(s, parent, d);
                return;
            case "background-position-y":
                ApplyBackgroundPositionY(s, parent, d);
                return;
            case "background-origin":
                ApplyBackgroundOrigin(s, parent, d);
                return;
            case "background-clip":
                ApplyBackgroundClip(s, parent, d);
                return;
            case "background-attachment":
                ApplyBackgroundAttachment(s, parent, d);
                return;
            case "border-top-width":
                // Border widths are resolved with the em basis and are passed the side's current
                // width.
                s.BorderTopWidth = BorderWidth(d.Lower, d.Em, s.BorderTopWidth);
                return;
            case "border-right-width":
                s.BorderRightWidth = BorderWidth(d.Lower, d.Em, s.BorderRightWidth);
                return;
            case "border-bottom-width":
                s.BorderBottomWidth = BorderWidth(d.Lower, d.Em, s.BorderBottomWidth);
                return;
            case "border-left-width":
                s.BorderLeftWidth = BorderWidth(d.Lower, d.Em, s.BorderLeftWidth);
                return;
            case "border-top-style":
                s.BorderTopStyle = ParseBorderStyle(d.Lower, s.BorderTopStyle);
                // After the style is parsed, SetHidden is told which side changed: top 1, right 2,
                // bottom 4, left 8, each a distinct bit, together with the lowercased value.
                SetHidden(s, 1, d.Lower);
                return;
            case "border-right-style":
                s.BorderRightStyle = ParseBorderStyle(d.Lower, s.BorderRightStyle);
                SetHidden(s, 2, d.Lower);
                return;
            case "border-bottom-style":
                s.BorderBottomStyle = ParseBorderStyle(d.Lower, s.BorderBottomStyle);
                SetHidden(s, 4, d.Lower);
                return;
            case "border-left-style":
                s.BorderLeftStyle = ParseBorderStyle(d.Lower, s.BorderLeftStyle);
                SetHidden(s, 8, d.Lower);
                return;
            case "border-top-color":
                s.BorderTopColor = BorderColor(d.Value, s);
                return;
            case "border-right-color":
                s.BorderRightColor = BorderColor(d.Value, s);
                return;
            case "border-bottom-color":
                s.BorderBottomColor = BorderColor(d.Value, s);
                return;
            case "border-left-color":
                s.BorderLeftColor = BorderColor(d.Value, s);
                return;
            case "border-top-left-radius":
                // Corners are indexed 0 to 3 clockwise from top-left. The whole parent style is
                // passed when inheriting and null otherwise.
                SetRadius(s, 0, d.Lower, d.Em, d.Inherit ? parent : null);
                return;
            case "border-top-right-radius":
                SetRadius(s, 1, d.Lower, d.Em, d.Inherit ? parent : null);
                return;
            case "border-bottom-right-radius":
                SetRadius(s, 2, d.Lower, d.Em, d.Inherit ? parent : null);
                return;
            case "border-bottom-left-radius":
                SetRadius(s, 3, d.Lower, d.Em, d.Inherit ? parent : null);
                return;
            case "border-image-source":
                ApplyBorderImageSource(s, parent, d);
                return;
            case "border-image-slice":
                ApplyBorderImageSlice(s, parent, d);
                return;
            case "border-image-width":
                ApplyBorderImageWidth(s, parent, d);
                return;
            case "border-image-outset":
                ApplyBorderImageOutset(s, parent, d);
                return;
            case "border-image-repeat":
                ApplyBorderImageRepeat(s, parent, d);
                return;
            case "outline-style":
                // Only "auto" and values that CssParser.IsBorderStyle accepts change anything. For
                // example, "bogus" leaves both OutlineStyle and OutlineAuto as they were, whereas
                // the border-*-style branches always call ParseBorderStyle.
                if (d.Lower == "auto")
                {
                    s.OutlineStyle = BorderStyle.Solid;  // auto → solid
                    s.OutlineAuto = true;
                }
                else if (CssParser.IsBorderStyle(d.Lower))
                {
                    s.OutlineStyle = ParseBorderStyle(d.Lower, s.OutlineStyle);
                    // Choosing a real style clears OutlineAuto, so a later "dashed" overrides an
                    // earlier "auto".
                    s.OutlineAuto = false;
                }
                return;
            case "outline-width":
                s.OutlineWidth = BorderWidth(d.Lower, d.Em, s.OutlineWidth);
                return;
            case "outline-color":
                // "invert" is stored as a null OutlineColor; every other value goes through
                // BorderColor.
                s.OutlineColor = d.Lower == "invert" ? null : BorderColor(d.Value, s);
                return;
            case "outline-offset":
                ApplyOutlineOffset(s, d);
                return;
            case "box-shadow":
                ApplyBoxShadow(s, parent, d);
                return;
            case "text-shadow":
                ApplyTextShadow(s, parent, d);
                return;
            case "-webkit-text-fill-color":
                ApplyTextFillColor(s, parent, d);
                return;
            case "-webkit-text-stroke-width":
                ApplyTextStrokeWidth(s, parent, d);
                return;
            case "-webkit-text-stroke-color":
                ApplyTextStrokeColor(s, parent, d);
                return;
            case "paint-order":
                ApplyPaintOrder(s, parent, d);
                return;
            case "transform":
                ApplyTransform(s, parent, d);
                return;
            case "translate":
                ApplyTranslate(s, parent, d);
                return;
            case "rotate":
                ApplyRotate(s, parent, d);
                return;
            case "scale":
                ApplyScale(s, parent, d);
                return;
            case "transform-origin":
                ApplyTransformOrigin(s, parent, d);
                return;
            case "perspective":
                ApplyPerspective(s, parent, d);
                return;
            case "perspective-origin":
                ApplyPerspectiveOrigin(s, parent, d);
                return;
            case "transform-style":   // accepted, no effect
                return;
            case "backface-visibility":   // accepted, no effect
                return;
            case "clip-path":
                ApplyClipPath(s, parent, d);
                return;
            case "clip":
                ApplyClip(s, parent, d);
                return;
            case "filter":
                ApplyFilter(s, parent, d);
                return;
            case "backdrop-filter":
                ApplyBackdropFilter(s, parent, d);
                return;
            case "mask-image":
                ApplyMaskImage(s, parent, d);
                return;
            case "mask-repeat":
                // The mask list properties share MaskList. It takes s's current list, parent's
                // list, d and a per-property parser such as CssBackground.Repeat or CssMask.Box,
                // and the result replaces the list on s.
                s.MaskRepeats = MaskList(s.MaskRepeats, parent.MaskRepeats, d,
                                         CssBackground.Repeat);
                return;
            case "mask-size":
                ApplyMaskSize(s, parent, d);
                return;
            case "mask-position":
                ApplyMaskPosition(s, parent, d);
                return;
            case "mask-position-x":
                ApplyMaskPositionAxis(s, parent, d, true);
                return;
            case "mask-position-y":
                ApplyMaskPositionAxis(s, parent, d, false);
                return;
            case "mask-origin":
                s.MaskOrigins = MaskList(s.MaskOrigins, parent.MaskOrigins, d, CssMask.Box);
                return;
            case "mask-clip":
                s.MaskClips = MaskList(s.MaskClips, parent.MaskClips, d, CssMask.Box);
                return;
            case "mask-mode":
                s.MaskModes = MaskList(s.MaskModes, parent.MaskModes, d, CssMask.Mode);
                return;
            case "mask-composite":
                s.MaskComposites = MaskList(s.MaskComposites, parent.MaskComposites, d,
                                            CssMask.Composite);
                return;
            case "mix-blend-mode":
                ApplyMixBlendMode(s, parent, d);
                return;
            case "background-blend-mode":
                ApplyBackgroundBlendMode(s, parent, d);
                return;
            case "isolation":
                // Isolation is set by "isolate" or by inheriting from an isolated parent; "auto"
                // clears it.
                s.Isolate = d.Lower == "isolate" || (d.Inherit && parent.Isolate);
                return;
            case "box-decoration-break":
                s.BoxDecorationClone = d.Lower == "clone" || (d.Inherit && parent.BoxDecorationClone);
                return;
            case ScaleToFitProperty:
                // Turning scale-to-fit on also makes the box a formatting root. This line only
                // ever sets FormattingRoot to true, so a later declaration that turns ScaleToFit
                // off leaves FormattingRoot set.
                s.ScaleToFit = d.Lower == "shrink" || (d.Inherit && parent.ScaleToFit);
                if (s.ScaleToFit)
                    s.FormattingRoot = true;
                return;
            case "fill":
                ApplyFill(s, parent, d);
                return;
            case "stroke":
                ApplyStroke(s, parent, d);
                return;
            case "stroke-width":
                ApplyStrokeWidth(s, d);
                return;
            case "fill-opacity":
                ApplyFillOpacity(s, d);
                return;
            case "stroke-opacity":
                ApplyStrokeOpacity(s, d);
                return;
            case "fill-rule":
                // Only "evenodd" sets the flag; "nonzero" and any other word clear it. clip-rule
                // below follows the same rule.
                s.SvgEvenOdd = d.Lower == "evenodd";
                return;
            case "clip-rule":
                s.SvgClipEvenOdd = d.Lower == "evenodd";
                return;
            case "stroke-linecap":
                ApplyStrokeLineCap(s, d);
                return;
            case "stroke-linejoin":
                ApplyStrokeLineJoin(s, d);
                return;
            case "stroke-miterlimit":
                ApplyStrokeMiterLimit(s, d);
                return;
            case "stroke-dasharray":
                ApplyStrokeDashArray(s, parent, d);
                return;
            case "stroke-dashoffset":
                ApplyStrokeDashOffset(s, parent, d);
                return;
            case "mask":
                // This branch handles the single-value mask reference; the mask-* longhands above
                // fill the separate CSS mask lists. SvgUrl is given both the original and the
                // lowercased text.
                s.SvgMask = SvgUrl(d.Value, d.Lower);
                return;
            case "mask-type":  // alpha vs default luminance mask
                s.SvgMaskAlpha = d.Lower == "alpha";
                return;
            case "marker":
                // The shorthand writes all three marker fields from one value. When inheriting,
                // all three copy the parent's start marker, not its mid and end markers.
                s.SvgMarkerStart = s.SvgMarkerMid = s.SvgMarkerEnd =
                    d.Inherit ? parent.SvgMarkerStart : SvgUrl(d.Value, d.Lower);
                return;
            case "marker-start":
                s.SvgMarkerStart = d.Inherit ? parent.SvgMarkerStart : SvgUrl(d.Value, d.Lower);
                return;
            case "marker-mid":
                s.SvgMarkerMid = d.Inherit ? parent.SvgMarkerMid : SvgUrl(d.Value, d.Lower);
                return;
            case "marker-end":
                s.SvgMarkerEnd = d.Inherit ? parent.SvgMarkerEnd : SvgUrl(d.Value, d.Lower);
                return;
            case "flood-color":
                ApplyFloodColor(s, d);
                return;
            case "flood-opacity":
                ApplyFloodOpacity(s, d);
                return;
            case "lighting-color":
                ApplyLightingColor(s, d);
                return;
            case "color-interpolation-filters":
                ApplyColorInterpolationFilters(s, parent, d);
                return;
            case "text-anchor":
                ApplyTextAnchor(s, parent, d);
                return;
            case "dominant-baseline":
            case "alignment-baseline":
                ApplySvgBaseline(s, parent, d);
                return;
            case "break-before":
                // The break and pagination handlers receive only s and d, except orphans, widows
                // and page, which also get parent.
                ApplyBreakBefore(s, d);
                return;
            case "break-after":
                ApplyBreakAfter(s, d);
                return;
            case "break-inside":
                ApplyBreakInside(s, d);
                return;
            case "orphans":
                ApplyOrphans(s, parent, d);
                return;
            case "widows":
                ApplyWidows(s, parent, d);
                return;
            case "page":
                ApplyPage(s, parent, d);
                return;
            case "string-set":
                // "none" is tested before the inherit flag, and any other value is kept as raw
                // text for later use.
                s.StringSet = d.Lower == "none" ? null
                            : d.Inherit ? parent.StringSet : d.Value;
                return;
            case "bookmark-level":
                ApplyBookmarkLevel(s, parent, d);
                return;
            case "bookmark-label":
                s.BookmarkLabel = d.Inherit ? parent.BookmarkLabel
                                : d.Lower is "initial" or "unset" ? null : d.Value;
                return;
            case "bookmark-state":
                if (d.Inherit)
                    s.BookmarkClosed = parent.BookmarkClosed;
                else if (d.Lower is "open" or "initial" or "unset" or "closed")
                    s.BookmarkClosed = d.Lower == "closed";
                return;
            case "footnote-display":
                ApplyFootnoteDisplay(s, parent, d);
                return;
            case "footnote-policy":
                ApplyFootnotePolicy(s, parent, d);
                return;
            case "content":
                // "normal" and "none" both clear Content to null; any other text, after the
                // inherit check, is stored raw, including quotes and function calls.
                s.Content = d.Lower is "normal" or "none" ? null
                          : d.Inherit ? parent.Content : d.Value;
                return;
            case "counter-reset":
                // The second argument to ParseCounters is 0 for reset and set and 1 for increment,
                // the CSS defaults for a counter name given without a number.
                s.CounterReset = d.Inherit ? parent.CounterReset : ParseCounters(d.Value, 0);
                return;
            case "counter-set":
                s.CounterSet = d.Inherit ? parent.CounterSet : ParseCounters(d.Value, 0);
                return;
            case "counter-increment":
                s.CounterIncrement = d.Inherit ? parent.CounterIncrement : ParseCounters(d.Value, 1);
                return;
            case "list-style-type":
                ApplyListStyleType(s, parent, d);
                return;
            case "list-style-image":
                ApplyListStyleImage(s, parent, d);
                return;
            case "list-style-position":
                // Only "inside" sets the flag; "outside" and unknown words clear it.
                s.ListStylePositionInside = d.Lower == "inside";
                return;
            default:
                // Unrecognised names, and names in any letter case other than lowercase, end here
                // and leave s unchanged, with no error raised.
                return;
        }
    }
}
