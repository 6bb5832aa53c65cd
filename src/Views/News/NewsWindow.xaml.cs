/*
 * Shows news publications one at a time in a WebView2 control, with previous and next paging. On
 * load it creates a WebView2 environment under local app data, turns off the browser menus and
 * tools, and renders the current item inside an HTML page with a restrictive
 * Content-Security-Policy. Any navigation other than that rendered string is cancelled, and http
 * or https targets open in the system browser. Unseen items that are displayed are queued and
 * marked seen only when OK is clicked. If WebView2 fails to start, an info dialog is shown in
 * place of this window.
 */
using System.Windows;
using System.Windows.Controls;
using RenviNex.Services;
using RenviNex.Services.News;
using Wpf.Ui.Controls;

namespace RenviNex.Views.News;

/// <summary>
/// Popup de présentation des dernières nouveautés : affiche un flash info / changelog
/// emballé dans un template fixe (chrome non modifiable ; contenu marketing amont encadré).
/// </summary>
public partial class NewsWindow : FluentWindow
{
    private readonly NewsService _news;
    private readonly IReadOnlyList<NewsPublication> _publications;
    /// <summary>
    /// A set, so paging back and forth over the same unseen item queues its id once.
    /// </summary>
    private readonly HashSet<string> _toMarkSeen = new();
    private int _index;
    private bool _webViewReady;

    public NewsWindow(NewsService news, IReadOnlyList<NewsPublication> publications, int startIndex = 0)
    {
        InitializeComponent();
        _news = news;
        _publications = publications;
        // Out-of-range starts land on the first or last item; for example, startIndex 7 with 3
        // items gives 2. With no publications the index stays 0 and RenderCurrent does nothing.
        _index = publications.Count == 0 ? 0 : Math.Clamp(startIndex, 0, publications.Count - 1);
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Dossier de profil utilisateur WebView2 (cache, cookies).
    /// </summary>
    private static string WebViewUserDataFolder =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenviNex", "WebView2");

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        try
        {
            System.IO.Directory.CreateDirectory(WebViewUserDataFolder);
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment
                .CreateAsync(null, WebViewUserDataFolder).ConfigureAwait(true);
            await WebView.EnsureCoreWebView2Async(env).ConfigureAwait(true);
            var core = WebView.CoreWebView2;

            // Sécurité impérative : aucun accès admin (DevTools, menu contextuel navigateur),
            // aucune page externe navigable dans ce contrôle (les liens s'ouvrent sur le
            // navigateur par défaut du poste, pas dans l'app).
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;

            // Set only after the core exists and its handlers are attached, because RenderCurrent
            // returns early until then.
            _webViewReady = true;
            RenderCurrent();
        }
        catch (Exception ex)
        {
            // Runtime WebView2 absent ou indisponible sur le poste : fallback texte simple.
            var message = "Les nouveautes n'ont pas pu s'afficher : le composant d'affichage web de Windows (WebView2) est indisponible sur ce poste.\n\n" +
                          "Installez la version gratuite « Microsoft Edge WebView2 Runtime » puis reessayez." +
                          "\n\n" + "Detail technique : " + ex.Message;
            // The dialog is queued on the dispatcher instead of shown inline, so this window
            // closes first.
            _ = Application.Current?.Dispatcher.BeginInvoke(() => FluentDialog.Info(
                message,
                "Nouveautes",
                "OK"));
            Close();
        }
    }

    private void RenderCurrent()
    {
        if (!_webViewReady || _publications.Count == 0) return;
        var pub = _publications[_index];
        PubTitle.Text = pub.Title;
        PubDate.Text = FormatDate(pub.PublishedAt);
        PositionLabel.Text = $"{_index + 1} / {_publications.Count}";
        PrevButton.IsEnabled = _index > 0;
        NextButton.IsEnabled = _index < _publications.Count - 1;

        // Ids are only collected here; the store is updated in Ok_Click, so closing the window any
        // other way marks nothing.
        if (!pub.Seen) _toMarkSeen.Add(pub.Id);

        WebView.NavigateToString(WrapWithCsp(pub.Html));
    }

    /// <summary>
    /// Encadre le corps marketing amont dans notre template : pas de scripts ni de
    /// connexions externes autres que des images https (CSP stricte).
    /// </summary>
    private static string WrapWithCsp(string innerHtml)
    {
        return "<!doctype html><html lang=\"fr\"><head><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" " +
            "content=\"default-src 'none'; style-src 'unsafe-inline'; img-src https: data:; media-src https:; " +
            "font-src https: data:;\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
            "</head><body style=\"margin:0;background:#fff\">" + innerHtml + "</body></html>";
    }

    private void OnNavigationStarting(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs e)
    {
        var uri = e.Uri ?? string.Empty;
        // The page rendered by NavigateToString arrives as data: or about:, so those pass.
        // Anything else, including clicked links, is cancelled and passed to OpenExternal.
        if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
            uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
        {
            return; // premier rendu NavigateToString
        }

        e.Cancel = true;
        OpenExternal(uri);
    }

    private void OnNewWindowRequested(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        OpenExternal(e.Uri);
    }

    private static void OpenExternal(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) return;
        // Only http and https targets open; mailto, file and other schemes are dropped silently.
        if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true }); }
        catch { /* lien indisponible : sans impact sur l'usage */ }
    }

    private static string FormatDate(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return string.Empty;
        // A date that fails to parse shows nothing; a valid one is converted to local time and
        // formatted with the current culture's month names.
        if (DateTimeOffset.TryParse(iso, out var parsed)) return parsed.ToLocalTime().ToString("d MMMM yyyy");
        return string.Empty;
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_index > 0) { _index--; RenderCurrent(); }
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_index < _publications.Count - 1) { _index++; RenderCurrent(); }
    }

    private async void Ok_Click(object sender, RoutedEventArgs e)
    {
        OkButton.IsEnabled = false;
        // Ids are marked one after another. OK stays disabled, so a second click cannot start
        // another pass.
        foreach (var id in _toMarkSeen)
            await _news.MarkSeenAsync(id).ConfigureAwait(true);
        Close();
    }
}
