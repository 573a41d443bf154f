/*
 * Checks PdfTextExtractor against PDFs made with HtmlToPdf. It covers reading order and word
 * splitting, page selection and limits, and the stream, file and single-worker inputs. It also
 * covers password handling, ligature expansion, form-field text and rejection of non-PDF bytes.
 * ThreePages is shared by several tests, and each of its pages has text that names its number.
 */
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

/// <summary>Text extraction: PdfTextExtractor and its options.</summary>
public class TextExtractionTests
{
    private static readonly byte[] ThreePages = HtmlToPdf.Convert(
        "<p>Alpha page</p><p style='page-break-before:always'>Beta page</p><p style='page-break-before:always'>Gamma page</p>");

    private static string[] LineTexts(PdfTextPage page) => page.Lines.Select(l => l.Text).ToArray();

    [Fact]
    public void Extract_HtmlPdf_GivesTheWordsInReadingOrder()
    {
        // The lower block is drawn first: reading order follows the page, not the content stream.
        byte[] pdf = HtmlToPdf.Convert("""
            <h1>Quarterly Report</h1>
            <div style="position:absolute;top:300pt;left:40pt">Closing words below</div>
            <div style="position:absolute;top:200pt;left:40pt">The quick brown fox jumps</div>
            """);

        // Assert.Single also checks that the two absolutely placed divs did not spill onto a
        // second page.
        PdfTextPage page = Assert.Single(PdfTextExtractor.Extract(pdf));

        Assert.Equal(1, page.PageNumber);
        Assert.Equal(["Quarterly Report", "The quick brown fox jumps", "Closing words below"], LineTexts(page));
        Assert.Equal(["The", "quick", "brown", "fox", "jumps"], page.Lines[1].Words.Select(w => w.Text));
        // Y grows down the page here: the line at top:200pt has a smaller Y than the one at
        // top:300pt.
        Assert.True(page.Lines[1].Y < page.Lines[2].Y);
    }

    [Fact]
    public void Extract_OnlyPageTwoAsked_GivesPageTwo()
    {
        byte[] pdf = HtmlToPdf.Convert("<p>First page words</p><p style='page-break-before:always'>Second page words</p>");

        // Page numbers in PdfPageRange are one-based, and PageNumber reports the same number.
        PdfTextPage page = Assert.Single(PdfTextExtractor.Extract(pdf, new PdfTextOptions { Pages = PdfPageRange.Parse("2") }));

        Assert.Equal(2, page.PageNumber);
        Assert.Equal(["Second page words"], LineTexts(page));
    }

    /// <summary>
    /// Pages keeps the order it is given, and MaxPages then caps the count. With "2-" and a cap of
    /// 1 only page 2 is left, and a cap of 0 returns no pages.
    /// </summary>
    [Theory]
    [InlineData(null, 100000, new[] { 1, 2, 3 })]
    [InlineData("3,1", 100000, new[] { 3, 1 })]
    [InlineData(null, 2, new[] { 1, 2 })]
    [InlineData("2-", 1, new[] { 2 })]
    [InlineData(null, 0, new int[0])]
    public void Extract_PagesAndMaxPages_ReadThosePagesInTheOrderAsked(string? pages, int maxPages, int[] expected)
    {
        var options = new PdfTextOptions { Pages = pages is null ? null : PdfPageRange.Parse(pages), MaxPages = maxPages };

        IReadOnlyList<PdfTextPage> read = PdfTextExtractor.Extract(ThreePages, options);

        Assert.Equal(expected, read.Select(p => p.PageNumber));
        string[] names = ["Alpha", "Beta", "Gamma"];
        // Each page's Text is checked against its name as well, so a page number that does not
        // match its content fails.
        Assert.Equal(expected.Select(n => names[n - 1] + " page"), read.Select(p => p.Text));
    }

    [Fact]
    public void Extract_StreamFileAndOneWorker_GiveTheSamePages()
    {
        string path = Path.Combine(Path.GetTempPath(), "text-extraction-" + Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllBytes(path, ThreePages);
        try
        {
            string[] expected = ["Alpha page", "Beta page", "Gamma page"];
            Assert.Equal(expected, PdfTextExtractor.Extract(new MemoryStream(ThreePages)).Select(p => p.Text));
            Assert.Equal(expected, PdfTextExtractor.ExtractFile(path).Select(p => p.Text));
            // MaxDegreeOfParallelism = 1 must give the same pages and order as the default.
            Assert.Equal(expected, PdfTextExtractor.Extract(ThreePages, new PdfTextOptions { MaxDegreeOfParallelism = 1 }).Select(p => p.Text));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Theory]
    [InlineData("user", true)]
    [InlineData("owner", true)]
    [InlineData("wrong", false)]
    [InlineData(null, false)]
    public void Extract_EncryptedPdf_OpensOnlyWithAPassword(string? password, bool opens)
    {
        // Either password opens the file. A wrong or missing password must raise
        // PdfPasswordException rather than return empty text.
        byte[] pdf = PdfProtector.Encrypt(HtmlToPdf.Convert("<p>Secret words inside</p>"),
            new PdfSecurity { UserPassword = "user", OwnerPassword = "owner" });
        var options = new PdfTextOptions { Password = password };

        if (opens)
            Assert.Equal("Secret words inside", Assert.Single(PdfTextExtractor.Extract(pdf, options)).Text);
        else
            Assert.Throws<PdfPasswordException>(() => PdfTextExtractor.Extract(pdf, options));
    }

    [Theory]
    [InlineData(true, "find the flower")]
    [InlineData(false, "\uFB01nd the \uFB02ower")]
    public void Extract_ExpandLigatures_SpellsLigaturesOutOnlyWhenAsked(bool expand, string expected)
    {
        // U+FB01 and U+FB02 are the single-character fi and fl ligatures.
        byte[] pdf = HtmlToPdf.Convert("<p>\uFB01nd the \uFB02ower</p>");

        PdfTextPage page = Assert.Single(PdfTextExtractor.Extract(pdf, new PdfTextOptions { ExpandLigatures = expand }));

        Assert.Equal(expected, page.Text);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Extract_IncludeAnnotations_ReadsFormFieldValuesOnlyWhenAsked(bool include)
    {
        byte[] pdf = HtmlToPdf.Convert("<form><p>Name:</p><input type='text' name='who' value='Zebra filled'></form>");

        string text = Assert.Single(PdfTextExtractor.Extract(pdf, new PdfTextOptions { IncludeAnnotations = include })).Text;

        Assert.Contains("Name:", text);
        // The field's value appears in the text only with IncludeAnnotations, while the ordinary
        // page text is read either way.
        Assert.Equal(include, text.Contains("Zebra filled"));
    }

    [Fact]
    public void Extract_NotAPdf_ThrowsInvalidData()
    {
        Assert.Throws<InvalidDataException>(() => PdfTextExtractor.Extract("not a pdf at all"u8.ToArray()));
    }
}
