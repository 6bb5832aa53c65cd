using RenviNex.Models;

namespace RenviNex.Services;

/// <summary>
/// Applies the app-wide color theme to the running WPF application.
/// </summary>
public interface IThemeService
{
    /// <summary>Currently applied theme.</summary>
    AppTheme CurrentTheme { get; }

    /// <summary>
    /// Applies the given theme.
    /// </summary>
    void Apply(AppTheme theme);
}
