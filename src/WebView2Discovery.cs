/*
 * Checks for the WebView2 runtime: it counts as installed when a non-empty browser version string
 * comes back, and any exception counts as absent. The dialog asks the user to install it and
 * relaunch.
 */
using Microsoft.Web.WebView2.Core;
using RenviNex.Services;

namespace RenviNex;

/// <summary>The news window needs the WebView2 runtime; start-up checks that it is installed.</summary>
public static class WebView2Discovery
{
    public static bool IsRuntimeAvailable()
    {
        try
        {
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (Exception)
        {
            // Every exception from the probe is treated as a missing runtime.
            return false;
        }
    }

    public static void ShowMissingRuntimeDialog() => FluentDialog.Error(
        "RenviNex a besoin du composant « Microsoft Edge WebView2 Runtime », absent de ce poste.\n\n" +
        "Installez-le gratuitement depuis le site de Microsoft, puis relancez RenviNex.",
        "WebView2 Runtime requis");
}
