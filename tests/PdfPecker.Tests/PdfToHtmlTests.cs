using System.Text.RegularExpressions;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

/// <summary>PDF to HTML: PdfToHtml, flowing and positioned.</summary>
public class PdfToHtmlTests
{
    /// <summary>
    /// The table has 3 columns and 4 rows, one of them a header row. The tests below expect it back
    /// cell for cell.
    /// </summary>
    private const string Table =
        "<table><tr><th>Name</th><th>Value</th><th>Notes</th></tr>" +
        "<tr><td>Alpha</td><td>12</td><td>First entry</td></tr>" +
        "<tr><td>Beta</td><td>34</td><td>Second entry</td></tr>" +
        "<tr><td>Gamma</td><td>56</td><td>Third</td></tr></table>";

    private static string Document(string css) => $$"""
        <html><head><style>{{css}}</style></head><body>
        <h1>Quarterly Report</h1>
        <p>The quick brown fox jumps over the lazy dog.</p>
        <p>See <a href="https://example.com/docs">the documentation</a> for more.</p>
        {{Table}}
        </body></html>
        """;

    /// <summary>
    /// Every cell has a border, so the table is ruled.
    /// </summary>
    private static readonly byte[] Ruled = HtmlToPdf.Convert(
        Document("table{border-collapse:collapse} td,th{border:1px solid black;padding:2pt 6pt}"));

    /// <summary>The cell texts of the HTML's tables, row by row, tags stripped.</summary>
    private static string[] Rows(string html) =>
        Regex.Matches(html, "<tr>(.*?)</tr>", RegexOptions.Singleline)
            .Select(m => string.Join("|", Regex.Matches(m.Groups[1].Value, "<t[hd][^>]*>(.*?)</t[hd]>", RegexOptions.Singleline)
                .Select(c => Regex.Replace(c.Groups[1].Value, "<[^>]+>", "").Trim())))
            .ToArray();

    private static readonly string[] TableRows = ["Name|Value|Notes", "Alpha|12|First entry", "Beta|34|Second entry", "Gamma|56|Third"];

    [Fact]
    public void Convert_HtmlPdf_GivesBackHeadingParagraphLinkAndTable()
    {
        string html = PdfToHtml.Convert(Ruled);

        Assert.StartsWith("<!DOCTYPE html>", html);
        Assert.Matches("<h1[^>]*>Quarterly Report</h1>", html);
        Assert.Contains("The quick brown fox jumps over the lazy dog.", html);
        // The link text may sit inside a span.
        Assert.Matches("<a href=\"https://example.com/docs\">(<span[^>]*>)?the documentation(</span>)?</a>", html);
        Assert.Contains("<table", html);
        Assert.Equal(TableRows, Rows(html));
    }

    [Theory]
    [InlineData("td,th{padding:2pt 16pt}", false)]
    [InlineData("", true)]
    public void Convert_UnruledOrTaggedTable_StillGivesATable(string css, bool tagged)
    {
        byte[] pdf = HtmlToPdf.Convert(Document(css), new PdfOptions { Accessibility = tagged ? PdfAccessibility.PdfUA1 : PdfAccessibility.None });

        Assert.Equal(TableRows, Rows(PdfToHtml.Convert(pdf)));
    }

    [Fact]
    public void Convert_EncryptedPdf_OpensOnlyWithItsPassword()
    {
        byte[] pdf = PdfProtector.Encrypt(Ruled, new PdfSecurity { UserPassword = "user" });

        // The stream overload takes the password too. A wrong one throws PdfPasswordException
        // rather than returning empty HTML.
        Assert.Equal(TableRows, Rows(PdfToHtml.Convert(new MemoryStream(pdf), "user")));
        Assert.Throws<PdfPasswordException>(() => PdfToHtml.Convert(pdf, "wrong"));
    }

    [Fact]
    public void Convert_LinksBetweenPages_PointAtThePageSections()
    {
        // The #next link targets a heading on page 2. The output points it at the page's section
        // id, not at the heading's own id.
        byte[] pdf = HtmlToPdf.Convert(
            "<p><a href='#next'>Go next</a></p><h2 id='next' style='page-break-before:always'>Next page</h2><p><a href='#top'>Back</a></p>" +
            "<p id='top'>Anchor</p>");

        string html = PdfToHtml.Convert(pdf);

        Assert.Contains("id=\"page-1\"", html);
        Assert.Contains("id=\"page-2\"", html);
        Assert.Matches("<a href=\"#page-2\">Go next</a>", html);
    }

    [Fact]
    public void Convert_Positioned_GivesPageImagesWithTextLayerAndLinks()
    {
        string html = PdfToHtml.Convert(Ruled, positioned: true);

        Assert.Contains("<img src=\"data:image/png;base64,", html);
        // 595.28 x 841.89 pt is A4, the page size used when no options are given.
        Assert.Contains("@page page-1{size:595.28pt 841.89pt}", html);
        Assert.Contains("class=\"pdf-text\"", html);
        // Only the text after the text-layer class is searched, so a match elsewhere in the HTML
        // does not count.
        string text = Regex.Replace(html[html.IndexOf("class=\"pdf-text\"")..], "<[^>]+>", "");
        Assert.Contains("Quarterly Report", text);
        // In the text layer a table row reads as plain words separated by spaces.
        Assert.Contains("Gamma 56 Third", text);
        Assert.Matches("<a class=\"pdf-link\" href=\"https://example.com/docs\"", html);
    }
}
