namespace RenviNex.Services.Licensing;

/// <summary>
/// Build-time tunables for the offline timer.
/// </summary>
internal static class OfflineGraceConfig
{
    /// <summary>Offline-grace ceiling. <para>Default = 2,880 minutes = 2 days.</para></summary>
    public const int OfflineGraceMinutes = 2880;
}
