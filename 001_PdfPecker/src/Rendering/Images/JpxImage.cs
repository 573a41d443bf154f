namespace PdfPecker.Rendering.Images;

/// <summary>The colour family of a decoded JPEG 2000 image, from its number of colour channels.</summary>
internal enum JpxColor
{
    Unknown,
    Gray,
    Rgb,
    Cmyk,
}

/// <summary>A decoded JPEG 2000 image: interleaved 8-bit samples and the optional alpha plane.</summary>
internal sealed record JpxImage(int Width, int Height, int Components, byte[] Data, byte[]? Alpha, JpxColor Color);
