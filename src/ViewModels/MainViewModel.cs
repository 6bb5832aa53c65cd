/*
 * Manages the main window's open PDF documents, each with its own render service and signing
 * session, with one of them active and shown at the current page and zoom. Opening a file builds
 * its session and places default signature rectangles using the active group's page rule. It then
 * regroups all documents by the index in their file names, applies matching presets and activates
 * the new document. Signing first builds one temporary signature image. Each document is then
 * checked, given a writable output path through the save guard and overwrite prompts, and signed,
 * with one overwrite decision shared by the whole run. Counters for toasts and renders make sure
 * only the latest asynchronous result updates the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using RenviNex.Models;
using RenviNex.Services;
using RenviNex.Services.Licensing;
using Microsoft.Win32;

namespace RenviNex.ViewModels
{
    /// <summary>
    /// Bindable state for the main window; the computed properties do not raise their own change
    /// notifications, so every path that swaps the active document raises them by hand.
    /// </summary>
    public class MainViewModel : ViewModelBase, IDisposable
    {
        private readonly ISignatureService _signatureService;
        private readonly ICertificateService _certificateService;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Called once per opened document, so every session gets a fresh render service rather
        /// than sharing one.
        /// </summary>
        private readonly Func<IPdfRenderService> _renderServiceFactory;
        /// <summary>
        /// Optional; when absent, the signature counting calls are skipped through the
        /// null-conditional operator.
        /// </summary>
        private readonly ILicenseService? _licenseService;
        
        /// <summary>
        /// Zoom 1.0 renders at 96 DPI; the Zoom setter and FitToViewAsync both keep the value
        /// within 0.25–4.0.
        /// </summary>
        private double _zoom = 1.0;
        private DocumentItemViewModel? _activeDocument;
        private string _statusMessage = "Prêt";
        private string _pageInfo = "0 / 0";
        private BitmapSource? _currentPageImage;
        private string _dimensionInfo = "";
        /// <summary>
        /// Zero-based page index; activation and closing write the field directly so that no render
        /// starts before the zoom is fitted.
        /// </summary>
        private int _currentPageIndex;
        private bool _isLoading;
        private bool _disposed;
        private string _toastMessage = "";
        private bool _isToastVisible;
        /// <summary>
        /// Bumped on each toast so that an older toast's timer cannot hide a newer message.
        /// </summary>
        private int _toastVersion;
        /// <summary>
        /// Bumped on each render so that a slower, older render is discarded.
        /// </summary>
        private int _renderVersion;
        /// <summary>
        /// A point is 1/72 inch and a WPF pixel is 1/96 inch, so an A4 width of 595 pt becomes
        /// about 793 px at zoom 1.
        /// </summary>
        internal const double PtsToPixels = 96.0 / 72.0;

        public string AppVersion => AppConstants.Version;

        public DocumentItemViewModel? ActiveDocument
        {
            get => _activeDocument;
            private set => SetProperty(ref _activeDocument, value);
        }
        
        public ObservableCollection<DocumentItemViewModel> OpenDocuments { get; } = new();
        public ObservableCollection<DocumentGroupViewModel> GroupedDocuments { get; } = new();
        
        public bool HasDocument => _activeDocument != null;
        /// <summary>
        /// Copying a position to other pages only makes sense with at least two pages.
        /// </summary>
        public bool CanPropagate => HasDocument && TotalPages > 1;
        public string? CurrentFilePath => _activeDocument?.FilePath;
        /// <summary>
        /// Zero when no document is active, which also disables page navigation.
        /// </summary>
        public int TotalPages => _activeDocument?.Session.TotalPages ?? 0;
        
        public BitmapSource? CurrentPageImage
        {
            get => _currentPageImage;
            set => SetProperty(ref _currentPageImage, value);
        }
        
        public int CurrentPageIndex
        {
            get => _currentPageIndex;
            // Only a real change refreshes the label and starts a render; the render is not
            // awaited, and its version check drops stale results.
            set { if (SetProperty(ref _currentPageIndex, value)) { UpdatePageInfo(); RenderCurrentPageAsync(); } }
        }
        
        public double Zoom
        {
            get => _zoom;
            // Clamped before comparison: zooming in from 4.0 gives 5.0, which clamps back to 4.0,
            // so SetProperty sees no change and nothing re-renders.
            set { var c = Math.Clamp(value, 0.25, 4.0); if (SetProperty(ref _zoom, c)) { OnPropertyChanged(nameof(ZoomPercent)); RenderCurrentPageAsync(); } }
        }
        
        /// <summary>
        /// For example, a zoom of 1.25 formats as "125%".
        /// </summary>
        public string ZoomPercent => $"{_zoom * 100:F0}%";
        
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }
        
        public string PageInfo
        {
            get => _pageInfo;
            set => SetProperty(ref _pageInfo, value);
        }
        
        public string DimensionInfo
        {
            get => _dimensionInfo;
            set => SetProperty(ref _dimensionInfo, value);
        }
        
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string ToastMessage
        {
            get => _toastMessage;
            set => SetProperty(ref _toastMessage, value);
        }

        public bool IsToastVisible
        {
            get => _isToastVisible;
            set => SetProperty(ref _isToastVisible, value);
        }

        public SignatureRectangle? CurrentSignatureRectangle => _activeDocument?.Session.GetRectForPage(_currentPageIndex);
        
        /// <summary>
        /// Gives bindings an empty dictionary instead of null while no document is open.
        /// </summary>
        public IReadOnlyDictionary<int, SignatureRectangle> SignatureRectangles => _activeDocument?.Session.SignatureRectangles ?? new Dictionary<int, SignatureRectangle>();
        
        public ICommand OpenCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand OptionsCommand { get; }
        public ICommand DesignerV3Command { get; }
        public ICommand SignCommand { get; }
        public ICommand NextPageCommand { get; }
        public ICommand PreviousPageCommand { get; }
        public ICommand ZoomInCommand { get; }
        public ICommand ZoomOutCommand { get; }
        public ICommand ZoomResetCommand { get; }
        public ICommand RefreshGroupsCommand { get; }
        
        public PresetsViewModel PresetsViewModel { get; }
        
        public event EventHandler? OptionsRequested;
        public event EventHandler? DesignerV3Requested;
        public event EventHandler? ActiveDocumentChanged;
        /// <summary>
        /// Set by the view; FitToViewAsync does nothing while this is unset or reports a null or
        /// non-positive size.
        /// </summary>
        public Func<(double width, double height)?>? GetViewportSize { get; set; }
        
        public MainViewModel(
            Func<IPdfRenderService> renderServiceFactory, 
            ISignatureService signatureService, 
            ICertificateService certificateService, 
            ILayoutGroupService layoutGroupService,
            ISettingsService settingsService,
            ILicenseService? licenseService = null)
        {
            _renderServiceFactory = renderServiceFactory;
            _signatureService = signatureService;
            _certificateService = certificateService;
            _settingsService = settingsService;
            _licenseService = licenseService;

            OpenCommand = new AsyncRelayCommand(OpenAsync);
            CloseCommand = new RelayCommand(CloseActiveDocument, () => HasDocument);
            OptionsCommand = new RelayCommand(() => OptionsRequested?.Invoke(this, EventArgs.Empty));
            DesignerV3Command = new RelayCommand(() => DesignerV3Requested?.Invoke(this, EventArgs.Empty));
            SignCommand = new AsyncRelayCommand(SignAsync, () => HasDocument);
            // Keeps navigation within 0 to TotalPages − 1; NextPage checks the bound again in case
            // the command is invoked directly.
            NextPageCommand = new RelayCommand(NextPage, () => HasDocument && _currentPageIndex < TotalPages - 1);
            PreviousPageCommand = new RelayCommand(PreviousPage, () => HasDocument && _currentPageIndex > 0);
            // Zooming is a factor of 1.25 each step; two steps out from 1.0 give 0.8 and then
            // 0.64.
            ZoomInCommand = new RelayCommand(() => Zoom *= 1.25, () => HasDocument);
            ZoomOutCommand = new RelayCommand(() => Zoom /= 1.25, () => HasDocument);
            ZoomResetCommand = new RelayCommand(ResetZoom, () => HasDocument);
            // Regroups first and then reapplies index presets, the same order used when a document
            // is opened.
            RefreshGroupsCommand = new RelayCommand(() => { RebuildGroups(); AutoApplyPresetsByIndex(); }, () => HasDocument);
            
            // The presets panel reaches this view model only through these callbacks; a change of
            // active group rebuilds the groups and recomputes placement for every open document.
            PresetsViewModel = new PresetsViewModel(layoutGroupService)
            {
                OnApplyRect = ApplyRectToActiveDocument,
                GetCurrentRect = GetCurrentRectForPreset,
                OnRebuildGroups = OnActiveGroupChanged,
                GetCurrentFileName = () => _activeDocument?.FilePath,
                OnToast = msg => _ = ShowToastAsync(msg, 3000)
            };
        }

        /// <summary>
        /// Shows a longer welcome toast when no signing certificate has been chosen yet.
        /// </summary>
        public void CheckStartupConfig()
        {
            var s = _settingsService.Current;
            if (string.IsNullOrEmpty(s.CertificateThumbprint))
            {
                _ = ShowToastAsync("Bienvenue ! Pensez à configurer votre certificat de signature dans les Options (⚙).", 5000);
            }
        }

        /// <summary>
        /// The returned task finishes after the delay; callers usually discard it, so the toast
        /// hides in the background.
        /// </summary>
        public async Task ShowToastAsync(string message, int durationMs = 3000)
        {
            var version = ++_toastVersion;
            ToastMessage = message;
            IsToastVisible = true;
            // Only the latest toast's timer hides it; an earlier toast's timer leaves a newer
            // message shown.
            await Task.Delay(durationMs);
            if (version == _toastVersion) IsToastVisible = false;
        }

        private async Task OpenAsync()
        {
            // Several files can be picked at once.
            var d = new Microsoft.Win32.OpenFileDialog { Filter = "Fichiers PDF|*.pdf", Title = "Ouvrir des documents PDF", Multiselect = true };
            var settings = _settingsService.Current;
            // Falls back to the user's Documents folder until a file has been opened once.
            d.InitialDirectory = settings.LastOpenDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            
            if (d.ShowDialog() == true)
            {
                foreach (var f in d.FileNames)
                {
                    // Files open one after another, and each is activated in turn, so the last
                    // picked file ends up active.
                    await OpenDocumentAsync(f);
                }
            }
        }
        
        public async Task OpenDocumentAsync(string filePath)
        {
            // Paths are matched without regard to case, so reopening a file that is already open
            // only switches to it.
            var existing = OpenDocuments.FirstOrDefault(d => d.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                await ActivateDocumentAsync(existing);
                return;
            }
            
            try
            {
                IsLoading = true;
                StatusMessage = "Chargement...";
                // Each document gets its own render service, which must open the file before the
                // page count can be read.
                var rs = _renderServiceFactory();
                await rs.OpenDocumentAsync(filePath);
                var session = new DocumentSession(filePath, rs) 
                { 
                    TotalPages = rs.PageCount,
                    SourceFingerprint = SourceFingerprint.Capture(filePath)
                };
                // The warning is held until the document is active, so the toast appears after the
                // switch.
                var placementWarning = InitializeSignatureRectangles(session);
                // Runs after placement so that every new rectangle's height matches the current
                // signature's aspect ratio.
                EnforceSignatureRatio(session);
                var item = new DocumentItemViewModel(session, CloseDocument);
                OpenDocuments.Add(item);
                RebuildGroups();
                // Runs after grouping; a preset matched by file index replaces the default
                // rectangles placed above.
                AutoApplyPresetsByIndex();
                
                var s = _settingsService.Current;
                // Remembers the folder and saves it straight away, so the next open dialog starts
                // there.
                s.LastOpenDirectory = Path.GetDirectoryName(filePath);
                _settingsService.Save(s);

                await ActivateDocumentAsync(item);
                StatusMessage = $"Document ouvert : {session.FileName}";
                if (placementWarning != null)
                    _ = ShowToastAsync(placementWarning, 6000);
            }
            catch (Exception ex)
            {
                // Any failure in opening is reported both in the status bar and in a dialog; the
                // finally block clears the loading flag either way.
                StatusMessage = $"Erreur : {ex.Message}";
                FluentDialog.Error($"Impossible d'ouvrir le document :\n{ex.Message}", "Erreur", "OK");
            }
            finally { IsLoading = false; }
        }
        
        private async Task ActivateDocumentAsync(DocumentItemViewModel item)
        {
            if (_activeDocument != null)
            {
                // Saves the outgoing document's page so that switching back restores it.
                _activeDocument.Session.LastPageIndex = _currentPageIndex;
                _activeDocument.IsActive = false;
            }
            
            // The field is set directly and the dependent notifications are raised together below.
            _activeDocument = item;
            item.IsActive = true;
            
            OnPropertyChanged(nameof(ActiveDocument));
            OnPropertyChanged(nameof(HasDocument));
            OnPropertyChanged(nameof(CanPropagate));
            OnPropertyChanged(nameof(CurrentFilePath));
            OnPropertyChanged(nameof(TotalPages));
            
            // Restores the page without the CurrentPageIndex setter, so the only render is the one
            // FitToViewAsync starts with the fitted zoom.
            _currentPageIndex = item.Session.LastPageIndex;
            
            UpdatePageInfo();
            PresetsViewModel.TryAutoApplyPreset();
            await FitToViewAsync();
            
            // Raised after the page has been fitted and rendered, so the overlay is drawn against
            // the new page.
            OnPropertyChanged(nameof(CurrentSignatureRectangle));
            ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
        }
        
        private void CloseActiveDocument()
        {
            if (_activeDocument != null)
            {
                CloseDocument(_activeDocument);
            }
        }

        /// <summary>
        /// Removes and disposes the session before regrouping, so the new groups never list the
        /// closed document.
        /// </summary>
        public void CloseDocument(DocumentItemViewModel item)
        {
            var wasActive = (item == _activeDocument);
            OpenDocuments.Remove(item);
            item.Session.Dispose();
            RebuildGroups();
            
            if (wasActive)
            {
                if (OpenDocuments.Count > 0)
                {
                    // The next document is the first one in the first group, falling back to the
                    // last open document.
                    var nextDoc = GroupedDocuments.FirstOrDefault()?.Documents.FirstOrDefault() ?? OpenDocuments[^1];
                    // Activation is started but not awaited, so this method stays synchronous for
                    // its callers.
                    _ = ActivateDocumentAsync(nextDoc);
                }
                else
                {
                    // With nothing left open, the view state is reset by hand and every dependent
                    // property is notified.
                    _activeDocument = null;
                    CurrentPageImage = null;
                    _currentPageIndex = 0;
                    DimensionInfo = "";
                    PageInfo = "0 / 0";
                    StatusMessage = "Prêt";
                    
                    OnPropertyChanged(nameof(ActiveDocument));
                    OnPropertyChanged(nameof(HasDocument));
                    OnPropertyChanged(nameof(CanPropagate));
                    OnPropertyChanged(nameof(CurrentFilePath));
                    OnPropertyChanged(nameof(TotalPages));
                    OnPropertyChanged(nameof(CurrentSignatureRectangle));
                }
            }
        }
        
        /// <summary>
        /// Checks run in order: a certificate is chosen, it is still valid for signing, and in
        /// designer mode at least one signature exists; the first failure shows a dialog and stops.
        /// </summary>
        private async Task SignAsync()
        {
            var settings = _settingsService.Current;
            var thumbprint = settings.CertificateThumbprint;
            if (string.IsNullOrEmpty(thumbprint))
            {
                FluentDialog.Info("Veuillez d'abord sélectionner un certificat dans les options.", "Certificat requis", "OK");
                return;
            }
            if (!_certificateService.IsCertificateValidForSigning(thumbprint))
            {
                FluentDialog.Info("Le certificat sélectionné n'est plus valide.", "Certificat invalide", "OK");
                return;
            }
            if (settings.UseV3Designer && settings.Signatures.Count == 0)
            {
                FluentDialog.Info("Aucune signature n'est définie. Ouvrez le designer de signature pour en créer une avant de signer.", "Aucune signature", "OK");
                return;
            }

            // Snapshot de la co-sélection avant le premier dialogue modal :
            // la décision d'écrasement sert tous les fichiers de CETTE sélection
            // (un nouveau signage demande une nouvelle décision).
            var selectedDocs = OpenDocuments.Where(d => d.IsSelected).ToList();
            // Each signing run starts with no overwrite decision, so the first conflict in this
            // run prompts again.
            _overwriteDecision = null;

            string? imagePath = null;
            try
            {
                IsLoading = true;
                // One image is built per run and reused for every document; the finally block
                // deletes it.
                imagePath = await BuildSignatureImageAsync(settings, thumbprint);
                
                // Any co-selection takes the batch path, and the active document is then signed
                // only if it is selected.
                if (selectedDocs.Count > 0)
                {
                    await SignBatchAsync(selectedDocs, settings, thumbprint, imagePath);
                    return;
                }
                
                var activeDoc = _activeDocument;
                if (activeDoc == null) return;

                var (canSign, blockingReason) = await _signatureService.CanSignDocumentAsync(activeDoc.FilePath);
                if (!canSign) { FluentDialog.Info(blockingReason!, "Signature impossible", "OK"); return; }

                var prep = PrepareWritableOutput(activeDoc, settings);
                if (!prep.Proceed)
                {
                    // Stop always sets Cancelled, so any refused preparation in the single-file
                    // path reports a cancelled signature.
                    if (prep.Cancelled) StatusMessage = "Signature annulée.";
                    return;
                }

                StatusMessage = "Signature en cours...";
                await SignSingleAsync(activeDoc, settings, thumbprint, imagePath, prep.OutputPath!);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Erreur de signature : {ex.Message}";
                FluentDialog.Error($"Erreur lors de la signature :\n{ex.Message}", "Erreur", "OK");
            }
            finally
            {
                IsLoading = false;
                CleanTempImage(imagePath);
            }
        }
        
        /// <summary>
        /// Signs the snapshot list one file at a time. A blocked check, a refused output or an
        /// exception records a per-file reason and moves on to the next file. Because the list is a
        /// copy, documents closed during signing do not disturb the loop.
        /// </summary>
        private async Task SignBatchAsync(List<DocumentItemViewModel> docs, AppSettings settings, string thumbprint, string imagePath)
        {
            int signedCount = 0;
            var errors = new List<string>();

            for (int i = 0; i < docs.Count; i++)
            {
                var doc = docs[i];
                StatusMessage = $"Signature en cours... ({i + 1}/{docs.Count}) — {doc.FileName}";

                var (canSign, blocking) = await _signatureService.CanSignDocumentAsync(doc.FilePath);
                if (!canSign) { errors.Add($"{doc.FileName} : {blocking}"); continue; }

                var prep = PrepareWritableOutput(doc, settings);
                if (!prep.Proceed)
                {
                    if (prep.ShortReason != null) errors.Add($"{doc.FileName} : {prep.ShortReason}");
                    continue;
                }

                try
                {
                    await SignSingleAsync(doc, settings, thumbprint, imagePath, prep.OutputPath!);
                    signedCount++;
                }
                catch (Exception ex)
                {
                    errors.Add($"{doc.FileName} : {ex.Message}");
                }
            }
            
            // For example, three selected files with one blocked give "2 document(s) signé(s) avec
            // succès. 1 erreur(s)."
            var message = $"{signedCount} document(s) signé(s) avec succès.";
            if (errors.Count > 0) message += $" {errors.Count} erreur(s).";
            StatusMessage = message;
            _ = ShowToastAsync(message, 4000);
        }

        private async Task SignSingleAsync(DocumentItemViewModel doc, AppSettings settings, string thumbprint, string imagePath, string outputPath)
        {
            // Rectangles are passed to the signing service sorted by their one-based page number.
            var orderedRects = doc.Session.SignatureRectangles.Values.OrderBy(r => r.PageNumber).ToList();
            if (orderedRects.Count == 0)
            {
                // Groupe à pages absentes sur ce document : signer sans rectangle
                // produirait faussement un document protégé, badgé et suivi.
                throw new InvalidOperationException(
                    $"Aucune page à signer pour « {doc.FileName} » : le groupe actif cible une page absente de ce document.");
            }
            
            var outputDir = Path.GetDirectoryName(outputPath)!;
            // The destination folder is created if needed, since the output helper may point at a
            // folder that does not exist yet.
            if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);
            
            // Writing onto the source file takes the temporary-file path; any other destination is
            // signed directly.
            if (outputPath.Equals(doc.FilePath, StringComparison.OrdinalIgnoreCase))
            {
                // Écrasement sur place : la signature est produite dans un fichier
                // temporaire AVANT toute opération destructive (temp + Move overwrite)
                var tempPath = Path.GetTempFileName();
                try
                {
                    await _signatureService.SignDocumentAsync(doc.FilePath, tempPath, thumbprint, orderedRects, imagePath);
                    // Counted only after the signing call has returned without error.
                    _licenseService?.IncrementSignatures();
                    // The document is closed, which disposes its session, before the temporary
                    // file replaces the source.
                    CloseDocument(doc);
                    File.Move(tempPath, outputPath, true);
                    settings.LastSaveDirectory = outputDir;
                    _settingsService.Save(settings);
                    
                    _ = ShowToastAsync($"Le fichier '{Path.GetFileName(outputPath)}' a correctement été enregistré et fermé.", 3000);

                    if (!settings.CloseAfterSigning)
                    {
                        // Reopening the signed file goes through the normal open path, so it gets
                        // fresh rectangles, groups and activation.
                        await OpenDocumentAsync(outputPath);
                    }
                }
                catch
                {
                    // On any failure the temporary file is removed and the error is passed up to
                    // the caller's handler.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                    throw;
                }
            }
            else
            {
                // The source stays untouched here, so the document can remain open unless the
                // settings ask for it to be closed.
                await _signatureService.SignDocumentAsync(doc.FilePath, outputPath, thumbprint, orderedRects, imagePath);
                _licenseService?.IncrementSignatures();
                settings.LastSaveDirectory = outputDir;
                _settingsService.Save(settings);
                
                if (settings.CloseAfterSigning)
                {
                    _ = ShowToastAsync($"Le fichier '{Path.GetFileName(outputPath)}' a correctement été enregistré et fermé.", 3000);
                    CloseDocument(doc);
                }
                else
                {
                    _ = ShowToastAsync($"Le fichier '{Path.GetFileName(outputPath)}' a correctement été enregistré.", 3000);
                }
            }
        }

        /// <summary>
        /// Result of output preparation: Go carries the path to write, while Stop carries a short
        /// reason used in batch summaries and always marks the step as cancelled.
        /// </summary>
        private readonly record struct SavePreparation(bool Proceed, string? OutputPath, bool Cancelled, string? ShortReason)
        {
            public static SavePreparation Go(string outputPath) => new(true, outputPath, false, null);
            public static SavePreparation Stop(string shortReason) => new(false, null, true, shortReason);
        }

        /// <summary>
        /// Proceed writes to the current path, PathChanged means the path was replaced by a copy
        /// path and must be checked again, and Cancelled ends preparation.
        /// </summary>
        private enum OverwriteChoice { Proceed, PathChanged, Cancelled }

        /// <summary>
        /// Décision "Écraser tout" valable pour la co-sélection courante de
        /// SignAsync (null = encore à demander, true = écraser, false =
        /// enregistrer une copie). Remise à null au début de chaque SignAsync.
        /// </summary>
        private bool? _overwriteDecision;

        /// <summary>
        /// Résout la destination effective d'une sauvegarde, ou indique
        /// pourquoi l'enregistrement ne peut pas se faire (libellé court
        /// aussi utilisé pour la synthèse batch).
        /// </summary>
        private SavePreparation PrepareWritableOutput(DocumentItemViewModel doc, AppSettings settings)
        {
            // The first candidate comes from the configured output rules; the loop below may
            // replace it with a copy path.
            var candidate = OutputPathHelper.DetermineOutputPath(doc.FilePath, settings);

            while (true)
            {
                // The verdict is re-evaluated on every pass, so a retry after the user frees the
                // file, or a new copy path, is checked again from scratch.
                var data = SaveGuard.Evaluate(doc.FilePath, doc.Session.SourceFingerprint, candidate);

                if (data.CanSave)
                {
                    var overwrite = ConfirmOverwriteIfNeeded(doc, ref candidate);
                    if (overwrite == OverwriteChoice.Cancelled) return SavePreparation.Stop("ecrasement refuse");
                    // A changed path goes back through SaveGuard before it is accepted.
                    if (overwrite == OverwriteChoice.PathChanged) continue; // copie numérotée
                    return SavePreparation.Go(candidate);
                }

                if (data.IsSourceProblem)
                {
                    // A changed source is not offered retry or copy; preparation stops for this
                    // file.
                    FluentDialog.Error(data.Message, "Fichier source modifié", "OK");
                    return SavePreparation.Stop(data.ShortReason);
                }

                var result = FluentDialog.ConfirmThreeWay(
                    data.Message, "Enregistrement impossible",
                    "Réessayer",
                    "Enregistrer une copie à côté",
                    "Annuler");

                // Retry keeps the same path.
                if (result == FluentDialog.ThreeWay.Primary) continue; // même chemin, nouvel essai
                if (result == FluentDialog.ThreeWay.Secondary)
                {
                    // The copy path is derived from the source file, not from the rejected
                    // candidate.
                    candidate = SaveGuard.BuildCopyPath(doc.FilePath);
                    continue;
                }
                // Any other answer, including closing the dialog, stops with the guard's short
                // reason.
                return SavePreparation.Stop(data.ShortReason); // Tertiary ou fermeture
            }
        }

        /// <summary>
        /// Un "Oui" à l'alerte d'écrasement vaut confirmation pour les
        /// conflits suivants de la co-sélection, sans rappel d'alerte.
        /// </summary>
        private OverwriteChoice ConfirmOverwriteIfNeeded(DocumentItemViewModel doc, ref string outputPath)
        {
            // No prompt is needed when the destination is the source itself, since that case is
            // replaced through a temporary file, or when nothing exists at the destination yet;
            // full paths are compared so relative forms match.
            if (string.Equals(Path.GetFullPath(outputPath), Path.GetFullPath(doc.FilePath), StringComparison.OrdinalIgnoreCase)
                || !File.Exists(outputPath))
            {
                return OverwriteChoice.Proceed;
            }

            // A stored answer from earlier in the same run is reused without showing the dialog
            // again.
            if (_overwriteDecision == true) return OverwriteChoice.Proceed;
            if (_overwriteDecision == false)
            {
                outputPath = SaveGuard.BuildCopyPath(doc.FilePath);
                return OverwriteChoice.PathChanged;
            }

            var fileName = Path.GetFileName(outputPath);
            var result = FluentDialog.ConfirmThreeWay(
                $"Le fichier « {fileName} » existe deja a cet emplacement.\n\n" +
                $"L'ecraser remplacera definitivement son contenu, y compris s'il s'agit d'un PDF deja signe.\n\n" +
                $"Votre reponse s'applique a tous les fichiers de cet enregistrement.",
                "Le fichier existe deja",
                "Ecraser", "Enregistrer une copie a cote", "Annuler");

            switch (result)
            {
                case FluentDialog.ThreeWay.Primary:
                    _overwriteDecision = true;
                    return OverwriteChoice.Proceed;
                case FluentDialog.ThreeWay.Secondary:
                    _overwriteDecision = false;
                    outputPath = SaveGuard.BuildCopyPath(doc.FilePath);
                    return OverwriteChoice.PathChanged;
                default:
                    // Cancelling does not store a decision, so the next conflicting file in the
                    // batch asks again.
                    return OverwriteChoice.Cancelled;
            }
        }

        /// <summary>
        /// Only files under the system temp folder are deleted, so a path elsewhere is never
        /// removed; deletion errors are ignored.
        /// </summary>
        private static void CleanTempImage(string? path)
        {
            if (path != null && path.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Uses the active group's signature id, so placement, ratio and rendering all resolve the
        /// same template.
        /// </summary>
        private SignatureTemplateV3? ResolveActiveSignature(AppSettings settings)
        {
            var group = PresetsViewModel.ActiveGroup?.Model;
            return SignatureLibrary.Resolve(settings, group?.SignatureId);
        }

        /// <summary>
        /// Ratio largeur/hauteur de la signature effective du groupe actif —
        /// la même résolution que le placement et le rendu (pas de divergence
        /// entre prévisualisation et PDF signé).
        /// </summary>
        public double? GetActiveSignatureRatio()
            => ResolveActiveSignature(_settingsService.Current)?.AspectRatio;

        /// <summary>
        /// Returns null when the chosen template has nothing to draw; otherwise writes a PNG to the
        /// temp folder and returns its path.
        /// </summary>
        private async Task<string?> BuildSignatureImageAsync(AppSettings settings, string thumbprint)
        {
            string signerName = "Signataire";
            try
            {
                var cert = _certificateService.GetCertificateByThumbprint(thumbprint);
                if (cert != null)
                {
                    signerName = cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false)
                        ?? cert.Subject;
                    // Takes the first part of a distinguished name, so "CN=Name, O=Org" becomes
                    // "Name".
                    if (signerName.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = signerName.Split(',');
                        signerName = parts[0].Substring(3).Trim();
                    }
                }
            }
            catch { }

            // Date and time are taken from local time once, so every document in a run shows the
            // same stamp.
            var signDate = DateTime.Now.ToString("dd/MM/yyyy");
            var signTime = DateTime.Now.ToString("HH:mm");

            if (settings.UseV3Designer)
            {
                var tmpl = ResolveActiveSignature(settings);
                if (tmpl == null) return null;
                
                bool hasAnyContent = tmpl.ImageBlock.IsEnabled || tmpl.ParagraphBlock.IsEnabled;
                if (!hasAnyContent) return null;

                int renderW = 1800;
                // The width 1800 is 600 × 3, and the height keeps the ratio: a ratio of 2.5 gives
                // 240 × 3 = 720, and 1800 / 720 = 2.5; the division is truncated to an integer
                // before multiplying.
                int renderH = (int)(600 / tmpl.AspectRatio) * 3;
                
                var bytesV3 = await Task.Run(() => SignatureTemplateRendererV3.Render(tmpl, renderW, renderH, signerName, signDate, signTime));
                var tempPathV3 = Path.Combine(Path.GetTempPath(), $"sig_{Guid.NewGuid()}.png");
                await File.WriteAllBytesAsync(tempPathV3, bytesV3);
                return tempPathV3;
            }
            
            var template = settings.SignatureTemplate;
            // Because && binds tighter than ||, each visible block with content is enough on its
            // own.
            bool hasAnyContentV2 = template.TextBlock.IsVisible && template.TextLines.Count > 0 || 
                                 template.ImageBlock.IsVisible && !string.IsNullOrEmpty(template.ImagePath) && File.Exists(template.ImagePath) ||
                                 template.PfxBlock.IsVisible;
            if (!hasAnyContentV2) return null;

            // Renders at three times the canvas size, so a 200 × 80 canvas becomes 600 × 240
            // pixels.
            int renderWV2 = (int)(template.CanvasWidth * 3);
            int renderHV2 = (int)(template.CanvasHeight * 3);

            var bytes = await Task.Run(() => SignatureTemplateRenderer.Render(template, renderWV2, renderHV2, signerName, signDate));
            var tempPath = Path.Combine(Path.GetTempPath(), $"sig_{Guid.NewGuid()}.png");
            await File.WriteAllBytesAsync(tempPath, bytes);
            return tempPath;
        }

        private async Task RenderCurrentPageAsync()
        {
            var doc = _activeDocument;
            // Nothing is rendered without an active, open document.
            if (doc == null || _currentPageIndex < 0) return;
            
            var rs = doc.Session.RenderService;
            if (!rs.IsDocumentOpen) return;
            
            // Only the latest render shows its page and clears the loading flag, so a slower
            // earlier render cannot overwrite it.
            var version = ++_renderVersion;
            try
            {
                IsLoading = true;
                // Resolution follows zoom: at 1.5 the page renders at 144 DPI.
                var dpi = (float)(96 * _zoom);
                var bitmap = await rs.RenderPageAsync(_currentPageIndex, dpi);
                // A newer render has started, so this bitmap is dropped and the newer call keeps
                // the loading flag.
                if (version != _renderVersion) return;
                CurrentPageImage = bitmap;
                var layout = rs.GetPageLayout(_currentPageIndex);
                DimensionInfo = $"{layout.WidthMm} x {layout.HeightMm} mm";
                OnPropertyChanged(nameof(CurrentSignatureRectangle));
            }
            catch (Exception ex) { StatusMessage = $"Erreur de rendu : {ex.Message}"; }
            finally { if (version == _renderVersion) IsLoading = false; }
        }
        
        /// <summary>
        /// The label is one-based, so index 0 of 12 reads "1 / 12".
        /// </summary>
        private void UpdatePageInfo() => PageInfo = HasDocument ? $"{_currentPageIndex + 1} / {TotalPages}" : "0 / 0";
        
        /// <summary>
        /// Resetting means fitting the page to the viewport, not returning to 100%.
        /// </summary>
        private void ResetZoom()
        {
            _ = FitToViewAsync();
        }

        /// <summary>
        /// Fits the whole current page inside the viewport with a 40-pixel margin on each axis. For
        /// an A4 page of 595 × 842 pt, which is about 793 × 1123 px, in a 1000 × 800 viewport, the
        /// space is 960 × 760 and the zoom is min(1.21, 0.68) ≈ 0.68.
        /// </summary>
        public async Task FitToViewAsync()
        {
            var doc = _activeDocument;
            if (doc == null || _currentPageIndex < 0) return;
            
            var rs = doc.Session.RenderService;
            if (!rs.IsDocumentOpen) return;

            var viewport = GetViewportSize?.Invoke();
            if (!viewport.HasValue || viewport.Value.width <= 0 || viewport.Value.height <= 0) return;

            var layout = rs.GetPageLayout(_currentPageIndex);
            double pw = layout.WidthPts * PtsToPixels;
            double ph = layout.HeightPts * PtsToPixels;

            double availW = viewport.Value.width - 40;
            double availH = viewport.Value.height - 40;

            if (availW <= 0 || availH <= 0) return;

            double fit = Math.Min(availW / pw, availH / ph);
            fit = Math.Clamp(fit, 0.25, 4.0);

            // The field is set directly to skip the setter's unawaited render, and this method
            // awaits its own render instead.
            _zoom = fit;
            OnPropertyChanged(nameof(Zoom));
            OnPropertyChanged(nameof(ZoomPercent));
            await RenderCurrentPageAsync();
        }
        
        private void NextPage() { if (_currentPageIndex < TotalPages - 1) CurrentPageIndex++; }
        private void PreviousPage() { if (_currentPageIndex > 0) CurrentPageIndex--; }

        /// <summary>
        /// Works in absolute page coordinates with y measured from the bottom, so a positive dyPts,
        /// meaning downward on screen, lowers the rectangle on the page.
        /// </summary>
        public void MoveSignature(double dxPts, double dyPts)
        {
            var rect = CurrentSignatureRectangle;
            if (rect == null) return;

            var layout = GetCurrentPageLayout();
            if (layout == null) return;

            double pageW = layout.WidthPts;
            double pageH = layout.HeightPts;

            var (absX, absY) = rect.ToAbsolute(pageW, pageH);
            absX += dxPts;
            absY -= dyPts;

            ApplyAbsoluteToRect(rect, absX, absY, pageW, pageH);
            OnPropertyChanged(nameof(CurrentSignatureRectangle));
        }

        /// <summary>
        /// Resizes while keeping the aspect ratio and the center point, with a minimum width of 10
        /// pt. A 120 × 40 rectangle at (100, 50) grown by 30 becomes 150 × 50, keeps its center at
        /// (160, 70), and moves to (85, 45).
        /// </summary>
        public void ScaleSignatureFromCenter(double scaleDelta)
        {
            var rect = CurrentSignatureRectangle;
            if (rect == null) return;

            var layout = GetCurrentPageLayout();
            if (layout == null) return;

            double pageW = layout.WidthPts;
            double pageH = layout.HeightPts;

            double oldW = rect.Width;
            double oldH = rect.Height;
            double ratio = oldW / oldH;

            double newW = Math.Max(10, oldW + scaleDelta);
            double newH = newW / ratio;

            var (absX, absY) = rect.ToAbsolute(pageW, pageH);
            
            double centerX = absX + oldW / 2.0;
            double centerY = absY + oldH / 2.0;

            double newAbsX = centerX - newW / 2.0;
            double newAbsY = centerY - newH / 2.0;

            // The size must be updated before the offsets are recomputed, because right and top
            // anchors subtract the width and height.
            rect.Width = newW;
            rect.Height = newH;

            ApplyAbsoluteToRect(rect, newAbsX, newAbsY, pageW, pageH);
            OnPropertyChanged(nameof(CurrentSignatureRectangle));
        }

        private PageLayout? GetCurrentPageLayout()
        {
            if (_activeDocument == null || _currentPageIndex < 0) return null;
            // Returns null if the layout cannot be read, so callers skip the edit instead of
            // failing.
            try { return _activeDocument.Session.RenderService.GetPageLayout(_currentPageIndex); } catch { return null; }
        }
        
        /// <summary>
        /// Résout le rectangle de chaque page ciblée par la règle de pages du
        /// groupe actif. Retourne un message d'avertissement quand le
        /// groupe cible des pages absentes de ce document, null sinon.
        /// </summary>
        private string? InitializeSignatureRectangles(DocumentSession session)
        {
            // Placement starts over each time, so any manual positions on this session are
            // replaced.
            session.SignatureRectangles.Clear();
            
            var layouts = session.RenderService.GetAllPageLayouts();
            if (layouts.Count == 0) return null;
            
            var group = PresetsViewModel.ActiveGroup?.Model;
            var rule = group?.MultiPageRule ?? new MultiPageRule();
            var resolution = rule.ResolvePages(layouts.Count);
            
            var settings = _settingsService.Current;
            var v3 = settings.UseV3Designer ? ResolveActiveSignature(settings) : null;
            // The height comes from the signature's aspect ratio: a default width of 120 pt with a
            // ratio of 3 gives 40 pt.
            double ratio = v3 != null ? v3.AspectRatio : (settings.SignatureTemplate.CanvasWidth / settings.SignatureTemplate.CanvasHeight);
            double defaultW = v3?.SignatureWidthPts ?? 120;
            double defaultH = defaultW / ratio;
            
            foreach (int page in resolution.Pages)
            {
                // Dictionary keys are zero-based page indexes, while PageNumber is one-based for
                // the signing service.
                session.SignatureRectangles[page] = new SignatureRectangle
                {
                    Anchor = AnchorCorner.BottomRight,
                    OffsetX = 14.17,
                    OffsetY = 14.17,
                    Width = defaultW,
                    Height = defaultH,
                    PageNumber = page + 1
                };
            }
            
            if (!resolution.HasOutOfRange) return null;
            
            var presetLabel = string.IsNullOrWhiteSpace(group?.Name) ? "actif" : $"« {group!.Name} »";
            // One message covers the case where no page could be placed, and the other covers a
            // partial placement.
            return resolution.Pages.Count == 0
                ? $"Le groupe {presetLabel} cible une page absente de « {session.FileName} » ({layouts.Count} page(s)) : aucune signature n'a été placée."
                : $"Le groupe {presetLabel} demande des pages absentes de « {session.FileName} » ({layouts.Count} page(s)) : signature placée uniquement sur les pages existantes.";
        }

        /// <summary>
        /// Changement de groupe actif : les pages de signature des documents
        /// ouverts sont recalculées selon la nouvelle règle.
        /// </summary>
        private void ReapplyPlacementToOpenDocuments()
        {
            // Counts the documents whose pages fall outside the new rule, for a single summary
            // toast.
            int absent = 0;
            foreach (var doc in OpenDocuments)
            {
                // Rebuilds every document's rectangles, so positions edited by hand are replaced
                // by the new group's defaults.
                if (InitializeSignatureRectangles(doc.Session) != null) absent++;
                EnforceSignatureRatio(doc.Session);
            }
            AutoApplyPresetsByIndex();
            OnPropertyChanged(nameof(CurrentSignatureRectangle));

            if (absent > 0)
                _ = ShowToastAsync($"{absent} document(s) visent une page absente pour ce groupe : signature non placée sur ces pages.", 6000);
        }

        private void OnActiveGroupChanged()
        {
            RebuildGroups();
            ReapplyPlacementToOpenDocuments();
        }
        
        /// <summary>
        /// Converts a rectangle drawn on the canvas in pixels at the given zoom into PDF points. At
        /// zoom 1.5 the scale is 0.5, so a 300 × 100 box at (200, 400) on an 842 pt page becomes
        /// 150 × 50 pt, with absX 100 and absY = 842 − 500 × 0.5 = 592. Pages without a rectangle
        /// are ignored.
        /// </summary>
        public void UpdateSignatureRectangle(int pageNumber, double canvasX, double canvasY, double canvasW, double canvasH, double pageWidthPts, double pageHeightPts, double zoom)
        {
            if (_activeDocument?.Session.SignatureRectangles.TryGetValue(pageNumber, out var rect) != true) return;
            
            var scale = 72.0 / (96.0 * zoom);
            var wPts = canvasW * scale;
            var hPts = canvasH * scale;
            var absX = canvasX * scale;
            var absY = pageHeightPts - (canvasY + canvasH) * scale;
            
            rect.Width = wPts;
            rect.Height = hPts;
            
            ApplyAbsoluteToRect(rect, absX, absY, pageWidthPts, pageHeightPts);
        }

        /// <summary>
        /// Turns absolute coordinates from the bottom-left corner into offsets from the anchor
        /// corner. Right anchors measure from the right edge and top anchors from the top: on a 595
        /// pt wide page, BottomRight with absX 460 and width 120 gives OffsetX 15.
        /// </summary>
        private static void ApplyAbsoluteToRect(SignatureRectangle rect, double absX, double absY, double pageW, double pageH)
        {
            rect.OffsetX = rect.Anchor is AnchorCorner.BottomRight or AnchorCorner.TopRight
                ? (pageW - absX - rect.Width) : absX;
            rect.OffsetY = rect.Anchor is AnchorCorner.TopLeft or AnchorCorner.TopRight
                ? (pageH - absY - rect.Height) : absY;
        }
        
        private void EnforceSignatureRatio(DocumentSession session)
        {
            var settings = _settingsService.Current;
            var v3 = settings.UseV3Designer ? ResolveActiveSignature(settings) : null;
            double ratio = v3 != null ? v3.AspectRatio : (settings.SignatureTemplate.CanvasWidth / settings.SignatureTemplate.CanvasHeight);

            foreach (var rect in session.SignatureRectangles.Values)
            {
                var expectedH = rect.Width / ratio;
                // Differences of up to 0.5 pt are tolerated; a width of 120 with a ratio of 3 and
                // a height of 42 is reset to 40.
                if (Math.Abs(rect.Height - expectedH) > 0.5)
                {
                    rect.Height = expectedH;
                }
            }
        }
        
        /// <summary>
        /// Copie la position de la signature de la page courante vers toutes les autres pages.
        /// </summary>
        public void PropagateCurrentRectangleToAllPages()
        {
            var doc = _activeDocument;
            if (doc == null) return;
            
            var sourceRect = CurrentSignatureRectangle;
            if (sourceRect == null) return;
            
            foreach (var kvp in doc.Session.SignatureRectangles)
            {
                // Compared by reference, so only the source rectangle itself is skipped.
                if (kvp.Value != sourceRect)
                {
                    kvp.Value.Anchor = sourceRect.Anchor;
                    kvp.Value.OffsetX = sourceRect.OffsetX;
                    kvp.Value.OffsetY = sourceRect.OffsetY;
                    kvp.Value.Width = sourceRect.Width;
                    kvp.Value.Height = sourceRect.Height;
                }
            }
            StatusMessage = "Position propagée à toutes les pages";
        }
        
        /// <summary>
        /// Applique le preset correspondant à l'index trouvé dans le nom du fichier
        /// </summary>
        private void AutoApplyPresetsByIndex()
        {
            // Does nothing unless the active group defines an index rule.
            var active = PresetsViewModel.ActiveGroup?.Model;
            if (active?.IndexRule == null) return;

            foreach (var doc in OpenDocuments)
            {
                var fileName = Path.GetFileNameWithoutExtension(doc.FilePath);
                var extractedIndex = active.IndexRule.Extract(fileName);
                
                if (extractedIndex != null)
                {
                    // A preset matches on its index value, or on its name when it has no index
                    // value, ignoring case.
                    var matchingPreset = active.Presets.FirstOrDefault(p => 
                        string.Equals(p.IndexValue ?? p.Name, extractedIndex, StringComparison.OrdinalIgnoreCase));
                        
                    if (matchingPreset != null)
                    {
                        // Every rectangle of a matched document takes the preset's anchor, offsets
                        // and size; documents without a match keep their current rectangles.
                        foreach (var rect in doc.Session.SignatureRectangles.Values)
                        {
                            rect.Anchor = matchingPreset.Rect.Anchor;
                            rect.OffsetX = matchingPreset.Rect.OffsetX;
                            rect.OffsetY = matchingPreset.Rect.OffsetY;
                            rect.Width = matchingPreset.Rect.Width;
                            rect.Height = matchingPreset.Rect.Height;
                        }
                    }
                }
            }
            OnPropertyChanged(nameof(CurrentSignatureRectangle));
        }

        // ==================== PRESETS & GROUPS ====================

        public void ApplyRectToActiveDocument(RectangleData rect, string label, bool applySize)
        {
            var doc = _activeDocument;
            if (doc == null) return;

            foreach (var kvp in doc.Session.SignatureRectangles)
            {
                kvp.Value.Anchor = rect.Anchor;
                kvp.Value.OffsetX = rect.OffsetX;
                kvp.Value.OffsetY = rect.OffsetY;
                if (applySize)
                {
                    kvp.Value.Width = rect.Width;
                    kvp.Value.Height = rect.Height;
                }
            }
            OnPropertyChanged(nameof(CurrentSignatureRectangle));
            StatusMessage = $"Preset \"{label}\" appliqué";
        }

        public RectangleData? GetCurrentRectForPreset()
        {
            var rect = CurrentSignatureRectangle;
            // Null when the current page has no rectangle, which leaves nothing to save as a
            // preset.
            return rect == null ? null : RectangleData.FromSignatureRectangle(rect);
        }
        
        public void Dispose()
        {
            // The flag keeps repeated Dispose calls from disposing the sessions twice.
            if (!_disposed)
            {
                foreach (var doc in OpenDocuments) doc.Session.Dispose();
                OpenDocuments.Clear();
                _disposed = true;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Rebuilds the sidebar grouping from scratch; whenever documents are open, at least one
        /// group holds each of them.
        /// </summary>
        public void RebuildGroups()
        {
            GroupedDocuments.Clear();
            if (OpenDocuments.Count == 0) return;

            var active = PresetsViewModel.ActiveGroup?.Model;
            var indexRule = active?.IndexRule;

            // Without an index rule, all documents go into a single group.
            if (indexRule == null)
            {
                var group = new DocumentGroupViewModel("Documents");
                foreach (var doc in OpenDocuments) group.Documents.Add(doc);
                GroupedDocuments.Add(group);
            }
            else
            {
                // Sorted and keyed without regard to case, so groups appear in index order and "b"
                // and "B" share one group, shown under the first spelling found.
                var matchingGroups = new SortedDictionary<string, List<DocumentItemViewModel>>(StringComparer.OrdinalIgnoreCase);
                var missingDocs = new List<DocumentItemViewModel>();

                foreach (var doc in OpenDocuments)
                {
                    var fileName = Path.GetFileNameWithoutExtension(doc.FilePath);
                    var index = indexRule.Extract(fileName);
                    
                    // A document counts as matched only when its extracted index has a preset in
                    // the active group; otherwise it falls into the missing-preset group.
                    if (index != null && active!.Presets.Any(p => string.Equals(p.IndexValue ?? p.Name, index, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (!matchingGroups.TryGetValue(index, out var list))
                        {
                            list = new List<DocumentItemViewModel>();
                            matchingGroups[index] = list;
                        }
                        list.Add(doc);
                    }
                    else
                    {
                        missingDocs.Add(doc);
                    }
                }

                foreach (var kvp in matchingGroups)
                {
                    var group = new DocumentGroupViewModel("Indice " + kvp.Key) { HasPreset = true };
                    foreach (var doc in kvp.Value) group.Documents.Add(doc);
                    GroupedDocuments.Add(group);
                }

                // The group of documents with no matching preset is always listed after the
                // matched groups.
                if (missingDocs.Count > 0)
                {
                    var group = new DocumentGroupViewModel("Preset manquant") { IsMissingPresetGroup = true };
                    foreach (var doc in missingDocs) group.Documents.Add(doc);
                    GroupedDocuments.Add(group);
                }
            }
        }
    }
}
