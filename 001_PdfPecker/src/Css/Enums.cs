namespace PdfPecker.Css;

// The keyword values of the CSS properties, one enum per property. The first member of each is
// the property's initial value, so a style field left unset reads as that value.

/// <summary>background-origin / background-clip (and the mask ones).</summary>
internal enum BackgroundBox
{
    BorderBox, PaddingBox, ContentBox, Text,
    Border = BorderBox, Padding = PaddingBox, Content = ContentBox,
}

/// <summary>background-repeat, one axis.</summary>
internal enum BackgroundRepeat { Repeat, NoRepeat, Space, Round }

/// <summary>background-size: explicit lengths (or auto), cover or contain.</summary>
internal enum BackgroundSizeKind { Explicit, Cover, Contain, Size = Explicit }

/// <summary>border-image-repeat, one axis.</summary>
internal enum BorderImageRepeat { Stretch, Repeat, Round, Space }

/// <summary>border-style, outline-style and column-rule-style.</summary>
internal enum BorderStyle { None, Hidden, Dotted, Dashed, Solid, Double, Groove, Ridge, Inset, Outset }

/// <summary>justify-content / align-items / align-self and their kin.</summary>
internal enum BoxAlign { Normal, Auto, Start, End, Center, Stretch, Baseline, SpaceBetween, SpaceAround, SpaceEvenly }

/// <summary>container-type.</summary>
internal enum ContainerType { Normal, Size, InlineSize }

/// <summary>The system descriptor of an @counter-style rule.</summary>
internal enum CounterSystem { Symbolic, Cyclic, Fixed, Numeric, Alphabetic, Additive, Chinese, Korean, Hebrew, Ethiopic }

/// <summary>text-decoration-style.</summary>
internal enum DecorationStyle { Solid, Double, Dotted, Dashed, Wavy }

/// <summary>display. inline-table is Table with ComputedStyle.InlineTable set.</summary>
internal enum Display
{
    Inline, Block, InlineBlock, ListItem, Flex, InlineFlex, Grid, InlineGrid,
    Table, TableRowGroup, TableHeaderGroup, TableFooterGroup, TableRow, TableCell,
    TableColumnGroup, TableColumn, TableCaption, None,
}

/// <summary>flex-direction.</summary>
internal enum FlexDirection { Row, RowReverse, Column, ColumnReverse }

/// <summary>flex-wrap.</summary>
internal enum FlexWrap { NoWrap, Wrap, WrapReverse, Nowrap = NoWrap }

/// <summary>float (footnote is kept apart in ComputedStyle.Footnote).</summary>
internal enum FloatSide { None, Left, Right }

/// <summary>font-synthesis: one bit per part that may be synthesized.</summary>
[Flags]
internal enum FontSynthesis : byte
{
    None = 0,
    Weight = 1,
    Style = 2,
    SmallCaps = 4,
    Position = 8,
    All = Weight | Style | SmallCaps | Position,
}

/// <summary>footnote-display.</summary>
internal enum FootnoteDisplay { Block, Inline, Compact }

/// <summary>footnote-policy.</summary>
internal enum FootnotePolicy { Auto, Line, Block }

/// <summary>The unit of a <see cref="Length"/>: points, pixels, percent, auto or calc().</summary>
internal enum LengthUnit { Pt, Px, Percent, Auto, Calc }

/// <summary>line-break.</summary>
internal enum LineBreak { Auto, Loose, Normal, Strict, Anywhere }

/// <summary>line-height: normal, a factor of the font size, or an absolute length.</summary>
internal enum LineHeightKind { Normal, Factor, Absolute }

/// <summary>list-style-type: the built-in markers; Other is any other counter style.</summary>
internal enum ListStyleType
{
    Disc, Circle, Square, DisclosureOpen, DisclosureClosed, None,
    Decimal, DecimalLeadingZero, LowerAlpha, UpperAlpha, LowerRoman, UpperRoman, Other,
}

/// <summary>mask-composite.</summary>
internal enum MaskComposite { Add, Subtract, Intersect, Exclude }

/// <summary>mask-mode.</summary>
internal enum MaskMode { MatchSource, Alpha, Luminance }

/// <summary>object-fit.</summary>
internal enum ObjectFit { Fill, Contain, Cover, None, ScaleDown }

/// <summary>overflow, one axis.</summary>
internal enum Overflow { Visible, Hidden, Clip }

/// <summary>overflow-wrap.</summary>
internal enum OverflowWrap { Normal, BreakWord, Anywhere }

/// <summary>position.</summary>
internal enum Position { Static, Relative, Absolute, Fixed }

/// <summary>The reference box of a basic shape (clip-path, shape-outside).</summary>
internal enum ShapeBox { MarginBox, BorderBox, PaddingBox, ContentBox }

/// <summary>The sizing keywords of width; None is a plain length or auto.</summary>
internal enum SizeKeyword { None, MinContent, MaxContent, FitContent }

/// <summary>text-decoration-skip-ink.</summary>
internal enum SkipInk { Auto, None, All }

/// <summary>text-align.</summary>
internal enum TextAlign { Start, End, Left, Right, Center, Justify }

/// <summary>text-decoration-line: one bit per line.</summary>
[Flags]
internal enum TextDecoration
{
    None = 0,
    Underline = 1,
    Overline = 2,
    LineThrough = 4,
}

/// <summary>text-justify.</summary>
internal enum TextJustify { Auto, None, InterWord, InterCharacter }

/// <summary>text-spacing-trim.</summary>
internal enum TextSpacingTrim { Normal, SpaceAll, SpaceFirst, TrimStart }

/// <summary>text-transform.</summary>
internal enum TextTransform { None, Capitalize, Uppercase, Lowercase }

/// <summary>text-wrap-style.</summary>
internal enum TextWrapStyle { Auto, Balance, Pretty }

/// <summary>The kind of a grid track size.</summary>
internal enum TrackSizeKind { Auto, Fixed, Percent, Fr, MinContent, MaxContent }

/// <summary>The kind of a parsed transform function.</summary>
internal enum TransformKind { Translate, Scale, Rotate, Skew, Matrix, Perspective, Rotate3d, Scale3d, Matrix3d }

/// <summary>text-underline-position.</summary>
internal enum UnderlinePosition { Auto, FromFont, Under }

/// <summary>unicode-bidi.</summary>
internal enum UnicodeBidi { Normal, Embed, Isolate, BidiOverride, IsolateOverride, Plaintext }

/// <summary>vertical-align; Length reads ComputedStyle.VerticalAlignLength.</summary>
internal enum VerticalAlign { Baseline, Sub, Super, TextTop, TextBottom, Middle, Top, Bottom, Length }

/// <summary>white-space, with pre-line that does not wrap as a value of its own.</summary>
internal enum WhiteSpace { Normal, Pre, NoWrap, PreWrap, BreakSpaces, PreLine, PreLineNoWrap, Nowrap = NoWrap }

/// <summary>word-break.</summary>
internal enum WordBreak { Normal, BreakAll, KeepAll }

/// <summary>writing-mode.</summary>
internal enum WritingMode { HorizontalTb, VerticalRl, VerticalLr, SidewaysRl, SidewaysLr }

/// <summary>The operator of an attribute selector.</summary>
internal enum AttrOp { Exists, Equals, Includes, DashMatch, Prefix, Suffix, Substring }

/// <summary>The combinator between two compounds of a selector.</summary>
internal enum Combinator { None, Descendant, Child, Adjacent, Sibling }

/// <summary>The pseudo-element a selector ends in.</summary>
internal enum PseudoElement { None, Before, After, Marker, FirstLine, FirstLetter, Placeholder, FootnoteCall, FootnoteMarker }

/// <summary>The kind of a pseudo-class condition.</summary>
internal enum PseudoKind
{
    Root, Empty, FirstChild, LastChild, OnlyChild, FirstOfType, LastOfType, OnlyOfType,
    NthChild, NthLastChild, NthOfType, NthLastOfType,
    Not, Is, Where, Has, HasAnchor, Lang, Dir,
    Link, Checked, Default, Disabled, Enabled, Optional, Required, ReadOnly, ReadWrite,
    PlaceholderShown, Always, Never,
}
