/*
 * Applies a light or dark appearance to both the WPF-UI theme manager and the app's own theme
 * dictionary. The System choice is resolved from the Windows per-user AppsUseLightTheme registry
 * value.
 */
using RenviNex.Models;
using Microsoft.Win32;
using System.Windows;
using Wpf.Ui.Appearance;

namespace RenviNex.Services;

public class ThemeService : IThemeService
{
    private const string ThemesPath = "pack://application:,,,/Themes/";

    public AppTheme CurrentTheme { get; private set; } = AppTheme.System;

    public void Apply(AppTheme theme)
    {
        // Stores the requested value, so CurrentTheme can remain System while the resolved Light
        // or Dark is what gets applied.
        CurrentTheme = theme;
        var effective = ResolveEffective(theme);

        ApplicationThemeManager.Apply(
            effective == AppTheme.Dark ? ApplicationTheme.Dark : ApplicationTheme.Light,
            Wpf.Ui.Controls.WindowBackdropType.Mica,
            updateAccent: true);

        var app = Application.Current;
        if (app is null) return;

        var merged = app.Resources.MergedDictionaries;

        // Walks backwards so RemoveAt doesn't shift entries not yet visited, dropping any earlier
        // Light or Dark theme dictionary before the new one is added.
        for (var i = merged.Count - 1; i >= 0; i--)
        {
            var src = merged[i].Source?.OriginalString;
            if (src is not null && (src.EndsWith("LightTheme.xaml") || src.EndsWith("DarkTheme.xaml")))
                merged.RemoveAt(i);
        }

        merged.Add(new ResourceDictionary
        {
            Source = new Uri($"{ThemesPath}{effective}Theme.xaml", UriKind.Absolute)
        });
    }

    private static AppTheme ResolveEffective(AppTheme theme)
    {
        if (theme != AppTheme.System) return theme;
        return DetectSystemTheme();
    }

    private static AppTheme DetectSystemTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            var val = key?.GetValue("AppsUseLightTheme");
            // A value of 0 means dark. A missing key, a non-integer value or a read error falls
            // back to Light.
            if (val is int i)
                return i == 0 ? AppTheme.Dark : AppTheme.Light;
        }
        catch { }
        return AppTheme.Light;
    }
}
