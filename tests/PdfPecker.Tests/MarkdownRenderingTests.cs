using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class MarkdownRenderingTests
{
    private static string Text(byte[] pdf) =>
        string.Join("\n", PdfTextExtractor.Extract(pdf).Select(page => page.Text));

    [Fact]
    public void Convert_CommentHtmlBlock_EndsOnItsClosingLine()
    {
        // A comment block closes on the line holding "-->"; the Markdown after it is rendered, not
        // swallowed into the (invisible) raw HTML.
        string text = Text(MarkdownToPdf.Convert("<!-- a comment -->\n\n# Title after comment\n\n*Body* text.\n"));

        Assert.Contains("Title after comment", text);
        Assert.Contains("Body text.", text);
        Assert.DoesNotContain("#", text);
        Assert.DoesNotContain("*", text);
    }
}
