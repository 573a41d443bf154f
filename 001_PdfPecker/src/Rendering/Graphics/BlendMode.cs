namespace PdfPecker.Rendering.Graphics;

/// <summary>
/// The PDF blend modes. The separable modes come first; Hue and the modes after it are the
/// non-separable ones.
/// </summary>
internal enum BlendMode
{
    Normal,
    Multiply,
    Screen,
    Overlay,
    Darken,
    Lighten,
    ColorDodge,
    ColorBurn,
    HardLight,
    SoftLight,
    Difference,
    Exclusion,
    Hue,
    Saturation,
    Color,
    Luminosity,
}
