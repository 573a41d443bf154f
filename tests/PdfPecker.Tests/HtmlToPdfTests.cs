/*
 * Converts small HTML snippets with HtmlToPdf and checks the result by reading it back.
 * PdfDocumentProperties supplies page sizes, conformance and metadata, and PdfTextExtractor
 * supplies lines with their positions. For dictionary entries, the raw bytes are searched as
 * Latin-1 text. Each test builds its own PdfOptions, so a setting made in one test cannot reach
 * another. The theory data near the end feeds option sets that must be refused with an argument
 * exception.
 */
using System.Text;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class HtmlToPdfTests
{
    /// <summary>
    /// Reduces a page to its line texts, in the order the extractor returns them, so a whole page
    /// compares as one string array.
    /// </summary>
    private static string[] LinesOf(PdfTextPage page) => page.Lines.Select(l => l.Text).ToArray();

    /// <summary>
    /// The assertions bear out CSS order for the margins: 50pt top, 20pt right, 50pt bottom, 80pt
    /// left. Y grows downward from the top edge, so on the 420pt-high page the header must lie in
    /// 0..50 and the footer in 370..420. {page} and {pages} become "1 of 2" and "2 of 2".
    /// </summary>
    [Fact]
    public void ConvertLaysOutPagesWithPageSetupHeaderAndFooter()
    {
        // The heading before the forced break keeps its page: a forced break wins over break-after: avoid.
        var pdf = HtmlToPdf.Convert(
            "<h1>Report</h1><p>First page.</p><h2>Next</h2><p style='break-before:page'>Second page.</p>",
            new PdfOptions
            {
                PageSize = PageSize.A5.Landscape,
                Margins = new PageMargins(50, 20, 50, 80),
                HeaderText = "Quarterly",
                FooterText = "Page {page} of {pages}",
            });

        var properties = PdfDocumentProperties.Read(pdf);
        Assert.Equal(2, properties.PageCount);
        // Landscape swaps A5's portrait 420 x 595 to 595 x 420; sizes are rounded because A5 is
        // not a whole number of points.
        Assert.Equal((595.0, 420.0), (Math.Round(properties.Pages[1].Width), Math.Round(properties.Pages[1].Height)));
        var pages = PdfTextExtractor.Extract(pdf);
        Assert.Equal(new[] { "Quarterly", "Report", "First page.", "Next", "Page 1 of 2" }, LinesOf(pages[0]));
        Assert.Equal(new[] { "Quarterly", "Second page.", "Page 2 of 2" }, LinesOf(pages[1]));
        // The implied body has no margin of its own, so the text starts at the left margin; header and
        // footer sit in the top and bottom margins.
        Assert.Equal(80.0, Math.Round(pages[0].Lines[1].X));
        Assert.InRange(pages[0].Lines[0].Y, 0, 50);
        Assert.InRange(pages[0].Lines[^1].Y, 370, 420);
    }

    [Fact]
    public void ConvertFileReadsStyleSheetsBesideTheHtmlAndConvertWritesToAStream()
    {
        var dir = Directory.CreateTempSubdirectory("pecker-html-");
        try
        {
            // The same HTML is converted three ways: from a file, where look.css is found beside
            // in.html; to a stream with an explicit BaseDirectory; and with a BaseDirectory but no
            // AllowFileAccess.
            string html = "<link rel='stylesheet' href='look.css'><p>Styled</p>";
            File.WriteAllText(Path.Combine(dir.FullName, "look.css"), "p { font-size: 30pt }");
            File.WriteAllText(Path.Combine(dir.FullName, "in.html"), html);
            string pdfPath = Path.Combine(dir.FullName, "out.pdf");

            HtmlToPdf.ConvertFile(Path.Combine(dir.FullName, "in.html"), pdfPath, new PdfOptions { AllowFileAccess = true });
            using var stream = new MemoryStream();
            HtmlToPdf.Convert(html, stream, new PdfOptions { AllowFileAccess = true, BaseDirectory = dir.FullName });
            // Without file access the style sheet is not read.
            var plain = HtmlToPdf.Convert(html, new PdfOptions { BaseDirectory = dir.FullName });

            // A word's height is taken as its font size: 30pt where look.css was read, 12pt where
            // it was not.
            double SizeOf(byte[] pdf) => PdfTextExtractor.Extract(pdf)[0].Lines[0].Words[0].Height;
            Assert.Equal((30.0, 30.0, 12.0), (SizeOf(File.ReadAllBytes(pdfPath)), SizeOf(stream.ToArray()), SizeOf(plain)));
        }
        finally
        {
            // Runs in finally, so the temporary directory and its files go away even when an
            // assertion fails.
            dir.Delete(true);
        }
    }

    [Fact]
    public void BookmarksPageLabelsViewerSettingsAndAttachmentsReachTheDocument()
    {
        // Compress = false leaves the dictionaries as plain text, so the regexes below can find
        // keys such as /PageLabels and /PageMode in the bytes.
        var options = new PdfOptions
        {
            Compress = false,
            PageLabels = { new PdfPageLabel(1, PdfPageNumberStyle.LowerRoman), new PdfPageLabel(2, PdfPageNumberStyle.Decimal, "A-", 5) },
            Viewer = new PdfViewerSettings { PageMode = PdfPageMode.Bookmarks, PageLayout = PdfPageLayout.TwoColumnLeft, DisplayDocTitle = true },
            Attachments = { new PdfAttachment("data.txt", "attached"u8.ToArray()) },
        };
        var pdf = HtmlToPdf.Convert("<h1>Intro</h1><h2 style='break-before:page'>Details</h2>", options);
        // The same options object is changed and reused. The second document still has Compress =
        // false, so a missing /Outlines really means no bookmarks were written.
        options.Bookmarks = false;
        var withoutBookmarks = Encoding.Latin1.GetString(HtmlToPdf.Convert("<h1>Intro</h1>", options));

        // Latin-1 maps each byte to exactly one char, so binary stream data neither breaks the
        // decoding nor shifts the text the patterns look for.
        var text = Encoding.Latin1.GetString(pdf);
        Assert.Contains("/Title (Intro)", text);
        Assert.Contains("/Title (Details)", text);
        Assert.DoesNotContain("/Outlines", withoutBookmarks);
        // Labels are given by 1-based page number but written under 0-based indexes. Page 1
        // becomes 0 with /S /r for lower roman, and page 2 becomes 1 with prefix A- and start 5.
        Assert.Matches(@"/PageLabels\s*<<\s*/Nums\s*\[\s*0\s*<<\s*/S\s*/r\s*>>\s*1\s*<<", text);
        Assert.Matches(@"/P\s*\(A-\)", text);
        Assert.Matches(@"/St\s+5", text);
        // PdfPageMode.Bookmarks is written as the PDF value /UseOutlines.
        Assert.Matches(@"/PageMode\s*/UseOutlines", text);
        Assert.Matches(@"/PageLayout\s*/TwoColumnLeft", text);
        Assert.Matches(@"/DisplayDocTitle\s+true", text);
        var attachment = Assert.Single(PdfAttachments.Extract(pdf));
        Assert.Equal(("data.txt", "attached"), (attachment.FileName, Encoding.ASCII.GetString(attachment.Data)));
    }

    [Theory]
    [InlineData(PdfConformance.PdfA2b, PdfAccessibility.None, "PDF/A-2b", null, "1.7")]
    [InlineData(PdfConformance.PdfA3u, PdfAccessibility.PdfUA1, "PDF/A-3u", "PDF/UA-1", "1.7")]
    [InlineData(PdfConformance.PdfA4, PdfAccessibility.PdfUA2, "PDF/A-4", "PDF/UA-2", "2.0")]
    public void ConformanceAndAccessibilityWriteTheirClaimsAndStructure(PdfConformance conformance, PdfAccessibility accessibility,
        string pdfA, string? pdfUA, string version)
    {
        // Only PDF/A-4 raises the file version to 2.0; A-2b and A-3u stay at 1.7. The document is
        // tagged exactly when an accessibility level is requested.
        var pdf = HtmlToPdf.Convert("<html lang='en'><h1>Title</h1><p>Text</p></html>", new PdfOptions
        {
            Conformance = conformance,
            Accessibility = accessibility,
            Title = "Archived",
            Author = "Ann Author",
        });

        var properties = PdfDocumentProperties.Read(pdf);
        Assert.Equal((pdfA, pdfUA, version, accessibility != PdfAccessibility.None),
            (properties.PdfAConformance, properties.PdfUAConformance, properties.Version, properties.IsTagged));
        // Title and author must appear in the XMP metadata packet.
        Assert.Contains("Archived", properties.XmpMetadata);
        Assert.Contains("Ann Author", properties.XmpMetadata);
        var text = Encoding.Latin1.GetString(pdf);
        // Every conformance row writes an output intent of subtype /GTS_PDFA1 with an output
        // profile.
        Assert.Contains("/OutputIntents", text);
        Assert.Contains("/GTS_PDFA1", text);
        Assert.Contains("/DestOutputProfile", text);
        // The /H1 structure element exists only in tagged output, so it is checked only then.
        if (accessibility != PdfAccessibility.None)
            Assert.Matches(@"/S\s*/H1", text);
    }

    [Fact]
    public void IgnoreCssPageRulesKeepsTheOptionsPageSizeOnAFirstPageWithItsOwnHeader()
    {
        // The @page rule asks for 300 x 300pt. With IgnoreCssPageRules, both pages keep the
        // options' portrait A5 size, including the first page that carries its own header element.
        var pdf = HtmlToPdf.Convert(
            "<style>@page { size: 300pt 300pt }</style><div data-sticky-pdf-first-header>Cover</div>"
            + "<p>One</p><p style='break-before:page'>Two</p>",
            new PdfOptions { PageSize = PageSize.A5, IgnoreCssPageRules = true });

        var pages = PdfDocumentProperties.Read(pdf).Pages;
        Assert.Equal(2, pages.Count);
        Assert.All(pages, p => Assert.Equal((420.0, 595.0), (Math.Round(p.Width), Math.Round(p.Height))));
    }

    [Fact]
    public void MaxPagesStopsALongerDocument()
    {
        const string html = "<p>One</p><p style='break-before:page'>Two</p><p style='break-before:page'>Three</p>";

        // MaxPages is an upper bound that allows exactly that many pages. Three pages pass at 3;
        // at 2 the conversion throws PdfLimitException instead of returning a shorter document.
        Assert.Equal(3, PdfPages.Count(HtmlToPdf.Convert(html, new PdfOptions { MaxPages = 3 })));
        Assert.Throws<PdfLimitException>(() => HtmlToPdf.Convert(html, new PdfOptions { MaxPages = 2 }));
    }

    [Fact]
    public void SymbolsThatLiberationLacksComeFromTheBundledSymbolsFont()
    {
        // These three symbols come from a bundled symbol font. The text must extract unchanged,
        // and the font's subset name, prefixed with +, must show in the raw bytes.
        var pdf = HtmlToPdf.Convert("<p>check ✓ circled ① star ★</p>");

        Assert.Equal("check ✓ circled ① star ★", PdfTextExtractor.Extract(pdf)[0].Lines[0].Text);
        Assert.Contains("+DejaVuSans", Encoding.Latin1.GetString(pdf));
    }

    /// <summary>
    /// Each options object breaks one rule: a zero scale; 46pt margins on a 100pt page, leaving 8 x
    /// 8pt for content; PDF/A with password security; PDF/A-4f on its own; PDF/A-2b with an
    /// attachment; PDF/A-2b with PDF/UA-2; and a watermark left at its defaults.
    /// </summary>
    public static TheoryData<PdfOptions> UnusableOptions() => new()
    {
        new PdfOptions { Scale = 0 },
        new PdfOptions { PageSize = new PageSize(100, 100), Margins = new PageMargins(46) },
        new PdfOptions { Conformance = PdfConformance.PdfA2b, Security = new PdfSecurity { UserPassword = "u" } },
        new PdfOptions { Conformance = PdfConformance.PdfA4f },
        new PdfOptions { Conformance = PdfConformance.PdfA2b, Attachments = { new PdfAttachment("a.txt", [1]) } },
        new PdfOptions { Conformance = PdfConformance.PdfA2b, Accessibility = PdfAccessibility.PdfUA2 },
        new PdfOptions { Watermark = new PdfWatermark() },
    };

    [Theory]
    [MemberData(nameof(UnusableOptions))]
    public void UnusableOptionsAreRefusedBeforeLayout(PdfOptions options)
    {
        // ThrowsAny also accepts subclasses such as ArgumentOutOfRangeException, so each row may
        // raise the more specific type.
        Assert.ThrowsAny<ArgumentException>(() => HtmlToPdf.Convert("<p>x</p>", options));
    }
}
