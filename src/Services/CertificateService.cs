/*
 * Lists and looks up certificates in the current user's personal store for use in signing.
 * GetAvailableCertificates keeps only certificates that have a private key and a suitable key
 * usage, maps each one to a CertificateInfo with short subject and issuer names, and sorts them by
 * latest expiry first. IsCertificateValidForSigning reloads a certificate by thumbprint, then
 * applies the same key checks plus a validity-date check. Each call opens and closes its own
 * read-only store, so no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using RenviNex.Models;

namespace RenviNex.Services
{
    public class CertificateService : ICertificateService
    {
        public IReadOnlyList<CertificateInfo> GetAvailableCertificates()
        {
            var result = new List<CertificateInfo>();

            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);

                foreach (var cert in store.Certificates)
                {
                    if (!cert.HasPrivateKey) continue;
                    // Certificates with no key-usage extension pass this check; see
                    // IsValidForDigitalSignature.
                    if (!IsValidForDigitalSignature(cert)) continue;

                    result.Add(new CertificateInfo
                    {
                        Thumbprint = cert.Thumbprint,
                        SubjectName = GetCommonName(cert.Subject),
                        IssuerName = GetCommonName(cert.Issuer),
                        NotBefore = cert.NotBefore,
                        NotAfter = cert.NotAfter,
                        HasPrivateKey = cert.HasPrivateKey
                    });
                }

                store.Close();
            }

            // Sorts so that the certificate expiring last comes first: one ending next year is
            // listed above one ending next month.
            return result.OrderByDescending(c => c.NotAfter).ToList();
        }

        public X509Certificate2? GetCertificateByThumbprint(string thumbprint)
        {
            if (string.IsNullOrWhiteSpace(thumbprint)) return null;

            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);

                // validOnly is false, so expired or untrusted certificates are still found; any
                // date check is left to the caller.
                var found = store.Certificates.Find(
                    X509FindType.FindByThumbprint,
                    thumbprint,
                    validOnly: false);

                store.Close();

                // When several certificates match, only the first one is returned.
                return found.Count > 0 ? found[0] : null;
            }
        }

        public bool IsCertificateValidForSigning(string thumbprint)
        {
            var cert = GetCertificateByThumbprint(thumbprint);
            if (cert == null) return false;

            if (!cert.HasPrivateKey) return false;

            var now = DateTime.Now;
            // NotBefore and NotAfter are reported in local time, so they are compared with local
            // DateTime.Now.
            if (cert.NotBefore > now || cert.NotAfter < now) return false;

            if (!IsValidForDigitalSignature(cert)) return false;

            return true;
        }

        /// <summary>
        /// Vérifie que le certificat est compatible avec la signature numérique (KeyUsage = DigitalSignature ou NonRepudiation).
        /// Si l'extension est absente, on considère le certificat valide.
        /// </summary>
        private static bool IsValidForDigitalSignature(X509Certificate2 cert)
        {
            // Returns true as soon as any key-usage extension allows DigitalSignature or
            // NonRepudiation. If the loop ends, the result is false when a key-usage extension
            // exists without those flags, and true when there is none.
            foreach (var ext in cert.Extensions)
            {
                if (ext is not X509KeyUsageExtension keyUsage) continue;
                if (keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature) ||
                    keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation))
                    return true;
            }

            // Key usage absent → certificat valide par défaut
            return !cert.Extensions.OfType<X509KeyUsageExtension>().Any();
        }

        private static string GetCommonName(string distinguishedName)
        {
            if (string.IsNullOrWhiteSpace(distinguishedName))
                return "Inconnu";

            // Extract CN= value from the distinguished name
            var parts = distinguishedName.Split(',');
            foreach (var part in parts)
            {
                var trimmed = part.Trim();
                // Splits on commas and takes the first CN component: "O=Org, CN=Signer" gives
                // "Signer".
                if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    return trimmed.Substring(3).Trim();
            }

            // With no CN, the first component is returned as written, so "O=Org, C=FR" gives
            // "O=Org".
            return parts.Length > 0 ? parts[0].Trim() : distinguishedName;
        }
    }
}
