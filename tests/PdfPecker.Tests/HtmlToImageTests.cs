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
    private static (int Width, int Height, byte[] Rgba) DecodePng(byte[] png)
    {
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
        int pos = 8, width = 0, height = 0, channels = 0;
        var idat = new MemoryStream();
        while (pos < png.Length)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos));
            string type = System.Text.Encoding.ASCII.GetString(png, pos + 4, 4);
            if (type == "IHDR")
            {
                (width, height) = (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos + 8)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(pos + 12)));
                Assert.Equal(8, png[pos + 16]);
                channels = png[pos + 17] == 6 ? 4 : 3;
            }
            else if (type == "IDAT")
                idat.Write(png, pos + 8, length);
            pos += 12 + length;
        }
        var raw = new MemoryStream();
        using (var z = new ZLibStream(new MemoryStream(idat.ToArray()), CompressionMode.Decompress))
            z.CopyTo(raw);
        byte[] data = raw.ToArray(), rgba = new byte[width * height * 4];
        int stride = width * channels;
        var prev = new byte[stride];
        for (int y = 0; y < height; y++)
        {
            int filter = data[y * (stride + 1)];
            var row = data.AsSpan(y * (stride + 1) + 1, stride).ToArray();
            for (int i = 0; i < stride; i++)
            {
                int a = i >= channels ? row[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                row[i] += (byte)(filter switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => pa <= pb && pa <= pc ? a : pb <= pc ? b : c, _ => 0 });
            }
            for (int x = 0; x < width; x++)
            {
                row.AsSpan(x * channels, 3).CopyTo(rgba.AsSpan((y * width + x) * 4));
                rgba[(y * width + x) * 4 + 3] = channels == 4 ? row[x * channels + 3] : (byte)255;
            }
            prev = row;
        }
        return (width, height, rgba);
    }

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
