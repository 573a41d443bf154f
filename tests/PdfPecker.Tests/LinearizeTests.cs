/*
 * Linearizing a PDF, either from a byte array or from one stream into another, must put a
 * linearization dictionary first. Its length and page-count entries must match the output, and
 * every page's text must come through unchanged. Source builds or loads the input, Texts reduces
 * each page to its trimmed text for comparison, and the theory sends one input through the stream
 * overload and the rest through the byte-array overload.
 */
using System.Text;
using System.Text.RegularExpressions;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

// Data/foreign-gs.pdf: two pages by Ghostscript, not linearized; Data/foreign-exif.pdf: one page
// by img2pdf, already linearized.
public class LinearizeTests
{
    /// <summary>
    /// "library" builds a three-page PDF in memory, with each paragraph forced onto its own page;
    /// any other name is read from the Data folder beside the test assembly.
    /// </summary>
    private static byte[] Source(string name) => name == "library"
        ? HtmlToPdf.Convert("<p>One</p><p style='page-break-before:always'>Two</p><p style='page-break-before:always'>Three</p>")
        : File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    private static string[] Texts(byte[] pdf) => PdfTextExtractor.Extract(pdf).Select(p => p.Text.Trim()).ToArray();

    [Theory]
    [InlineData("library", false)]
    [InlineData("foreign-gs.pdf", true)]
    [InlineData("foreign-exif.pdf", false)]
    public void ResultIsLinearizedAndKeepsItsPages(string name, bool stream)
    {
        var pdf = Source(name);
        byte[] result;
        if (stream)
        {
            var output = new MemoryStream();
            PdfLinearizer.Linearize(new MemoryStream(pdf), output);
            result = output.ToArray();
        }
        else
        {
            result = PdfLinearizer.Linearize(pdf);
        }

        // The linearization dictionary is the first object, within the first 1024 bytes, and gives
        // the file length and the page count.
        var head = Regex.Match(Encoding.Latin1.GetString(result, 0, Math.Min(1024, result.Length)),
            @"^%PDF-\d\.\d.*?\d+ 0 obj\s*<<\s*/Linearized 1(?<rest>.*?)>>", RegexOptions.Singleline);
        Assert.True(head.Success, "no linearization dictionary first");
        // The regex skips leading zeros, so "/L 0004321" matches a 4321-byte result as "4321".
        Assert.Equal(result.Length.ToString(), Regex.Match(head.Groups["rest"].Value, @"/L 0*(\d+)").Groups[1].Value);
        // The expected count comes from the input, so linearizing may neither add nor drop pages.
        Assert.Equal(PdfPages.Count(pdf).ToString(), Regex.Match(head.Groups["rest"].Value, @"/N 0*(\d+)").Groups[1].Value);
        Assert.True(PdfDocumentProperties.Read(result).IsLinearized);
        Assert.Equal(Texts(pdf), Texts(result));
    }
}
