/*
 * Holds TIFF tag numbers as integer constants, one per tag, in ascending order, for matching
 * against the tag field of directory entries.
 */
namespace PdfPecker.Images;

/// <summary>The numbers of the TIFF tags the decoder reads (TIFF 6.0, with the JPEG and tile extensions).</summary>
internal static class TiffTag
{
    public const int ImageWidth = 256;
    public const int ImageLength = 257;
    public const int BitsPerSample = 258;
    public const int Compression = 259;
    public const int PhotometricInterpretation = 262;
    public const int FillOrder = 266;
    /// <summary>
    /// An image is laid out either in strips, located by StripOffsets and StripByteCounts, or in
    /// tiles, located by the four Tile tags below.
    /// </summary>
    public const int StripOffsets = 273;
    public const int SamplesPerPixel = 277;
    public const int RowsPerStrip = 278;
    public const int StripByteCounts = 279;
    public const int PlanarConfiguration = 284;
    public const int T4Options = 292;
    public const int Predictor = 317;
    public const int ColorMap = 320;
    public const int TileWidth = 322;
    public const int TileLength = 323;
    public const int TileOffsets = 324;
    public const int TileByteCounts = 325;
    public const int ExtraSamples = 338;
    public const int SampleFormat = 339;
    public const int JpegTables = 347;
}
