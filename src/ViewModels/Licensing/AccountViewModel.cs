/*
 * Lets an account screen show and act on the current license. It takes its first state from the
 * license service, then follows the service's StateChanged event, and shows the claim fields as
 * text, with an em dash when there are no claims. Revoking this machine and claiming a demo both
 * set IsBusy, clear Flash, await the service, turn the result into a Flash message, and reset
 * IsBusy in a finally block. Each command's CanExecute reads IsBusy, and changing IsBusy asks WPF
 * to query these predicates again.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using RenviNex.Models.Licensing;
using RenviNex.Services.Licensing;

namespace RenviNex.ViewModels.Licensing;

public sealed class AccountViewModel : ViewModelBase
{
    private readonly ILicenseService _license;
    private string? _hwidCopyStatus;
    private LicenseState _state;
    private bool _isBusy;
    private string? _flash;
    private string _email = "";
    private string _password = "";

    public AccountViewModel(ILicenseService license)
    {
        _license = license;
        _state = license.Current;

        // Every state the service pushes goes through the State setter, so the display properties
        // that depend on it raise their notifications too.
        license.StateChanged += (_, s) => State = s;

        // These predicates are evaluated again on each requery. Revoking needs claims to exist,
        // and claiming needs the anonymous-demo condition in CanClaim.
        RevokeMachineCommand = new AsyncRelayCommand(RevokeAsync, () => !IsBusy && State.Claims is not null);
        ClaimDemoCommand = new AsyncRelayCommand(ClaimAsync, () => !IsBusy && CanClaim);
        RefreshCommand = new AsyncRelayCommand(() => _license.RefreshAsync(), () => !IsBusy);
        CopyHwidCommand = new RelayCommand(CopyHwid);
    }

    public string HwidDisplay => _license.HwidHash;

    /// <summary>Feedback ephémère de la copie de l'identifiant (« Copié ✓ »).</summary>
    public string? HwidCopyStatus
    {
        get => _hwidCopyStatus;
        set { _hwidCopyStatus = value; OnPropertyChanged(); }
    }

    public LicenseState State
    {
        get => _state;
        set
        {
            // When the service reports a state equal to the current one, the setter returns early,
            // so no notifications are raised.
            if (Equals(_state, value)) return;
            _state = value;
            OnPropertyChanged();
            // Any new property computed from State must be added to this list, or the UI will keep
            // showing its old value.
            OnPropertyChanged(nameof(JtiDisplay));
            OnPropertyChanged(nameof(CanClaim));
            OnPropertyChanged(nameof(PlanDisplay));
            OnPropertyChanged(nameof(ValidUntilDisplay));
            OnPropertyChanged(nameof(SubjectDisplay));
            OnPropertyChanged(nameof(KindDisplay));
            OnPropertyChanged(nameof(SeatsDisplay));
        }
    }

    public string JtiDisplay => State.Claims?.Jti ?? "—";
    public string PlanDisplay => State.Claims?.Plan ?? "—";
    public string SubjectDisplay => State.Claims?.Subject ?? "—";

    /// <summary>Type de licence (payante / demo) libellé pour l'UI.</summary>
    public string KindDisplay => State.Claims?.Kind.ToString() ?? "—";
    /// <summary>
    /// ValidUntil is converted to local time and shown as day/month/year with a 24-hour clock.
    /// </summary>
    public string ValidUntilDisplay => State.Claims?.ValidUntil.LocalDateTime.ToString("dd/MM/yyyy HH:mm") ?? "—";
    /// <summary>
    /// The property pattern binds the claims to c. For example, 3 seats give "3 licence(s)".
    /// </summary>
    public string SeatsDisplay => State.Claims is { } c ? $"{c.Seats} licence(s)" : "—";

    /// <summary>
    /// This is true only when claims exist, their kind is Demo and Anonymous is true. Null claims
    /// give false.
    /// </summary>
    public bool CanClaim => State.Claims is { Kind: LicenseKind.Demo, Anonymous: true };

    // --- demo claim form -----------------------------------------------
    public string Email   { get => _email;    set { _email = value;    OnPropertyChanged(); } }
    public string Password{ get => _password; set { _password = value; OnPropertyChanged(); } }

    public bool IsBusy
    {
        get => _isBusy;
        set
        {
            _isBusy = value;
            OnPropertyChanged();
            // Forces WPF to query CanExecute again, so buttons bound to the gated commands become
            // disabled as soon as work starts.
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public string? Flash
    {
        get => _flash;
        set { _flash = value; OnPropertyChanged(); }
    }

    public ICommand RevokeMachineCommand { get; }
    public ICommand ClaimDemoCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand CopyHwidCommand { get; }

    // ------------------------------------------------------------------

    private void CopyHwid()
    {
        try
        {
            // Copies the same hash that HwidDisplay shows. If the clipboard call throws, the
            // status shows a manual-copy hint instead.
            System.Windows.Clipboard.SetText(_license.HwidHash);
            HwidCopyStatus = "Identifiant copié ✓";
        }
        catch
        {
            // Le presse-papier peut être inaccessible (session distante, autre
            // application le verrouille) : on reste silencieux plutôt que
            // d'afficher un dialogue modal intrusif.
            HwidCopyStatus = "Copie impossible — sélectionnez le texte ci-dessus et copiez-le manuellement.";
        }
    }

    private async Task RevokeAsync()
    {
        // IsBusy is set before the await so both gated commands are disabled while the call runs.
        // Flash is cleared so an earlier message does not stay on screen.
        IsBusy = true;
        Flash = null;
        try
        {
            var result = await _license.RevokeCurrentMachineAsync();
            // When the result has no error message, the text falls back to the error code's
            // ToString.
            Flash = result.Ok
                ? "Ce poste a été libéré. Vous pouvez fermer RenviNex."
                : $"Échec : {result.ErrorMessage ?? result.ErrorCode.ToString()}";
        }
        finally { IsBusy = false; }
    }

    private async Task ClaimAsync()
    {
        IsBusy = true;
        Flash = null;
        try
        {
            // The check sits inside the try block, so the early return still passes through
            // finally and resets IsBusy. A null password counts as length 0, and an 11-character
            // password gets this message without the service being called.
            if (string.IsNullOrWhiteSpace(Email) || (Password?.Length ?? 0) < 12)
            {
                Flash = "Email requis et mot de passe d'au moins 12 caractères.";
                return;
            }

            // Only the email is trimmed; the password is sent exactly as typed.
            var result = await _license.ClaimDemoAsync(Email.Trim(), Password);
            Flash = result.Ok
                ? "Compte créé. Achetez un abonnement sur vendor.example/tarifs pour passer en plan payant."
                : $"Échec : {result.ErrorMessage ?? result.ErrorCode.ToString()}";
        }
        finally { IsBusy = false; }
    }
}
