namespace RenviNex.Models.Licensing;

/// <summary>Claims read from a verified licence token.</summary>
public sealed record LicenseClaims(
    string Jti,
    string Subject,
    string Plan,
    int Seats,
    LicenseKind Kind,
    bool Anonymous,
    string? HwidAliasPrefix,
    string? OrgName,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAt,
    DateTimeOffset ValidUntil,
    string RawToken);

/// <summary>The licence state the app acts on; compared by value.</summary>
public sealed record LicenseState(
    LicenseStatus Status,
    LicenseClaims? Claims = null,
    int? UsedSeats = null,
    int? RemainingSeats = null,
    DateTimeOffset? LastCheckAt = null,
    string? FailureMessage = null,
    OfflineCause OfflineCause = OfflineCause.Unknown,
    DateTimeOffset? OfflineDeadline = null)
{
    public static LicenseState Fresh() => new(LicenseStatus.Fresh);

    /// <summary>Only an activated licence, or one in offline grace, lets the app start.</summary>
    public bool CanLaunchApp => Status is LicenseStatus.Activated or LicenseStatus.OfflineGrace;
}

/// <summary>Outcome of one licence server call.</summary>
public sealed class LicenseApiResult<T>
{
    private LicenseApiResult(bool ok, T? data, LicenseErrorCode code, string? message, int status)
    {
        Ok = ok;
        Data = data;
        ErrorCode = code;
        ErrorMessage = message;
        HttpStatus = status;
    }

    public bool Ok { get; }
    public T? Data { get; }
    public LicenseErrorCode ErrorCode { get; }
    public string? ErrorMessage { get; }
    /// <summary>0 when no HTTP answer was received.</summary>
    public int HttpStatus { get; }

    public static LicenseApiResult<T> Success(T data, int status) => new(true, data, LicenseErrorCode.Unknown, null, status);

    public static LicenseApiResult<T> Failure(LicenseErrorCode code, string? message, int status = 0) => new(false, default, code, message, status);
}

/// <summary>Maps the server's snake_case error codes; anything else is Unknown.</summary>
public static class LicenseErrorCodeMapper
{
    public static LicenseErrorCode FromString(string? code)
    {
        var name = (code ?? "").Replace("_", "");
        return name.Length > 0 && Enum.TryParse<LicenseErrorCode>(name, ignoreCase: true, out var parsed)
            && !int.TryParse(name, out _)
            ? parsed
            : LicenseErrorCode.Unknown;
    }
}
