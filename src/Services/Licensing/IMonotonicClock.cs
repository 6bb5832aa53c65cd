namespace RenviNex.Services.Licensing;

/// <summary>Monotonic clock abstraction.</summary>
public interface IMonotonicClock
{
    /// <summary>
    /// A span rather than a date; subtract two readings to get a duration.
    /// </summary>
    TimeSpan Elapsed { get; }
}
