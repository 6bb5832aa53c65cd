using RenviNex.Models.Licensing;

namespace RenviNex.Services.Licensing;

/// <summary>
/// License token verifier.
/// </summary>
public interface IJwtVerifier
{
    /// <summary>Verifies the token and returns its claims. Throws on failure.</summary>
    LicenseClaims Verify(string token);

    /// <summary>Same as <see cref="Verify"/>, returns null on any JWT problem instead of throwing.</summary>
    LicenseClaims? TryVerify(string token);

    /// <summary>Reads claims without enforcing the token's time lifetime.</summary>
    LicenseClaims? TryReadIgnoringLifetime(string token);
}
