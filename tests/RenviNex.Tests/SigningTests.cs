/*
 * AddCertificate makes a self-signed RSA certificate and puts it in the current-user My store. The
 * main test signs a two-page PDF and then checks the result by hand: it finds /ByteRange, takes
 * the bytes it covers and the hex /Contents gap, and verifies the detached CMS signature. It also
 * looks for the signing-certificate-v2 attribute and inspects the signature field on page 1. The
 * second test checks the error message for an unknown thumbprint and the answer for a
 * password-protected file.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using RenviNex.Models;
using RenviNex.Services;

namespace RenviNex.Tests;

public class SigningTests
{
    internal static X509Certificate2 AddCertificate(string name, bool withKey = true, int daysValid = 30)
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}, O=Tests", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        var now = DateTimeOffset.UtcNow;
        // The start date is min(-1, daysValid - 2) days from now: one day back for 30, but three
        // days back for -1, so it stays before the end date.
        var cert = request.CreateSelfSigned(now.AddDays(Math.Min(-1, daysValid - 2)), now.AddDays(daysValid));
        // With a key, the certificate is loaded from PFX with PersistKeySet so the store keeps its
        // private key; without one, only the public RawData is stored.
        var stored = withKey
            ? X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet)
            : X509CertificateLoader.LoadCertificate(cert.RawData);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(stored);
        return stored;
    }

    /// <summary>
    /// Bottom-right anchor, 20 points from the right edge and 30 from the bottom, 150 by 50.
    /// </summary>
    private static SignatureRectangle Rect(int pageNumber) => new()
    {
        Anchor = AnchorCorner.BottomRight, OffsetX = 20, OffsetY = 30, Width = 150, Height = 50, PageNumber = pageNumber
    };

    [Fact]
    public async Task SignsWithTheStoreCertificateAndStampsEveryRectangle()
    {
        var cert = AddCertificate("Signataire Test");
        var dir = TestEnvironment.NewFolder();
        var input = TestFiles.MakePdf(Path.Combine(dir, "in.pdf"), 2);
        var output = Path.Combine(dir, "out.pdf");
        var stamp = Path.Combine(dir, "stamp.png");
        File.WriteAllBytes(stamp, SignatureTemplateRendererV3.Render(new SignatureTemplateV3(), 300, 100, "Signataire Test"));

        var service = new SignatureService(new CertificateService());
        await service.SignDocumentAsync(input, output, cert.Thumbprint, [Rect(1), Rect(2)], stamp);

        var bytes = File.ReadAllBytes(output);
        var text = Encoding.Latin1.GetString(bytes);
        var range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
        Assert.True(range.Success);
        int[] r = [.. Enumerable.Range(1, 4).Select(i => int.Parse(range.Groups[i].Value))];
        Assert.Equal(0, r[0]);
        // The second range must end exactly at the end of the file.
        Assert.Equal(bytes.Length, r[2] + r[3]);
        // The signed data is both ranges joined together, which skips the gap that holds
        // /Contents.
        var signed = bytes[r[0]..(r[0] + r[1])].Concat(bytes[r[2]..(r[2] + r[3])]).ToArray();
        // Byte r[1] is the "<" and byte r[2]-1 is the ">", so this takes only the hex digits.
        var hex = text[(r[1] + 1)..(r[2] - 1)];
        var contents = Convert.FromHexString(hex);
        // The hex field is padded beyond the CMS data, so the DER length is read to cut off the
        // padding.
        AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.DER, out _, out _, out int cmsLength);

        var cms = new SignedCms(new ContentInfo(signed), detached: true);
        cms.Decode(contents.AsSpan(0, cmsLength));
        // verifySignatureOnly skips chain building, which a self-signed certificate would fail.
        cms.CheckSignature(verifySignatureOnly: true);
        Assert.Equal(cert.Thumbprint, cms.SignerInfos[0].Certificate!.Thumbprint);
        Assert.Contains(cms.SignerInfos[0].SignedAttributes.Cast<CryptographicAttributeObject>(), a => a.Oid.Value == "1.2.840.113549.1.9.16.2.47");

        using var result = PdfReader.Open(output, PdfDocumentOpenMode.Import);
        var field = Assert.Single(result.Pages[0].Annotations.Cast<PdfSharp.Pdf.Annotations.PdfAnnotation>());
        Assert.Equal("/Sig", field.Elements.GetName("/FT"));
        var bounds = field.Rectangle;
        // A4 is 595 points wide, so X1 = 595 − 20 − 150 = 425.
        Assert.Equal(595 - 20 - 150, bounds.X1, 0);
        Assert.Equal(30, bounds.Y1, 0);
        Assert.Equal(150, bounds.Width, 0);
        Assert.NotNull(field.Elements.GetDictionary("/AP")?.Elements.GetReference("/N"));
        // Page 2 has no field, yet it has an image XObject: its rectangle is stamped as content
        // rather than made into a second field.
        Assert.Empty(result.Pages[1].Annotations.Cast<object>());
        Assert.NotEmpty(result.Pages[1].Resources.Elements.GetDictionary("/XObject")!.Elements);
    }

    [Fact]
    public async Task RefusesAnUnknownThumbprintAndAPasswordProtectedDocument()
    {
        var dir = TestEnvironment.NewFolder();
        var input = TestFiles.MakePdf(Path.Combine(dir, "in.pdf"), 1);
        var service = new SignatureService(new CertificateService());

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.SignDocumentAsync(input, Path.Combine(dir, "out.pdf"), "00FF00FF", [Rect(1)]));
        Assert.Equal("Certificat avec thumbprint 00FF00FF non trouvé.", error.Message);

        var locked = Path.Combine(dir, "locked.pdf");
        // Saving with user and owner passwords produces the password-protected copy.
        using (var document = PdfReader.Open(input, PdfDocumentOpenMode.Modify))
        {
            document.SecuritySettings.UserPassword = "secret";
            document.SecuritySettings.OwnerPassword = "owner";
            document.Save(locked);
        }
        Assert.Equal((true, null), await service.CanSignDocumentAsync(input));
        Assert.Equal((false, "Le document PDF est protégé par mot de passe."), await service.CanSignDocumentAsync(locked));
    }
}
