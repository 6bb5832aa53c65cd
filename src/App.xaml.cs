/*
 * Starts the WPF application and keeps it running only while a usable license is held. It
 * registers the embedded Syncfusion license, applies the saved theme and stops when the WebView2
 * runtime is missing. Before any main window exists, it builds the license service and passes a
 * license gate. After the main window appears, it fetches news, watches for updates and connects
 * license state changes to an offline countdown. The countdown shows warning dialogs and closes
 * the app when the grace period expires or is used up. OnExit stops the background checks and
 * disposes the countdown, the license service and both API clients.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Syncfusion.Licensing;
using RenviNex.Models.Licensing;
using RenviNex.Services;
using RenviNex.Services.Licensing;
using RenviNex.Services.News;
using RenviNex.Services.Update;
using RenviNex.ViewModels.Licensing;
using RenviNex.ViewModels.Update;
using RenviNex.Views.Licensing;
using RenviNex.Views.News;
using RenviNex.Views.Update;

namespace RenviNex;



public partial class App : Application
{
    private const string LicenseResourceName = "RenviNex.Resources.SyncfusionLicense.txt";
    /// <summary>
    /// The embedded text is checked against this prefix, and a resource starting with it is treated
    /// as having no key, so registration is skipped.
    /// </summary>
    private const string LicensePlaceholder = "REMPLACER_CETTE_LIGNE_PAR_LA_CLE_SYNCFUSION_V33.1.44";

    public IThemeService ThemeService { get; } = new ThemeService();
    public ISettingsService SettingsService { get; } = new SettingsService();
    public ILicenseService? LicenseService { get; private set; }
    public NewsService? NewsService { get; private set; }
    private LicenseApiClient? _apiClient;
    private NewsApiClient? _newsApiClient;
    private UpdateService? _updateService;
    private OfflineCountdownService? _offlineCountdown;
    private OfflineCountdownDialog? _milestoneDialog;
    /// <summary>
    /// Holds the last warning shown during the current grace period. It is cleared whenever the
    /// status leaves grace, so the next grace period warns again.
    /// </summary>
    private OfflineMilestone _shownMilestone = OfflineMilestone.None;

    protected override async void OnStartup(StartupEventArgs e)
    {
        RegisterSyncfusionLicense();
        ThemeService.Apply(SettingsService.Current.Theme);

        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("RenviNex est exclusif à Windows 10 et Windows 11.");
        }

        if (!WebView2Discovery.IsRuntimeAvailable())
        {
            // The message is the app's first window: closing it must not end the app with code 0
            // before the Shutdown below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            WebView2Discovery.ShowMissingRuntimeDialog();
            Shutdown(exitCode: 3);
            return;
        }

        base.OnStartup(e);

        // While the license gate dialog is open, closing it must not end the app, because no main
        // window exists yet. The mode changes to OnMainWindowClose once the main window is set.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        DispatcherUnhandledException += (_, ex) =>
        {
        };

        _apiClient = new LicenseApiClient();
        string productPublicKey = EmbeddedLicenseKeysProvider.ProductPublicKeyPem;
        var verifier = new JwtVerifier(productPublicKey);
        var storage = new LicenseStorage();
        var hardwareId = new HardwareIdProvider();
        // The service is assembled from a JWT verifier built on the embedded product public key,
        // the API client, local storage and a hardware identifier.
        LicenseService = new RenviNex.Services.Licensing.LicenseService(verifier, _apiClient, storage, hardwareId);

        // ConfigureAwait(true) resumes on the UI thread, which the windows created after this line
        // require.
        if (!await EnforceLicenseGateAsync().ConfigureAwait(true))
        {
            Shutdown(exitCode: 0);
            return;
        }

        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();

        _newsApiClient = new NewsApiClient();
        NewsService = new NewsService(_newsApiClient, LicenseService);
        // This call is not awaited, and ShowNewsOnStartupAsync catches its own exceptions, so a
        // failed fetch never reaches startup.
        _ = ShowNewsOnStartupAsync(NewsService, main);

        _updateService = new UpdateService(LicenseService, SettingsService);
        _updateService.UpdateAvailable += OnUpdateAvailable;
        _updateService.EvaluateCurrent();

        // The non-null service is copied to a local so the usage callback does not read the
        // nullable property.
        ILicenseService licenseForCountdown = LicenseService;
        _offlineCountdown = new OfflineCountdownService(
            SystemClock.Instance,
            UnbiasedInterruptClock.Instance,
            emitUsageMinutes: deltaMinutes => licenseForCountdown.AddOfflineUsageMinutes(deltaMinutes));
        _offlineCountdown.MilestoneReached += OnOfflineMilestoneReached;
        LicenseService.StateChanged += OnLicenseStateChangedForCountdown;
        // The handler only sees later changes, so the state that already exists is applied here
        // once.
        SyncCountdownWithState(LicenseService.Current);

        // Background checks start only after every handler above is attached.
        LicenseService.StartBackgroundChecks();
    }

    private void OnLicenseStateChangedForCountdown(object? sender, LicenseState state)
    {
        // Invoke moves the work to the UI thread, where the DispatcherTimer and the dialogs live.
        Dispatcher.Invoke(() => SyncCountdownWithState(state));
    }

    /// <summary>
    /// Grace with a deadline arms the countdown with the time left; a deadline 72 hours ahead arms
    /// it with 72 hours. OfflineDegraded stops the countdown and shuts the app down. Every other
    /// case, including grace without a deadline, falls through to the reset at the end.
    /// </summary>
    private void SyncCountdownWithState(LicenseState state)
    {
        if (_offlineCountdown is null)
        {
            return;
        }

        switch (state.Status)
        {
            case LicenseStatus.OfflineGrace:
                if (state.OfflineDeadline is { } deadline)
                {
                    // Arm clamps a deadline already past to zero, so the first tick raises
                    // Expired. Re-arming keeps _shownMilestone, so a warning already shown in this
                    // grace period is not repeated.
                    _offlineCountdown.Arm(deadline - DateTimeOffset.UtcNow);
                    return;
                }
                break;
            case LicenseStatus.OfflineDegraded:
                // Blocage inconditionnel : la grâce est consommée, fermeture
                // de l'application.
                _offlineCountdown.Reset();
                CloseMilestoneDialog();
                ShutdownGracefullyOffline();
                return;
        }

        // Any status other than grace stops the countdown and removes the warning; a later grace
        // shows its warnings again.
        _shownMilestone = OfflineMilestone.None;
        _offlineCountdown.Reset();
        CloseMilestoneDialog();
    }

    /// <summary>
    /// The countdown raises a milestone on every 200 ms tick, and this handler filters those
    /// repeats.
    /// </summary>
    private void OnOfflineMilestoneReached(object? sender, OfflineMilestone milestone)
    {
        Dispatcher.Invoke(() =>
        {
            switch (milestone)
            {
                // Only Day7 and Day1 show a warning, once each while the grace lasts: the service
                // raises the milestone again on every tick. Day15 and None are ignored.
                case OfflineMilestone.Day7:
                case OfflineMilestone.Day1:
                    // Day1 always comes after Day7, so each one opens at most once per grace
                    // period. Opening Day1 replaces an open Day7 dialog.
                    if (milestone == _shownMilestone) return;
                    _shownMilestone = milestone;
                    ShowMilestoneDialog(milestone);
                    return;
                case OfflineMilestone.Expired:
                    CloseMilestoneDialog();
                    ShutdownGracefullyOffline();
                    return;
            }
        });
    }

    private void ShowMilestoneDialog(OfflineMilestone milestone)
    {
        if (LicenseService is null || _offlineCountdown is null)
        {
            return;
        }

        // At most one warning dialog is open at a time.
        CloseMilestoneDialog();

        OfflineCountdownDialogViewModel viewModel = new(
            LicenseService, _offlineCountdown, milestone);
        OfflineCountdownDialog dialog = new(viewModel)
        {
            Owner = MainWindow
        };
        _milestoneDialog = dialog;
        // CloseMilestoneDialog clears the field before closing, so a dialog that closes late
        // leaves a newer dialog's reference in place.
        dialog.Closed += (_, _) =>
        {
            if (ReferenceEquals(_milestoneDialog, dialog))
            {
                _milestoneDialog = null;
            }
        };
        dialog.Show();
    }

    private void CloseMilestoneDialog()
    {
        // The field is cleared before Close, so the Closed handler and any reentrant call see it
        // already empty. Exceptions from Close are ignored.
        OfflineCountdownDialog? dialog = _milestoneDialog;
        _milestoneDialog = null;

        try
        {
            dialog?.Close();
        }
        catch
        {
        }
    }

    private void ShutdownGracefullyOffline()
    {
        try
        {
            Shutdown(exitCode: 0);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true when the bootstrapped state allows launch. Otherwise it shows the modal gate
    /// and returns true if the gate allows entry, or if the shared service's state allows launch
    /// once the dialog closes. A false result makes OnStartup shut down with exit code 0.
    /// </summary>
    private async Task<bool> EnforceLicenseGateAsync()
    {
        // OnStartup assigns LicenseService before calling this method.
        await LicenseService!.BootstrapAsync().ConfigureAwait(true);

        if (LicenseService.Current.CanLaunchApp)
        {
            return true;
        }

        var gate = new LicenseGateWindow(new LicenseGateViewModel(LicenseService));
        gate.ShowDialog();

        if (gate.CanEnterApp)
        {
            return true;
        }

        if (LicenseService.Current.CanLaunchApp)
        {
            return true;
        }

        return false;
    }

    private async Task ShowNewsOnStartupAsync(NewsService news, Window owner)
    {
        try
        {
            NewsFeedData? feed = await news.FetchFeedAsync().ConfigureAwait(true);
            // Returns without opening a window when ShouldAutoOpen declines the feed or the feed
            // is null.
            if (!NewsService.ShouldAutoOpen(feed) || feed is null)
            {
                return;
            }

            int startIndex = IndexOfFirstUnseen(feed);
            OpenNewsWindow(news, feed.Publications, startIndex, owner);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when a news window was opened. It returns false when the service does not
    /// exist yet, when the feed has no publications, or when fetching or opening throws.
    /// </summary>
    public async Task<bool> OpenNewsOnDemandAsync(Window owner)
    {
        if (NewsService is null)
        {
            return false;
        }

        try
        {
            NewsFeedData feed = await NewsService.FetchFeedAsync().ConfigureAwait(true);
            if (feed is null || feed.Publications.Count == 0)
            {
                return false;
            }

            OpenNewsWindow(NewsService, feed.Publications, IndexOfFirstUnseen(feed), owner);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Takes publications with ids a, b and c and FirstUnseenId b, and returns 1. A null id or an
    /// id not in the list returns 0, so the window opens at the first publication.
    /// </summary>
    private static int IndexOfFirstUnseen(NewsFeedData feed)
    {
        if (feed.FirstUnseenId is null)
        {
            return 0;
        }

        for (int i = 0; i < feed.Publications.Count; i++)
        {
            if (feed.Publications[i].Id == feed.FirstUnseenId)
            {
                return i;
            }
        }

        return 0;
    }

    private static void OpenNewsWindow(NewsService news, System.Collections.Generic.IReadOnlyList<NewsPublication> pubs, int startIndex, Window owner)
    {
        var nw = new NewsWindow(news, pubs, startIndex) { Owner = owner };
        nw.Show();
    }

    private void OnUpdateAvailable(object? sender, UpdateInfo info)
    {
        // The window is created on the UI thread. Nothing is shown until a main window and the
        // update service both exist.
        Dispatcher.Invoke(() =>
        {
            if (MainWindow is null || _updateService is null)
            {
                return;
            }

            var window = new UpdateWindow(new UpdateViewModel(_updateService, info))
            {
                Owner = MainWindow
            };
            window.Show();
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Background checks stop before the countdown and the license service are disposed. The
        // HTTP clients are disposed last.
        LicenseService?.StopBackgroundChecks();
        _offlineCountdown?.Dispose();
        (LicenseService as IDisposable)?.Dispose();
        _apiClient?.Dispose();
        _newsApiClient?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Reads the embedded resource and trims it. A missing resource, empty text, the placeholder or
    /// any exception leaves Syncfusion unregistered, which happens before any other startup step.
    /// </summary>
    private static void RegisterSyncfusionLicense()
    {
        try
        {
            using var resourceStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream(LicenseResourceName);
            if (resourceStream is null)
            {
                return;
            }

            using var reader = new StreamReader(resourceStream);
            string content = reader.ReadToEnd().Trim();
            if (string.IsNullOrEmpty(content) ||
                content.StartsWith(LicensePlaceholder, StringComparison.Ordinal))
            {
                return;
            }

            SyncfusionLicenseProvider.RegisterLicense(content);
        }
        catch (Exception)
        {
        }
    }
}
