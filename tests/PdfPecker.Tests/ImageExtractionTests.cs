/*
 * Reads images back out of PDFs with PdfImages, from two prepared files and from one made by
 * HtmlToPdf. Each test checks format, pixel size, EXIF and every placement on the page.
 */
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

// Data/foreign-gs.pdf: Ghostscript, page 1 (300x200 pt) draws a 48x36 Flate image at (20, 20) at
// 80x60 pt; page 2 has none. Data/foreign-exif.pdf: img2pdf, a 40x30 JPEG with EXIF (PeckerCam T1,
// 2024-05-06 07:08:09, 52.5 N 13.4 E) filling a 200x150 pt page.
public class ImageExtractionTests
{
    private static readonly string ForeignPath = Path.Combine(AppContext.BaseDirectory, "Data", "foreign-gs.pdf");
    /// <summary>
    /// Read once for the class. The bytes are passed to Extract as a stream and also reused as
    /// image data inside new HTML.
    /// </summary>
    private static readonly byte[] Exif = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "foreign-exif.pdf"));

    /// <summary>
    /// Rounds a placement to whole points and packs it into a tuple, so one Assert.Equal compares
    /// page, position and size.
    /// </summary>
    private static (int, double, double, double, double) Box(PdfImagePlacement p) =>
        (p.PageNumber, Math.Round(p.X), Math.Round(p.Y), Math.Round(p.Width), Math.Round(p.Height));

    [Fact]
    public void JpegComesBackAsItIsWithItsExifAndPlacement()
    {
        // A JPEG keeps Format Jpeg and the .jpg extension, and its EXIF block is parsed into make,
        // model, date taken and coordinates. The coordinates are rounded to three places before
        // comparing.
        var image = Assert.Single(PdfImages.Extract(new MemoryStream(Exif)));

        Assert.Equal((PdfImageFormat.Jpeg, ".jpg", 40, 30, false), (image.Format, image.FileExtension, image.Width, image.Height, image.IsMask));
        Assert.Equal((1, 0.0, 0.0, 200.0, 150.0), Box(Assert.Single(image.Placements)));
        Assert.NotNull(image.Exif);
        Assert.Equal(("PeckerCam", "T1"), (image.Exif.Make, image.Exif.Model));
        Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), image.Exif.DateTaken);
        Assert.Equal((52.5, 13.4), (Math.Round(image.Exif.Latitude!.Value, 3), Math.Round(image.Exif.Longitude!.Value, 3)));
    }

    [Fact]
    public void FlateImageComesBackAsPngAtItsPlaceInUserSpace()
    {
        var image = Assert.Single(PdfImages.ExtractFile(ForeignPath));

        Assert.Equal((PdfImageFormat.Png, 48, 36, null), (image.Format, image.Width, image.Height, image.Exif));
        // A Flate image is re-encoded as PNG, whose signature starts with 0x89 followed by PNG.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, image.Data[..4]);
        Assert.Equal((1, 20.0, 20.0, 80.0, 60.0), Box(Assert.Single(image.Placements)));
        // Page 2 holds no image, so limiting extraction to that page yields none.
        Assert.Empty(PdfImages.ExtractFile(ForeignPath, new PdfImagesOptions { Pages = PdfPageRange.Parse("2") }));
    }

    [Fact]
    public void ImagesOfALibraryPdfFoldIntoOnePerImageWithEveryPlacement()
    {
        var jpeg = PdfImages.Extract(Exif)[0].Data;
        // Rendering the 300 x 200pt page at width 60 gives a 60 x 40 PNG.
        var png = PdfToImage.ConvertPage(File.ReadAllBytes(ForeignPath), 0, new ImageOptions { Width = 60 });
        string Img(string type, byte[] data) =>
            $"<img src='data:image/{type};base64,{Convert.ToBase64String(data)}' style='display:block;width:120pt;height:80pt'>";
        var pdf = HtmlToPdf.Convert(
            Img("png", png) + Img("jpeg", jpeg) + "<div style='page-break-before:always'>" + Img("png", png) + "</div>",
            new PdfOptions { PageSize = new PageSize(300, 300), Margins = new PageMargins(10) });

        var images = PdfImages.Extract(pdf);

        // The PNG drawn on both pages folds into one image with two placements. Y counts from the
        // page bottom: 300 - 10 margin - 80 height = 210, and the JPEG below it sits at 130.
        Assert.Equal(2, images.Count);
        Assert.Equal((PdfImageFormat.Png, 60, 40), (images[0].Format, images[0].Width, images[0].Height));
        Assert.Equal(new[] { (1, 10.0, 210.0, 120.0, 80.0), (2, 10.0, 210.0, 120.0, 80.0) }, images[0].Placements.Select(Box));
        Assert.Equal(jpeg, images[1].Data);
        Assert.Equal("PeckerCam", images[1].Exif?.Make);
        Assert.Equal((1, 10.0, 130.0, 120.0, 80.0), Box(Assert.Single(images[1].Placements)));
    }
}
