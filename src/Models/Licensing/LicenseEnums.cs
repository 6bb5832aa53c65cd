namespace RenviNex.Models.Licensing;

/// <summary>
/// Typed license error codes plus <see cref="Unknown"/> for unmapped server responses.
/// </summary>
public enum LicenseErrorCode
{
    /// <summary>
    /// Unknown is 0, so a default value reads as Unknown.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// These are numbered implicitly. Inserting a member mid-list shifts every later value.
    /// </summary>
    Network, InvalidHwid, MissingFields, InvalidEmail, WeakPassword,
    RateLimited, BadSignature, Malformed, NoJti, InvalidIat,
    NotFound, SeatsExhausted, Expired, Revoked, MachineRevoked,
    MachineNotActivated, Paused, NotDemo, MachineNotFound, MachineAlreadyRevoked,
    AccessRemoved
}

public enum LicenseKind
{
    Unknown = 0,
    Demo,
    Full
}

/// <summary>
/// Derived license statuses.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Fresh is the zero value, so a default status reads as Fresh.
    /// </summary>
    Fresh, Activated, OfflineGrace, OfflineDegraded, Paused, Expired, DemoExpired,
    Revoked, MachineRevoked, MachineNotActivated, AccessRemoved, Tampered
}

/// <summary>
/// Diagnostic-only cause of a transition into <see cref="LicenseStatus.OfflineGrace"/> or
/// <see cref="LicenseStatus.OfflineDegraded"/>. Filled by <see cref="RenviNex.Services.Licensing.INetworkProbe"/>'s
/// post-failure diagnosis. <see cref="Unknown"/> means the diagnosis could not run or could
/// not classify the cause.
/// </summary>
public enum OfflineCause
{
    Unknown = 0,
    /// <summary>Local network is gone.</summary>
    Local,
    /// <summary>Local network is up but the license server is unreachable.</summary>
    Server,
}
