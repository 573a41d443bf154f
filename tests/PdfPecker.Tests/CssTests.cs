using System.Text;
using System.Text.RegularExpressions;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class CssTests
{
    // The fill colour ("r g b" as the PDF writes it) in force when each word is shown. The PDF is
    // written uncompressed, so its content streams can be read as text.
    private static Dictionary<string, string> FillColours(byte[] pdf)
    {
        var colours = new Dictionary<string, string>();
        string colour = "0 0 0";
        var shown = new Regex(@"(?<c>[\d.]+ [\d.]+ [\d.]+) rg|(?<g>[\d.]+) g\b|\[(?<tj>[^\]]*)\]\s*TJ|\((?<t>[^)]*)\)\s*Tj");
        foreach (Match m in shown.Matches(Encoding.Latin1.GetString(pdf)))
        {
            if (m.Groups["c"].Success)
                colour = m.Groups["c"].Value;
            else if (m.Groups["g"].Success)
                colour = string.Join(' ', Enumerable.Repeat(m.Groups["g"].Value, 3));
            else
            {
                string text = m.Groups["t"].Success
                    ? m.Groups["t"].Value
                    : string.Concat(Regex.Matches(m.Groups["tj"].Value, @"\(([^)]*)\)").Select(s => s.Groups[1].Value));
                foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    colours[word] = colour;
            }
        }
        return colours;
    }

    private static double SizeOf(byte[] pdf, string word)
        => PdfTextExtractor.Extract(pdf).SelectMany(p => p.Lines).SelectMany(l => l.Words).Single(w => w.Text == word).Height;

    [Fact]
    public void StyleSheetColourAndFontSizeChangeWhatIsDrawn()
    {
        var pdf = HtmlToPdf.Convert(
            "<html><head><style>p.big { color: #ff0000; font-size: 30pt }</style></head>"
            + "<body><p class='big'>Styled</p><p>Plain</p></body></html>",
            new PdfOptions { Compress = false });

        var colours = FillColours(pdf);
        Assert.Equal(("1 0 0", 30.0), (colours["Styled"], SizeOf(pdf, "Styled")));
        Assert.Equal(("0 0 0", 12.0), (colours["Plain"], SizeOf(pdf, "Plain")));
    }

    [Theory]
    // Specificity: a class beats a type, an id beats a class with a type.
    [InlineData("p { color: #f00 } .c { color: #00f }", "<p class='c'>Word</p>", "0 0 1", 12)]
    [InlineData("#i { color: #0f0 } p.c { color: #00f }", "<p class='c' id='i'>Word</p>", "0 1 0", 12)]
    // Order: of equal specificity the later rule wins.
    [InlineData(".c { color: #f00 } .c { color: #00f }", "<p class='c'>Word</p>", "0 0 1", 12)]
    // A style attribute beats the style sheet, and !important beats the style attribute.
    [InlineData("#i { color: #f00 }", "<p id='i' style='color: #00f'>Word</p>", "0 0 1", 12)]
    [InlineData("p { color: #f00 !important }", "<p style='color: #00f'>Word</p>", "1 0 0", 12)]
    // Inheritance: colour passes down through elements without a rule; relative sizes build on the parent.
    [InlineData("div { color: #00f; font-size: 20pt } span { font-size: 150% }", "<div><p><span>Word</span></p></div>", "0 0 1", 30)]
    [InlineData("div { color: #00f; font-size: 20pt } p { font-size: 0.5em }", "<div><p>Word</p></div>", "0 0 1", 10)]
    public void CascadePicksTheWinningDeclaration(string css, string body, string colour, double size)
    {
        var pdf = HtmlToPdf.Convert($"<html><head><style>{css}</style></head><body>{body}</body></html>",
            new PdfOptions { Compress = false });

        Assert.Equal((colour, size), (FillColours(pdf)["Word"], SizeOf(pdf, "Word")));
    }

    [Fact]
    public void SignOfNaNLeavesTheRestOfTheStyle()
    {
        // infinity - infinity is NaN; sign() of it must not abort the conversion.
        var pdf = HtmlToPdf.Convert(
            "<html><head><style>p { color: #f00; width: calc(100pt * sign(infinity - infinity)) }</style></head>"
            + "<body><p>Word</p></body></html>",
            new PdfOptions { Compress = false });

        Assert.Equal("1 0 0", FillColours(pdf)["Word"]);
    }

    [Fact]
    public void StyleQueryInExtraParenthesesApplies()
    {
        var pdf = HtmlToPdf.Convert(
            "<html><head><style>div { --tone: dark } @container (style(--tone: dark)) { p { color: #f00 } }</style></head>"
            + "<body><div><p>Word</p></div></body></html>",
            new PdfOptions { Compress = false });

        Assert.Equal("1 0 0", FillColours(pdf)["Word"]);
    }
}
