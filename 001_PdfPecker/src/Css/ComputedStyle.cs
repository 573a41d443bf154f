using System;
using PdfPecker.Fonts;
using PdfPecker.Svg;

namespace PdfPecker.Css;

/// <summary>
/// The cascaded, currently-effective style of an element.
/// </summary>
internal sealed class ComputedStyle
{
    public uint Color = 0xFF000000;

    public bool Bold, Italic;

    public FontFamily FontFamily = FontFamily.Times;
    public int FontWeight = 400;
    public float FontStretch = 100f;
    public FontSynthesis Synthesis = FontSynthesis.All;

    // The font-variation-settings string, kept as written.
    public string FontVariationSettings;

    // font-optical-sizing: none — no optical size is passed on to the font
    // resolver.
    public bool FontOpticalSizingNone;

    // A font-size the sheet gave absolutely — an explicit length or one of the
    // xx-small…xxx-large keywords.
    public bool FontSizeAbsolute;

    /// <summary>
    /// 12pt is 16px. ParentFontSize starts at the same value, so a root resolves em against 12pt.
    /// </summary>
    public float FontSize = 12f;

    // The parent's font-size, against which em and % sizes resolve.
    public float ParentFontSize = 12f;

    // The parent's baseline shift, carried into BaselineShift so shifts stack
    // across nesting levels.
    public float ParentBaselineShift;
    public ComputedStyle ParentStyle;

    /// <summary>The font-size keyword index this size was anchored to.</summary>
    public byte FontSizeKeyword = 4;

    public Length MarginTop = Length.Zero, MarginRight = Length.Zero, MarginBottom = Length.Zero, MarginLeft = Length.Zero;
    public Length PaddingTop = Length.Zero, PaddingRight = Length.Zero, PaddingBottom = Length.Zero, PaddingLeft = Length.Zero;
    /// <summary>
    /// Border and outline widths are in points, and 1.5pt is 2px. These widths stay non-zero while
    /// the style is none, so read used widths through BorderTop and its siblings.
    /// </summary>
    public float BorderTopWidth = 1.5f;
    public float BorderRightWidth = 1.5f;
    public float BorderBottomWidth = 1.5f;
    public float BorderLeftWidth = 1.5f;
    public float OutlineWidth = 1.5f;
    public LineHeightKind LineHeightKind;
    public float LineHeightValue;
    public TextAlign TextAlign = TextAlign.Start;
    public bool Rtl;
    public WritingMode WritingMode;

    /// <summary>text-align-last: null until the sheet sets one.</summary>
    public TextAlign? TextAlignLast;
    public TextJustify TextJustify;
    public TextSpacingTrim TextSpacingTrim;

    /// <summary>text-align: match-parent's block keyword, kept unresolved.</summary>
    public TextAlign? BlockAlign;
    public int TabSize = 8;
    public bool NoHyphens;

    /// <summary>hyphens: auto.</summary>
    public bool HyphensAuto;

    /// <summary>The quote strings of the quotes property.</summary>
    public string[] Quotes;

    /// <summary>hyphenate-character: the string an automatic hyphen renders as.</summary>
    public string HyphenateCharacter;

    /// <summary>block-ellipsis: the string an overflowing block's last line
    /// carries.</summary>
    public string BlockEllipsis;

    /// <summary>hyphenate-limit-chars total / before / after: how short a word
    /// the hyphenator declines.</summary>
    public HyphenateLimits HyphenateLimitChars;

    /// <summary>The element's lang attribute — what picks its pattern dictionary;
    /// inherited, a descendant's own replaces it.</summary>
    public string Lang;

    /// <summary>The document's pattern dictionaries by subtag, shared down a
    /// <see cref="CreateChild"/> copy.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, HyphenationPatterns> Hyphenation;

    /// <summary>Leading indent of a block's first line, in points.</summary>
    public float TextIndent;

    /// <summary>font-variant small caps: 0 none; 2 also turns capitals into
    /// small capitals.</summary>
    public byte SmallCaps;

    public float LetterSpacing;
    public WhiteSpace WhiteSpace;
    public TextWrapStyle TextWrap;
    public OverflowWrap OverflowWrap;
    public WordBreak WordBreak;
    public LineBreak LineBreak;
    public ListStyleType ListStyleType;

    /// <summary>list-style-type: the @counter-style name; null = one of the
    /// built-ins in ListStyleType.</summary>
    public string ListStyleString;

    /// <summary>list-style-type: the resolved @counter-style body when
    /// ListStyleString names one, or null when no such style is in scope.</summary>
    public CounterStyle ListCounterStyle;

    /// <summary>list-style-image: url() path; null = list-style-type only.</summary>
    public string ListStyleImage;

    /// <summary>list-style-image: a gradient drawn as the marker.</summary>
    public CssGradient ListStyleGradient;

    /// <summary>list-style-position: inside — off by default, so the marker
    /// hangs left of the content edge.</summary>
    public bool ListStylePositionInside;

    public TextTransform TextTransform;
    public TextDecoration TextDecoration;
    /// <summary>Inherited colours — null is currentcolor.</summary>
    public uint? DecorationColor;

    public DecorationStyle DecorationStyle;

    /// <summary>Inherited; null is auto.</summary>
    public Length? DecorationThickness;

    /// <summary>Inherited; null is auto.</summary>
    public Length? UnderlineOffset;

    /// <summary>text-decoration-skip-ink.</summary>
    public SkipInk SkipInk;

    /// <summary>text-underline-position — which metric the underline sits on.</summary>
    public UnderlinePosition UnderlinePosition;

    public VerticalAlign VerticalAlign;
    public Length VerticalAlignLength = Length.Zero;

    /// <summary>Turn ligatures and kerning off in the resolved Font.</summary>
    public bool NoLigatures, NoKerning;

    /// <summary>font-size-adjust — inherited.</summary>
    public FontSizeAdjust SizeAdjust;

    /// <summary>font-variant-east-asian / -position / -numeric / font-feature-settings
    /// — kept as written (null = none of that kind); FontFeatures.Key folds them
    /// into the font's feature key.</summary>
    public string FontVariantEastAsian, FontVariantPosition, FontVariantNumeric, FontFeatureSettings;

    public float WordSpacing;
    public Display Display;

    /// <summary>display: inline-table — Display holds Table, this marks it
    /// inline-level.</summary>
    public bool InlineTable;

    /// <summary>display:contents — the element generates no box of its
    /// own, so its children parent to the closest enclosing box.</summary>
    public bool Contents;

    public UnicodeBidi UnicodeBidi;

    // Backgrounds (the canvas, for a page root).
    public uint BackgroundColor;
    public BackgroundImage[] BackgroundImages;
    public (BackgroundRepeat X, BackgroundRepeat Y)[] BackgroundRepeats;
    public BackgroundOffset[] BackgroundPositionsX, BackgroundPositionsY;
    public BackgroundSize[] BackgroundSizes;
    public BackgroundBox[] BackgroundOrigins;
    public BackgroundBox[] BackgroundClips;
    public bool[] BackgroundFixed;
    public bool CanvasBackground;

    public bool Visible = true;
    public int Orphans = 2;
    public int Widows = 2;

    /// <summary>SVG fill colour; black by default.</summary>
    public uint? SvgFill = 0xFF000000;

    /// <summary>SVG fill url() reference.</summary>
    public string SvgFillUrl;

    /// <summary>SVG stroke: null = none (the default paintless shape).</summary>
    public uint? SvgStroke;

    /// <summary>SVG stroke url() reference.</summary>
    public string SvgStrokeUrl;
    public float SvgStrokeWidth = 1f;
    public float SvgFillOpacity = 1f;
    public float SvgStrokeOpacity = 1f;
    public float SvgMiterLimit = 4f;

    public uint SvgFloodColor = 0xFF000000;
    public float SvgFloodOpacity = 1f;
    public uint SvgLightingColor = 0xFFFFFFFF;

    public bool SvgEvenOdd;

    /// <summary>clip-rule: evenodd, kept apart from fill-rule.</summary>
    public bool SvgClipEvenOdd;

    public SvgLineCap SvgLineCap;
    public SvgLineJoin SvgLineJoin;
    public SvgDashArray SvgDashArray;
    public float SvgDashOffset;

    /// <summary>stroke-dashoffset as a fraction of the used pattern's length —
    /// percentages resolve against the shape's own object space at draw.</summary>
    public bool SvgDashOffsetPercent;
    /// <summary>text-anchor: 0 start, 1 middle, 2 end.</summary>
    public byte SvgTextAnchor;

    /// <summary>dominant-baseline keyword index.</summary>
    public byte SvgBaseline;

    /// <summary>marker-start/-mid/-end: null none, else the url() reference of
    /// the marker this shape stamps along its path.</summary>
    public string SvgMarkerStart, SvgMarkerMid, SvgMarkerEnd;

    /// <summary>color-interpolation-filters: sRGB.</summary>
    public bool SvgFilterSrgb;

    /// <summary>Custom properties in scope.</summary>
    public CssVarScope CustomProperties;

    public Length Width = Length.Auto, Height = Length.Auto;

    /// <summary>width: stretch/fit-content/max-content/min-content — the
    /// keyword, with Width left Auto.</summary>
    public SizeKeyword WidthKeyword;
    public Length MinWidth = Length.Auto, MaxWidth = Length.Auto;
    /// <summary>
    /// Min-height starts at zero while min-width starts at auto. CreateChild keeps this same split.
    /// </summary>
    public Length MinHeight = Length.Zero, MaxHeight = Length.Auto;
    // Replaced-element inline size.
    public Length ControlWidth = Length.Auto;

    /// <summary>box-sizing: border-box — the inline extent is the border box's,
    /// so the measure subtracts this block's own padding + border back off.</summary>
    public bool BorderBox;

    /// <summary>flex-grow, flex-shrink and flex-basis.</summary>
    public float FlexGrow;
    public float FlexShrink = 1f;
    public Length FlexBasis = Length.Auto;

    /// <summary>align-self/justify-self — the individual overrides of the parent
    /// box's align-items/justify-items, Auto = that default.</summary>
    public BoxAlign AlignSelf = BoxAlign.Auto;
    public BoxAlign JustifySelf = BoxAlign.Auto;
    public Position Position;
    public Length Top = Length.Auto, Right = Length.Auto, Bottom = Length.Auto, Left = Length.Auto;
    public bool Floated;
    public FloatSide Float;

    /// <summary>clear:left/right, plus the inline-axis aliases (flipped for an
    /// rtl block at the fold site).</summary>
    public bool ClearLeft, ClearRight;
    public int? ZIndex;

    /// <summary>An element that establishes its own formatting context.</summary>
    public bool FormattingRoot;

    /// <summary>Per-axis overflow; ClipsX/ClipsY tell whether each axis clips.</summary>
    public Overflow OverflowX, OverflowY;
    /// <summary>
    /// An axis left visible clips when the other axis is hidden, since visible cannot be paired
    /// with a scrolling-style value. The reverse pairing, clip with visible, does not force
    /// clipping.
    /// </summary>
    public bool ClipsX =>
        OverflowX is Overflow.Clip or Overflow.Hidden ||
        (OverflowX == Overflow.Visible && OverflowY == Overflow.Hidden);
    public bool ClipsY =>
        OverflowY is Overflow.Clip or Overflow.Hidden ||
        (OverflowY == Overflow.Visible && OverflowX == Overflow.Hidden);
    public TransformFn[] Transform;
    public TransformFn[] Translate, Rotate, Scale;

    /// <summary>transform-origin, 50% 50% by default.</summary>
    public Length TransformOriginX = new(50, LengthUnit.Percent), TransformOriginY = new(50, LengthUnit.Percent);

    /// <summary>perspective and perspective-origin.</summary>
    public float? Perspective;
    public Length PerspectiveOriginX = new(50, LengthUnit.Percent), PerspectiveOriginY = new(50, LengthUnit.Percent);
    public float Opacity = 1f;
    public float InlineFade = 1f;
    public float ShapeImageThreshold;

    public bool ImageOrientationNone;
    public string Content;
    public string StringSet;

    /// <summary>bookmark-level — an integer, or null = none.</summary>
    public int? BookmarkLevel;

    /// <summary>bookmark-label content (null = none).</summary>
    public string BookmarkLabel;

    /// <summary>bookmark-state: closed — the heading subtree folds under its
    /// entry by default, expandable in an interactive reader.</summary>
    public bool BookmarkClosed;

    /// <summary>page: the named page this element's box lands on, or
    /// null = auto.</summary>
    public string PageName;
    public CounterOp[] CounterReset, CounterSet, CounterIncrement;
    public FlexDirection FlexDirection;
    public FlexWrap FlexWrap;
    public int Order;
    public BoxAlign JustifyContent;
    public BoxAlign AlignItems;
    public BoxAlign AlignContent;
    public BoxAlign JustifyItems;

    /// <summary>row-gap/column-gap — null = normal.</summary>
    public Length? RowGap, ColumnGap;
    public TrackList GridTemplateColumns, GridTemplateRows;
    public Track[] GridAutoColumns, GridAutoRows;
    public bool GridAutoFlowColumn, GridAutoFlowDense;

    /// <summary>grid-{column,row}-start/end: each item's own position (Auto =
    /// leave it to the auto-placement walk); grid-area shorthand sets all four.</summary>
    public GridLine GridColumnStart, GridColumnEnd, GridRowStart, GridRowEnd;
    public GridAreas GridTemplateAreas;
    public int ColumnCount;
    public Length ColumnWidth = Length.Auto;
    public BorderStyle ColumnRuleStyle;
    public float ColumnRuleWidth = 1.5f;
    public uint? ColumnRuleColor;
    public bool ColumnSpanAll;
    public bool ColumnFillAuto;

    /// <summary>line-clamp; 0 = none.</summary>
    public int LineClamp;

    /// <summary>-webkit-box-pack / -webkit-box-align / -webkit-box-ordinal-group.</summary>
    public BoxAlign BoxPack = BoxAlign.Start;
    public BoxAlign BoxAlignItems = BoxAlign.Stretch;
    public int BoxOrdinalGroup = 1;

    /// <summary>text-overflow: the string shown where content overflows;
    /// null = clip.</summary>
    public string TextOverflow;
    /// <summary>
    /// A text-overflow string, including an ellipsis, switches this on; null means plain clipping.
    /// </summary>
    public bool TextOverflowEllipsis => TextOverflow is not null;

    /// <summary>aspect-ratio: width/height, 0 = none; AspectRatioAuto marks
    /// the auto form.</summary>
    public float AspectRatio;
    public bool AspectRatioAuto;

    /// <summary>container-type and container-name (empty = unnamed).</summary>
    public ContainerType ContainerType;
    public string[] ContainerNames;
    public ObjectFit ObjectFit;
    public BackgroundOffset ObjectPositionX = BackgroundOffset.Center, ObjectPositionY = BackgroundOffset.Center;
    public BackgroundImage BorderImageSource;
    public BorderImageValue[] BorderImageSlice, BorderImageWidths, BorderImageOutsets;
    public bool BorderImageFill;
    public BorderImageRepeat BorderImageRepeatX, BorderImageRepeatY;
    public BoxShadow[] BoxShadows;

    /// <summary>The element's own text-shadow layers (inherited, own colour per
    /// layer, empty = none).</summary>
    public BoxShadow[] TextShadows;

    /// <summary>text-stroke width, in points.</summary>
    public float TextStrokeWidth;

    /// <summary>-webkit-text-fill-color / -stroke-color: null = the element's
    /// own color, same as their CSS initial.</summary>
    public uint? TextFillColor, TextStrokeColor;

    public bool PaintStrokeFirst;
    public float BorderSpacingH, BorderSpacingV;
    public string FontFamilyName; // the declared CSS font-family name, for resolution
    public FontResolver Fonts;                            // registered custom families, or null
    public MissingFontReport MissingFonts;                // once-per-document report sink
    public string SvgClipPath;
    public string SvgMask;
    public string SvgFilter;
    public bool SvgMaskAlpha;

    /// <summary>clip-path as a basic shape.</summary>
    public ClipShape ClipShape;

    /// <summary>clip: rect() operands.</summary>
    public Length[] ClipRect;

    /// <summary>mix-blend-mode; null = normal.</summary>
    public string BlendMode;

    /// <summary>background-blend-mode, one entry per background layer.</summary>
    public string[] BackgroundBlendModes;

    /// <summary>isolation: isolate.</summary>
    public bool Isolate;

    /// <summary>box-decoration-break: clone.</summary>
    public bool BoxDecorationClone;

    public bool ScaleToFit;

    /// <summary>filter: the filter function chain.</summary>
    public FilterFunction[] Filters;

    /// <summary>backdrop-filter: the same chain applied to what the element
    /// paints on.</summary>
    public FilterFunction[] BackdropFilters;

    /// <summary>mask-image: one entry per mask layer.</summary>
    public BackgroundImage[] MaskImages;

    /// <summary>mask-repeat/-position/-size/-origin/-clip/-mode/-composite — one
    /// entry per layer.</summary>
    public (BackgroundRepeat X, BackgroundRepeat Y)[] MaskRepeats;
    public BackgroundOffset[] MaskPositionsX, MaskPositionsY;
    public BackgroundSize[] MaskSizes;
    public BackgroundBox[] MaskOrigins;
    public BackgroundBox[] MaskClips;
    public MaskMode[] MaskModes;
    public MaskComposite[] MaskComposites;
    public BorderStyle BorderTopStyle, BorderRightStyle, BorderBottomStyle, BorderLeftStyle;

    /// <summary>Border sides suppressed to hidden, one bit per side.</summary>
    public byte BorderHiddenSides;
    public uint? BorderTopColor, BorderRightColor, BorderBottomColor, BorderLeftColor;
    public Length[] BorderRadii;
    public BorderStyle OutlineStyle;
    public uint? OutlineColor;
    public bool OutlineAuto;
    public float OutlineOffset;
    public bool CaptionBottom;
    public bool EmptyCellsHide;
    public bool PageBreakBefore, PageBreakAfter, AvoidBreakInside,
        AvoidBreakBefore, AvoidBreakAfter;
    public bool ColumnBreakBefore, ColumnBreakAfter;
    public bool AvoidColumnBreakBefore, AvoidColumnBreakAfter, AvoidColumnBreakInside;
    public bool LegacyBox;
    public bool BoxVertical, BoxReverse;
    public float BoxFlex;
    public bool TableLayoutFixed, BorderCollapse;

    /// <summary>shape-outside; null = none.</summary>
    public ShapeOutside ShapeOutside;

    /// <summary>shape-margin.</summary>
    public Length ShapeMargin = Length.Zero;
    public float InitialLetterSize;
    public int InitialLetterSink;

    public bool InitialLetterSunk;

    /// <summary>float: footnote.</summary>
    public bool Footnote;
    public FootnotePolicy FootnotePolicy;
    public FootnoteDisplay FootnoteDisplay;
    public static TextAlign Resolve(TextAlign align, bool rtl)
    {
        // Only start and end depend on direction; left, right, center and justify pass through.
        // Start in an rtl block becomes Right.
        return align switch
        {
            TextAlign.Start => rtl ? TextAlign.Right : TextAlign.Left,
            TextAlign.End => rtl ? TextAlign.Left : TextAlign.Right,
            _ => align,
        };
    }

    /// <summary>absolute and fixed — out of flow.</summary>
    public bool OutOfFlow => Position is Position.Absolute or Position.Fixed;

    /// <summary>clip: rect() applies only to out-of-flow boxes.</summary>
    public bool Clipped => ClipRect is not null && OutOfFlow;

    /// <summary>Any position other than static.</summary>
    public bool Positioned => Position != Position.Static;

    /// <summary>Whether the element paints in its own layer.</summary>
    public bool Layered => Position != Position.Static || Transform != null || Perspective != null || Opacity < 1f || HasEffects;

    /// <summary>The properties that give even a static box its own paint layer:
    /// clip-path, mask, mix-blend-mode, isolation, filter and backdrop-filter.</summary>
    public bool HasEffects => ClipShape != null || SvgClipPath != null || BlendMode != null || Isolate || Filters != null || MaskImages != null || BackdropFilters != null;

    /// <summary>writing-mode's turn as a right angle: 0 for horizontal-tb,
    /// -90 for sideways-lr, 90 for the other vertical modes.</summary>
    public int WritingModeTurn => WritingMode switch
    {
        WritingMode.HorizontalTb => 0,
        WritingMode.SidewaysLr => -90,
        _ => 90,
    };

    /// <summary>
    /// Builds the starting style for a child element. MemberwiseClone copies every field, so
    /// inherited values carry over as they are. Reference fields such as Quotes, TextShadows,
    /// Hyphension tables and CustomProperties are shared with the parent, not copied, so they must
    /// be replaced rather than changed in place. The private font cache is copied too. A child that
    /// changes any font-related field must call InvalidateFont, or it keeps drawing with the
    /// parent's face.
    /// </summary>
    public ComputedStyle CreateChild()
    {
        ComputedStyle child = (ComputedStyle)MemberwiseClone();
        child.ParentFontSize = FontSize;
        // This is read from the parent before Display is reset below. It is the parent's own shift
        // only if the parent is inline, which lets sub/super stack through nested inline spans but
        // not through blocks.
        child.ParentBaselineShift = ChildBaselineShift;
        // TextEdgeShift reads the parent's font through this link. A style made with Clone keeps
        // the original's parent instead.
        child.ParentStyle = this;

        // Background is non-inherited; default each element to NOT painting its own box.
        child.Display = Display.Inline;
        // InlineTable is only meaningful alongside Display.Table, so it is cleared together with
        // Display.
        child.InlineTable = false;
        child.Contents = false;
        child.BackgroundColor = 0;
        child.BackgroundImages = null;
        child.CanvasBackground = false;
        child.BackgroundRepeats = null;
        child.BackgroundPositionsX = null;
        child.BackgroundPositionsY = null;
        child.BackgroundSizes = null;
        child.BackgroundOrigins = null;
        child.BackgroundClips = null;
        child.BackgroundFixed = null;
        child.SvgClipPath = null;
        child.SvgMask = child.SvgFilter = null;
        child.SvgMaskAlpha = false;
        child.SvgFloodColor = 0xFF000000;
        child.SvgFloodOpacity = 1f;
        child.SvgLightingColor = 0xFFFFFFFF;
        child.ClipShape = null;
        child.ClipRect = null;
        child.BlendMode = null;
        child.BackgroundBlendModes = null;
        child.Isolate = false;
        child.BoxDecorationClone = false;
        child.ScaleToFit = false;
        child.Filters = null;
        child.BackdropFilters = null;
        child.MaskImages = null;
        child.MaskRepeats = null;
        child.MaskPositionsX = null;
        child.MaskPositionsY = null;
        child.MaskSizes = null;
        child.MaskOrigins = null;
        child.MaskClips = null;
        child.MaskModes = null;
        child.MaskComposites = null;

        // Border, margin, padding, positioning, transform, flex, grid are likewise
        // non-inherited — a block's own rules set them via their per-declaration
        // properties; without a reset every descendant inherits the root's value.
        child.MarginTop = child.MarginRight = child.MarginBottom = child.MarginLeft = Length.Zero;
        child.PaddingTop = child.PaddingRight = child.PaddingBottom = child.PaddingLeft = Length.Zero;
        // A reset border keeps the medium width with style none. BorderTop and the other
        // used-width properties still read 0 until a style is set.
        child.BorderTopWidth = child.BorderRightWidth = child.BorderBottomWidth = child.BorderLeftWidth = 1.5f;
        child.BorderTopStyle = child.BorderRightStyle = child.BorderBottomStyle = child.BorderLeftStyle = BorderStyle.None;
        child.BorderHiddenSides = 0;
        child.BorderTopColor = child.BorderRightColor = child.BorderBottomColor = child.BorderLeftColor = null;
        child.BorderRadii = null;
        child.BorderImageSource = null;
        child.BorderImageSlice = child.BorderImageWidths = child.BorderImageOutsets = null;
        child.BorderImageFill = false;
        child.BorderImageRepeatX = child.BorderImageRepeatY = BorderImageRepeat.Stretch;
        child.OutlineStyle = BorderStyle.None;
        child.OutlineAuto = false;
        child.OutlineWidth = 1.5f;
        child.OutlineOffset = 0f;
        child.OutlineColor = null;
        child.ObjectFit = ObjectFit.Fill;
        child.ObjectPositionX = child.ObjectPositionY = BackgroundOffset.Center;
        child.TextOverflow = null;
        child.AspectRatio = 0f;
        child.AspectRatioAuto = false;
        child.ContainerType = ContainerType.Normal;
        child.ContainerNames = null;
        child.Width = child.Height = child.ControlWidth = Length.Auto;
        child.WidthKeyword = SizeKeyword.None;
        child.MinWidth = Length.Auto;
        child.MinHeight = Length.Zero;
        child.MaxWidth = child.MaxHeight = Length.Auto;
        child.BorderBox = false;
        child.VerticalAlign = VerticalAlign.Baseline;
        child.BoxShadows = null;
        child.PageBreakBefore = child.PageBreakAfter = child.AvoidBreakInside =
            child.AvoidBreakBefore = child.AvoidBreakAfter = false;
        child.ColumnBreakBefore = child.ColumnBreakAfter = false;
        child.AvoidColumnBreakBefore = child.AvoidColumnBreakAfter = child.AvoidColumnBreakInside = false;
        child.Floated = false;
        child.Float = FloatSide.None;
        child.ShapeOutside = null;
        child.ShapeMargin = Length.Zero;
        child.ShapeImageThreshold = 0f;
        child.InitialLetterSize = 0f;
        child.InitialLetterSink = 0;
        child.InitialLetterSunk = false;
        child.Footnote = false;
        child.FootnoteDisplay = FootnoteDisplay.Block;
        child.FootnotePolicy = FootnotePolicy.Auto;
        child.ClearLeft = child.ClearRight = false;
        child.Opacity = 1f;
        child.Position = Position.Static;
        child.Top = child.Right = child.Bottom = child.Left = Length.Auto;
        child.ZIndex = null;
        child.FormattingRoot = false;
        child.OverflowX = child.OverflowY = Overflow.Visible;
        child.Transform = child.Translate = child.Rotate = child.Scale = null;
        child.TransformOriginX = child.TransformOriginY = new Length(50, LengthUnit.Percent);
        child.Perspective = null;
        child.PerspectiveOriginX = child.PerspectiveOriginY = new Length(50, LengthUnit.Percent);
        child.Content = null;
        child.CounterReset = child.CounterSet = child.CounterIncrement = null;
        child.FlexDirection = FlexDirection.Row;
        child.UnicodeBidi = UnicodeBidi.Normal;
        child.FlexWrap = FlexWrap.NoWrap;
        child.FlexGrow = 0f;
        child.FlexShrink = 1f;
        child.FlexBasis = Length.Auto;
        child.Order = 0;
        child.JustifyContent = child.AlignItems = child.AlignContent = child.JustifyItems = BoxAlign.Normal;
        child.AlignSelf = child.JustifySelf = BoxAlign.Auto;
        child.RowGap = child.ColumnGap = null;
        child.GridTemplateColumns = child.GridTemplateRows = null;
        child.GridAutoColumns = child.GridAutoRows = null;
        child.GridColumnStart = child.GridColumnEnd = child.GridRowStart = child.GridRowEnd = default;
        child.GridAutoFlowColumn = child.GridAutoFlowDense = false;
        child.GridTemplateAreas = null;
        child.ColumnCount = 0;
        child.ColumnWidth = Length.Auto;
        child.ColumnRuleStyle = BorderStyle.None;
        child.ColumnRuleWidth = 1.5f;
        child.ColumnRuleColor = null;
        child.ColumnSpanAll = false;
        child.ColumnFillAuto = false;
        child.LineClamp = 0;
        child.LegacyBox = false;
        child.BoxVertical = false;
        child.BoxFlex = 0f;
        child.BoxPack = BoxAlign.Start;
        child.BoxAlignItems = BoxAlign.Stretch;
        child.BoxOrdinalGroup = 1;
        child.StringSet = null;
        child.BookmarkLevel = null;
        child.BookmarkLabel = null;
        child.BookmarkClosed = false;
        child.TableLayoutFixed = false;
        return child;
    }

    /// <summary>
    /// This is a full shallow copy with no resets and the same ParentStyle, for making a variant of
    /// this same element. The cached font is copied as well.
    /// </summary>
    public ComputedStyle Clone() => (ComputedStyle)MemberwiseClone();

    // Resolved lazily once and cached; InvalidateFont drops it.
    private PdfPecker.Fonts.TextFont _font;
    public TextFont Font
    {
        // Only the base face is cached. Features, kerning and ligature switches are applied again
        // on every read, in this order.
        get
        {
            TextFont result = BaseFont;

            // Feature settings first, then the ligature and kerning switches.
            if (FontVariantNumeric != null
                || FontFeatureSettings != null
                || FontVariantEastAsian != null
                || FontVariantPosition != null
                || SmallCaps != 0)
            {
                string key = FontFeatures.Key(FontVariantNumeric, FontFeatureSettings,
                                              FontVariantEastAsian, FontVariantPosition,
                                              SmallCaps);
                // A null key means the written values gave no features to apply, so the base face
                // is used unchanged.
                if (key != null)
                    result = result.WithFeatures(key);
            }

            if (NoKerning)
                result = result.WithoutKerning();
            // Any non-zero letter-spacing also turns ligatures off, so spaced letters are not
            // fused into one glyph.
            if (NoLigatures || LetterSpacing != 0)
                result = result.WithoutLigatures();
            return result;
        }
    }

    /// <summary>
    /// This resolves once and caches the face. The optical size is passed in pixels, or as 0 when
    /// font-optical-sizing is none. Only the weight and style synthesis bits go to the resolver;
    /// small-caps synthesis is decided separately by SynthesizesSmallCaps. Without a resolver the
    /// Standard-14 face is used.
    /// </summary>
    private TextFont BaseFont => _font ?? (_font = Fonts is not null
        ? Fonts.Resolve(FontFamilyName, FontFamily, FontWeight, Italic,
                        new FontVariation(FontStretch,
                            FontOpticalSizingNone ? 0 : FontSize / PointsPerPixel,
                            FontVariationSettings,
                            Synthesis & (FontSynthesis.Weight | FontSynthesis.Style)))
        : StandardFor());

    // Whether the resolved face carries real small capitals for the requested
    // small-caps mode.
    public bool HasRealSmallCaps => SmallCaps != 0 && BaseFont.Supports("smcp")
        && (SmallCaps != 2 || BaseFont.Supports("c2sc"));

    // Small caps requested, allowed to be synthesized, and not provided by the face.
    public bool SynthesizesSmallCaps
        => SmallCaps != 0 && (Synthesis & FontSynthesis.SmallCaps) != 0 && !HasRealSmallCaps;

    /// <summary>The Standard-14 font for this element's family and style.</summary>
    public StandardFont StandardFont => StandardFont.Get(FontFamily, Bold, Italic);

    private StandardFont StandardFor()
    {
        // This reports the declared family to the missing-font sink when only a Standard-14 face
        // can stand in for it.
        MissingFonts?.CheckStandardOnly(FontFamilyName);
        return StandardFont.Get(FontFamily, Bold, Italic);
    }

    /// <summary>Drops the cached resolution so the next Font read re-resolves.</summary>
    public void InvalidateFont() => _font = null;

    /// <summary>The size this element's text actually shapes and draws at — the
    /// specified size scaled by font-size-adjust; FontSize itself stays the
    /// specified value.</summary>
    public float TextSize => SizeAdjust.IsNone ? FontSize : SizeAdjust.Apply(FontSize, Font);

    /// <summary>Returns the current Font and drops the cached resolution, so the
    /// next Font read resolves a fresh instance.</summary>
    public TextFont UnitFont()
    {
        // This reads the face and then clears the cache, so the next Font read builds a separate
        // instance instead of returning this one.
        TextFont font = Font;
        _font = null;
        return font;
    }

    /// <summary>
    /// Layout units per point: 64 units per pixel divided by 0.75 points per pixel. A 12pt size is
    /// 1024 units.
    /// </summary>
    private const float LayoutUnitsPerPoint = 85.333336f;
    private const float PointsPerPixel = 0.75f;

    // Line heights are kept on the layout grid (64ths of a pixel), so a value
    // already on the grid gains no rounding ulp.
    private const float MaxLineHeight = 10_000_000;
    private const float HalfLeadingSlack = 0.001f;

    public float LineHeight
    {
        get
        {
            float lineHeight = LineHeightKind switch
            {
                LineHeightKind.Factor => FactorLineHeight(LineHeightValue, FontSize),
                LineHeightKind.Absolute => MathF.Round(LineHeightValue * LayoutUnitsPerPoint,
                    MidpointRounding.AwayFromZero) / LayoutUnitsPerPoint,
                _ => Font.NormalLineHeight(TextSize),
            };
            // a strut past the ceiling would stall layout: clamp it
            return Math.Min(MaxLineHeight, lineHeight);
        }
    }

    // line-height: N — a multiply on the 64ths layout grid, floored.
    private static float FactorLineHeight(float factor, float fontSize)
    {
        // The factor is multiplied out in double and then narrowed once to float. This keeps a
        // factor such as 1.15 from picking up a second float rounding before the grid math.
        float percent = (float)(factor * 100d);
        // Worked through for a 12pt font at factor 1.5: 12 × 85.333 rounds to 1024 units (16px).
        // 1024 / 64 × 150 / 100 × 64 is 1536 units, which floors to 1536. That is 24px, or 18pt.
        // The floor runs on the 64ths grid, so a result is never rounded up past the grid step
        // below it.
        return MathF.Floor(MathF.Round(fontSize * LayoutUnitsPerPoint, MidpointRounding.AwayFromZero)
            / 64f * percent / 100 * 64f)
            / 64f * PointsPerPixel;
    }

    // This element's inherited baseline offset plus its own vertical-align
    // and text-edge alignment.
    public float BaselineShift => ParentBaselineShift + OwnBaselineShift + TextEdgeShift;

    /// <summary>The baseline shift this element's own box contributes to the
    /// enclosing line: its own offset only, without the text-edge components.</summary>
    public float AtomicBaselineShift => ParentBaselineShift + OwnBaselineShift;

    // vertical-align: <length>, sub and super.
    private float OwnBaselineShift
    {
        get
        {
            if (VerticalAlign == VerticalAlign.Length)
            {
                // A percentage resolves against the line height.
                return -VerticalAlignLength.Resolve(LineHeight, 0);
            }

            if (VerticalAlign is not (VerticalAlign.Sub or VerticalAlign.Super))
                return 0;

            float parentFontSize = ParentFontSize / PointsPerPixel;
            // The parent size is taken in pixels. Super raises by px/3 + 1 (negative is upward, as
            // in the length branch), and sub lowers by px/5 + 1. The result is truncated toward
            // zero on the 64ths grid, then returned in points. For a 12pt (16px) parent, super
            // gives -6.333px, which is -405.33 units and truncates to -405, about -4.746pt. Sub
            // gives 4.2px, which is 268.8 units and truncates to 268, about 3.14pt.
            return MathF.Truncate(
                (VerticalAlign == VerticalAlign.Super
                    ? -(parentFontSize / 3 + 1)
                    : parentFontSize / 5 + 1) * 64) / 64 * PointsPerPixel;
        }
    }

    private float TextEdgeShift
    {
        get
        {
            // The `is` pattern binds tighter than &&, so all three keywords are tested together
            // and only for display: inline.
            bool textEdge = Display == Display.Inline
                && VerticalAlign is VerticalAlign.Middle or VerticalAlign.TextTop or VerticalAlign.TextBottom;
            // A root style has no parent font to align against, so it gets no text-edge shift.
            if (!textEdge || ParentStyle is not { } parent)
                return 0;

            // Middle aligns against the parent's x-height midpoint; TextTop and
            // TextBottom against the parent font's ascent and descent.
            Strut(out float strutAscent, out float strutDescent);
            TextFont font = parent.Font;
            float fontSize = parent.TextSize;
            if (VerticalAlign == VerticalAlign.Middle)
            {
                float xHeight = font.Metric(FontMetric.XHeight);
                // A font reporting no x-height (zero or less) falls back to half the font size.
                // The metric is scaled by the size, so it is read as a fraction of the em.
                float xHeightLength = xHeight > 0 ? xHeight * fontSize : fontSize / 2;
                return (strutAscent - strutDescent - xHeightLength) / 2;
            }

            font.LineMetrics(fontSize, out float ascent, out float descent);
            // TextTop lines this strut's ascent up with the parent's ascent; TextBottom does the
            // same with the descents. The parent's size here is its adjusted TextSize, not
            // FontSize.
            return VerticalAlign == VerticalAlign.TextTop
                ? strutAscent - ascent
                : descent - strutDescent;
        }
    }

    /// <summary>The element's strut: the font's ascent and descent with the
    /// half-leading of the line height added.</summary>
    public void Strut(out float ascent, out float descent)
    {
        Font.LineMetrics(TextSize, out float metricAscent, out float metricDescent);

        // CSS2.1 §10.8.1 half-leading, floored to whole pixels.
        float lineHeight = LineHeight;
        // The half-leading is worked in pixels and floored to a whole pixel before going back to
        // points. With line height 18pt and ascent + descent 13.8pt, the gap is 4.2pt. Half of
        // that is 2.1pt, which is 2.8px; it floors to 2px, which is 1.5pt. When line height is
        // below the content height the value goes negative, and the floor pushes it further down.
        // The slack lifts a quotient that float error left just under a whole pixel, so it does
        // not lose that pixel.
        float halfLeading = MathF.Floor(
            (lineHeight - (metricAscent + metricDescent)) / 2 / PointsPerPixel
                + HalfLeadingSlack)
            * PointsPerPixel;
        ascent = metricAscent + halfLeading;
        // Descent takes the remainder rather than metricDescent + halfLeading. This keeps ascent +
        // descent exactly equal to LineHeight even though the floored half-leading was applied
        // only once.
        descent = lineHeight - ascent;
    }

    /// <summary>The shift passed down to children: an inline box's own baseline
    /// shift, 0 for any other display.</summary>
    public float ChildBaselineShift => Display == Display.Inline ? BaselineShift : 0;

    /// <summary>Used border widths: a none side reads as absent rather than
    /// merely zero-width.</summary>
    public float BorderTop => BorderTopStyle != BorderStyle.None ? BorderTopWidth : 0;
    public float BorderRight => BorderRightStyle != BorderStyle.None ? BorderRightWidth : 0;
    public float BorderBottom => BorderBottomStyle != BorderStyle.None ? BorderBottomWidth : 0;
    public float BorderLeft => BorderLeftStyle != BorderStyle.None ? BorderLeftWidth : 0;

    /// <summary>Whether any side has a border style other than none.</summary>
    public bool HasBorder => BorderTopStyle != BorderStyle.None || BorderRightStyle != BorderStyle.None
        || BorderBottomStyle != BorderStyle.None || BorderLeftStyle != BorderStyle.None;

    // Block-level boxes (display:block or any list-item) get trimmed at page
    // breaks; inline-level ones keep whole-or-nothing page placement.
    public bool IsBlockLevel => Display is not (Display.Inline or Display.InlineBlock or Display.InlineFlex
        or Display.InlineGrid) && !IsInlineTable;

    // An inline-level block container, laid out like a block inside but flowing
    // as a single unit in its container's line.
    public bool IsAtomicInline => Display is (Display.InlineBlock or Display.InlineFlex or Display.InlineGrid) || IsInlineTable;

    /// <summary>`inline-table` — a table display marked inline.</summary>
    public bool IsInlineTable => InlineTable && Display == Display.Table;

    public bool IsFlex => Display is (Display.Flex or Display.InlineFlex);
    public bool IsGrid => Display is (Display.Grid or Display.InlineGrid);

    // More than one column by count, or a column width.
    public bool IsMultiColumn => ColumnCount > 1 || ColumnWidth is { IsAuto: false };

    // Row or row-reverse flex direction.
    public bool IsRow => FlexDirection is FlexDirection.Row or FlexDirection.RowReverse;
}
