/*
 * Markdown is converted to PDF and the text extractor reads it back, to check that each construct
 * is rendered and its syntax is dropped. The shared Document holds a heading, a footnote reference
 * with its definition, a list, a table with a right-aligned column and a fenced code block. Other
 * tests check where the footnote lands by comparing line positions, how backtick runs pair up, and
 * how a file's front matter becomes the PDF title.
 */
using System.Text;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

public class MarkdownTests
{
    private const string Document =
        "# Quarterly Report\n\n" +
        "Sales grew again.[^growth]\n\n" +
        "- apples sold\n" +
        "- pears sold\n\n" +
        "| Fruit | Crates |\n" +
        "|-------|-------:|\n" +
        "| Apple | 120 |\n\n" +
        "```csharp\n" +
        "var total = 42;\n" +
        "```\n\n" +
        "[^growth]: Compared with the last quarter.\n";

    /// <summary>
    /// Pages are joined with newlines so that Contains checks find text on any page.
    /// </summary>
    private static string Text(byte[] pdf) =>
        string.Join("\n", PdfTextExtractor.Extract(pdf).Select(page => page.Text));

    [Fact]
    public void Convert_HeadingListTableCodeAndFootnote_AllReachThePdfText()
    {
        byte[] pdf = MarkdownToPdf.Convert(Document);

        string text = Text(pdf);
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
        Assert.Contains("Quarterly Report", text);
        Assert.Contains("apples sold", text);
        Assert.Contains("pears sold", text);
        Assert.Contains("Fruit", text);
        Assert.Contains("Crates", text);
        Assert.Contains("120", text);
        Assert.Contains("var total = 42;", text);
        Assert.Contains("Compared with the last quarter.", text);
        // The raw Markdown syntax is rendered, not copied.
        Assert.DoesNotContain("[^growth]", text);
        Assert.DoesNotContain("```", text);
        // "|---" would be the table's delimiter row copied through as plain text.
        Assert.DoesNotContain("|---", text);
    }

    [Fact]
    public void Convert_Footnote_IsSetAtTheFootOfThePageThatRefersToIt()
    {
        // Paged footnotes: the note is the last text of the first page, below the code block,
        // not an end note after it in the flow.
        PdfTextPage page = Assert.Single(PdfTextExtractor.Extract(MarkdownToPdf.Convert(Document)));

        Assert.Contains("Compared with the last quarter.", page.Lines[^1].Text);
        // Single also fails unless exactly one line holds the code.
        PdfTextLine code = page.Lines.Single(line => line.Text.Contains("var total = 42;"));
        PdfTextLine note = page.Lines[^1];
        // The absolute difference works whichever way Y grows; more than half the page height
        // means the note is not simply the line after the code.
        Assert.True(Math.Abs(note.Y - code.Y) > page.Height / 2,
            $"The footnote (y {note.Y}) stands right after the code (y {code.Y}) instead of at the foot of the page.");
    }

    [Fact]
    public void Convert_CodeSpansAfterAnUnclosedLongerOpener_AreAllRecognised()
    {
        // The three-backtick opener has no closing run of three, so it stays literal, while the
        // single-backtick pairs after it still form code spans whose backticks disappear.
        string text = Text(MarkdownToPdf.Convert("```a `b` c `d` e\n"));

        Assert.Contains("```a b c d e", text);
    }

    [Fact]
    public void ConvertFile_FrontMatterTitleBecomesThePdfTitle()
    {
        // A fresh folder per run keeps repeated or parallel runs apart, and the finally block
        // removes it even when an assertion fails.
        string folder = Path.Combine(Path.GetTempPath(), "pdfpecker-md-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            string source = Path.Combine(folder, "notes.md");
            string target = Path.Combine(folder, "notes.pdf");
            File.WriteAllText(source, "---\ntitle: Field Notes\n---\n\nBody text here.\n");

            MarkdownToPdf.ConvertFile(source, target);

            byte[] pdf = File.ReadAllBytes(target);
            Assert.Equal("Field Notes", PdfDocumentProperties.Read(pdf).Title);
            string text = Text(pdf);
            Assert.Contains("Body text here.", text);
            // The front matter block must be consumed rather than printed as body text.
            Assert.DoesNotContain("title:", text);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
