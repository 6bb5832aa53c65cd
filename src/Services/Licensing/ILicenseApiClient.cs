/*
 * Async calls to the license server, each returning a typed result wrapper and accepting an
 * optional cancellation token.
 */
using RenviNex.Models.Licensing;

namespace RenviNex.Services.Licensing;

/// <summary>Client for the license server API.</summary>
public interface ILicenseApiClient
{
    Task<LicenseApiResult<DemoBootstrapData>> DemoBootstrapAsync(string hwidHash, CancellationToken ct = default);
    Task<LicenseApiResult<ActivateData>> ActivateAsync(string token, string hwidHash, CancellationToken ct = default);
    /// <summary>
    /// Sends the token id, the machine hash and the number of signatures since the last check,
    /// which defaults to zero.
    /// </summary>
    Task<LicenseApiResult<CheckData>> CheckAsync(string jti, string hwidHash, int signaturesSinceLastCheck = 0, CancellationToken ct = default);
    Task<LicenseApiResult<ClaimData>> ClaimAsync(string token, string email, string password, CancellationToken ct = default);
    Task<LicenseApiResult<RevokeData>> RevokeMachineAsync(string token, string machineIdToRevoke, CancellationToken ct = default);
}
