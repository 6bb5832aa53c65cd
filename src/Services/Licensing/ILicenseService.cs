using RenviNex.Models.Licensing;

namespace RenviNex.Services.Licensing;

/// <summary>License service: state, demo, activation and background checks.</summary>
public interface ILicenseService
{
    /// <summary>
    /// Read-only; changes to it are signalled through StateChanged.
    /// </summary>
    LicenseState Current { get; }
    string HwidHash { get; }

    event EventHandler<LicenseState>? StateChanged;

    /// <summary>Latest update metadata from the most recent successful ticker call.</summary>
    UpdateInfo? LatestUpdate { get; }

    /// <summary>
    /// Fires when a ticker call returns new update info.
    /// </summary>
    event EventHandler<UpdateInfo>? UpdateInfoReceived;

    /// <summary>
    /// Both return the resulting state and accept cancellation through ct.
    /// </summary>
    Task<LicenseState> BootstrapAsync(CancellationToken ct = default);
    Task<LicenseState> RefreshAsync(CancellationToken ct = default);
    Task<LicenseApiResult<DemoBootstrapData>> StartDemoAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes the pasted token as raw text.
    /// </summary>
    Task<LicenseApiResult<ActivateData>> ActivateAsync(string jwtPasted, CancellationToken ct = default);
    /// <summary>
    /// Unlike ILicenseApiClient.ClaimAsync, no token is passed in here.
    /// </summary>
    Task<LicenseApiResult<ClaimData>> ClaimDemoAsync(string email, string password, CancellationToken ct = default);
    /// <summary>
    /// Takes no machine id, unlike ILicenseApiClient.RevokeMachineAsync, which needs one.
    /// </summary>
    Task<LicenseApiResult<RevokeData>> RevokeCurrentMachineAsync(CancellationToken ct = default);

    /// <summary>
    /// Starts the background license-check ticker.</summary>
    void StartBackgroundChecks();

    /// <summary>Stops the background ticker if running.</summary>
    void StopBackgroundChecks();

    /// <summary>Increments the in-session offline-usage counter by <paramref name="deltaMinutes"/>;
    /// returns the new total.</summary>
    double AddOfflineUsageMinutes(double deltaMinutes);

    /// <summary>Current in-session offline usage in minutes.</summary>
    double OfflineUsedMinutes { get; }

    /// <summary>
    /// Increments the since-last-check signature counter. Returns the new count.
    /// </summary>
    int IncrementSignatures(int delta = 1);

    /// <summary>Signatures completed since the last successful /check round-trip. Sent on the
    /// next /check so the server can attribute usage.</summary>
    int SignaturesSinceLastCheck { get; }
}
