namespace PdfPecker.Pdf;

/// <summary>The geometry of a gradient: along a line, between two circles, or around a centre.</summary>
internal enum GradientKind
{
    Linear,
    Radial,
    Conic,
}

/// <summary>What a gradient paints past its first and last stop (SVG <c>spreadMethod</c>).</summary>
internal enum GradientSpread
{
    /// <summary>The end colours continue.</summary>
    Pad,
    /// <summary>The stops repeat, mirrored every other period.</summary>
    Reflect,
    /// <summary>The stops repeat.</summary>
    Repeat,
}

/// <summary>Which colours of a gradient's stops a shading is written with.</summary>
internal enum GradientChannel
{
    /// <summary>The stop colours flattened onto the backdrop.</summary>
    Flattened,
    /// <summary>The stops' own opaque colours, for painting under a soft mask that carries the alpha.</summary>
    Straight,
    /// <summary>Each stop's alpha as gray, for the soft mask itself.</summary>
    Alpha,
}
