using System.Text;
using System.Text.RegularExpressions;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

// Reading jobs on PDFs made by other tools.
public class ForeignPdfTests
{
    private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    // Data/foreign-imagemagick-thumb.pdf: ImageMagick 6 `convert small.png out.pdf` (an 80x60 PNG); its page has
    // a /Thumb image, which does not belong in the first page's section of a linearized file.
    [Fact]
    public void LinearizeLeavesThePageThumbnailOutOfTheFirstPageSection()
    {
        var result = PdfLinearizer.Linearize(Data("foreign-imagemagick-thumb.pdf"));

        string text = Encoding.Latin1.GetString(result);
        long endOfFirstPage = long.Parse(Regex.Match(text, @"/Linearized 1.*?/E (\d+)", RegexOptions.Singleline).Groups[1].Value);
        string thumb = Regex.Match(text, @"/Thumb (\d+) 0 R").Groups[1].Value;
        int thumbAt = Regex.Match(text, @"(?<=\n)" + thumb + @" 0 obj\b").Index;
        Assert.True(thumbAt >= endOfFirstPage, $"thumbnail at {thumbAt}, first page ends at {endOfFirstPage}");
        Assert.Equal(PdfTextExtractor.Extract(Data("foreign-imagemagick-thumb.pdf")).Count, PdfTextExtractor.Extract(result).Count);
    }

    // Data/foreign-rc4-40-noprint.pdf: `qpdf --allow-weak-crypto --encrypt "" owner 40 --print=n -- foreign-gs.pdf out.pdf`
    // (R 2, P -8): an R2 file sets bits 9 to 12 whatever it allows, so they follow the four R2 bits.
    [Fact]
    public void Revision2PermissionsFollowTheirFourBits()
    {
        var properties = PdfDocumentProperties.Read(Data("foreign-rc4-40-noprint.pdf"));

        Assert.True(properties.IsEncrypted);
        Assert.Equal(PdfPermissions.All & ~(PdfPermissions.Print | PdfPermissions.PrintHighQuality), properties.Permissions);
    }
}
