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

    // A red left half and a blue right half, then a parent holding a 20pt box and a
    // backdrop-inverted box 100pt wide from y = 20 to 70.
    [Theory]
    [InlineData("", 50, 0x00FFFFFFu)]
    // The parent's transform moves the box over the blue half, which it inverts to yellow.
    [InlineData("transform:translateX(100pt)", 150, 0xFFFF00FFu)]
    // A translucent parent is a backdrop root: the red before it is not read, so it stays red.
    [InlineData("opacity:0.99", 50, 0xFF0000FFu)]
    public void BackdropFilterInsideAParentReadsWhatIsPaintedBelowIt(string parent, int x, uint expected)
    {
        var html = "<div style='position:absolute;left:0;top:0;width:100pt;height:100pt;background:#f00'></div>"
            + "<div style='position:absolute;left:100pt;top:0;width:100pt;height:100pt;background:#00f'></div>"
            + $"<div style='position:absolute;left:0;top:0;width:100pt;{parent}'><div style='height:20pt;background:#0f0'></div>"
            + "<div style='height:50pt;backdrop-filter:invert(1)'></div></div>";

        var page = DecodePng(HtmlToImage.Convert(html, Paper(), new ImageOptions { Dpi = 72 })[0]);

        Assert.Equal(expected, Pixel(page, x, 40));
    }

    [Fact]
    public void SvgImagesRepeatedAlongABorderShowTheirSlices()
    {
        // Red, green and blue bands top to bottom: the repeated top edge shows the red band, the
        // left edge the green one.
        var svg = "<svg xmlns='http://www.w3.org/2000/svg' width='30' height='30' viewBox='0 0 30 30'><rect width='30' height='10' fill='red'/>"
            + "<rect y='10' width='30' height='10' fill='lime'/><rect y='20' width='30' height='10' fill='blue'/></svg>";
        var uri = "data:image/svg+xml;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(svg));
        var html = $"<div style='height:100pt;box-sizing:border-box;border:20pt solid;border-image:url({uri}) 10 repeat'></div>";

        var page = DecodePng(HtmlToImage.Convert(html, Paper(), new ImageOptions { Dpi = 72 })[0]);

        Assert.Equal((0xFF0000FFu, 0x00FF00FFu), (Pixel(page, 100, 10), Pixel(page, 10, 50)));
    }

    [Fact]
    public void OpacityOnASvgUseElementAppliesOnce()
    {
        var html = "<svg width='100pt' height='100pt' viewBox='0 0 10 10'><defs><rect id='r' width='10' height='10'/></defs>"
            + "<use href='#r' opacity='0.5'/></svg>";

        var page = DecodePng(HtmlToImage.Convert(html, Paper(), new ImageOptions { Dpi = 72 })[0]);

        Assert.InRange(Pixel(page, 50, 50) >> 24, 0x7Eu, 0x81u);
    }
}
