using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

// Pages of 400x300 pt with 20 pt margins leave a flow of 360x260 pt; with a line height of 20 pt a
// page takes twelve lines (each line box comes out a hair taller than 20 pt).
public class LayoutTests
{
    private static byte[] Pdf(string body, string lineHeight = "20pt", bool shrinkToFit = true) => HtmlToPdf.Convert(
        $"<html><body style='font-family:Helvetica;font-size:10pt;line-height:{lineHeight};margin:0'>{body}</body></html>",
        new PdfOptions { PageSize = new PageSize(400, 300), Margins = new PageMargins(20), ShrinkToFit = shrinkToFit });

    // Every word with the number of its page (from 1), in reading order.
    private static List<(int Page, PdfTextWord Word)> Words(byte[] pdf) =>
        PdfTextExtractor.Extract(pdf).SelectMany(p => p.Lines.SelectMany(l => l.Words).Select(w => (p.PageNumber, w))).ToList();

    private static (int Page, PdfTextWord Word) Find(List<(int Page, PdfTextWord Word)> words, string text) =>
        Assert.Single(words, w => w.Word.Text == text);

    private static string Lines(string prefix, int count) =>
        string.Concat(Enumerable.Range(1, count).Select(i => $"{prefix}{i}<br>"));

    [Fact]
    public void TableFloatFlexRowAndPageBreakLandOnTheirPages()
    {
        var pdf = Pdf("""
            <table border='1'><tr><th>HeadA</th><th>HeadB</th></tr><tr><td>RowOne</td><td>ValOne</td></tr><tr><td>RowTwo</td><td>ValTwo</td></tr></table>
            <div style='float:left;width:80pt;height:60pt;background:red'>FloatBox</div>
            <p style='margin:0'>Beside the float</p>
            <div style='display:flex'><div style='width:100pt'>FlexA</div><div style='width:100pt'>FlexB</div></div>
            <div style='page-break-before:always'>AfterBreak</div>
            """, "normal");
        var words = Words(pdf);

        Assert.Equal(2, PdfToImage.GetPageCount(pdf));
        var (headA, headB, rowOne, valOne, rowTwo) = (Find(words, "HeadA").Word, Find(words, "HeadB").Word,
            Find(words, "RowOne").Word, Find(words, "ValOne").Word, Find(words, "RowTwo").Word);
        Assert.True(headA.Y < rowOne.Y && rowOne.Y < rowTwo.Y, "the table rows are out of order");
        Assert.Equal(headA.Y, headB.Y, 0.5);
        Assert.Equal(rowOne.Y, valOne.Y, 0.5);
        Assert.True(valOne.X >= rowOne.X + rowOne.Width, "the cells of a row overlap");
        var box = Find(words, "FloatBox").Word;
        Assert.True(box.Y > rowTwo.Y, "the float is not below the table");
        foreach (var text in new[] { "Beside", "FlexA" })
        {
            var beside = Find(words, text).Word;
            Assert.True(beside.X >= box.X + 80 - 0.5 && beside.Y < box.Y + 60, $"{text} is not beside the float");
        }
        var (flexA, flexB) = (Find(words, "FlexA").Word, Find(words, "FlexB").Word);
        Assert.Equal(flexA.Y, flexB.Y, 0.5);
        Assert.Equal(100, flexB.X - flexA.X, 0.5);
        Assert.Equal(2, Find(words, "AfterBreak").Page);
        Assert.All(words.Where(w => w.Word.Text != "AfterBreak"), w => Assert.Equal(1, w.Page));
    }

    [Theory]
    // Seventeen one-line rows fill page 1 up to less than a five-line row: the row moves to page 2 whole.
    [InlineData(17, 5, 2)]
    // A row of thirty lines is taller than a page: it starts on page 1 and goes on under the header on page 2.
    [InlineData(1, 30, 1)]
    public void TableRowsGoOnUnderTheRepeatedHeader(int rowsBefore, int lines, int firstLinePage)
    {
        var pdf = Pdf("<table><thead><tr><th>HeadCell</th></tr></thead><tbody>"
            + string.Concat(Enumerable.Range(1, rowsBefore).Select(i => $"<tr><td>Row{i}</td></tr>"))
            + $"<tr><td>{Lines("Cell", lines)}</td></tr><tr><td>Last</td></tr></tbody></table>", "normal");
        var words = Words(pdf);

        Assert.Equal(firstLinePage, Find(words, "Cell1").Page);
        Assert.Equal(1, Find(words, $"Row{rowsBefore}").Page);
        var page2 = words.Where(w => w.Page == 2).ToList();
        Assert.Equal("HeadCell", page2[0].Word.Text);
        Assert.All(page2.Skip(1), w => Assert.True(w.Word.Y > page2[0].Word.Y, $"{w.Word.Text} is not below the header"));
        Assert.Equal($"Cell{lines}", page2[^2].Word.Text);
        Assert.Equal("Last", page2[^1].Word.Text);
        Assert.Equal(2, PdfToImage.GetPageCount(pdf));
    }

    [Fact]
    public void ACollapsedTableRowOverAPageGoesOnUnderTheRepeatedHeader()
    {
        var pdf = Pdf("<table style='border-collapse:collapse'><thead><tr><th>HeadCell</th></tr></thead><tbody>"
            + $"<tr><td>Row1</td></tr><tr><td>{Lines("Cell", 30)}</td></tr></tbody></table>", "normal");
        var page2 = Words(pdf).Where(w => w.Page == 2).ToList();

        Assert.Equal("HeadCell", page2[0].Word.Text);
        Assert.Equal("Cell30", page2[^1].Word.Text);
    }

    [Fact]
    public void TheFooterClosesThePageWhenAHeaderTooTallToRepeatIsLeftOut()
    {
        // The 150 pt header is over half a page, so only the footer is repeated at the break before the moved row.
        var words = Words(Pdf("<table><thead><tr><th style='height:150pt'>HeadCell</th></tr></thead><tfoot><tr><td>FootCell</td></tr></tfoot><tbody>"
            + string.Concat(Enumerable.Range(1, 5).Select(i => $"<tr><td>Row{i}</td></tr>")) + $"<tr><td>{Lines("Moved", 4)}</td></tr></tbody></table>", "normal"));

        Assert.Equal(2, Find(words, "Moved1").Page);
        Assert.Equal(new[] { 1, 2 }, words.Where(w => w.Word.Text == "FootCell").Select(w => w.Page));
    }

    [Theory]
    // A 200 pt wide table with 10 pt borders and a ratio of 2 is 100 pt tall inside its borders, or
    // 100 pt tall with them when the ratio sizes the border box.
    [InlineData("content-box", 120)]
    [InlineData("border-box", 100)]
    public void ATableTakesItsHeightFromItsAspectRatio(string sizing, int height)
    {
        double AfterY(string box) => Find(Words(Pdf(box + "<div>After</div>")), "After").Word.Y;

        Assert.Equal(AfterY($"<div style='height:{height}pt'></div>"),
            AfterY($"<table style='box-sizing:{sizing};width:200pt;aspect-ratio:2;border:10pt solid;border-spacing:0'><tr><td>Cell</td></tr></table>"), 1.0);
    }

    [Theory]
    // Widows: twelve lines fit and the thirteenth would stand alone on page 2, so one more goes along.
    [InlineData(0, 13, "", 11)]
    [InlineData(0, 13, "widows:1", 12)]
    [InlineData(0, 13, "widows:3", 10)]
    // Orphans: one line fits at the page foot, so the paragraph starts on page 2 ...
    [InlineData(235, 3, "", 0)]
    [InlineData(235, 3, "orphans:1", 1)]
    // ... also when that line ends at the very foot of the page.
    [InlineData(240, 3, "", 0)]
    [InlineData(200, 5, "orphans:4", 0)]
    public void WidowsAndOrphansMoveLinesToTheNextPage(int spacer, int lines, string style, int onFirstPage)
    {
        var words = Words(Pdf($"<div style='height:{spacer}pt'></div><p style='margin:0;{style}'>{Lines("L", lines)}</p>"));

        Assert.Equal(lines, words.Count);
        Assert.Equal(onFirstPage, words.Count(w => w.Page == 1));
        Assert.All(words, w => Assert.InRange(w.Page, 1, 2));
    }

    [Theory]
    // break-after: avoid keeps a box with the next one; headings carry it by default.
    [InlineData("<h2 style='margin:0;line-height:20pt'>Lead</h2><p style='margin:0'>Next</p>", 2)]
    [InlineData("<div style='break-after:avoid'>Lead</div><div>Next</div>", 2)]
    [InlineData("<div>Lead</div><div style='break-before:avoid'>Next</div>", 2)]
    [InlineData("<div>Lead</div><div>Next</div>", 1)]
    [InlineData("<div style='break-inside:avoid'>Lead<br>Next</div>", 2)]
    public void BreakAvoidanceKeepsBoxesTogether(string boxes, int leadPage)
    {
        var words = Words(Pdf($"<div style='height:225pt'></div>{boxes}"));

        Assert.Equal(leadPage, Find(words, "Lead").Page);
        Assert.Equal(2, Find(words, "Next").Page);
    }

    [Theory]
    // Capped to the page's height, the image moves to page 2 whole, and what follows starts page 3.
    [InlineData("<div>Before</div><img src='{0}' style='display:block;width:300pt;height:300pt'><div>After</div>", 2, 260, 260, 3, 20)]
    // Capped to the content width (the page not shrunk to fit), its height follows and so does the box's.
    [InlineData("<img src='{0}' style='display:block;width:720pt;height:100pt'><div>After</div>", 1, 360, 50, 1, 70)]
    public void AnImageCappedToThePageTakesOnlyItsDrawnSize(string body, int page, double width, double height, int afterPage, double afterTop)
    {
        var png = Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "layout-rb.png")));
        var pdf = Pdf(string.Format(body, "data:image/png;base64," + png), shrinkToFit: false);

        var placed = Assert.Single(Assert.Single(PdfImages.Extract(pdf)).Placements);
        Assert.Equal((page, width, height), (placed.PageNumber, Math.Round(placed.Width), Math.Round(placed.Height)));
        var after = Find(Words(pdf), "After");
        Assert.Equal(afterPage, after.Page);
        Assert.InRange(after.Word.Y - afterTop, 0, 6);
    }

    [Theory]
    // Items stretch across the cross axis unless told otherwise, so centred text centres in the
    // container's width (or the grid cell's), not in the width of the text.
    [InlineData("<div style='display:flex;flex-direction:column;width:180pt;text-align:center'><div>Mid</div></div>", 110.0)]
    [InlineData("<div style='display:grid;grid-template-columns:180pt 100pt;text-align:center'><div>Mid</div><div>x</div></div>", 110.0)]
    // A page's bottom-center box is such a column flexbox across the page, between its margins.
    [InlineData("<style>@page { @bottom-center { content: 'Mid' } }</style><div>x</div>", 200.0)]
    [InlineData("<div style='display:flex;flex-direction:column;width:180pt;text-align:center;align-items:start'><div>Mid</div></div>", null)]
    public void ItemsStretchAcrossTheCrossAxisByDefault(string body, double? center)
    {
        var mid = Find(Words(Pdf(body)), "Mid").Word;

        Assert.Equal(center ?? 20 + mid.Width / 2, mid.X + mid.Width / 2, 0.5);
    }

    [Fact]
    public void FlexItemsShareTheRowByTheirRules()
    {
        var words = Words(Pdf("""
            <div style='display:flex;justify-content:space-between;width:300pt'><span>JA</span><span>JB</span><span>JC</span></div>
            <div style='display:flex;width:300pt'><div style='flex:1'>GA</div><div style='flex:2'>GB</div></div>
            <div style='display:flex;flex-wrap:wrap;width:100pt'><div style='width:60pt'>WA</div><div style='width:60pt'>WB</div></div>
            <div style='display:flex;flex-direction:row-reverse;width:300pt'><div>RA</div><div style='width:50pt'>RB</div></div>
            <div style='display:flex;align-items:flex-end;height:40pt'><div style='height:40pt;width:30pt'>Tall</div><div>End</div></div>
            """));
        (double X, double Y, double Right) At(string text) { var w = Find(words, text).Word; return (w.X, w.Y, w.X + w.Width); }

        Assert.Equal(20, At("JA").X, 0.5);
        Assert.Equal(320, At("JC").Right, 0.5);
        Assert.Equal(At("JB").X - At("JA").Right, At("JC").X - At("JB").Right, 0.5);
        Assert.Equal(120, At("GB").X, 0.5);
        Assert.Equal(At("WA").X, At("WB").X, 0.5);
        Assert.True(At("WB").Y > At("WA").Y, "the wrapped item is not on the next line");
        Assert.Equal(320, At("RA").Right, 0.5);
        Assert.Equal(At("RA").X - 50, At("RB").X, 0.5);
        Assert.True(At("End").Y > At("Tall").Y + 20, "the short item is not at the end of the cross axis");
    }

    [Fact]
    public void AWrappingRowReverseFlexFillsItsLinesInDocumentOrder()
    {
        // Two of the 120 pt items fit a line: FA and FB share the first, FA at its right end, and FC
        // starts the second line at the right.
        var words = Words(Pdf("<div style='display:flex;flex-direction:row-reverse;flex-wrap:wrap;width:300pt'>"
            + "<div style='width:120pt'>FA</div><div style='width:120pt'>FB</div><div style='width:120pt'>FC</div></div>"));
        var (a, b, c) = (Find(words, "FA").Word, Find(words, "FB").Word, Find(words, "FC").Word);

        Assert.Equal((200.0, 80.0, 200.0), (Math.Round(a.X), Math.Round(b.X), Math.Round(c.X)));
        Assert.Equal(a.Y, b.Y, 0.5);
        Assert.True(c.Y > a.Y, "FC is not on the second line");
    }
}
