using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class ImageToPdfTests
{
    // A PDF page of the given size in points filled with one colour, rendered at 72 dpi, so one
    // pixel per point.
    private static byte[] ColouredPage(int width, int height, string colour) => HtmlToPdf.Convert(
        $"<div style='height:{height}pt;background:{colour}'></div>",
        new PdfOptions { PageSize = new PageSize(width, height), Margins = new PageMargins(0) });

    // The images are made with the library's own encoders: 30x20 PNG, 40x40 JPEG, 20x40 TIFF.
    private static byte[] Png() => PdfToImage.ConvertPage(ColouredPage(30, 20, "#f00"), 0, new ImageOptions { Dpi = 72 });
    private static byte[] Jpeg() => PdfToImage.ConvertPage(ColouredPage(40, 40, "#0f0"), 0, new ImageOptions { Dpi = 72, Format = PdfImageFormat.Jpeg });
    private static byte[] Tiff() => PdfToImage.ConvertToTiff(ColouredPage(20, 40, "#00f"), new ImageOptions { Dpi = 72 });

    private static (double, double)[] PageSizes(byte[] pdf)
        => PdfDocumentProperties.Read(pdf).Pages.Select(p => (Math.Round(p.Width, 2), Math.Round(p.Height, 2))).ToArray();

    [Fact]
    public void ConvertMakesOnePagePerImageSizedToIt()
    {
        var pdf = ImageToPdf.Convert(new[] { Png(), Jpeg(), Tiff() });

        // At the default 96 dpi a pixel is 0.75pt.
        Assert.Equal(new[] { (22.5, 15.0), (30.0, 30.0), (15.0, 30.0) }, PageSizes(pdf));
        var images = PdfImages.Extract(pdf);
        Assert.Equal(new[] { (1, 30, 20), (2, 40, 40), (3, 20, 40) },
            images.Select(i => (i.Placements[0].PageNumber, i.Width, i.Height)));
        // The JPEG is embedded as it is.
        Assert.Equal(PdfImageFormat.Jpeg, images[1].Format);
    }

    [Fact]
    public void ConvertFilesCentresImagesOnThePaperAndScalesLargeOnesDown()
    {
        var dir = Directory.CreateTempSubdirectory("pecker-images-");
        try
        {
            string png = Path.Combine(dir.FullName, "a.png"), tiff = Path.Combine(dir.FullName, "b.tif");
            File.WriteAllBytes(png, Png());
            File.WriteAllBytes(tiff, Tiff());
            string pdfPath = Path.Combine(dir.FullName, "out.pdf");

            // At 12 dpi the images would be 180x120pt and 120x240pt: each is scaled down to fit the
            // 180x100pt inside the margins, keeping its shape, and centred there.
            ImageToPdf.ConvertFiles(new[] { png, tiff }, pdfPath,
                new PdfOptions { PageSize = new PageSize(200, 120), Margins = new PageMargins(10) },
                new ImageToPdfOptions { FitPageToImage = false, Dpi = 12 });

            var pdf = File.ReadAllBytes(pdfPath);
            Assert.Equal(new[] { (200.0, 120.0), (200.0, 120.0) }, PageSizes(pdf));
            var placements = PdfImages.Extract(pdf).Select(i => i.Placements[0])
                .Select(p => (p.PageNumber, Math.Round(p.X), Math.Round(p.Y), Math.Round(p.Width), Math.Round(p.Height)));
            Assert.Equal(new[] { (1, 25.0, 10.0, 150.0, 100.0), (2, 75.0, 10.0, 50.0, 100.0) }, placements);
        }
        finally
        {
            dir.Delete(true);
        }
    }

    [Fact]
    public void UnreadableOrMissingImagesAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => ImageToPdf.Convert(new[] { Png(), "not an image"u8.ToArray() }));
        Assert.Throws<ArgumentException>(() => ImageToPdf.Convert(Array.Empty<byte[]>()));
        Assert.Throws<ArgumentException>(() => ImageToPdf.Convert(new[] { Png() }, null, new ImageToPdfOptions { Dpi = 0 }));
    }

    [Fact]
    public void PngInflatingPastItsSizeIsRefusedAsUnreadable()
    {
        // A 1x1 RGBA PNG whose image data inflates to 4096 bytes instead of 5.
        var idat = new MemoryStream();
        using (var zlib = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(new byte[4096]);
        static byte[] Chunk(string type, byte[] data)
        {
            // Length, type, data and a CRC, which is left zero.
            var chunk = new byte[12 + data.Length];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            return chunk;
        }
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10,
            .. Chunk("IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0]), .. Chunk("IDAT", idat.ToArray()), .. Chunk("IEND", [])];

        Assert.Throws<InvalidDataException>(() => ImageToPdf.Convert(new[] { png }));
    }
}
