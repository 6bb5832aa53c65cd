namespace RenviNex.Services.Licensing;

/// <summary>
/// Offline expiry warning bucket.
/// </summary>
public enum OfflineMilestone
{
    /// <summary>
    /// Declared in rising urgency, so numeric order follows urgency up to Expired.
    /// </summary>
    None,
    /// <summary>2 hours remaining.</summary>
    TwoHours,
    /// <summary>15 minutes remaining.</summary>
    FifteenMinutes,
    /// <summary>5 minutes remaining.</summary>
    FiveMinutes,
    /// <summary>Offline grace fully elapsed.</summary>
    Expired
}
