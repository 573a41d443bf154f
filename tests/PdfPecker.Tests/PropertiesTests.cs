using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

// Data/foreign-gs.pdf: PDF 1.7 by Ghostscript 10.00.0, title "Foreign Two Pages", author
// "Ghostscript Maker", two 300x200 pt pages.
public class PropertiesTests
{
    private static readonly string ForeignPath = Path.Combine(AppContext.BaseDirectory, "Data", "foreign-gs.pdf");

    [Fact]
    public void ReadsWhatTheLibraryWrote()
    {
        var pdf = HtmlToPdf.Convert("<p>One</p><p style='page-break-before:always'>Two</p>", new PdfOptions
        {
            PageSize = PageSize.A5,
            Title = "Report",
            Author = "Ann Author",
            Subject = "Tests",
            Keywords = "pdf, pages",
            CustomProperties = { ["Project"] = "Pecker" },
        });

        var properties = PdfDocumentProperties.Read(pdf);

        Assert.Equal(("Report", "Ann Author", "Tests", "pdf, pages"),
            (properties.Title, properties.Author, properties.Subject, properties.Keywords));
        Assert.Equal("Pecker", properties.CustomProperties["Project"]);
        Assert.Equal(2, properties.PageCount);
        Assert.Equal((420.0, 595.0, 0), (Math.Round(properties.Pages[1].Width), Math.Round(properties.Pages[1].Height), properties.Pages[1].Rotation));
        Assert.Equal((false, PdfPermissions.All, null), (properties.IsEncrypted, properties.Permissions, properties.PdfAConformance));
    }

    [Fact]
    public void ReadsAFileOfAnotherMaker()
    {
        var properties = PdfDocumentProperties.ReadFile(ForeignPath);

        Assert.Equal(("Foreign Two Pages", "Ghostscript Maker", "GPL Ghostscript 10.00.0", "1.7"),
            (properties.Title, properties.Author, properties.Producer, properties.Version));
        Assert.Equal(new[] { (1, 300.0, 200.0), (2, 300.0, 200.0) }, properties.Pages.Select(p => (p.Number, p.Width, p.Height)));
        Assert.NotNull(properties.CreationDate);
        Assert.False(properties.IsLinearized);
    }

    [Fact]
    public void EncryptedFileGivesItsPermissions()
    {
        var pdf = HtmlToPdf.Convert("<p>secret</p>", new PdfOptions
        {
            Title = "Secret",
            Security = new PdfSecurity { UserPassword = "user", OwnerPassword = "owner", Permissions = PdfPermissions.Print | PdfPermissions.Copy },
        });

        var properties = PdfDocumentProperties.Read(pdf, "user");

        Assert.Equal(("Secret", true, PdfPermissions.Print | PdfPermissions.Copy), (properties.Title, properties.IsEncrypted, properties.Permissions));
        Assert.Throws<PdfPasswordException>(() => PdfDocumentProperties.Read(pdf, "wrong"));
    }

    [Fact]
    public void PdfAConformanceAndAttachment()
    {
        var pdf = HtmlToPdf.Convert("<p>archive</p>", new PdfOptions
        {
            Conformance = PdfConformance.PdfA3b,
            Attachments = { new PdfAttachment("data.txt", "hello"u8.ToArray()) },
        });

        var properties = PdfDocumentProperties.Read(new MemoryStream(pdf));

        Assert.Equal("PDF/A-3b", properties.PdfAConformance);
        Assert.Equal(1, properties.PageCount);
        var attachment = Assert.Single(PdfAttachments.Extract(pdf));
        Assert.Equal(("data.txt", "hello"), (attachment.FileName, System.Text.Encoding.ASCII.GetString(attachment.Data)));
    }
}
