namespace PdfPecker.Fonts;

/// <summary>
/// A design metric of a font, read through <see cref="TextFont.Metric"/> as a fraction of the em.
/// </summary>
internal enum FontMetric
{
    XHeight,
    CapHeight,
    ZeroWidth,
    IdeographWidth,
    UnderlinePosition,
    EmDescent,
}
