using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

// Data/foreign-gs.pdf: two 300x200 pt pages by Ghostscript, "Hello Foreign One" and "Page Two Text".
public class PagesTests
{
    private static readonly byte[] Foreign = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "foreign-gs.pdf"));

    // Four pages: "One", "Two", "Three", "Four".
    private static readonly byte[] Own = HtmlToPdf.Convert(
        "<p>One</p><p style='page-break-before:always'>Two</p><p style='page-break-before:always'>Three</p><p style='page-break-before:always'>Four</p>",
        new PdfOptions { PageSize = PageSize.A5 });

    private static string[] Texts(byte[] pdf) => PdfTextExtractor.Extract(pdf).Select(p => p.Text.Trim()).ToArray();

    [Fact]
    public void CountRemoveAndRotate()
    {
        Assert.Equal(4, PdfPages.Count(Own));
        Assert.Equal(2, PdfPages.Count(new MemoryStream(Foreign)));

        // Removing 2 and 4 keeps One and Three in order.
        Assert.Equal(new[] { "One", "Three" }, Texts(PdfPages.Remove(Own, "2,4")));
        Assert.Equal(new[] { "Page Two Text" }, Texts(PdfPages.Remove(Foreign, "1")));

        var rotated = PdfDocumentProperties.Read(PdfPages.Rotate(Foreign, 90, "2")).Pages;
        Assert.Equal(new[] { 0, 90 }, rotated.Select(p => p.Rotation));
        // Rotating by -90 is stored as 270, and page 1 stays at 0.
        Assert.Equal(new[] { 0, 270 }, PdfDocumentProperties.Read(PdfPages.Rotate(Own, -90, "2")).Pages.Take(2).Select(p => p.Rotation));
    }

    [Fact]
    public void SplitByCountAndByRanges()
    {
        var byCount = PdfPages.Split(Own, 3);
        // "2-1" is a descending run, so the second part lists the pages in reverse.
        var byRanges = PdfPages.Split(Foreign, "2", "2-1");

        // Four pages split by three give parts of 3 and 1. The last part takes the remainder.
        Assert.Equal(new[] { new[] { "One", "Two", "Three" }, new[] { "Four" } }, byCount.Select(Texts));
        Assert.Equal(new[] { new[] { "Page Two Text" }, new[] { "Page Two Text", "Hello Foreign One" } }, byRanges.Select(Texts));
    }

    [Fact]
    public void SplitFileWritesOnePartPerFile()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pecker-pages-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            var input = Path.Combine(dir, "in.pdf");
            File.WriteAllBytes(input, Own);

            // Four pages in parts of two give two files. The name callback counts from 1, so part2
            // holds Three and Four.
            int parts = PdfPages.SplitFile(input, 2, n => Path.Combine(dir, $"part{n}.pdf"));

            Assert.Equal(2, parts);
            Assert.Equal(new[] { "Three", "Four" }, Texts(File.ReadAllBytes(Path.Combine(dir, "part2.pdf"))));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void PageRangeParsesRunsAndOpenEnds()
    {
        var range = PdfPageRange.Parse("1-3,5");

        Assert.Equal(new[] { 1, 2, 3, 5 }, range.ToPageNumbers(6));
        Assert.Equal("1-3,5", range.ToString());
        // "5-" runs to the last page (5, 6), "-3" starts at 1, and "2-1" runs backwards. Repeated
        // pages are kept.
        Assert.Equal(new[] { 5, 6, 1, 2, 3, 2, 1 }, PdfPageRange.Parse("5-, -3,2-1").ToPageNumbers(6));
        // An open end prints as "last".
        Assert.Equal("6-last", PdfPageRange.Parse("6-").ToString());
        Assert.Equal(new[] { 6 }, PdfPageRange.Parse("last").ToPageNumbers(6));
    }

    [Theory]
    [InlineData("3-x")]
    [InlineData("")]
    [InlineData("1,,2")]
    [InlineData("-")]
    [InlineData("0")]
    [InlineData("+2")]
    public void BadPageRangeIsRefused(string text)
    {
        Assert.Throws<FormatException>(() => PdfPageRange.Parse(text));
        Assert.False(PdfPageRange.TryParse(text, out var range));
        Assert.Null(range);
    }

    [Fact]
    public void PagesOutsideTheDocumentAreRefused()
    {
        // Page 5 of 4 is out of range. Removing every page, rotating by anything other than a
        // multiple of 90, and splitting by 0 are refused as well.
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPages.Remove(Own, "5"));
        Assert.Throws<ArgumentException>(() => PdfPages.Remove(Foreign, "1-last"));
        Assert.Throws<ArgumentException>(() => PdfPages.Rotate(Foreign, 45));
        Assert.Throws<ArgumentOutOfRangeException>(() => PdfPages.Split(Foreign, 0));
    }
}
