using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class PageBreakTests
{
    [Theory]
    [InlineData("<h2 style='page-break-before:always'>Chapter {0}</h2><p>Text {0}.</p>")]
    // The break sits on a first child whose margin collapses through its section: it is taken before the section.
    [InlineData("<section><h2 style='break-before:page'>Chapter {0}</h2><p>Text {0}.</p></section>")]
    public void ForcedBreakBeforeTheFirstElementAddsNoEmptyPage(string chapter)
    {
        // Each chapter opens a page; the first one's break falls at the start of the document and adds no page.
        var pdf = HtmlToPdf.Convert(string.Concat(Enumerable.Range(1, 30).Select(i => string.Format(chapter, i))));

        Assert.Equal(30, PdfPages.Count(pdf));
        var pages = PdfTextExtractor.Extract(pdf);
        Assert.Equal(("Chapter 1", "Chapter 30"), (pages[0].Lines[0].Text, pages[^1].Lines[0].Text));
    }

    [Theory]
    [InlineData("<p style='margin:12pt 0'>Alpha</p><p style='margin:12pt 0;break-before:page'>Alpha</p>")]
    // The bottom margin before the break is truncated; the box's own top margin is kept, also when it
    // collapses through its parent.
    [InlineData("<p style='margin:12pt 0 40pt'>Alpha</p><div><p style='margin:12pt 0;break-before:page'>Alpha</p></div>")]
    public void BlockKeepsItsOwnTopMarginAfterAForcedBreak(string html)
    {
        var pages = PdfTextExtractor.Extract(HtmlToPdf.Convert(html));

        Assert.Equal(2, pages.Count);
        Assert.Equal(pages[0].Lines[0].Words[0].Y, pages[1].Lines[0].Words[0].Y, 1);
    }
}
