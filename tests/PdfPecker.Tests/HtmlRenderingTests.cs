using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class HtmlRenderingTests
{
    private static string[] LinesOf(byte[] pdf) => PdfTextExtractor.Extract(pdf)[0].Lines.Select(l => l.Text).ToArray();

    [Theory]
    [InlineData("<pre>def f():\n    return 1\r\nf()</pre>", new[] { "def f():", "return 1", "f()" })]
    [InlineData("<p style='white-space: pre-line'>first\nsecond</p>", new[] { "first", "second" })]
    [InlineData("<p style='white-space: pre-line; text-wrap-mode: nowrap'>first\nsecond   third</p>", new[] { "first", "second third" })]
    // Collapsed, a newline is a space where the line may wrap.
    [InlineData("<p style='width: 40px'>alpha\nbeta</p>", new[] { "alpha", "beta" })]
    public void NewlinesInSourceTextBreakLinesOrLetThemWrapAsWhiteSpaceSays(string html, string[] expected)
    {
        Assert.Equal(expected, LinesOf(HtmlToPdf.Convert(html)));
    }

    [Fact]
    public void ANewlineRightAfterThePreStartTagAddsNoLine()
    {
        double FirstY(string html) => PdfTextExtractor.Extract(HtmlToPdf.Convert(html))[0].Lines[0].Y;
        Assert.Equal(FirstY("<pre>code</pre>"), FirstY("<pre>\r\ncode\n</pre>"), 1);
    }

    [Fact]
    public void AnEmptyBlockCollapsesItsMarginsWithTheMarginsAroundIt()
    {
        double Gap(string between)
        {
            var lines = PdfTextExtractor.Extract(HtmlToPdf.Convert(
                $"<p style='margin:0 0 16px'>A</p>{between}<p style='margin:16px 0 0'>B</p>"))[0].Lines;
            return lines[1].Y - lines[0].Y;
        }

        // The empty block's 20px margins and the paragraphs' 16px collapse into one 20px (15pt) gap:
        // 3pt more than the paragraphs alone, not a second margin.
        Assert.Equal(3.0, Gap("<div style='margin:20px 0'></div><p></p>") - Gap(""), 1);
    }

    [Fact]
    public void ATransparentSideOfARoundedBorderIsLeftUnpainted()
    {
        var (width, _, rgb) = TestPng.Decode(HtmlToImage.Convert(
            "<div style='width:100pt;height:60pt;border:10pt solid red;border-right-color:transparent;border-radius:8pt'></div>",
            new PdfOptions { PageSize = new PageSize(200, 100), Margins = new PageMargins(0) }, new ImageOptions { Dpi = 72 })[0], 3);
        int Green(int x, int y) => rgb[(y * width + x) * 3 + 1];

        // At 72 dpi the left border band runs from x 0 to 10 and the right one from 110 to 120.
        Assert.True(Green(5, 40) < 16, "the left side is not red");
        Assert.Equal(255, Green(115, 40));
    }
}
