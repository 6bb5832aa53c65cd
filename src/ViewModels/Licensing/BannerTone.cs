namespace RenviNex.ViewModels.Licensing;

/// <summary>
/// Visual tone of the banner (warning / danger / neutral).
/// </summary>
public enum BannerTone
{
    /// <summary>
    /// Neutral is the zero value, so an unset tone is Neutral.
    /// </summary>
    Neutral,
    Warning,
    Danger
}
