// Replacement for Syncfusion's signature API on PDFsharp (MIT). The signature value comes from the
// caller's external signer; this file builds the CAdES detached CMS around it (SHA-256, signed
// attributes content-type, message-digest and signing-certificate-v2) and PDFsharp's
// DigitalSignatureHandler embeds it over the document's two byte ranges.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.Signatures;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;

namespace Syncfusion.Pdf.Security
{
    /// <summary>
    /// Imitates Syncfusion's signing and permission types on top of PDFsharp. PdfSignature holds
    /// the external signer and the certificates, and CreateSigner passes them to
    /// CadesDetachedSigner. That signer hashes the stream PDFsharp gives it, starting from position
    /// zero. It then has the external signer sign the DER signed attributes, and wraps that value,
    /// the certificates and the attributes in a detached CMS SignedData.
    /// </summary>
    [Flags]
    public enum PdfPermissionsFlags
    {
        /// <summary>No restriction set.</summary>
        Default = 0,
        /// <summary>
        /// The enum keeps only these two rights, while Syncfusion's PdfPermissionsFlags has further
        /// members such as CopyContent.
        /// </summary>
        Print = 4,
        EditContent = 8
    }

    public class PdfSecurity
    {
        private readonly PdfSharp.Pdf.Security.PdfSecuritySettings _settings;

        internal PdfSecurity(PdfSharp.Pdf.Security.PdfSecuritySettings settings) => _settings = settings;

        /// <summary>Default for an unprotected document, otherwise the rights it grants.</summary>
        public PdfPermissionsFlags Permissions => !_settings.IsEncrypted
            ? PdfPermissionsFlags.Default
            : (_settings.PermitPrint ? PdfPermissionsFlags.Print : 0) | (_settings.PermitModifyDocument ? PdfPermissionsFlags.EditContent : 0);
    }

    public enum CryptographicStandard
    {
        CADES
    }

    public enum DigestAlgorithm
    {
        SHA256
    }

    public class PdfSignatureSettings
    {
        public CryptographicStandard CryptographicStandard { get; set; }
        public DigestAlgorithm DigestAlgorithm { get; set; }
    }

    public class PdfTemplate
    {
        public PdfGraphics Graphics { get; } = new(null);
    }

    public class PdfAppearance
    {
        public PdfTemplate Normal { get; } = new();
    }

    /// <summary>Signs outside the library, with a key that never leaves its store.</summary>
    public interface IPdfExternalSigner
    {
        string HashAlgorithm { get; }

        byte[]? Sign(byte[] message, out byte[]? timeStampResponse);
    }

    public class PdfSignature
    {
        private IPdfExternalSigner? _externalSigner;
        private List<X509Certificate2> _certificates = [];

        /// <summary>
        /// The certificate, field name and time are not used: the signature value always comes from
        /// the signer given to <see cref="AddExternalSigner"/>, and PDFsharp names and dates the field.
        /// </summary>
        public PdfSignature(PdfLoadedDocument document, PdfPageBase page, X509Certificate2? certificate, string signatureName, DateTime signingTime)
        {
            Page = page;
            document.Signature = this;
        }

        internal PdfPageBase Page { get; }
        public string? SignedName { get; set; }

        /// <summary>Field bounds on its page, top-left origin in points.</summary>
        public RectangleF Bounds { get; set; }
        public PdfSignatureSettings Settings { get; } = new();
        public PdfAppearance Appearance { get; } = new();

        /// <summary>
        /// The ocsp list is ignored in this stub, while Syncfusion's AddExternalSigner puts the
        /// given OCSP responses into the signature for revocation checking.
        /// </summary>
        public void AddExternalSigner(IPdfExternalSigner signer, List<X509Certificate2> publicCertificates, List<byte[]>? ocsp)
        {
            _externalSigner = signer;
            _certificates = publicCertificates;
        }

        internal IDigitalSigner CreateSigner() => new CadesDetachedSigner(
            _externalSigner ?? throw new InvalidOperationException("Aucun signataire externe n'a été ajouté à la signature."),
            _certificates, SignedName);

        internal DigitalSignatureOptions CreateOptions(int pageIndex)
        {
            // PDF user space grows upward from the bottom-left corner.
            double pageHeight = Page.Page.Height.Point;
            return new DigitalSignatureOptions
            {
                PageIndex = pageIndex,
                Rectangle = new XRect(Bounds.X, pageHeight - Bounds.Y - Bounds.Height, Bounds.Width, Bounds.Height),
                AppearanceHandler = new AppearanceHandler(Appearance.Normal.Graphics),
            };
        }

        private sealed class AppearanceHandler(PdfGraphics graphics) : IAnnotationAppearanceHandler
        {
            public void DrawAppearance(XGraphics gfx, XRect rect) => graphics.Replay(gfx);
        }
    }

    internal sealed class CadesDetachedSigner(IPdfExternalSigner signer, List<X509Certificate2> certificates, string? name) : IDigitalSigner
    {
        private const string Sha256 = "2.16.840.1.101.3.4.2.1";
        private const string Data = "1.2.840.113549.1.7.1";

        public string CertificateName => name ?? certificates.FirstOrDefault()?.GetNameInfo(X509NameType.SimpleName, false) ?? "";

        public Task<int> GetSignatureSizeAsync()
            => Task.FromResult(certificates.Sum(c => c.RawData.Length) + 4096);

        public Task<byte[]> GetSignatureAsync(Stream stream)
        {
            var signerCert = certificates.FirstOrDefault()
                ?? throw new InvalidOperationException("Le certificat du signataire est requis.");
            stream.Position = 0;
            byte[] digest = SHA256.HashData(stream);

            var attributes = new AsnWriter(AsnEncodingRules.DER);
            using (attributes.PushSetOf())
            {
                WriteAttribute(attributes, "1.2.840.113549.1.9.3", w => w.WriteObjectIdentifier(Data));
                WriteAttribute(attributes, "1.2.840.113549.1.9.4", w => w.WriteOctetString(digest));
                // signing-certificate-v2: one ESSCertIDv2 holding the SHA-256 (default) hash of the certificate.
                WriteAttribute(attributes, "1.2.840.113549.1.9.16.2.47", w =>
                {
                    using (w.PushSequence())
                    using (w.PushSequence())
                    using (w.PushSequence())
                        w.WriteOctetString(SHA256.HashData(signerCert.RawData));
                });
            }
            // The signature covers the DER of the attributes as a SET; the CMS carries them as [0].
            byte[] signedAttributes = attributes.Encode();
            // The time-stamp response from the signer is thrown away, so the CMS carries no
            // signature time stamp, while Syncfusion embeds the returned response.
            byte[] signature = signer.Sign(signedAttributes, out _)
                ?? throw new InvalidOperationException("Le signataire externe n'a produit aucune signature.");
            byte[] taggedAttributes = (byte[])signedAttributes.Clone();
            taggedAttributes[0] = 0xA0;

            var cms = new AsnWriter(AsnEncodingRules.DER);
            using (cms.PushSequence())
            {
                cms.WriteObjectIdentifier("1.2.840.113549.1.7.2");
                using (cms.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                using (cms.PushSequence())
                {
                    cms.WriteInteger(1);
                    using (cms.PushSetOf()) WriteSha256(cms);
                    using (cms.PushSequence()) cms.WriteObjectIdentifier(Data);
                    using (cms.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, isConstructed: true)))
                    {
                        foreach (var cert in certificates) cms.WriteEncodedValue(cert.RawData);
                    }
                    using (cms.PushSetOf())
                    using (cms.PushSequence())
                    {
                        cms.WriteInteger(1);
                        using (cms.PushSequence())
                        {
                            cms.WriteEncodedValue(signerCert.IssuerName.RawData);
                            cms.WriteInteger(signerCert.SerialNumberBytes.Span);
                        }
                        WriteSha256(cms);
                        cms.WriteEncodedValue(taggedAttributes);
                        using (cms.PushSequence())
                        {
                            cms.WriteObjectIdentifier("1.2.840.113549.1.1.1");
                            cms.WriteNull();
                        }
                        cms.WriteOctetString(signature);
                    }
                }
            }
            return Task.FromResult(cms.Encode());
        }

        private static void WriteSha256(AsnWriter writer)
        {
            using (writer.PushSequence()) writer.WriteObjectIdentifier(Sha256);
        }

        private static void WriteAttribute(AsnWriter writer, string oid, Action<AsnWriter> value)
        {
            using (writer.PushSequence())
            {
                writer.WriteObjectIdentifier(oid);
                using (writer.PushSetOf()) value(writer);
            }
        }
    }
}
