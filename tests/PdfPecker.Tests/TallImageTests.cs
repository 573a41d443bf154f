using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

// Pages of 400x300 pt with 20 pt margins leave a flow box from y 20 to 280 (PDF space, from the bottom).
public class TallImageTests
{
    [Fact]
    public void AnInlineImageTallerThanThePageMovesWholeToTheNextPage()
    {
        var png = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "layout-rb.png")));
        var pdf = HtmlToPdf.Convert(
            $"<html><body style='font-family:Helvetica;font-size:10pt;margin:0'><div style='height:150pt'>Lead</div>"
            + $"<img src='data:image/png;base64,{png}' style='width:300pt;height:300pt'><div>After</div></body></html>",
            new PdfOptions { PageSize = new PageSize(400, 300), Margins = new PageMargins(20) });

        // Scaled to the page's height, the image's line no longer fits below the div, so it starts page 2.
        var placed = Assert.Single(Assert.Single(PdfImages.Extract(pdf)).Placements);
        Assert.Equal(2, placed.PageNumber);
        Assert.InRange(placed.Y, 19.5, 280.5);
        Assert.InRange(placed.Y + placed.Height, 19.5, 280.5);
        var pages = PdfTextExtractor.Extract(pdf);
        Assert.Equal("Lead", pages[0].Text.Trim());
        Assert.DoesNotContain("After", pages[1].Text);
    }
}
