namespace RenviNex.Services.Licensing;

/// <summary>Wall clock abstraction so <see cref="ILicenseService"/> can be unit-tested with controlled time.</summary>
public interface ISystemClock
{
    /// <summary>
    /// Wall time can jump, unlike IMonotonicClock.Elapsed.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}
