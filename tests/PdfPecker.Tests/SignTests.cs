using System.Formats.Asn1;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using PdfPecker;
using TimestampAuthority;
using Xunit;

namespace PdfPecker.Tests;

/// <summary>
/// Signing, verifying and long-term validation data, with certificates made here and
/// timestamps from the stand-in timestamp authority on 127.0.0.1.
/// </summary>
public class SignTests
{
    private const string Html = "<html><body><h1>Contract</h1><p>Signed words.</p></body></html>";

    private static readonly RSA RootKey = RSA.Create(2048);
    private static readonly X509Certificate2 Root = MakeRoot();
    private static readonly RSA IntermediateKey = RSA.Create(2048);
    private static readonly X509Certificate2 Intermediate = MakeIntermediate();
    private static readonly X509Certificate2 Signer = MakeSigner();

    private static X509Certificate2 MakeRoot()
    {
        var request = new CertificateRequest("CN=Test Root CA", RootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    }

    private static X509Certificate2 MakeIntermediate()
    {
        var request = new CertificateRequest("CN=Test Intermediate CA", IntermediateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Root, true, false));
        using var certificate = request.Create(Root, DateTimeOffset.UtcNow.AddHours(-12), DateTimeOffset.UtcNow.AddMonths(6), [7, 1]);
        return certificate.CopyWithPrivateKey(IntermediateKey);
    }

    private static X509Certificate2 MakeSigner()
    {
        var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Alice Signer, O=Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(Intermediate, true, false));
        using var certificate = request.Create(Intermediate, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddMonths(1), [7, 2]);
        return certificate.CopyWithPrivateKey(key);
    }

    private static PdfSignatureVerificationOptions Trusting(params X509Certificate2[] roots) =>
        new() { TrustedRoots = new X509Certificate2Collection(roots) };

    [Fact]
    public void SignFile_VisibleCertifiedAndTimestamped_VerifiesAsValid()
    {
        using var tsa = TimestampServer.Start();
        string input = Path.Combine(Path.GetTempPath(), $"secure-{Guid.NewGuid():N}.pdf");
        string output = Path.ChangeExtension(input, ".signed.pdf");
        File.WriteAllBytes(input, HtmlToPdf.Convert(Html));
        try
        {
            var options = new PdfSignatureOptions(Signer)
            {
                ExtraCertificates = [Intermediate],
                Reason = "Approval",
                Location = "Test lab",
                Appearance = new PdfSignatureAppearance { Page = 1, X = 50, Y = 50, Width = 220, Height = 60 },
                Certification = PdfCertificationLevel.FormFilling,
                TimestampUrl = tsa.Url,
            };

            PdfSigner.SignFile(input, output, options);

            var result = Assert.Single(PdfSignatureVerifier.VerifyFile(output, Trusting(Root, tsa.Certificate)));
            Assert.True(result.Valid, string.Join(" ", result.Problems.Concat(result.ChainErrors)));
            Assert.True(result.CoversWholeDocument);
            Assert.Equal("Alice Signer", result.SignerName);
            Assert.Equal("Approval", result.Reason);
            Assert.Equal(PdfCertificationLevel.FormFilling, result.CertificationLevel);
            Assert.True(result.HasTimestamp);
            Assert.True(result.TimestampValid);
            Assert.True(result.TimestampTrusted);
            Assert.Equal(1, tsa.Granted);
            // The box stands where the appearance says, measured from the page's lower-left corner.
            Assert.Contains("/Rect [50 50 270 110]", Encoding.Latin1.GetString(File.ReadAllBytes(output)));
        }
        finally
        {
            File.Delete(input);
            File.Delete(output);
        }
    }

    [Fact]
    public async Task SignAsync_PadesWithTimestamp_VerifiesAsValid()
    {
        using var tsa = TimestampServer.Start();
        var options = new PdfSignatureOptions(Signer)
        {
            ExtraCertificates = [Intermediate],
            Format = PdfSignatureFormat.PAdES,
            TimestampUrl = tsa.Url,
        };

        byte[] signed = await PdfSigner.SignAsync(HtmlToPdf.Convert(Html), options);

        var result = Assert.Single(PdfSignatureVerifier.Verify(signed, Trusting(Root, tsa.Certificate)));
        Assert.True(result.Valid, string.Join(" ", result.Problems.Concat(result.ChainErrors)));
        Assert.Equal("ETSI.CAdES.detached", result.SubFilter);
        Assert.True(result.TimestampValid);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(2)]
    public void Verify_OneByteChangedInSignedRange_IsNotValid(int range)
    {
        byte[] signed = PdfSigner.Sign(HtmlToPdf.Convert(Html), new PdfSignatureOptions(Signer) { ExtraCertificates = [Intermediate] });
        var before = Assert.Single(PdfSignatureVerifier.Verify(signed, Trusting(Root)));
        Assert.True(before.Valid);

        // A byte in the middle of the first or of the second signed range.
        long at = before.ByteRange[range] + before.ByteRange[range + 1] / 2;
        byte[] changed = (byte[])signed.Clone();
        changed[at] ^= 0x01;

        var after = Assert.Single(PdfSignatureVerifier.Verify(changed, Trusting(Root)));
        Assert.False(after.DigestMatches);
        Assert.False(after.Valid);
    }

    private static byte[] Data(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", name));

    /// <summary>A Ghostscript PDF signed by pdfsig (NSS) into its signature field Sig1.</summary>
    [Fact]
    public void Verify_FileSignedByAnotherTool()
    {
        byte[] signed = Data("secure-pdfsig.pdf");

        var result = Assert.Single(PdfSignatureVerifier.Verify(signed));
        Assert.True(result.IsIntact, string.Join(" ", result.Problems));
        Assert.True(result.CoversWholeDocument);
        Assert.Equal("Sig1", result.FieldName);
        Assert.Equal("Outside Signer", result.SignerName);
        Assert.Equal("Signed elsewhere", result.Reason);

        byte[] changed = (byte[])signed.Clone();
        changed[result.ByteRange[1] / 2] ^= 0x01;
        Assert.False(Assert.Single(PdfSignatureVerifier.Verify(changed)).IsIntact);
    }

    /// <summary>A Ghostscript PDF with an empty signature field Sig1.</summary>
    [Fact]
    public void Sign_IntoEmptyFieldOfAnotherMaker_OnlyOnce()
    {
        byte[] signed = PdfSigner.Sign(Data("secure-sigfield.pdf"),
            new PdfSignatureOptions(Signer) { FieldName = "Sig1", ExtraCertificates = [Intermediate] });

        var result = Assert.Single(PdfSignatureVerifier.Verify(signed, Trusting(Root)));
        Assert.Equal("Sig1", result.FieldName);
        Assert.True(result.Valid, string.Join(" ", result.Problems.Concat(result.ChainErrors)));
        Assert.Throws<PdfSignatureException>(() => PdfSigner.Sign(signed, new PdfSignatureOptions(Signer) { FieldName = "Sig1" }));
    }

    [Fact]
    public void AddValidationData_EmbedsCertificatesRevocationDataAndDocumentTimestamp()
    {
        using var tsa = TimestampServer.Start();
        // Signed with the leaf alone: the chain only builds once the intermediate is embedded.
        byte[] signed = PdfSigner.Sign(HtmlToPdf.Convert(Html),
            new PdfSignatureOptions(Signer) { Certification = PdfCertificationLevel.FormFilling });
        Assert.False(Assert.Single(PdfSignatureVerifier.Verify(signed, Trusting(Root))).ChainTrusted);

        var crl = new CertificateRevocationListBuilder();
        crl.AddEntry(new byte[] { 9, 9, 9 }, DateTimeOffset.UtcNow.AddDays(-1));
        byte[] crlDer = crl.Build(Intermediate, BigInteger.One, DateTimeOffset.UtcNow.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var options = new PdfLtvOptions
        {
            Certificates = [Intermediate],
            Crls = [crlDer],
            OcspResponses = [OcspResponse(Signer, Intermediate, IntermediateKey)],
            TimestampUrl = tsa.Url,
        };

        byte[] ltv = PdfSigner.AddValidationData(signed, options);

        var results = PdfSignatureVerifier.Verify(ltv, Trusting(Root, tsa.Certificate));
        Assert.Equal(2, results.Count);
        var signature = results.Single(r => !r.IsDocumentTimestamp);
        Assert.True(signature.Valid, string.Join(" ", signature.Problems.Concat(signature.ChainErrors).Concat(signature.DisallowedChanges)));
        Assert.True(signature.UpdatesAfterSigning > 0);
        var timestamp = results.Single(r => r.IsDocumentTimestamp);
        Assert.True(timestamp.Valid, string.Join(" ", timestamp.Problems.Concat(timestamp.ChainErrors)));
        Assert.True(timestamp.TimestampTrusted);
        // The CRL and the OCSP response are stored and listed for the signature.
        string text = Encoding.Latin1.GetString(ltv);
        Assert.Matches(@"/Type /DSS .*/OCSPs \[\d+ 0 R\] /CRLs \[\d+ 0 R\]", text);
        Assert.Matches(@"/Type /VRI .*/OCSP \[\d+ 0 R\] /CRL \[\d+ 0 R\]", text);
    }

    [Fact]
    public void AddValidationData_RefusesBadInput()
    {
        byte[] unsigned = HtmlToPdf.Convert(Html);
        byte[] signed = PdfSigner.Sign(unsigned, new PdfSignatureOptions(Signer));

        Assert.Throws<PdfSignatureException>(() => PdfSigner.AddValidationData(unsigned));
        Assert.Throws<ArgumentException>(() => PdfSigner.AddValidationData(signed, new PdfLtvOptions { Crls = [[1, 2, 3]] }));
        Assert.Throws<ArgumentException>(() => PdfSigner.AddValidationData(signed, new PdfLtvOptions { OcspResponses = [[0x30, 0]] }));
    }

    [Fact]
    public void Sign_RefusesWhatTheCertificationForbids()
    {
        byte[] pdf = HtmlToPdf.Convert(Html);
        byte[] noChanges = PdfSigner.Sign(pdf, new PdfSignatureOptions(Signer) { Certification = PdfCertificationLevel.NoChanges });
        byte[] formFilling = PdfSigner.Sign(pdf, new PdfSignatureOptions(Signer) { Certification = PdfCertificationLevel.FormFilling });
        using var publicOnly = X509CertificateLoader.LoadCertificate(Signer.RawData);

        Assert.Throws<ArgumentException>(() => PdfSigner.Sign(pdf, new PdfSignatureOptions(publicOnly)));
        // Level 1 allows no further signature; only the first signature may certify.
        Assert.Throws<PdfSignatureException>(() => PdfSigner.Sign(noChanges, new PdfSignatureOptions(Signer)));
        Assert.Throws<PdfSignatureException>(() =>
            PdfSigner.Sign(formFilling, new PdfSignatureOptions(Signer) { Certification = PdfCertificationLevel.FormFilling }));
        // Level 2 allows an invisible approval signature, and the certification still holds.
        byte[] approved = PdfSigner.Sign(formFilling, new PdfSignatureOptions(Signer) { ExtraCertificates = [Intermediate] });
        var results = PdfSignatureVerifier.Verify(approved, Trusting(Root));
        Assert.Equal(2, results.Count);
        Assert.All(results, r => Assert.Empty(r.DisallowedChanges));
    }

    [Fact]
    public void Verify_PageChangedAfterCertification_NamesThatPage()
    {
        // Two pages, each listing its annotations in an array object of its own.
        byte[] pdf = Append("%PDF-1.7\n"u8.ToArray(), null,
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 5 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots 4 0 R >>", "[]",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots 6 0 R >>", "[]");
        byte[] certified = PdfSigner.Sign(pdf, new PdfSignatureOptions(Signer) { Certification = PdfCertificationLevel.FormFilling });
        // An update after the certification rotates page 2 (object 5).
        byte[] rotated = Append(certified, 5, "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots 6 0 R /Rotate 90 >>");

        var result = Assert.Single(PdfSignatureVerifier.Verify(rotated, Trusting(Root)));
        Assert.StartsWith("Page 2 (/Rotate)", Assert.Single(result.DisallowedChanges));
    }

    /// <summary>
    /// Appends objects numbered from <paramref name="first"/> (from 1 when null) with a classic xref
    /// section; for an update of <paramref name="pdf"/> the trailer points back to its last one.
    /// </summary>
    private static byte[] Append(byte[] pdf, int? first, params string[] objects)
    {
        var text = new StringBuilder(Encoding.Latin1.GetString(pdf));
        string old = text.ToString();
        int start = first ?? 1, size = start + objects.Length;
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(text.Length);
            text.Append($"{start + i} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = text.Length;
        text.Append(first is null ? $"xref\n0 {size}\n0000000000 65535 f \n" : $"xref\n{start} {objects.Length}\n");
        foreach (var offset in offsets) text.Append($"{offset:D10} 00000 n \n");
        string prev = "";
        if (first is not null)
        {
            size = Math.Max(size, int.Parse(System.Text.RegularExpressions.Regex.Matches(old, @"/Size (\d+)")[^1].Groups[1].Value));
            prev = " /Prev " + System.Text.RegularExpressions.Regex.Matches(old, @"startxref\s+(\d+)")[^1].Groups[1].Value;
        }
        text.Append($"trailer\n<< /Size {size} /Root 1 0 R{prev} >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(text.ToString());
    }

    /// <summary>A successful OCSP response (RFC 6960) saying "good" for <paramref name="certificate"/>, signed by its issuer.</summary>
    private static byte[] OcspResponse(X509Certificate2 certificate, X509Certificate2 issuer, RSA issuerKey)
    {
        byte[] issuerKeyHash = SHA1.HashData(issuer.PublicKey.EncodedKeyValue.RawData);
        var data = new AsnWriter(AsnEncodingRules.DER);
        using (data.PushSequence()) // ResponseData
        {
            var byKey = new Asn1Tag(TagClass.ContextSpecific, 2, isConstructed: true);
            using (data.PushSequence(byKey))
                data.WriteOctetString(issuerKeyHash);
            data.WriteGeneralizedTime(DateTimeOffset.UtcNow, omitFractionalSeconds: true);
            using (data.PushSequence()) // responses
            using (data.PushSequence()) // SingleResponse
            {
                using (data.PushSequence()) // CertID
                {
                    using (data.PushSequence())
                    {
                        data.WriteObjectIdentifier("1.3.14.3.2.26");
                        data.WriteNull();
                    }
                    data.WriteOctetString(SHA1.HashData(certificate.IssuerName.RawData));
                    data.WriteOctetString(issuerKeyHash);
                    data.WriteInteger(certificate.SerialNumberBytes.Span);
                }
                data.WriteNull(new Asn1Tag(TagClass.ContextSpecific, 0)); // good
                data.WriteGeneralizedTime(DateTimeOffset.UtcNow, omitFractionalSeconds: true);
            }
        }
        byte[] tbs = data.Encode();

        var basic = new AsnWriter(AsnEncodingRules.DER);
        using (basic.PushSequence())
        {
            basic.WriteEncodedValue(tbs);
            using (basic.PushSequence())
            {
                basic.WriteObjectIdentifier("1.2.840.113549.1.1.11"); // sha256WithRSAEncryption
                basic.WriteNull();
            }
            basic.WriteBitString(issuerKey.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        var response = new AsnWriter(AsnEncodingRules.DER);
        using (response.PushSequence())
        {
            response.WriteEnumeratedValue(OcspStatus.Successful);
            using (response.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
            using (response.PushSequence())
            {
                response.WriteObjectIdentifier("1.3.6.1.5.5.7.48.1.1"); // id-pkix-ocsp-basic
                response.WriteOctetString(basic.Encode());
            }
        }
        return response.Encode();
    }

    private enum OcspStatus { Successful = 0 }
}
