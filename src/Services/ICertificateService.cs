using System.Security.Cryptography.X509Certificates;
using RenviNex.Models;

namespace RenviNex.Services;

/// <summary>
/// Interface for detecting and enumerating signing certificates.
/// </summary>
public interface ICertificateService
{
    /// <summary>
    /// Returns all certificates available for signing.
    /// </summary>
    IReadOnlyList<CertificateInfo> GetAvailableCertificates();

    /// <summary>
    /// Returns the raw X509Certificate2 for a given thumbprint, or null if not found.
    /// </summary>
    X509Certificate2? GetCertificateByThumbprint(string thumbprint);

    /// <summary>
    /// Checks whether a certificate is valid for signing.
    /// </summary>
    bool IsCertificateValidForSigning(string thumbprint);
}
