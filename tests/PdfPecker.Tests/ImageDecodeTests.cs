using System.Buffers.Binary;
using System.IO.Compression;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

// Data/layout-*: 8x8 images, the top four rows red and the bottom four blue, made with ImageMagick's convert from
// `-size 8x4 xc:'#ff0000' -size 8x4 xc:'#0000ff' -append` with the options each variant's name tells;
// layout-rb.svg draws the same in a 40x40 view box. Each is drawn 80x80 pt at
// (20, 20) on a 120x120 pt page, so at 72 dpi the red half covers pixel rows 20-59 and the blue 60-99.
public class ImageDecodeTests
{
    private static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "Data");

    private const string Box = "display:block;width:80pt;height:80pt";

    private static byte[] Pdf(string body, bool allowFiles = true) => HtmlToPdf.Convert(
        $"<html><body style='margin:0;font-family:Helvetica;font-size:10pt'>{body}</body></html>",
        new PdfOptions { PageSize = new PageSize(120, 120), Margins = new PageMargins(20), BaseDirectory = DataDir, AllowFileAccess = allowFiles });

    private static string DataUri(string file)
    {
        var mime = Path.GetExtension(file) switch
        {
            ".jpg" => "image/jpeg", ".tif" => "image/tiff", ".svg" => "image/svg+xml", var e => "image/" + e[1..],
        };
        return $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(Path.Combine(DataDir, file)))}";
    }

    [Theory]
    [InlineData("layout-rb.png", true, "FF0000", "0000FF", 8)]
    [InlineData("layout-rb.jpg", true, "FF0000", "0000FF", 8)]
    [InlineData("layout-rb.gif", true, "FF0000", "0000FF", 8)]
    [InlineData("layout-rb.png", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-rb.jpg", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-rb.gif", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-rb.bmp", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-rb.tif", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-rb-lossless.webp", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-rb-lossy.webp", false, "FF0000", "0000FF", 24)]
    // Variants that take their own branches of the decoders.
    [InlineData("layout-png-interlaced.png", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-png-16bit.png", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-png-gray.png", false, "363636", "121212", 8)]
    [InlineData("layout-png-alpha.png", false, "FF7F7F", "7F7FFF", 8)]
    [InlineData("layout-jpg-progressive.jpg", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-jpg-gray.jpg", false, "363636", "121212", 8)]
    // Adobe CMYK is stored inverted; a CMYK to RGB conversion gives a duller red and blue.
    [InlineData("layout-jpg-cmyk.jpg", false, "FF0000", "0000FF", 110)]
    [InlineData("layout-gif-interlaced.gif", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-gif-transparent.gif", false, "FFFFFF", "0000FF", 8)]
    [InlineData("layout-bmp-palette.bmp", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-bmp-rle.bmp", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-bmp-32bit.bmp", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-tif-lzw.tif", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-tif-deflate.tif", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-tif-jpeg.tif", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-tif-palette.tif", false, "FF0000", "0000FF", 8)]
    [InlineData("layout-webp-alpha-lossless.webp", false, "FF7F7F", "7F7FFF", 8)]
    [InlineData("layout-webp-alpha-lossy.webp", false, "FF7F7F", "7F7FFF", 24)]
    public void ImagesAreDecodedAndDrawnWhereTheyStand(string file, bool asFile, string top, string bottom, int tolerance)
    {
        var pdf = Pdf($"<img src='{(asFile ? file : DataUri(file))}' style='{Box}'>");

        var image = Assert.Single(PdfImages.Extract(pdf), i => !i.IsMask);
        Assert.Equal((8, 8), (image.Width, image.Height));
        var placed = Assert.Single(image.Placements);
        Assert.Equal((1, 20.0, 20.0, 80.0, 80.0), (placed.PageNumber, Math.Round(placed.X), Math.Round(placed.Y), Math.Round(placed.Width), Math.Round(placed.Height)));
        AssertDrawn(pdf, top, bottom, tolerance);
    }

    [Theory]
    [InlineData("inline")]
    [InlineData("file")]
    [InlineData("base64")]
    [InlineData("percent")]
    public void SvgIsDrawnAsPaths(string source)
    {
        var svg = File.ReadAllText(Path.Combine(DataDir, "layout-rb.svg")).Trim();
        var pdf = Pdf(source switch
        {
            "inline" => svg.Replace("<svg ", $"<svg style='{Box}' "),
            "file" => $"<img src='layout-rb.svg' style='{Box}'>",
            "base64" => $"<img src='{DataUri("layout-rb.svg")}' style='{Box}'>",
            _ => $"<img src='data:image/svg+xml,{Uri.EscapeDataString(svg)}' style='{Box}'>",
        });

        Assert.Empty(PdfImages.Extract(pdf));
        AssertDrawn(pdf, "FF0000", "0000FF", 8);
    }

    [Theory]
    [InlineData("data:image/png;base64,iVBORw0KGgoAAAAN", true)]
    [InlineData("layout-missing.png", true)]
    [InlineData("layout-rb.png", false)]
    public void AnImageThatCannotBeReadLeavesItsAltText(string src, bool allowFiles)
    {
        var pdf = Pdf($"<img src='{src}' alt='Stand in'>", allowFiles);

        Assert.Empty(PdfImages.Extract(pdf));
        Assert.Equal("Stand in", PdfTextExtractor.Extract(pdf)[0].Text.Trim());
    }

    // The red half, the blue half and the margin around them, read back from the page rendered at 72 dpi.
    private static void AssertDrawn(byte[] pdf, string top, string bottom, int tolerance)
    {
        var (width, height, rgb) = DecodePng(PdfToImage.ConvertPage(pdf, 0, new ImageOptions { Dpi = 72 }));
        Assert.Equal((120, 120), (width, height));
        foreach (var (x, y, hex, tol) in new[] { (60, 30, top, tolerance), (60, 90, bottom, tolerance), (10, 10, "FFFFFF", 0), (110, 110, "FFFFFF", 0) })
        {
            var expected = Convert.FromHexString(hex);
            var at = (y * width + x) * 3;
            for (var c = 0; c < 3; c++)
                Assert.True(Math.Abs(rgb[at + c] - expected[c]) <= tol,
                    $"pixel ({x}, {y}) is {Convert.ToHexString(rgb, at, 3)}, expected {hex}");
        }
    }

    // An 8-bit RGB or RGBA PNG as RGB rows (alpha is dropped: the page is rendered opaque).
    private static (int Width, int Height, byte[] Rgb) DecodePng(byte[] png) => TestPng.Decode(png, 3);
}
