/*
 * Edits a SignatureTemplate in place and keeps a rendered preview bitmap up to date. Each property
 * setter writes straight into the template and, only when the value changes, raises its
 * notifications and renders the preview again. The three block view models and each text-line view
 * model forward their Changed events to RefreshPreview. Text lines are kept in two lists: the
 * template's model list and the TextLines collection of view models. RefreshPreview renders using
 * the canvas size, the signer name and today's date, and sets the preview to null if rendering
 * throws. GetTemplate returns the same template object, with all edits applied.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Wpf.Ui.Appearance;
using RenviNex.Models;
using RenviNex.Services;

namespace RenviNex.ViewModels;

public class SignatureDesignerViewModel : ViewModelBase
{
    private readonly SignatureTemplate _template;
    private BitmapSource? _previewImage;

    public SignatureBlockViewModel ImageBlock { get; }
    public SignatureBlockViewModel TextBlock { get; }
    public SignatureBlockViewModel PfxBlock { get; }
    public ObservableCollection<SignatureTextLineViewModel> TextLines { get; } = new();

    // Background
    public bool WhiteBackground
    {
        get => _template.WhiteBackground;
        // Both properties are notified because TransparentBackground is computed from
        // WhiteBackground.
        set { if (_template.WhiteBackground != value) { _template.WhiteBackground = value; OnPropertyChanged(); OnPropertyChanged(nameof(TransparentBackground)); RefreshPreview(); } }
    }

    public bool TransparentBackground
    {
        // Derived view of WhiteBackground; setting it routes through that setter, which raises
        // both changes and the refresh only when the value actually flips.
        get => !_template.WhiteBackground;
        set => WhiteBackground = !value;
    }

    // Border
    public bool ShowBorder
    {
        get => _template.ShowBorder;
        set { if (_template.ShowBorder != value) { _template.ShowBorder = value; OnPropertyChanged(); RefreshPreview(); } }
    }

    public double BorderThickness
    {
        get => _template.BorderThickness;
        set { if (_template.BorderThickness != value) { _template.BorderThickness = value; OnPropertyChanged(); RefreshPreview(); } }
    }

    public string BorderColorHex
    {
        get => _template.BorderColorHex;
        set { if (_template.BorderColorHex != value) { _template.BorderColorHex = value; OnPropertyChanged(); RefreshPreview(); } }
    }

    public double CornerRadius
    {
        get => _template.CornerRadius;
        set { if (_template.CornerRadius != value) { _template.CornerRadius = value; OnPropertyChanged(); RefreshPreview(); } }
    }

    // Image
    public string? ImagePath
    {
        get => _template.ImagePath;
        // HasImage is notified as well because ClearImageCommand's CanExecute reads it.
        set { if (_template.ImagePath != value) { _template.ImagePath = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasImage)); RefreshPreview(); } }
    }

    public bool HasImage => !string.IsNullOrEmpty(_template.ImagePath);

    // PFX details
    public bool ShowPfxDetails
    {
        get => _template.ShowPfxDetails;
        set { if (_template.ShowPfxDetails != value) { _template.ShowPfxDetails = value; OnPropertyChanged(); RefreshPreview(); } }
    }

    // Preview
    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        private set => SetProperty(ref _previewImage, value);
    }

    private string? _signerName = "Prénom NOM";
    public string? SignerName
    {
        get => _signerName;
        // The preview is rendered again only when SetProperty reports a change.
        set { if (SetProperty(ref _signerName, value)) RefreshPreview(); }
    }

    // Canvas
    public double CanvasWidth
    {
        get => _template.CanvasWidth;
        set
        {
            // Values are clamped to 100–800 before the comparison: 50 becomes 100 and 1000 becomes
            // 800. Setting an out-of-range value twice therefore changes nothing the second time
            // and causes no new render.
            var clamped = Math.Clamp(value, 100, 800);
            if (_template.CanvasWidth != clamped)
            {
                _template.CanvasWidth = clamped;
                OnPropertyChanged(); OnPropertyChanged(nameof(CanvasRatioText));
                RefreshPreview();
            }
        }
    }

    public double CanvasHeight
    {
        get => _template.CanvasHeight;
        set
        {
            // Height is clamped the same way, to the range 30–400.
            var clamped = Math.Clamp(value, 30, 400);
            if (_template.CanvasHeight != clamped)
            {
                _template.CanvasHeight = clamped;
                OnPropertyChanged(); OnPropertyChanged(nameof(CanvasRatioText));
                RefreshPreview();
            }
        }
    }

    public string CanvasRatioText
    {
        // The ratio is width divided by height. For example, 400 × 100 gives "4.00:1". F2 uses the
        // current culture, so a French culture shows "4,00:1".
        get { var w = CanvasWidth; var h = CanvasHeight; return $"{w / h:F2}:1"; }
    }

    // Commands
    public ICommand BrowseImageCommand { get; }
    public ICommand ClearImageCommand { get; }
    public ICommand AddTextLineCommand { get; }
    public ICommand BringForwardCommand { get; }
    public ICommand SendBackwardCommand { get; }

    public SignatureDesignerViewModel(SignatureTemplate template)
    {
        _template = template;
        ImageBlock = new SignatureBlockViewModel(template.ImageBlock);
        TextBlock = new SignatureBlockViewModel(template.TextBlock);
        PfxBlock = new SignatureBlockViewModel(template.PfxBlock);

        // Sync block changes → preview
        ImageBlock.Changed += RefreshPreview;
        TextBlock.Changed += RefreshPreview;
        PfxBlock.Changed += RefreshPreview;

        // Init text lines
        foreach (var line in template.TextLines)
            AddLineVm(line);

        BrowseImageCommand = new RelayCommand(BrowseImage);
        // Clearing sets ImagePath to null, which makes HasImage false and disables this command on
        // the next requery.
        ClearImageCommand = new RelayCommand(() => ImagePath = null, () => HasImage);
        AddTextLineCommand = new RelayCommand(AddTextLine);
        // A null parameter is ignored. Bringing forward raises ZIndex with no upper limit. Sending
        // backward stops at 0, so a block at 0 stays at 0.
        BringForwardCommand = new RelayCommand<SignatureBlockViewModel>(b => { if (b != null) { b.ZIndex++; RefreshPreview(); } });
        SendBackwardCommand = new RelayCommand<SignatureBlockViewModel>(b => { if (b != null) { b.ZIndex = Math.Max(0, b.ZIndex - 1); RefreshPreview(); } });

        // Renders once at construction so a preview exists before any edit is made.
        RefreshPreview();
    }

    private void AddLineVm(SignatureTextLine model)
    {
        // RemoveTextLine is passed in as a callback so that each line view model can ask to be
        // removed.
        var vm = new SignatureTextLineViewModel(model, RemoveTextLine);
        vm.Changed += RefreshPreview;
        TextLines.Add(vm);
    }

    private void AddTextLine()
    {
        var newLine = new SignatureTextLine { Content = "Nouvelle ligne", FontSize = 9 };
        // The line is added to the model list first and then wrapped in a view model, which keeps
        // the two lists matching.
        _template.TextLines.Add(newLine);
        AddLineVm(newLine);
        RefreshPreview();
    }

    private void RemoveTextLine(SignatureTextLineViewModel vm)
    {
        // The handler is detached first so the removed line can no longer trigger renders.
        vm.Changed -= RefreshPreview;
        TextLines.Remove(vm);
        _template.TextLines.Remove(vm.Model);
        RefreshPreview();
    }

    private void BrowseImage()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|Tous les fichiers|*.*",
            Title = "Sélectionner l'image de signature"
        };
        // ShowDialog returns a nullable bool. Only true means a file was chosen; cancelling leaves
        // ImagePath unchanged.
        if (dlg.ShowDialog() == true)
            ImagePath = dlg.FileName;
    }

    public void RefreshPreview()
    {
        try
        {
            // The date comes from the clock each time the preview is rendered.
            var dateText = DateTime.Now.ToString("dd MM yyyy");
            PreviewImage = SignatureTemplateRenderer.RenderPreview(
                _template,
                (int)_template.CanvasWidth,
                (int)_template.CanvasHeight,
                SignerName,
                dateText);
        }
        catch
        {
            // Any exception from rendering clears the preview instead of escaping to the caller.
            PreviewImage = null;
        }
    }

    /// <summary>
    /// Returns the same template instance that was edited, not a copy.
    /// </summary>
    public SignatureTemplate GetTemplate() => _template;
}
