namespace PdfPecker.Rendering;

/// <summary>How <see cref="TiffEncoder"/> compresses the strips of a page.</summary>
internal enum TiffCompression
{
    None,
    Lzw,
    Deflate,
    PackBits,
    CcittGroup4,
}
