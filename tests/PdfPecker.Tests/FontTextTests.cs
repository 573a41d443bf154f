using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

/// <summary>Fonts and text in HtmlToPdf: embedding, right-to-left order, hyphenation, added fonts.</summary>
public class FontTextTests
{
    private static string[] Lines(byte[] pdf) =>
        PdfTextExtractor.Extract(pdf).SelectMany(p => p.Lines).Select(l => l.Text).ToArray();

    [Fact]
    public void Convert_LatinAndHebrewLines_EmbedSubsetFontsAndKeepReadingOrder()
    {
        byte[] pdf = HtmlToPdf.Convert(
            "<p>Plain Latin line</p><p dir='rtl' lang='he'>שלום עולם טוב</p>",
            new PdfOptions { EmbedStandardFonts = true, Compress = false });

        PdfTextPage page = Assert.Single(PdfTextExtractor.Extract(pdf));
        Assert.Equal(["Plain Latin line", "שלום עולם טוב"], page.Lines.Select(l => l.Text));
        Assert.False(page.Lines[0].RightToLeft);
        PdfTextLine hebrew = page.Lines[1];
        Assert.True(hebrew.RightToLeft);
        // The first word read is drawn rightmost.
        Assert.True(hebrew.Words[0].X > hebrew.Words[^1].X);

        // Every font is an embedded TrueType subset with a ToUnicode map; none is left to the viewer.
        string dictionaries = Encoding.Latin1.GetString(pdf);
        var fonts = Regex.Matches(dictionaries, @"/Type /Font /Subtype /Type0 /BaseFont /([A-Z]{6})\+(\w+)[^>]*/ToUnicode \d+ 0 R");
        Assert.NotEmpty(fonts);
        Assert.All(Regex.Matches(dictionaries, @"/Type /Font /Subtype /(\w+)"), m => Assert.Contains(m.Groups[1].Value, new[] { "Type0", "CIDFontType2" }));
        Assert.Equal(fonts.Count, Regex.Matches(dictionaries, @"/FontFile2 \d+ 0 R").Count);
        // A subset holds a few glyphs, far less than the whole font's several hundred kilobytes.
        Assert.All(Regex.Matches(dictionaries, @"/Length1 (\d+)"), m => Assert.InRange(int.Parse(m.Groups[1].Value), 1, 30000));
    }

    [Theory]
    [InlineData("lang='de' style='hyphens:auto;width:150pt'", "Donaudampfschifffahrtsgesellschaft", true)]
    [InlineData("lang='de' style='width:150pt'", "Donaudampfschifffahrtsgesellschaft", false)]
    [InlineData("style='width:150pt'", "Donau&shy;dampf&shy;schiff&shy;fahrts&shy;gesellschaft", true)]
    [InlineData("style='hyphens:none;width:150pt'", "Donau&shy;dampf&shy;schiff&shy;fahrts&shy;gesellschaft", false)]
    public void Convert_LongWord_BreaksWithAHyphenOnlyWhereHyphensAllow(string attributes, string word, bool hyphenated)
    {
        byte[] pdf = HtmlToPdf.Convert($"<p {attributes}>Die Versammlung beschloss die {word} aufzulösen.</p>");

        string[] lines = Lines(pdf);

        Assert.Equal(hyphenated, lines.Any(l => l.EndsWith('-')));
        // Joined again, the lines give the sentence, with the hyphens of the breaks gone.
        Assert.Equal("Die Versammlung beschloss die Donaudampfschifffahrtsgesellschaft aufzulösen.",
            Regex.Replace(string.Join("\n", lines), "-\n", "").Replace('\n', ' '));
    }

    [Fact]
    public void Convert_FontAddedToTheCollection_IsUsedForItsFamily()
    {
        // The bundled Liberation Mono, under a family name the library does not know itself.
        using Stream resource = typeof(HtmlToPdf).Assembly.GetManifestResourceStream("PdfPecker.Fonts.Bundled.LiberationMono-Regular.ttf.br")!;
        using var font = new MemoryStream();
        using (var brotli = new BrotliStream(resource, CompressionMode.Decompress))
            brotli.CopyTo(font);
        var fonts = new FontCollection().Add(font.ToArray(), "Pecker Test Face");

        byte[] pdf = HtmlToPdf.Convert("<p style=\"font-family:'Pecker Test Face'\">Custom face text</p>", new PdfOptions { Fonts = fonts });

        PdfTextLine line = Assert.Single(Assert.Single(PdfTextExtractor.Extract(pdf)).Lines);
        Assert.Equal("Custom face text", line.Text);
        Assert.All(line.Words, w => Assert.Equal("LiberationMono", w.FontName));
    }

    [Fact]
    public void Add_DataWithoutAFont_ThrowsAndLeavesTheCollectionEmpty()
    {
        var fonts = new FontCollection();

        Assert.Throws<FormatException>(() => fonts.Add(new byte[64]));
        Assert.Equal(0, fonts.Count);
    }
}
