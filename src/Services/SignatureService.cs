/*
 * Signs a PDF with a certificate's RSA private key through Syncfusion's external-signer hook, and
 * separately checks whether a PDF can be signed. SignDocumentAsync checks its arguments and the
 * certificate first, then on a pool thread loads the PDF, stamps the optional image on the pages
 * of every rectangle after the first, and places a CAdES SHA-256 signature field in the first
 * rectangle before saving to the output path. WindowsRsaExternalSigner produces the PKCS#1
 * signature bytes when Syncfusion asks for them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Security;
using RenviNex.Models;
using Path = System.IO.Path;
using Directory = System.IO.Directory;
using PdfLoadedDocument = Syncfusion.Pdf.Parsing.PdfLoadedDocument;
using PdfPageBase = Syncfusion.Pdf.PdfPageBase;
using PdfLoadedPage = Syncfusion.Pdf.PdfLoadedPage;
using PdfGraphics = Syncfusion.Pdf.Graphics.PdfGraphics;
using PointF = Syncfusion.Drawing.PointF;
using RectangleF = Syncfusion.Drawing.RectangleF;
using SizeF = Syncfusion.Drawing.SizeF;

namespace RenviNex.Services
{
    /// <summary>
    /// Service for applying digital signatures to PDF documents
    /// </summary>
    public class SignatureService : ISignatureService
    {
        /// <summary>
        /// Resolves the thumbprint passed to SignDocumentAsync into a certificate.
        /// </summary>
        private readonly ICertificateService _certificateService;

        public SignatureService(ICertificateService certificateService)
        {
            _certificateService = certificateService;
        }

        public async Task SignDocumentAsync(
            string inputPath,
            string outputPath,
            string thumbprint,
            IReadOnlyList<SignatureRectangle> signatureRectangles,
            string? signatureImagePath = null)
        {
            if (string.IsNullOrWhiteSpace(inputPath))
                throw new ArgumentException("Le chemin du fichier source est requis.", nameof(inputPath));

            if (string.IsNullOrWhiteSpace(outputPath))
                throw new ArgumentException("Le chemin du fichier de sortie est requis.", nameof(outputPath));

            if (string.IsNullOrWhiteSpace(thumbprint))
                throw new ArgumentException("Le thumbprint du certificat est requis.", nameof(thumbprint));

            if (signatureRectangles == null || signatureRectangles.Count == 0)
                throw new ArgumentException("Au moins un rectangle de signature est requis.", nameof(signatureRectangles));

            // The certificate and key checks run before the background work, so a missing
            // certificate or key fails without opening the PDF.
            var cert = _certificateService.GetCertificateByThumbprint(thumbprint)
                ?? throw new InvalidOperationException($"Certificat avec thumbprint {thumbprint} non trouvé.");

            if (!cert.HasPrivateKey)
                throw new InvalidOperationException("Le certificat n'a pas de clé privée.");

            var rsaKey = cert.GetRSAPrivateKey()
                ?? throw new InvalidOperationException("Impossible d'accéder à la clé privée RSA du certificat.");

            // An image path that is blank or names no existing file switches to the text
            // appearance instead of failing.
            bool hasImage = !string.IsNullOrWhiteSpace(signatureImagePath) && System.IO.File.Exists(signatureImagePath);

            await Task.Run(() =>
            {
                using var document = new PdfLoadedDocument(inputPath);

                // Image visible : tamponnée sur les pages des rectangles secondaires
                PdfBitmap? bitmap = null;
                // The stream stays open as long as the bitmap is in use; both are released in the
                // finally block.
                FileStream? imgStream = null;
                try
                {
                    if (hasImage)
                    {
                        imgStream = new FileStream(signatureImagePath!, FileMode.Open, FileAccess.Read, FileShare.Read);
                        bitmap = new PdfBitmap(imgStream);
                    }

                    // The first rectangle holds the real signature field; the ones after it only
                    // receive a drawn copy of the image.
                    var rect = signatureRectangles[0];
                    // Ajoute visuellement l'image sur les pages cibles (si une image est fournie)
                    for (int i = 1; i < signatureRectangles.Count; i++)
                    {
                        // A secondary rectangle whose page is out of range is skipped; for
                        // example, page 5 on a 3-page document draws nothing, whereas the primary
                        // rectangle throws below.
                        var r = signatureRectangles[i];
                        if (r.PageNumber >= 1 && r.PageNumber <= document.Pages.Count)
                        {
                            if (hasImage && bitmap != null)
                            {
                                // PageNumber is 1-based, so page 1 maps to index 0.
                                var imgPage = (PdfLoadedPage)document.Pages[r.PageNumber - 1];
                                imgPage.Graphics.DrawImage(bitmap, ToRectangleFTopLeft(r, imgPage.Size));
                            }
                        }
                    }

                    // If this throws, Save is never reached, so the image stamps drawn above are
                    // not written anywhere.
                    if (rect.PageNumber < 1 || rect.PageNumber > document.Pages.Count)
                    {
                        throw new InvalidOperationException(
                            $"Le rectangle de signature principal cible la page {rect.PageNumber}, hors des {document.Pages.Count} pages du document.");
                    }

                    var page = (PdfLoadedPage)document.Pages[rect.PageNumber - 1];

                    // The field name uses local time to the second, giving "Signature_" followed
                    // by 14 digits.
                    var signedAt = DateTime.Now;
                    var fieldName = $"Signature_{signedAt:yyyyMMddHHmmss}";

                    // No certificate is passed here because signing is delegated to the external
                    // signer added below; Bounds uses the same top-left conversion as the image
                    // stamps.
                    var signature = new PdfSignature(
                        document,
                        page,
                        null,   // certificat null : signataire externe
                        fieldName,
                        signedAt)
                    {
                        SignedName = "RenviNex",
                        Bounds = ToRectangleFTopLeft(rect, page.Size),
                        Settings =
                        {
                            CryptographicStandard = CryptographicStandard.CADES,
                            DigestAlgorithm = DigestAlgorithm.SHA256
                        }
                    };

                    // Dessine la signature visible dans l'apparence (image du visa ou simple texte)
                    var g = signature.Appearance.Normal.Graphics;
                    // The image is stretched to the rectangle's width and height from the
                    // appearance's origin.
                    if (hasImage && bitmap != null)
                    {
                        g.DrawImage(bitmap, 0f, 0f, (float)rect.Width, (float)rect.Height);
                    }
                    else
                    {
                        // Falls back to the full Subject string when no simple name can be read.
                        var subject = cert.GetNameInfo(X509NameType.SimpleName, false) ?? cert.Subject;
                        string text = $"Signé par :\n{subject}\nLe : {signedAt:dd MM yyyy}";
                        var font = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
                        g.DrawString(text, font, PdfBrushes.Black, new PointF(0, 0));
                    }

                    // The chain passed in contains only the signing certificate.
                    signature.AddExternalSigner(
                        new WindowsRsaExternalSigner(rsaKey),
                        new List<X509Certificate2> { cert },
                        null);

                    // The signed result goes to outputPath; inputPath is only read.
                    document.Save(outputPath);
                    document.Close(true);
                }
                finally
                {
                    bitmap?.Dispose();
                    imgStream?.Dispose();
                }
            });
        }

        /// <summary>
        /// Converts a signature rectangle into absolute Syncfusion.Drawing.RectangleF bounds on the given page size.
        /// </summary>
        private static RectangleF ToRectangleFTopLeft(SignatureRectangle rect, SizeF pageSize)
        {
            // Width and height pass through unchanged, only narrowed to float; just the position
            // is converted using the page size.
            var (left, top) = rect.ToAbsoluteTopLeft(pageSize.Width, pageSize.Height);
            return new RectangleF((float)left, (float)top, (float)rect.Width, (float)rect.Height);
        }

        /// <summary>
        /// Validates if a document can be signed (not encrypted, not protected, etc.)
        /// </summary>
        public Task<(bool CanSign, string? Message)> CanSignDocumentAsync(string inputPath)
        {
            // Every failure is turned into a (false, message) result, so callers get a reason
            // instead of an exception.
            return Task.Run(() =>
            {
                try
                {
                    using var document = new PdfLoadedDocument(inputPath);

                    if (document.IsEncrypted)
                        return (false, "Le document PDF est protégé par mot de passe.");

                    var permissions = document.Security.Permissions;
                    // Default permissions skip the check; otherwise the EditContent bit must be
                    // set, so flags allowing only printing give false.
                    if (permissions != PdfPermissionsFlags.Default)
                    {
                        if ((permissions & PdfPermissionsFlags.EditContent) == 0)
                            return (false, "Le document PDF ne permet pas les modifications.");
                    }

                    return (true, null);
                }
                catch (Exception ex) when (ex.Message.Contains("password", StringComparison.OrdinalIgnoreCase))
                {
                    // A load error whose message mentions "password" gets the same message as an
                    // encrypted document.
                    return (false, "Le document PDF est protégé par mot de passe.");
                }
                catch (Exception ex)
                {
                    return (false, $"Erreur lors de la vérification du document: {ex.Message}");
                }
            });
        }
    }

    /// <summary>
    /// Syncfusion external signer backed by a Windows RSA certificate
    /// </summary>
    internal class WindowsRsaExternalSigner : IPdfExternalSigner
    {
        private readonly RSA _rsa;

        public WindowsRsaExternalSigner(RSA rsa)
        {
            _rsa = rsa ?? throw new ArgumentNullException(nameof(rsa));
        }

        /// <summary>
        /// Matches the SHA256 digest algorithm set in the signature settings.
        /// </summary>
        public string HashAlgorithm => "SHA256";

        public byte[]? Sign(byte[] message, out byte[]? timeStampResponse)
        {
            // No timestamp authority is used, so no timestamp response is returned.
            timeStampResponse = null;
            // SignData hashes the message with SHA-256 itself and then signs it with PKCS#1 v1.5
            // padding.
            return _rsa.SignData(message, System.Security.Cryptography.HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
