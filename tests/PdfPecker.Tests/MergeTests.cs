/*
 * The library's own three-page document is merged with two data files, checking page order, page
 * selection, outlines and form fields in the result. Texts collapses each page's whitespace so
 * pages compare as short strings, and an image-only page reads as "". HasBookmark searches the raw
 * file for an outline title in either string form. Both the one-shot PdfMerger overloads (byte
 * arrays, inputs with page ranges, streams and file paths) and the incremental StreamingPdfMerger
 * are covered, including its refusal of input after Complete or after a failed Add.
 */
using System.Text;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

// Data/foreign-gs.pdf: two pages by Ghostscript ("Hello Foreign One", "Page Two Text") with the
// bookmarks "First page" and "Second page"; Data/foreign-exif.pdf: one image-only page by img2pdf.
public class MergeTests
{
    private static readonly string ForeignPath = Path.Combine(AppContext.BaseDirectory, "Data", "foreign-gs.pdf");
    private static readonly string ExifPath = Path.Combine(AppContext.BaseDirectory, "Data", "foreign-exif.pdf");
    /// <summary>
    /// The inputs are loaded once and shared by every test; no test writes to them.
    /// </summary>
    private static readonly byte[] Foreign = File.ReadAllBytes(ForeignPath);
    private static readonly byte[] Exif = File.ReadAllBytes(ExifPath);

    // Three pages, each a heading that becomes a bookmark and a line: "Alpha a", "Beta b", "Gamma c".
    private static readonly byte[] Own = HtmlToPdf.Convert(
        "<h1>Alpha</h1><p>a</p><h1 style='page-break-before:always'>Beta</h1><p>b</p><h1 style='page-break-before:always'>Gamma</h1><p>c</p>",
        new PdfOptions { PageSize = PageSize.A5 });

    /// <summary>
    /// A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps, so a page
    /// reading "Alpha\na" becomes "Alpha a".
    /// </summary>
    private static string[] Texts(byte[] pdf) => PdfTextExtractor.Extract(pdf).Select(p => string.Join(" ", p.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))).ToArray();

    // Outline titles are written as literal or hex strings.
    private static bool HasBookmark(byte[] pdf, string title)
    {
        var text = Encoding.Latin1.GetString(pdf);
        // The hex form uses the title's Latin-1 bytes, e.g. "Beta" becomes "42657461"; the
        // case-insensitive match accepts hex digits written in either case.
        return text.Contains("/Title (" + title + ")") ||
               text.Contains("/Title <" + Convert.ToHexString(Encoding.Latin1.GetBytes(title)) + ">", StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void MergeByteArraysKeepsPagesInOrderAndBookmarks()
    {
        var merged = PdfMerger.Merge(Own, Foreign, Exif);

        // Six pages in input order: three own, two foreign, then the image-only page, which yields
        // "".
        Assert.Equal(new[] { "Alpha a", "Beta b", "Gamma c", "Hello Foreign One", "Page Two Text", "" }, Texts(merged));
        Assert.All(new[] { "Alpha", "Gamma", "First page", "Second page" }, t => Assert.True(HasBookmark(merged, t), t));
    }

    [Fact]
    public void MergeInputsTakeTheirPageRanges()
    {
        // "3,1" takes page 3 and then page 1, so a range can reorder pages; the second input keeps
        // only its page 2.
        var merged = PdfMerger.Merge(new[] { new PdfMergeInput(Own, "3,1"), new PdfMergeInput(Foreign, PdfPageRange.Parse("2")) });

        Assert.Equal(new[] { "Gamma c", "Alpha a", "Page Two Text" }, Texts(merged));
        Assert.True(HasBookmark(merged, "Second page"));
        // The outline entry for the page that was left out must not survive.
        Assert.False(HasBookmark(merged, "First page"));
    }

    [Fact]
    public void MergeStreamsAndFiles()
    {
        var output = new MemoryStream();
        // The streams come in the opposite order to the files, so the two outputs must mirror each
        // other.
        PdfMerger.Merge(new Stream[] { new MemoryStream(Exif), new MemoryStream(Foreign) }, output);
        var path = Path.Combine(Path.GetTempPath(), "pecker-merge-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            PdfMerger.MergeFiles(path, new[] { ForeignPath, ExifPath });

            Assert.Equal(new[] { "", "Hello Foreign One", "Page Two Text" }, Texts(output.ToArray()));
            Assert.Equal(new[] { "Hello Foreign One", "Page Two Text", "" }, Texts(File.ReadAllBytes(path)));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void StreamingMergerWritesEachInputAndRefusesMoreAfterComplete()
    {
        var output = new MemoryStream();
        var merger = new StreamingPdfMerger(output);

        merger.Add(Foreign);
        merger.Add(Own, PdfPageRange.Parse("2"));
        merger.Complete();

        // Two Add calls make the input count; the page count is 2 from Foreign plus 1 from the
        // range.
        Assert.Equal((2, 3), (merger.InputCount, merger.PageCount));
        Assert.Equal(new[] { "Hello Foreign One", "Page Two Text", "Beta b" }, Texts(output.ToArray()));
        Assert.Throws<InvalidOperationException>(() => merger.Add(Foreign));
    }

    [Fact]
    public void StreamingMergerRefusesMoreAfterABrokenInput()
    {
        var merger = new StreamingPdfMerger(new MemoryStream());

        // A bare header with no objects fails as invalid data, and after that the merger takes no
        // more input.
        Assert.Throws<InvalidDataException>(() => merger.Add("%PDF-1.4 broken"u8.ToArray()));
        Assert.Throws<InvalidOperationException>(() => merger.Add(Foreign));
    }

    [Fact]
    public void BookmarksAreDroppedWhenTheOptionsSaySo()
    {
        var merged = PdfMerger.Merge(new[] { Own, Foreign }, new PdfMergeOptions { Bookmarks = false });

        Assert.Equal(5, PdfPages.Count(merged));
        // No "/Outlines" may appear anywhere, not even the outline the foreign file brought with
        // it.
        Assert.DoesNotContain("/Outlines", Encoding.Latin1.GetString(merged));
    }

    [Fact]
    public void FormFieldsOfEveryInputAreKeptUnderDistinctNames()
    {
        var form = HtmlToPdf.Convert("<form><input type='text' name='Name' value='Ann'><input type='checkbox' name='Ok' checked></form>");

        var merged = PdfMerger.Merge(form, Foreign, form);

        // The second copy of the form gets "_2" names so its fields don't clash with the first;
        // the foreign file adds no fields, and the checked box reads "Yes".
        Assert.Equal(new[] { "Name=Ann", "Ok=Yes", "Name_2=Ann", "Ok_2=Yes" }, PdfForm.GetFields(merged).Select(f => f.Name + "=" + f.Value));
    }
}
