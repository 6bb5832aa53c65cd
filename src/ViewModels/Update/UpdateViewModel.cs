using System;
using System.Diagnostics;
using System.Windows.Input;
using RenviNex.Services.Licensing;
using RenviNex.Services.Update;

namespace RenviNex.ViewModels.Update;

public sealed class UpdateViewModel : ViewModelBase
{
    private readonly UpdateService _updateService;
    private readonly UpdateInfo _info;

    /// <summary>Domaine officiel d'où le script d'update est attendu (défense en
    /// profondeur : le champ <c>downloadUrl</c> pourrait être manipulé par
    /// un attaquant MITM côté transit).</summary>
    private const string UpdateHost = "vendor.example";

    /// <summary>URL de repli si <c>downloadUrl</c> est absent, malformée ou
    /// pointe hors du domaine officiel.</summary>
    private const string FallbackUrl = "https://vendor.example/telecharger";

    public UpdateViewModel(UpdateService updateService, UpdateInfo info)
    {
        _updateService = updateService;
        _info = info;

        DownloadCommand = new RelayCommand(_ => Download());
        LaterCommand = new RelayCommand(_ => Later());
        DismissCommand = new RelayCommand(_ => Dismiss());
    }

    public string VersionLine =>
        $"Version {_info.LatestVersion} — vous utilisez actuellement la {AppConstants.Version}.";

    public bool IsCritical => _info.IsCritical;

    public string ChangelogDisplay => FormatChangelog(_info.Changelog);

    public ICommand DownloadCommand { get; }
    public ICommand LaterCommand { get; }
    public ICommand DismissCommand { get; }

    public event EventHandler? RequestClose;

    /// <summary>
    /// Opens the validated URL in the default handler and closes the dialog even when the launch
    /// fails.
    /// </summary>
    private void Download()
    {
        var url = ResolveDownloadUrl(_info.DownloadUrl);
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // pas grave : l'utilisateur peut coller l'URL dans son navigateur.
        }
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    private void Later()
    {
        // Later and Dismiss both record the version with the update service; they differ only in
        // which service call is made.
        _updateService.DeferVersion(_info.LatestVersion);
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Résout une URL de script renvoyée par le serveur en adresse sûre pour
    /// <c>Process.Start</c>. Rejette tout ce qui n'est pas une URL HTTPS
    /// absolue pointant sur le domaine officiel ; en cas de rejet, on renvoie
    /// <see cref="FallbackUrl"/>.
    /// </summary>
    internal static string ResolveDownloadUrl(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return FallbackUrl;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)) return FallbackUrl;
        if (uri.Scheme != Uri.UriSchemeHttps) return FallbackUrl;
        // Rejects "user@host" forms, whose visible text can hide the real host.
        if (!string.IsNullOrEmpty(uri.UserInfo)) return FallbackUrl;
        if (!uri.Host.Equals(UpdateHost, StringComparison.OrdinalIgnoreCase)
            && !uri.Host.Equals("www." + UpdateHost, StringComparison.OrdinalIgnoreCase))
        {
            return FallbackUrl;
        }
        if (!uri.IsDefaultPort) return FallbackUrl;
        return uri.AbsoluteUri;
    }

    private void Dismiss()
    {
        _updateService.DismissVersion(_info.LatestVersion);
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Mini-renderer markdown → texte enrichi pour TextBlock WPF. Garde les
    /// items de liste et les sauts de ligne ; les marqueurs de titre sont
    /// retirés sans tenter de les transformer (voulu : rester simple et ne
    /// pas dépendre d'une bibliothèque tierce).
    /// </summary>
    private static string FormatChangelog(string? raw)
    {
        // An empty or blank changelog yields a fixed generic sentence.
        if (string.IsNullOrWhiteSpace(raw)) return "Améliorations et corrections diverses.";

        // Normalising CRLF first keeps a trailing "\r" out of each line.
        var lines = raw.Replace("\r\n", "\n").Split('\n');
        var sb = new System.Text.StringBuilder();
        foreach (var line in lines)
        {
            var s = line.Trim();
            if (s.Length == 0)
            {
                sb.AppendLine();
                continue;
            }

            // "## " is tested before "# " and both only with the trailing space, so "#tag" stays
            // as written.
            if (s.StartsWith("## ")) sb.AppendLine(s[3..].Trim());
            else if (s.StartsWith("# ")) sb.AppendLine(s[2..].Trim());
            else if (s.StartsWith("- ")) sb.AppendLine("•  " + s[2..].Trim());
            else if (s.StartsWith("* ")) sb.AppendLine("•  " + s[2..].Trim());
            else sb.AppendLine(s);
        }

        // Final Trim drops the blank lines left at either end by empty input lines.
        return sb.ToString().Trim();
    }
}
