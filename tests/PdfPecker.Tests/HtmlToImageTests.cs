using System.Buffers.Binary;
using System.IO.Compression;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class HtmlToImageTests
{
    // Two 200x100pt pages without margins: the top half of page 1 is red, the top half of page 2 blue.
    private const string TwoPages =
        "<div style='height:50pt;background:#f00'></div><div style='break-before:page;height:50pt;background:#00f'></div>";

    private static PdfOptions Paper() => new() { PageSize = new PageSize(200, 100), Margins = new PageMargins(0) };

    // An 8-bit RGB or RGBA PNG as its size and RGBA pixels, row by row.
    private static (int Width, int Height, byte[] Rgba) DecodePng(byte[] png) => TestPng.Decode(png, 4);

    private static uint Pixel((int Width, int Height, byte[] Rgba) image, int x, int y)
        => BinaryPrimitives.ReadUInt32BigEndian(image.Rgba.AsSpan((y * image.Width + x) * 4));

    [Fact]
    public void ConvertRendersEachPageToAPng()
    {
        var pages = HtmlToImage.Convert(TwoPages, Paper(), new ImageOptions { Dpi = 72 });

        Assert.Equal(2, pages.Length);
        var first = DecodePng(pages[0]);
        var second = DecodePng(pages[1]);
        Assert.Equal((200, 100, 200, 100), (first.Width, first.Height, second.Width, second.Height));
        Assert.Equal((0xFF0000FFu, 0xFFFFFFFFu), (Pixel(first, 100, 20), Pixel(first, 100, 80)));
        Assert.Equal((0x0000FFFFu, 0xFFFFFFFFu), (Pixel(second, 100, 20), Pixel(second, 100, 80)));
    }

    [Fact]
    public void ImageOptionsSetSizeBackgroundAndFormat()
    {
        var transparent = DecodePng(HtmlToImage.Convert(TwoPages, Paper(), new ImageOptions { Width = 100, Transparent = true })[0]);
        var green = DecodePng(HtmlToImage.Convert(TwoPages, Paper(), new ImageOptions { Height = 25, BackgroundColor = 0xFF00FF00 })[0]);
        var jpeg = HtmlToImage.Convert(TwoPages, Paper(), new ImageOptions { Format = PdfImageFormat.Jpeg })[0];

        Assert.Equal((100, 50, 0u), (transparent.Width, transparent.Height, Pixel(transparent, 50, 40) & 0xFF));
        Assert.Equal((50, 25, 0x00FF00FFu), (green.Width, green.Height, Pixel(green, 25, 20)));
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg[..2]);
    }

    [Fact]
    public void SecurityOfThePdfOptionsIsDropped()
    {
        var options = Paper();
        options.Security = new PdfSecurity { UserPassword = "secret" };

        var page = DecodePng(HtmlToImage.Convert(TwoPages, options, new ImageOptions { Dpi = 72 })[0]);

        Assert.Equal(0xFF0000FFu, Pixel(page, 100, 20));
        // The caller's options keep their security; the image needs no password.
        Assert.NotNull(options.Security);
    }
}
