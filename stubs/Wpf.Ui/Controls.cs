// Stand-in for the WPF-UI library (Wpf.Ui), which the project uses for its window chrome and
// theme switching. Only the members the program calls: FluentWindow is a plain WPF Window and the
// app's own theme dictionaries (src/Themes) carry the colours.
using System.Windows;

namespace Wpf.Ui.Controls
{
    /// <summary>A plain window; the Fluent backdrop and chrome are not drawn.</summary>
    public class FluentWindow : Window
    {
    }

    public enum WindowBackdropType
    {
        Mica
    }
}

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Light,
        Dark
    }

    public static class ApplicationThemeManager
    {
        /// <summary>Nothing to apply here: the app's own theme dictionaries do the colouring.</summary>
        public static void Apply(ApplicationTheme applicationTheme, Controls.WindowBackdropType backgroundEffect, bool updateAccent)
        {
        }
    }
}
