/*
 * Backs the options screen. At construction it copies the stored settings into private fields. The
 * view edits them through notifying properties that set HasChanges, and they are written back onto
 * the settings service's Current object only when Save runs. The theme is the exception: it is
 * applied and persisted as soon as it changes. The class also lists certificates and keeps the
 * chosen one selected across refreshes, resets the signature library or the layout groups after a
 * confirmation, and shows license details read live from the license service. Those details are
 * re-announced whenever the service raises StateChanged.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;
using RenviNex.Models;
using RenviNex.Models.Licensing;
using RenviNex.Services;
using RenviNex.Services.Licensing;

namespace RenviNex.ViewModels;

public class OptionsViewModel : ViewModelBase
{
    private readonly ICertificateService _certificateService;
    private readonly ISettingsService _settingsService;
    private readonly ILayoutGroupService _layoutGroupService;
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// Getter-only and refilled in place by RefreshCertificates, so the view stays bound to the
    /// same collection instance.
    /// </summary>
    public ObservableCollection<CertificateInfo> Certificates { get; } = [];

    private CertificateInfo? _selectedCertificate;
    /// <summary>
    /// Choosing a certificate counts as an edit. It also re-announces CertificateDetails, which is
    /// computed from the selection, but only when SetProperty reports a change.
    /// </summary>
    public CertificateInfo? SelectedCertificate
    {
        get => _selectedCertificate;
        set
        {
            if (SetProperty(ref _selectedCertificate, value))
            {
                HasChanges = true;
                OnPropertyChanged(nameof(CertificateDetails));
            }
        }
    }

    public string CertificateDetails => _selectedCertificate?.DetailedInfo ?? "Aucun certificat sélectionné";

    private bool _hasChanges;
    public bool HasChanges
    {
        get => _hasChanges;
        set => SetProperty(ref _hasChanges, value);
    }

    private FolderMode _folderMode;
    /// <summary>
    /// IsSubFolder and IsCustomFolder are computed from _folderMode, so both are re-announced
    /// whenever the mode changes.
    /// </summary>
    public FolderMode FolderMode
    {
        get => _folderMode;
        set
        {
            if (SetProperty(ref _folderMode, value))
            {
                HasChanges = true;
                OnPropertyChanged(nameof(IsSubFolder));
                OnPropertyChanged(nameof(IsCustomFolder));
            }
        }
    }

    private FileNameMode _fileNameMode;
    /// <summary>
    /// IsSuffixMode and IsPrefixMode are computed from _fileNameMode and are re-announced with it.
    /// </summary>
    public FileNameMode FileNameMode
    {
        get => _fileNameMode;
        set
        {
            if (SetProperty(ref _fileNameMode, value))
            {
                HasChanges = true;
                OnPropertyChanged(nameof(IsSuffixMode));
                OnPropertyChanged(nameof(IsPrefixMode));
            }
        }
    }

    public bool IsSubFolder => _folderMode == FolderMode.SubFolder;
    public bool IsCustomFolder => _folderMode == FolderMode.CustomFolder;
    public bool IsSuffixMode => _fileNameMode == FileNameMode.Suffix;
    public bool IsPrefixMode => _fileNameMode == FileNameMode.Prefix;

    private string _subFolderName = "signed";
    public string SubFolderName
    {
        get => _subFolderName;
        set { if (SetProperty(ref _subFolderName, value)) HasChanges = true; }
    }

    private string? _customDirectory;
    public string? CustomDirectory
    {
        get => _customDirectory;
        set { if (SetProperty(ref _customDirectory, value)) HasChanges = true; }
    }

    private string _fileSuffix = "_signed";
    public string FileSuffix
    {
        get => _fileSuffix;
        set { if (SetProperty(ref _fileSuffix, value)) HasChanges = true; }
    }

    private string _filePrefix = "signed_";
    public string FilePrefix
    {
        get => _filePrefix;
        set { if (SetProperty(ref _filePrefix, value)) HasChanges = true; }
    }

    private bool _closeAfterSigning;
    public bool CloseAfterSigning
    {
        get => _closeAfterSigning;
        set { if (SetProperty(ref _closeAfterSigning, value)) HasChanges = true; }
    }

    public ICommand RefreshCertificatesCommand { get; }
    public ICommand BrowseCustomDirectoryCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand ChangeSettingsPathCommand { get; }
    public ICommand ResetSignatureCommand { get; }
    public ICommand ResetPresetsCommand { get; }

    /// <summary>
    /// Read live from the service; ChangeSettingsPath re-announces it after a successful move.
    /// </summary>
    public string SettingsFilePath => _settingsService.SettingsFilePath;

    // ── Thème ────────────────────────────────────────────────────────────────

    private AppTheme _theme;
    /// <summary>
    /// Unlike the other options, this never sets HasChanges. When the running application is App,
    /// the theme is applied and written to the stored settings at once; otherwise only the field
    /// changes.
    /// </summary>
    public AppTheme Theme
    {
        get => _theme;
        set
        {
            if (!SetProperty(ref _theme, value)) return;
            // Application immédiate : pas de redémarrage ni d'Enregistrer.
            if (Application.Current is App app)
            {
                app.ThemeService.Apply(value);
                var s = _settingsService.Current;
                s.Theme = value;
                _settingsService.Save(s);
            }
        }
    }

    // ── Licence ──────────────────────────────────────────────────────────────

    private LicenseClaims? Claims => _licenseService.Current.Claims;

    /// <summary>
    /// Every license property below reads _licenseService.Current.Claims on each get, so nothing is
    /// cached; with no claims, both flags are false and the text properties are empty.
    /// </summary>
    public bool LicenseIsDemo => Claims?.Kind == LicenseKind.Demo;
    public bool LicenseIsFull => Claims?.Kind == LicenseKind.Full;

    /// <summary>
    /// The expiry is converted to local time before formatting, giving day/month/year, a literal
    /// word, then 24-hour time.
    /// </summary>
    public string LicenseExpiresAtDisplay =>
        Claims is null ? string.Empty : Claims.ExpiresAt.ToLocalTime().ToString("dd/MM/yyyy 'à' HH:mm");

    public string LicensePlanDisplay => MapPlan(Claims?.Plan);

    public string? LicenseOrgName => Claims?.OrgName;
    public bool LicenseHasOrgName => !string.IsNullOrWhiteSpace(LicenseOrgName);
    public string LicenseOwnerEmail => Claims?.Subject ?? string.Empty;

    /// <summary>
    /// Holds the pasted license text only; it is separate from the saved settings, so editing it
    /// does not touch HasChanges.
    /// </summary>
    private string _licensePastedJwt = string.Empty;
    public string LicensePastedJwt
    {
        get => _licensePastedJwt;
        set => SetProperty(ref _licensePastedJwt, value);
    }

    private string? _licenseFlash;
    public string? LicenseFlash
    {
        get => _licenseFlash;
        set => SetProperty(ref _licenseFlash, value);
    }

    public string HwidDisplay => _licenseService.HwidHash;

    private string? _hwidCopyStatus;
    public string? HwidCopyStatus
    {
        get => _hwidCopyStatus;
        set => SetProperty(ref _hwidCopyStatus, value);
    }

    public ICommand ActivateLicenseCommand { get; }
    public ICommand OpenLicenseAccountCommand { get; }
    public ICommand OpenPricingCommand { get; }
    public ICommand CheckNowCommand { get; }
    public ICommand CopyHwidCommand { get; }

    public OptionsViewModel(
        ICertificateService certificateService,
        ISettingsService settingsService,
        ILayoutGroupService layoutGroupService,
        ILicenseService licenseService)
    {
        _certificateService = certificateService;
        _settingsService = settingsService;
        _layoutGroupService = layoutGroupService;
        _licenseService = licenseService;

        // Lets OnLicenseStateChanged refresh the license bindings whenever the service's state
        // changes.
        _licenseService.StateChanged += OnLicenseStateChanged;

        RefreshCertificatesCommand = new RelayCommand(RefreshCertificates);
        BrowseCustomDirectoryCommand = new RelayCommand(BrowseCustomDirectory);
        SaveCommand = new RelayCommand(Save);
        ChangeSettingsPathCommand = new RelayCommand(ChangeSettingsPath);
        ResetSignatureCommand = new RelayCommand(ResetSignature);
        ResetPresetsCommand = new RelayCommand(ResetPresets);

        ActivateLicenseCommand = new RelayCommand(ActivateLicense);
        OpenLicenseAccountCommand = new RelayCommand(OpenLicenseAccount);
        OpenPricingCommand = new RelayCommand(OpenPricing);
        CheckNowCommand = new RelayCommand(_ => CheckNow());
        CopyHwidCommand = new RelayCommand(_ => CopyHwid());

        LoadSettings();
        // Runs after LoadSettings; selecting the saved certificate sets HasChanges, which
        // RefreshCertificates then sets back to false.
        RefreshCertificates();
    }

    /// <summary>
    /// Writes the backing fields directly instead of using the setters, so loading raises no
    /// notifications and leaves HasChanges false.
    /// </summary>
    private void LoadSettings()
    {
        var s = _settingsService.Current;
        _folderMode = s.FolderMode;
        _fileNameMode = s.FileNameMode;
        // A null stored value falls back to the same default as the field initialiser.
        _subFolderName = s.SubFolderName ?? "signed";
        _customDirectory = s.CustomDirectory;
        _fileSuffix = s.FileSuffix ?? "_signed";
        _filePrefix = s.FilePrefix ?? "signed_";
        _closeAfterSigning = s.CloseAfterSigning;
        _theme = s.Theme;
    }

    /// <summary>
    /// If the saved thumbprint is absent from the new list, FirstOrDefault yields null and the
    /// selection is cleared; with no saved thumbprint, no selection is assigned at all.
    /// </summary>
    private void RefreshCertificates()
    {
        // The certificate being chosen, else the saved one, is selected again after the refresh.
        var saved = _selectedCertificate?.Thumbprint ?? _settingsService.Current.CertificateThumbprint;
        var hadChanges = HasChanges;
        Certificates.Clear();
        foreach (var cert in _certificateService.GetAvailableCertificates())
            Certificates.Add(cert);

        if (!string.IsNullOrEmpty(saved))
            SelectedCertificate = Certificates.FirstOrDefault(c => c.Thumbprint == saved);

        // A refresh is not a user edit, so the dirty flag goes back to what it was before it.
        HasChanges = hadChanges;
    }

    /// <summary>
    /// Cancelling leaves CustomDirectory as it is; a chosen folder goes through the setter and so
    /// marks HasChanges.
    /// </summary>
    private void BrowseCustomDirectory()
    {
        var dialog = new OpenFolderDialog { Title = "Sélectionner le dossier de sortie" };
        if (dialog.ShowDialog() == true)
            CustomDirectory = dialog.FolderName;
    }

    /// <summary>
    /// SettingsFilePath is re-announced only after the move succeeds. Any exception from the move
    /// is shown as an error dialog with its message.
    /// </summary>
    private void ChangeSettingsPath()
    {
        var dialog = new OpenFolderDialog { Title = "Choisir le dossier de sauvegarde des paramètres" };
        if (dialog.ShowDialog() != true) return;

        try
        {
            _settingsService.ChangeSettingsDirectory(dialog.FolderName);
            OnPropertyChanged(nameof(SettingsFilePath));
            FluentDialog.Info("Paramètres déplacés vers :\n" + dialog.FolderName, "Emplacement mis à jour");
        }
        catch (Exception ex)
        {
            FluentDialog.Error("Impossible de déplacer les paramètres :\n" + ex.Message, "Erreur");
        }
    }

    /// <summary>
    /// Copies every edited option except Theme onto the shared Current object and persists it. It
    /// then clears HasChanges and raises Saved. The certificate is stored by thumbprint, or null
    /// when nothing is selected.
    /// </summary>
    private void Save()
    {
        var s = _settingsService.Current;
        s.CertificateThumbprint = SelectedCertificate?.Thumbprint;
        s.FolderMode = FolderMode;
        s.FileNameMode = FileNameMode;
        s.SubFolderName = SubFolderName;
        s.CustomDirectory = CustomDirectory;
        s.FileSuffix = FileSuffix;
        s.FilePrefix = FilePrefix;
        s.CloseAfterSigning = CloseAfterSigning;
        _settingsService.Save(s);
        HasChanges = false;
        Saved?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? Saved;

    /// <summary>
    /// Closing is requested only after Save has persisted the settings and raised Saved.
    /// </summary>
    public void SaveAndClose()
    {
        Save();
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? RequestClose;

    /// <summary>
    /// Runs only after the danger confirmation. It empties the library, clears the default id,
    /// creates one new entry through SignatureLibrary.Create, drops the image path, and saves
    /// before cleaning up temp files.
    /// </summary>
    private void ResetSignature()
    {
        bool confirm = FluentDialog.Confirm(
            "Réinitialiser TOUTE la bibliothèque de signatures aux valeurs par défaut ?\n" +
            "Toutes les signatures créées seront perdues et remplacées par une signature vierge.",
            "Confirmer la réinitialisation",
            primaryText: "Réinitialiser",
            cancelText: "Annuler",
            isDanger: true);
        if (!confirm) return;

        var settings = _settingsService.Current;
        // On oublie l'héritage v3 (il est absorbé par Bibliothèque + session) :
        // l'utilisateur veut tout réinitialiser.
        settings.SignatureTemplateV3 = null;
        settings.Signatures.Clear();
        settings.DefaultSignatureId = null;
        SignatureLibrary.Create(settings, "Ma signature");
        settings.SignatureImagePath = null;

        _settingsService.Save(settings);

        // Nettoyage des fichiers temporaires de rendu pour forcer le réaffichage.
        var tmpDir = Path.GetTempPath();
        // A failed deletion is ignored, so one locked file does not stop the rest from being
        // removed.
        foreach (var path in Directory.GetFiles(tmpDir, "sig_*.png"))
            try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Declining the confirmation leaves the groups untouched.
    /// </summary>
    private void ResetPresets()
    {
        bool confirm = FluentDialog.Confirm(
            "Supprimer tous les groupes de presets ?\nLe fichier layout_groups.json sera vidé.",
            "Confirmer la réinitialisation",
            primaryText: "Supprimer",
            cancelText: "Annuler",
            isDanger: true);
        if (!confirm) return;

        _layoutGroupService.DeleteAll();
    }

    /// <summary>
    /// Dispatcher.Invoke raises the notifications on the UI thread, whatever thread raised
    /// StateChanged; nothing is raised when Application.Current is null.
    /// </summary>
    private void OnLicenseStateChanged(object? sender, LicenseState state)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            OnPropertyChanged(nameof(LicenseIsDemo));
            OnPropertyChanged(nameof(LicenseIsFull));
            OnPropertyChanged(nameof(LicenseExpiresAtDisplay));
            OnPropertyChanged(nameof(LicensePlanDisplay));
            OnPropertyChanged(nameof(LicenseOrgName));
            OnPropertyChanged(nameof(LicenseHasOrgName));
            OnPropertyChanged(nameof(LicenseOwnerEmail));
        });
    }

    /// <summary>
    /// The clipboard call can throw, so a failure leaves a message asking the user to copy the
    /// identifier by hand.
    /// </summary>
    private void CopyHwid()
    {
        try
        {
            Clipboard.SetText(_licenseService.HwidHash);
            HwidCopyStatus = "Identifiant copié ✓";
        }
        catch
        {
            HwidCopyStatus = "Copie impossible — sélectionnez le texte et copiez-le manuellement.";
        }
    }

    /// <summary>
    /// Blank input only sets a message and skips the service call. ConfigureAwait(true) resumes on
    /// the UI context, so the properties are set there. For example, an empty error with status 403
    /// gives "Activation refusée (403).".
    /// </summary>
    private async void ActivateLicense()
    {
        if (string.IsNullOrWhiteSpace(LicensePastedJwt))
        {
            LicenseFlash = "Veuillez coller un numéro de licence.";
            return;
        }

        LicenseFlash = null;
        var result = await _licenseService.ActivateAsync(LicensePastedJwt.Trim()).ConfigureAwait(true);
        if (result.Ok)
        {
            LicensePastedJwt = string.Empty;
            LicenseFlash = "Licence activée.";
        }
        else
        {
            LicenseFlash = string.IsNullOrWhiteSpace(result.ErrorMessage)
                ? $"Activation refusée ({result.HttpStatus})."
                : $"Activation refusée : {result.ErrorMessage} ({result.HttpStatus}).";
        }
    }

    /// <summary>
    /// The progress message is shown before the await. Activated, OfflineGrace and OfflineDegraded
    /// get fixed texts; any other status shows FailureMessage, or the status name when that is
    /// null. Thrown exceptions become a failure message.
    /// </summary>
    private async void CheckNow()
    {
        LicenseFlash = "Vérification en cours…";
        try
        {
            var state = await _licenseService.RefreshAsync().ConfigureAwait(true);
            LicenseFlash = state.Status switch
            {
                LicenseStatus.Activated => "Licence vérifiée — tout est en ordre.",
                LicenseStatus.OfflineGrace => "Serveur injoignable : mode hors-ligne (grâce en cours).",
                LicenseStatus.OfflineDegraded => "Serveur injoignable depuis trop longtemps — accès dégradé.",
                _ => state.FailureMessage ?? state.Status.ToString(),
            };
        }
        catch (Exception ex)
        {
            LicenseFlash = "Échec de la vérification : " + ex.Message;
        }
    }

    /// <summary>
    /// UseShellExecute hands the address to the shell's default handler; any failure to start is
    /// ignored.
    /// </summary>
    private void OpenLicenseAccount()
    {
        var psi = new ProcessStartInfo("https://signing-app.example/account") { UseShellExecute = true };
        try { Process.Start(psi); } catch { /* ignore */ }
    }

    private void OpenPricing()
    {
        var psi = new ProcessStartInfo("https://signing-app.example/tarifs") { UseShellExecute = true };
        try { Process.Start(psi); } catch { /* ignore */ }
    }

    /// <summary>
    /// Matching is case-insensitive through ToLowerInvariant, so "TEAM" gives "Team". An unknown
    /// plan such as "pro" is returned as written, and null gives an empty string.
    /// </summary>
    private static string MapPlan(string? plan) => plan?.ToLowerInvariant() switch
    {
        "solo"     => "Solo",
        "team"     => "Team",
        "business" => "Business",
        "demo"     => "Démo",
        _          => plan ?? string.Empty,
    };
}
