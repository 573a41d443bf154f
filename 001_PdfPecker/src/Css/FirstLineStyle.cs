namespace PdfPecker.Css;

/// <summary>The values a <c>::first-line</c> rule supplies (CSS2.1 §5.12.1): the style of the
/// element (<see cref="Block"/>) and the same style with the rule applied (<see cref="Line"/>).
///
/// The mapping to apply is a comparison rather than a declaration set to maintain: a descendant's
/// value that equals the block's is taken as inherited from the element and replaced by
/// <see cref="Line"/>'s; any other value is the descendant's own and is left alone.</summary>
internal sealed class FirstLineStyle
{
    public readonly ComputedStyle Block;
    public readonly ComputedStyle Line;

    /// <summary>
    /// Keyed by reference, so two equal-valued styles get separate clones and each style instance
    /// maps once.
    /// </summary>
    private readonly Dictionary<ComputedStyle, ComputedStyle> _mapped =
        new(ReferenceEqualityComparer.Instance);

    public FirstLineStyle(ComputedStyle block, ComputedStyle line)
    { Block = block; Line = line; }

    /// <summary>The clone of <paramref name="s"/> with the rule applied, cached per style.
    ///
    /// A descendant's own value that happens to equal the block's cannot be told apart from an
    /// inherited one, so it is replaced by the rule's value as well.</summary>
    public ComputedStyle Map(ComputedStyle s)
    {
        // Descendants often share one style instance, so the cache keeps repeated lines from
        // cloning again.
        if (_mapped.TryGetValue(s, out var cached)) return cached;
        var b = Block; var l = Line;
        var c = s.Clone();
        if (s.Color == b.Color) c.Color = l.Color;
        if (s.FontFamily == b.FontFamily && s.FontFamilyName == b.FontFamilyName)
        { c.FontFamily = l.FontFamily; c.FontFamilyName = l.FontFamilyName; }
        // font-weight numeric and the bold flag move together.
        if (s.FontWeight == b.FontWeight && s.Bold == b.Bold)
        { c.FontWeight = l.FontWeight; c.Bold = l.Bold; }
        if (s.Italic == b.Italic) c.Italic = l.Italic;
        if (s.FontSize == b.FontSize) c.FontSize = l.FontSize;
        if (s.SmallCaps == b.SmallCaps) c.SmallCaps = l.SmallCaps;
        if (s.LetterSpacing == b.LetterSpacing) c.LetterSpacing = l.LetterSpacing;
        if (s.WordSpacing == b.WordSpacing) c.WordSpacing = l.WordSpacing;
        if (s.TextTransform == b.TextTransform) c.TextTransform = l.TextTransform;
        // Compared with ==, so shadows match only when the same list instance, or equal value, is
        // shared with the block.
        if (s.TextShadows == b.TextShadows) c.TextShadows = l.TextShadows;
        if (s.TextFillColor == b.TextFillColor) c.TextFillColor = l.TextFillColor;
        // stroke width and color move together.
        if (s.TextStrokeWidth == b.TextStrokeWidth && s.TextStrokeColor == b.TextStrokeColor)
        { c.TextStrokeWidth = l.TextStrokeWidth; c.TextStrokeColor = l.TextStrokeColor; }
        if (s.LineHeightKind == b.LineHeightKind && s.LineHeightValue == b.LineHeightValue)
        { c.LineHeightKind = l.LineHeightKind; c.LineHeightValue = l.LineHeightValue; }
        // Thickness is copied with the group but takes no part in the comparison.
        if (s.TextDecoration == b.TextDecoration && s.DecorationColor == b.DecorationColor
            && s.DecorationStyle == b.DecorationStyle)
        {
            c.TextDecoration = l.TextDecoration; c.DecorationColor = l.DecorationColor;
            c.DecorationStyle = l.DecorationStyle; c.DecorationThickness = l.DecorationThickness;
        }
        // The clone's cached font was built from the old family, weight and size, and must be
        // rebuilt.
        c.InvalidateFont();
        _mapped[s] = c;
        return c;
    }
}
