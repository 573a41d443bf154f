using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfPecker;
using Xunit;

namespace PdfPecker.Tests;

/// <summary>Password protection: PdfProtector, and PdfOptions.Security when converting.</summary>
public class ProtectTests
{
    private const string Html = "<html><body><h1>Protected page</h1><p>Secret words.</p></body></html>";

    private static string Text(byte[] pdf, string? password = null) =>
        string.Join("\n", PdfTextExtractor.Extract(pdf, new PdfTextOptions { Password = password }).Select(p => p.Text));

    [Fact]
    public void Encrypt_ThenDecryptWithEitherPassword_KeepsContentAndPermissions()
    {
        byte[] plain = HtmlToPdf.Convert(Html);
        var security = new PdfSecurity
        {
            UserPassword = "user",
            OwnerPassword = "owner",
            Permissions = PdfPermissions.Print | PdfPermissions.Copy,
        };

        byte[] encrypted = PdfProtector.Encrypt(plain, security);

        Assert.False(PdfProtector.IsEncrypted(plain));
        Assert.True(PdfProtector.IsEncrypted(encrypted));
        Assert.Equal(security.Permissions, PdfDocumentProperties.Read(encrypted, "user").Permissions);
        Assert.Contains("Secret words.", Text(encrypted, "user"));
        foreach (string password in new[] { "user", "owner" })
        {
            byte[] decrypted = PdfProtector.Decrypt(encrypted, password);
            Assert.False(PdfProtector.IsEncrypted(decrypted));
            Assert.Contains("Secret words.", Text(decrypted));
        }
    }

    [Fact]
    public void StreamOverloads_EncryptAndDecrypt()
    {
        byte[] plain = HtmlToPdf.Convert(Html);
        using var encrypted = new MemoryStream();
        PdfProtector.Encrypt(new MemoryStream(plain), encrypted, new PdfSecurity { UserPassword = "u", OwnerPassword = "o" });
        Assert.True(PdfProtector.IsEncrypted(encrypted.ToArray()));

        using var decrypted = new MemoryStream();
        PdfProtector.Decrypt(new MemoryStream(encrypted.ToArray()), decrypted, "u");
        Assert.False(PdfProtector.IsEncrypted(decrypted.ToArray()));
        Assert.Contains("Secret words.", Text(decrypted.ToArray()));
    }

    [Fact]
    public void HtmlToPdf_WithSecurity_WritesAnEncryptedFile()
    {
        var security = new PdfSecurity { UserPassword = "u2", OwnerPassword = "o2", Permissions = PdfPermissions.Print };

        byte[] pdf = HtmlToPdf.Convert(Html, new PdfOptions { Security = security });

        Assert.True(PdfProtector.IsEncrypted(pdf));
        Assert.Equal(PdfPermissions.Print, PdfDocumentProperties.Read(pdf, "u2").Permissions);
        Assert.Contains("Secret words.", Text(PdfProtector.Decrypt(pdf, "o2")));
    }

    /// <summary>Files encrypted by qpdf (from a Ghostscript PDF): RC4 128-bit (R3) and AES-128 (R4).</summary>
    [Theory]
    [InlineData("secure-rc4.pdf")]
    [InlineData("secure-aes128.pdf")]
    public void Decrypt_FileOfAnotherMaker(string name)
    {
        byte[] pdf = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));
        Assert.True(PdfProtector.IsEncrypted(pdf));

        foreach (string password in new[] { "user", "owner" })
        {
            byte[] decrypted = PdfProtector.Decrypt(pdf, password);
            Assert.False(PdfProtector.IsEncrypted(decrypted));
            Assert.Contains("Made by Ghostscript", Text(decrypted));
        }
        Assert.Throws<PdfPasswordException>(() => PdfProtector.Decrypt(pdf, "wrong"));
    }

    [Fact]
    public void WrongPassword_ThrowsPdfPasswordException()
    {
        byte[] encrypted = PdfProtector.Encrypt(HtmlToPdf.Convert(Html),
            new PdfSecurity { UserPassword = "user", OwnerPassword = "owner" });

        Assert.Throws<PdfPasswordException>(() => PdfProtector.Decrypt(encrypted, "wrong"));
        Assert.Throws<PdfPasswordException>(() => PdfProtector.Decrypt(encrypted, ""));
    }

    [Fact]
    public void Encrypt_RefusesSignedAndPdfAFiles()
    {
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=Signer", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        byte[] signed = PdfSigner.Sign(HtmlToPdf.Convert(Html), new PdfSignatureOptions(certificate));
        byte[] pdfA = HtmlToPdf.Convert(Html, new PdfOptions { Conformance = PdfConformance.PdfA2b });
        var security = new PdfSecurity { OwnerPassword = "owner" };

        Assert.Throws<ArgumentException>(() => PdfProtector.Encrypt(signed, security));
        Assert.Throws<ArgumentException>(() => PdfProtector.Encrypt(pdfA, security));
    }
}
