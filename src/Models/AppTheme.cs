namespace RenviNex.Models;

/// <summary>
/// Color scheme applied to the app window. System follows the Windows theme setting;
/// Light/Dark force an explicit scheme.
/// </summary>
public enum AppTheme
{
    /// <summary>
    /// System is the zero value, so an unset theme follows Windows.
    /// </summary>
    System,
    Light,
    Dark,
}
