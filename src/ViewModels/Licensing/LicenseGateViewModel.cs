/*
 * Each gate button runs one licence-service call through RunAsync. RunAsync marks the view busy,
 * clears the flash text, awaits the call and then re-reads the service's current state. StatusText
 * and FailureMessage come from that cached state and are re-raised by hand after each call.
 * RequestClose(true) fires only when the refreshed state allows launch. If a call throws, IsBusy
 * is still reset, the exception propagates and the state is not re-read.
 */
using System.Windows.Input;
using RenviNex.Models.Licensing;
using RenviNex.Services.Licensing;

namespace RenviNex.ViewModels.Licensing;

/// <summary>
/// Start-up gate shown while the licence does not allow launch: status and reason, hardware id,
/// pasted licence with Activate, demo, retry and quit. Entry is granted only by the licence service.
/// </summary>
public sealed class LicenseGateViewModel : ViewModelBase
{
    private readonly ILicenseService _license;
    /// <summary>
    /// Snapshot of the service state; it changes only in the constructor and in RunAsync, so the
    /// texts show the state as of the last call.
    /// </summary>
    private LicenseState _state;
    private string _pastedLicense = "";
    private string? _flash;
    private bool _isBusy;

    /// <summary>true: the licence now allows launch; false: the user quit.</summary>
    public event EventHandler<bool>? RequestClose;

    public LicenseGateViewModel(ILicenseService license)
    {
        _license = license;
        _state = license.Current;
        // Activate needs both an idle view and some non-whitespace pasted text.
        ActivateCommand = new AsyncRelayCommand(ActivateAsync, () => !IsBusy && !string.IsNullOrWhiteSpace(PastedLicense));
        StartDemoCommand = new AsyncRelayCommand(StartDemoAsync, () => !IsBusy);
        RetryCommand = new AsyncRelayCommand(RetryAsync, () => !IsBusy);
        // Quit makes no service call and is never disabled.
        QuitCommand = new RelayCommand(() => RequestClose?.Invoke(this, false));
    }

    /// <summary>
    /// Any status not listed here falls through to "Licence valide."
    /// </summary>
    public string StatusText => _state.Status switch
    {
        LicenseStatus.Fresh => "Aucune licence n'est activée sur ce poste.",
        LicenseStatus.Paused => "Votre licence est suspendue.",
        LicenseStatus.Expired => "Votre licence a expiré.",
        LicenseStatus.DemoExpired => "Votre période de démonstration est terminée.",
        LicenseStatus.Revoked => "Votre licence a été révoquée.",
        LicenseStatus.MachineRevoked => "Ce poste a été retiré de votre licence.",
        LicenseStatus.MachineNotActivated => "Ce poste n'est pas activé sur votre licence.",
        LicenseStatus.AccessRemoved => "Votre accès à cette licence a été retiré.",
        LicenseStatus.Tampered => "Le fichier de licence de ce poste a été modifié.",
        LicenseStatus.OfflineDegraded => "Le serveur de licences est injoignable depuis trop longtemps.",
        _ => "Licence valide.",
    };

    public string? FailureMessage => _state.FailureMessage;
    public string HwidDisplay => _license.HwidHash;

    public string PastedLicense
    {
        get => _pastedLicense;
        set => SetProperty(ref _pastedLicense, value);
    }

    public string? Flash
    {
        get => _flash;
        private set => SetProperty(ref _flash, value);
    }

    public bool IsBusy
    {
        get => _isBusy;
        // Forces WPF to re-ask CanExecute for the commands, so the buttons are disabled during a
        // call and come back after it.
        private set { if (SetProperty(ref _isBusy, value)) CommandManager.InvalidateRequerySuggested(); }
    }

    public ICommand ActivateCommand { get; }
    public ICommand StartDemoCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand QuitCommand { get; }

    private Task ActivateAsync() => RunAsync(async () =>
    {
        // The pasted text is trimmed before sending. A refusal shows the service's message, or the
        // error code's name when there is no message.
        var result = await _license.ActivateAsync(PastedLicense.Trim());
        if (!result.Ok) Flash = $"Activation refusée : {result.ErrorMessage ?? result.ErrorCode.ToString()}";
    });

    private Task StartDemoAsync() => RunAsync(async () =>
    {
        var result = await _license.StartDemoAsync();
        // On success, a non-empty message from the service is shown as well.
        if (!result.Ok) Flash = $"Démonstration indisponible : {result.ErrorMessage ?? result.ErrorCode.ToString()}";
        else if (result.Data?.Message is { Length: > 0 } message) Flash = message;
    });

    /// <summary>
    /// Retry only refreshes; RunAsync then decides whether the gate closes.
    /// </summary>
    private Task RetryAsync() => RunAsync(() => _license.RefreshAsync());

    /// <summary>Runs one licence call, then shows the service's state and lets the user in if it allows launch.</summary>
    private async Task RunAsync(Func<Task> call)
    {
        IsBusy = true;
        Flash = null;
        try
        {
            await call();
        }
        finally
        {
            // Reset in finally, so a throwing call does not leave the buttons disabled.
            IsBusy = false;
        }
        _state = _license.Current;
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(FailureMessage));
        // Only a launchable state closes the gate. Otherwise it stays open with the updated status
        // and failure texts.
        if (_state.CanLaunchApp) RequestClose?.Invoke(this, true);
    }
}
