using RenviNex.Services.Licensing;

namespace RenviNex.Services.Update;

/// <summary>
/// Évalue si une version distante est plus récente que la version courante
/// et émet un événement pour que l'UI affiche une boîte de dialogue.
/// Respecte le report et la liste des versions ignorées.
/// </summary>
public sealed class UpdateService
{
    private const int DeferHours = 24;

    private readonly ILicenseService _license;
    private readonly ISettingsService _settings;
    private bool _notifiedThisSession;

    public event EventHandler<UpdateInfo>? UpdateAvailable;

    public UpdateService(ILicenseService license, ISettingsService settings)
    {
        _license = license;
        _settings = settings;
        // Every update info from the license service is evaluated as it arrives.
        _license.UpdateInfoReceived += (_, info) => Evaluate(info);
    }

    /// <summary>
    /// Rejoue l'évaluation sur la dernière info de mise à jour reçue avec les settings courants.
    /// </summary>
    public void EvaluateCurrent()
    {
        var info = _license.LatestUpdate;
        if (info is not null) Evaluate(info);
    }

    private void Evaluate(UpdateInfo info)
    {
        // The prompt is shown at most once per session, even if newer versions arrive later.
        if (_notifiedThisSession) return;
        // Only a strictly higher parsable version triggers the prompt; unparsable strings never
        // do.
        if (!IsNewer(info.LatestVersion, AppConstants.Version)) return;
        if (IsDismissed(info.LatestVersion)) return;
        if (IsDeferred(info.LatestVersion)) return;

        _notifiedThisSession = true;
        UpdateAvailable?.Invoke(this, info);
    }

    public void DismissVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return;
        var s = _settings.Current;
        if (!s.DismissedUpdateVersions.Contains(version))
        {
            s.DismissedUpdateVersions.Add(version);
            // Settings are only saved when the version is new to the list, so repeated dismissals
            // don't rewrite them.
            _settings.Save(s);
        }
    }

    public void DeferVersion(string version)
    {
        if (string.IsNullOrWhiteSpace(version)) return;
        var s = _settings.Current;
        // Only the latest deferred version is remembered; deferring another version replaces it.
        s.LastDeferredUpdateVersion = version;
        s.LastDeferredUpdateAt = DateTime.UtcNow;
        _settings.Save(s);
    }

    private bool IsDismissed(string version) =>
        _settings.Current.DismissedUpdateVersions.Contains(version);

    private bool IsDeferred(string version)
    {
        var s = _settings.Current;
        // A deferral only mutes the same version, and only for 24 hours after it was made in UTC;
        // a different newer version is offered immediately.
        return s.LastDeferredUpdateVersion == version
            && s.LastDeferredUpdateAt is { } at
            && DateTime.UtcNow - at < TimeSpan.FromHours(DeferHours);
    }

    public static bool IsNewer(string latest, string current)
    {
        if (string.IsNullOrWhiteSpace(latest) || string.IsNullOrWhiteSpace(current)) return false;
        // System.Version compares component by component, so "1.10" is newer than "1.9"; strings
        // like "v1.2" fail to parse and count as not newer.
        return Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;
    }
}
