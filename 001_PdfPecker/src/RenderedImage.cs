namespace PdfPecker;

/// <summary>A rendered page: its pixels, its resolution, and the encodings of the chosen format.</summary>
public sealed class RenderedImage
{
    /// <summary>The quality JPEG images are encoded at.</summary>
    private const int JpegQuality = 90;

    /// <summary>The colour transparent pixels are flattened onto where a format has no alpha: white.</summary>
    private const uint Matte = 0xFFFFFF;

    /// <summary>The luminance below which a pixel is black in a black-and-white TIFF page.</summary>
    private const int BlackThreshold = 128;

    private readonly ImageOptions _options;

    internal RenderedImage(int width, int height, uint[] premultiplied, ImageOptions options, double dpiX, double dpiY)
    {
        Width = width;
        Height = height;
        Premultiplied = premultiplied;
        _options = options;
        DpiX = dpiX;
        DpiY = dpiY;
    }

    /// <summary>The width in pixels.</summary>
    public int Width { get; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; }

    /// <summary>The horizontal resolution in pixels per inch.</summary>
    public double DpiX { get; }

    /// <summary>The vertical resolution in pixels per inch.</summary>
    public double DpiY { get; }

    /// <summary>The pixels, row by row, premultiplied, red in the low byte and alpha in the high byte.</summary>
    internal uint[] Premultiplied { get; }

    /// <summary>Encodes the image as PNG.</summary>
    public byte[] ToPng() => Rendering.PngEncoder.Encode(Premultiplied, Width, Height);

    /// <summary>Encodes the image in the <see cref="ImageOptions.Format"/> it was rendered for.</summary>
    public byte[] Encode() => _options.Format switch
    {
        PdfImageFormat.Jpeg => Rendering.JpegEncoder.Encode(Premultiplied, Width, Height, JpegQuality, Matte),
        _ => ToPng(),
    };

    /// <summary>The image as one page of a TIFF file: RGB, Deflate-compressed.</summary>
    internal Rendering.TiffEncoder.Page EncodeTiffPage() =>
        Rendering.TiffEncoder.EncodePage(Premultiplied, Width, Height, DpiX, DpiY,
            Rendering.TiffCompression.Deflate, default, Matte, BlackThreshold);

    /// <summary>The file extension of a format, with its dot: <c>.png</c> or <c>.jpg</c>.</summary>
    public static string GetFileExtension(PdfImageFormat format) => format == PdfImageFormat.Jpeg ? ".jpg" : ".png";
}
