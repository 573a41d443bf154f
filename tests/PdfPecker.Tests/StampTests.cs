/*
 * Checks PdfStamper and the watermark option through what the resulting PDFs show: text lines with
 * their positions, image placements and rendered pages. Document and StampPdf are built once from
 * HTML and shared by most tests. Lines turns each page into a sorted list of "text@x,y" strings,
 * so an expected array lists a page's lines in ordinal order rather than reading order.
 */
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class StampTests
{
    // Three 300x200pt pages with a word each; the stamp is two 100x50pt pages, "SA" and "SB".
    private static readonly byte[] Document = HtmlToPdf.Convert(
        "<p style='margin:0'>One</p><p style='break-before:page;margin:0'>Two</p><p style='break-before:page;margin:0'>Three</p>",
        new PdfOptions { PageSize = new PageSize(300, 200) });

    /// <summary>
    /// The 5pt margins put the stamp's text at 5,6 on its own page, and each worked position below
    /// starts from that point.
    /// </summary>
    private static readonly byte[] StampPdf = HtmlToPdf.Convert(
        "<p style='margin:0'>SA</p><p style='break-before:page;margin:0'>SB</p>",
        new PdfOptions { PageSize = new PageSize(100, 50), Margins = new PageMargins(5) });

    // Each page's lines as "text@x,y", top-left origin, rounded to points.
    private static string[][] Lines(byte[] pdf) => PdfTextExtractor.Extract(pdf)
        .Select(p => p.Lines.Select(l => $"{l.Text}@{Math.Round(l.X)},{Math.Round(l.Y)}").Order().ToArray()).ToArray();

    /// <summary>
    /// The image watermark is the first stamp page rendered at 72 dpi, which gives one pixel per
    /// point.
    /// </summary>
    [Fact]
    public void WatermarkTextOrImageIsDrawnOnEveryPage()
    {
        var text = HtmlToPdf.Convert("<p>One</p><p style='break-before:page'>Two</p>",
            new PdfOptions { Watermark = new PdfWatermark { Text = "DRAFT", FontSize = 50 } });
        var image = HtmlToPdf.Convert("<p>One</p><p style='break-before:page'>Two</p>",
            new PdfOptions { Watermark = new PdfWatermark { Image = PdfToImage.ConvertPage(StampPdf, 0, new ImageOptions { Dpi = 72 }), ImageWidth = 200 } });

        foreach (var page in PdfTextExtractor.Extract(text))
        {
            var mark = Assert.Single(page.Lines, l => l.Text == "DRAFT");
            // Drawn diagonally by default.
            Assert.NotEqual(0, Math.Round(mark.Angle));
        }
        // Assert.Single on the images means both pages place the same image, once each, at the
        // requested 200pt width.
        var placements = Assert.Single(PdfImages.Extract(image)).Placements;
        Assert.Equal(new[] { (1, 200.0), (2, 200.0) }, placements.Select(p => (p.PageNumber, Math.Round(p.Width))));
    }

    [Fact]
    public void StampPutsTheFirstStampPageOnEveryPageScaledToFit()
    {
        // The expected x of 15 is the stamp's 5pt margin times 3. The y of 43 is the 25pt centring
        // gap plus 6 times 3.
        var stamped = PdfStamper.Stamp(Document, StampPdf);

        // The 100x50pt stamp is scaled by 3 to fit the 300x200pt page and centred: 25pt from the top.
        Assert.Equal(new[] { new[] { "One@36,37", "SA@15,43" }, new[] { "SA@15,43", "Two@36,37" }, new[] { "SA@15,43", "Three@36,37" } },
            Lines(stamped));
    }

    /// <summary>
    /// Pages receives zero-based indexes, so i != 1 leaves the second page unstamped. Traces: Top
    /// gives x (300-100)/2+5 = 105. BottomRight with -10 offsets gives x 300-100-10+5 = 195 and y
    /// 200-50-10+6 = 146. In the MatchPages case the third page would take stamp page 2, which does
    /// not exist, so it takes SB.
    /// </summary>
    [Theory]
    // Pages picks the pages; MatchPages takes the stamp page of the same index, up to its last.
    [InlineData(true, 0, PdfStampPosition.TopLeft, 0f, 0f, "SA@5,6", "SB@5,6")]
    // StampPage picks one stamp page; a position and an offset move the stamp at its own size
    // (a negative OffsetY moves it up).
    [InlineData(false, 1, PdfStampPosition.BottomRight, -10f, -10f, "SB@195,146", "SB@195,146")]
    [InlineData(false, 0, PdfStampPosition.Top, 0f, 0f, "SA@105,6", "SA@105,6")]
    public void OptionsPickPagesAndPlaceTheStamp(bool matchPages, int stampPage, PdfStampPosition position, float offsetX, float offsetY,
        string first, string third)
    {
        var stamped = PdfStamper.Stamp(Document, StampPdf, new PdfStampOptions
        {
            MatchPages = matchPages,
            StampPage = stampPage,
            Pages = i => i != 1,
            Scale = 1,
            Position = position,
            OffsetX = offsetX,
            OffsetY = offsetY,
        });

        var lines = Lines(stamped);
        Assert.Contains(first, lines[0]);
        Assert.Equal(new[] { "Two@36,37" }, lines[1]);
        Assert.Contains(third, lines[2]);
    }

    [Fact]
    public void StampHtmlLaysOutTheHtmlForEachPageSize()
    {
        // Merging gives three 300pt-wide pages and then one 500pt-wide page, so a stamp laid out
        // only once would end at the wrong edge somewhere.
        var mixed = PdfMerger.Merge(Document, HtmlToPdf.Convert("<p>Wide</p>", new PdfOptions { PageSize = new PageSize(500, 200) }));

        var stamped = PdfStamper.StampHtml(mixed, "<div style='position:absolute;right:0;bottom:0;margin:0'>OK</div>");

        var okLines = PdfTextExtractor.Extract(stamped).Select(p => Assert.Single(p.Lines, l => l.Text == "OK")).ToArray();
        Assert.Equal(4, okLines.Length);
        // The stamp is laid out at each page's own width, so it ends at the right edge of each.
        Assert.All(okLines.Take(3), l => Assert.Equal(300, Math.Round(l.X + l.Width), 0));
        Assert.Equal(500, Math.Round(okLines[3].X + okLines[3].Width), 0);
    }

    [Fact]
    public void StampFileUnderlayIsHiddenByAnOpaquePage()
    {
        var dir = Directory.CreateTempSubdirectory("pecker-stamp-");
        try
        {
            // The white background and zero margins cover the whole page, so anything drawn
            // beneath it cannot show in a render.
            var opaque = HtmlToPdf.Convert("<html style='background:#fff'><p>Cover</p></html>",
                new PdfOptions { PageSize = new PageSize(300, 200), Margins = new PageMargins(0) });
            string input = Path.Combine(dir.FullName, "in.pdf"), stamp = Path.Combine(dir.FullName, "stamp.pdf");
            File.WriteAllBytes(input, opaque);
            File.WriteAllBytes(stamp, StampPdf);

            PdfStamper.StampFile(input, stamp, Path.Combine(dir.FullName, "under.pdf"), new PdfStampOptions { Underlay = true });
            PdfStamper.StampFile(input, stamp, Path.Combine(dir.FullName, "over.pdf"));

            byte[] Render(string name) => PdfToImage.ConvertPage(File.ReadAllBytes(Path.Combine(dir.FullName, name)), 0, new ImageOptions { Dpi = 36 });
            // The compared values are the PNG bytes, so the underlay must leave every rendered
            // pixel of page 0 unchanged.
            Assert.Equal(Render("in.pdf"), Render("under.pdf"));
            Assert.NotEqual(Render("in.pdf"), Render("over.pdf"));
        }
        finally
        {
            dir.Delete(true);
        }
    }

    [Fact]
    public void PasswordsAndStampPageAreChecked()
    {
        // Security here encrypts the stamped output, and the next calls depend on that.
        var locked = PdfStamper.Stamp(Document, StampPdf, new PdfStampOptions { Security = new PdfSecurity { UserPassword = "u", OwnerPassword = "o" } });

        Assert.Throws<PdfPasswordException>(() => PdfStamper.Stamp(locked, StampPdf));
        var again = PdfStamper.Stamp(locked, StampPdf, new PdfStampOptions { Password = "u", StampPage = 1, Scale = 1, Position = PdfStampPosition.BottomLeft });
        // At scale 1 with BottomLeft, SB sits at x 5 and y 200-50+6 = 156.
        Assert.Contains("SB@5,156", Lines(again)[0]);
        // The stamp has pages 0 and 1 only, so StampPage 2 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfStamper.Stamp(Document, StampPdf, new PdfStampOptions { StampPage = 2 }));
    }
}
