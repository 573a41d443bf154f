namespace PdfPecker.Rendering;

/// <summary>
/// The pixels <see cref="TiffEncoder"/> writes; the default, zero, keeps the colour.
/// </summary>
internal enum TiffColorMode
{
    Grayscale = 1,
    BlackAndWhite = 2,
}
