/*
 * Edits a SignatureTemplateV3 in place through bindable properties for canvas size, background,
 * border, an image block and a rich-text paragraph block, redrawing a bitmap preview after most
 * changes. Most setters write straight into the template, so GetTemplate hands back the edited
 * object with no separate save step; canvas width and height are also mirrored in local fields
 * that the clamping code reads. Geometry is kept inside the canvas: changing canvas size or image
 * scale recomputes the image display size and clamps both blocks, while position and size setters
 * clamp against the current canvas. RefreshPreview renders through SignatureTemplateRendererV3
 * with a sample signer name and the current date and time.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using RenviNex.Models;
using RenviNex.Services;

namespace RenviNex.ViewModels;

/// <summary>
/// Le canvas dessin est le canvas final de signature (v1.6.0). Dimensions et ratio
/// sont librement définissables par l'utilisateur.
/// </summary>
public class SignatureDesignerV3ViewModel : ViewModelBase
{
    /// <summary>
    /// The template passed to the constructor is kept and mutated directly rather than copied.
    /// </summary>
    private readonly SignatureTemplateV3 _template;

    // ── Canvas ───────────────────────────────────────────────────────────────

    private double _canvasWidth;
    /// <summary>
    /// Clamped to 150–900, e.g. 1200 becomes 900; only an actual change updates the template,
    /// re-clamps both blocks and redraws.
    /// </summary>
    public double CanvasWidth
    {
        get => _canvasWidth;
        set
        {
            double clamped = Math.Clamp(value, 150, 900);
            if (SetProperty(ref _canvasWidth, clamped))
            {
                _template.CanvasWidth = clamped;
                ClampAllBlocks();
                OnPropertyChanged(nameof(CanvasDimensionsText));
                RefreshPreview();
            }
        }
    }

    private double _canvasHeight;
    /// <summary>
    /// Clamped to 50–500; because the image is sized from canvas height, this also rescales the
    /// image through ClampAllBlocks.
    /// </summary>
    public double CanvasHeight
    {
        get => _canvasHeight;
        set
        {
            double clamped = Math.Clamp(value, 50, 500);
            if (SetProperty(ref _canvasHeight, clamped))
            {
                _template.CanvasHeight = clamped;
                ClampAllBlocks();
                OnPropertyChanged(nameof(CanvasDimensionsText));
                RefreshPreview();
            }
        }
    }

    /// <summary>
    /// Example: 600 by 200 gives "600 × 200  (ratio 3.00:1)"; the height fields are clamped to at
    /// least 50, so the division has a non-zero divisor.
    /// </summary>
    public string CanvasDimensionsText
        => $"{_canvasWidth:F0} × {_canvasHeight:F0}  (ratio {_canvasWidth / _canvasHeight:F2}:1)";

    // ── Nom ──────────────────────────────────────────────────────────────────

    public string SignatureName
    {
        get => _template.Name;
        // Changing the name does not redraw the preview.
        set { if (_template.Name != value) { _template.Name = value; OnPropertyChanged(nameof(SignatureName)); } }
    }

    // ── Fond ─────────────────────────────────────────────────────────────────

    public FrameBackgroundMode BackgroundMode
    {
        get => _template.BackgroundMode;
        set
        {
            if (_template.BackgroundMode != value)
            {
                _template.BackgroundMode = value;
                OnPropertyChanged(nameof(BackgroundMode));
                OnPropertyChanged(nameof(IsTransparentBackground));
                OnPropertyChanged(nameof(IsSolidColorBackground));
                RefreshPreview();
            }
        }
    }

    /// <summary>
    /// Radio-button pair: assigning false does nothing, so only the button being checked changes
    /// the mode.
    /// </summary>
    public bool IsTransparentBackground
    {
        get => BackgroundMode == FrameBackgroundMode.Transparent;
        set { if (value) BackgroundMode = FrameBackgroundMode.Transparent; }
    }

    public bool IsSolidColorBackground
    {
        get => BackgroundMode == FrameBackgroundMode.SolidColor;
        set { if (value) BackgroundMode = FrameBackgroundMode.SolidColor; }
    }

    /// <summary>
    /// The hex string is stored as given; this class does not validate it.
    /// </summary>
    public string BackgroundColorHex
    {
        get => _template.BackgroundColorHex;
        set
        {
            if (_template.BackgroundColorHex != value)
            {
                _template.BackgroundColorHex = value;
                OnPropertyChanged(nameof(BackgroundColorHex));
                RefreshPreview();
            }
        }
    }

    // ── Bordure ──────────────────────────────────────────────────────────────

    public bool BorderEnabled
    {
        get => _template.BorderEnabled;
        set { if (_template.BorderEnabled != value) { _template.BorderEnabled = value; OnPropertyChanged(nameof(BorderEnabled)); RefreshPreview(); } }
    }

    public double BorderThickness
    {
        get => _template.BorderThickness;
        set { if (_template.BorderThickness != value) { _template.BorderThickness = value; OnPropertyChanged(nameof(BorderThickness)); RefreshPreview(); } }
    }

    public string BorderColorHex
    {
        get => _template.BorderColorHex;
        set { if (_template.BorderColorHex != value) { _template.BorderColorHex = value; OnPropertyChanged(nameof(BorderColorHex)); RefreshPreview(); } }
    }

    public double BorderRadius
    {
        get => _template.BorderRadius;
        set { if (_template.BorderRadius != value) { _template.BorderRadius = value; OnPropertyChanged(nameof(BorderRadius)); RefreshPreview(); } }
    }

    // ── Bloc image ───────────────────────────────────────────────────────────

    public bool ImageEnabled
    {
        get => _template.ImageBlock.IsEnabled;
        set
        {
            if (_template.ImageBlock.IsEnabled != value)
            {
                _template.ImageBlock.IsEnabled = value;
                OnPropertyChanged(nameof(ImageEnabled));
                RefreshPreview();
            }
        }
    }

    /// <summary>
    /// A non-null path triggers aspect-ratio detection; clearing to null keeps the previous
    /// NativeAspectRatio on the template.
    /// </summary>
    public string? ImagePath
    {
        get => _template.ImageBlock.ImagePath;
        set
        {
            if (_template.ImageBlock.ImagePath != value)
            {
                _template.ImageBlock.ImagePath = value;
                OnPropertyChanged(nameof(ImagePath));
                OnPropertyChanged(nameof(HasImage));
                if (value != null) DetectImageRatio(value);
                RefreshPreview();
            }
        }
    }

    /// <summary>
    /// Checks the disk on each read; ClearImageCommand uses it to decide whether it can run.
    /// </summary>
    public bool HasImage => !string.IsNullOrEmpty(ImagePath) && File.Exists(ImagePath);

    public double ImageX
    {
        get => _template.ImageBlock.X;
        set
        {
            // Clamped to 0 through CanvasWidth minus DisplayWidth, e.g. canvas 600 with display
            // width 240 turns 400 into 360; an image wider than the canvas pins X to 0. Moves
            // under 0.1 are ignored.
            double clamped = ClampImageX(value);
            if (Math.Abs(_template.ImageBlock.X - clamped) > 0.1)
            {
                _template.ImageBlock.X = clamped;
                OnPropertyChanged(nameof(ImageX));
                RefreshPreview();
            }
        }
    }

    public double ImageY
    {
        get => _template.ImageBlock.Y;
        set
        {
            double clamped = ClampImageY(value);
            if (Math.Abs(_template.ImageBlock.Y - clamped) > 0.1)
            {
                _template.ImageBlock.Y = clamped;
                OnPropertyChanged(nameof(ImageY));
                RefreshPreview();
            }
        }
    }

    public double ImageScale
    {
        get => _template.ImageBlock.Scale;
        set
        {
            // Scale is clamped to 0.1–5.0; the display size is recomputed before the position
            // clamp because a larger image narrows the allowed position range.
            double clamped = Math.Clamp(value, 0.1, 5.0);
            if (Math.Abs(_template.ImageBlock.Scale - clamped) > 0.001)
            {
                _template.ImageBlock.Scale = clamped;
                RecalculateImageDisplaySize();
                ClampImagePosition();
                OnPropertyChanged(nameof(ImageScale));
                OnPropertyChanged(nameof(ImageDisplayWidth));
                OnPropertyChanged(nameof(ImageDisplayHeight));
                RefreshPreview();
            }
        }
    }

    public double ImageDisplayWidth => _template.ImageBlock.DisplayWidth;
    public double ImageDisplayHeight => _template.ImageBlock.DisplayHeight;

    // ── Bloc paragraphe ──────────────────────────────────────────────────────

    public bool ParagraphEnabled
    {
        get => _template.ParagraphBlock.IsEnabled;
        set
        {
            if (_template.ParagraphBlock.IsEnabled != value)
            {
                _template.ParagraphBlock.IsEnabled = value;
                OnPropertyChanged(nameof(ParagraphEnabled));
                RefreshPreview();
            }
        }
    }

    public double ParagraphX
    {
        get => _template.ParagraphBlock.X;
        set
        {
            // X is bounded by the current width and ParagraphWidth by the current X, so moving and
            // resizing the paragraph limit each other.
            double clamped = Math.Max(0, Math.Min(value, _canvasWidth - _template.ParagraphBlock.Width));
            if (Math.Abs(_template.ParagraphBlock.X - clamped) > 0.1)
            {
                _template.ParagraphBlock.X = clamped;
                OnPropertyChanged(nameof(ParagraphX));
                RefreshPreview();
            }
        }
    }

    public double ParagraphY
    {
        get => _template.ParagraphBlock.Y;
        set
        {
            double clamped = Math.Max(0, Math.Min(value, _canvasHeight - _template.ParagraphBlock.Height));
            if (Math.Abs(_template.ParagraphBlock.Y - clamped) > 0.1)
            {
                _template.ParagraphBlock.Y = clamped;
                OnPropertyChanged(nameof(ParagraphY));
                RefreshPreview();
            }
        }
    }

    public double ParagraphWidth
    {
        get => _template.ParagraphBlock.Width;
        set
        {
            // Width is at least 40 and at most the room right of X, e.g. canvas 600 with X at 500
            // allows up to 100.
            double clamped = Math.Clamp(value, 40, _canvasWidth - _template.ParagraphBlock.X);
            if (Math.Abs(_template.ParagraphBlock.Width - clamped) > 0.1)
            {
                _template.ParagraphBlock.Width = clamped;
                OnPropertyChanged(nameof(ParagraphWidth));
                RefreshPreview();
            }
        }
    }

    public double ParagraphHeight
    {
        get => _template.ParagraphBlock.Height;
        set
        {
            // Height is at least 20 and at most the room below Y.
            double clamped = Math.Clamp(value, 20, _canvasHeight - _template.ParagraphBlock.Y);
            if (Math.Abs(_template.ParagraphBlock.Height - clamped) > 0.1)
            {
                _template.ParagraphBlock.Height = clamped;
                OnPropertyChanged(nameof(ParagraphHeight));
                RefreshPreview();
            }
        }
    }

    public double ParagraphLineSpacing
    {
        get => _template.ParagraphBlock.LineSpacing;
        set
        {
            // Line spacing is clamped to 0.5–3.0 and compared with a 0.01 tolerance, finer than
            // the 0.1 used for positions.
            double clamped = Math.Clamp(value, 0.5, 3.0);
            if (Math.Abs(_template.ParagraphBlock.LineSpacing - clamped) > 0.01)
            {
                _template.ParagraphBlock.LineSpacing = clamped;
                OnPropertyChanged(nameof(ParagraphLineSpacing));
                RefreshPreview();
            }
        }
    }

    public double ParagraphDefaultFontSize
    {
        get => _template.ParagraphBlock.DefaultFontSize;
        set
        {
            // Default font size is clamped to 4–96.
            double clamped = Math.Clamp(value, 4, 96);
            if (Math.Abs(_template.ParagraphBlock.DefaultFontSize - clamped) > 0.1)
            {
                _template.ParagraphBlock.DefaultFontSize = clamped;
                OnPropertyChanged(nameof(ParagraphDefaultFontSize));
                RefreshPreview();
            }
        }
    }

    /// <summary>
    /// Replaces the list reference without any equality check, so every assignment raises the
    /// change and redraws.
    /// </summary>
    public List<RichTextRun> ParagraphRuns
    {
        get => _template.ParagraphBlock.Runs;
        set
        {
            _template.ParagraphBlock.Runs = value;
            OnPropertyChanged(nameof(ParagraphRuns));
            RefreshPreview();
        }
    }

    public ParagraphAlign ParagraphAlign
    {
        get => _template.ParagraphBlock.TextAlign;
        set
        {
            if (_template.ParagraphBlock.TextAlign != value)
            {
                _template.ParagraphBlock.TextAlign = value;
                OnPropertyChanged(nameof(ParagraphAlign));
                RefreshPreview();
            }
        }
    }

    // ── PFX ──────────────────────────────────────────────────────────────────

    public bool PfxEnabled
    {
        get => _template.PfxEnabled;
        set { if (_template.PfxEnabled != value) { _template.PfxEnabled = value; OnPropertyChanged(nameof(PfxEnabled)); RefreshPreview(); } }
    }

    // ── Aperçu ───────────────────────────────────────────────────────────────

    private BitmapSource? _previewImage;
    public BitmapSource? PreviewImage
    {
        get => _previewImage;
        private set => SetProperty(ref _previewImage, value);
    }

    /// <summary>
    /// Used only for the preview text; it is not stored in the template.
    /// </summary>
    private string _signerName = "Prénom NOM";
    public string SignerName
    {
        get => _signerName;
        set { if (SetProperty(ref _signerName, value)) RefreshPreview(); }
    }

    // ── UI State ─────────────────────────────────────────────────────────────

    private string? _selectedBlockType;
    /// <summary>
    /// Selection state for the view; nothing else in this class reads it.
    /// </summary>
    public string? SelectedBlockType
    {
        get => _selectedBlockType;
        set => SetProperty(ref _selectedBlockType, value);
    }

    // ── Commands ─────────────────────────────────────────────────────────────

    public ICommand BrowseImageCommand { get; }
    public ICommand ClearImageCommand { get; }
    public ICommand InsertPlaceholderCommand { get; }

    /// <summary>
    /// Dimensions are clamped into the local fields only; the template keeps its stored values
    /// until a canvas setter runs.
    /// </summary>
    public SignatureDesignerV3ViewModel(SignatureTemplateV3 template)
    {
        _template = template;

        // Le canvas dessin EST le canvas de signature — dimensions libres
        _canvasWidth = Math.Clamp(template.CanvasWidth, 150, 900);
        _canvasHeight = Math.Clamp(template.CanvasHeight, 50, 500);

        BrowseImageCommand = new RelayCommand(BrowseImage);
        // The command is enabled only while HasImage is true; clearing the path also disables the
        // image block.
        ClearImageCommand = new RelayCommand(() =>
        {
            ImagePath = null;
            ImageEnabled = false;
        }, () => HasImage);

        InsertPlaceholderCommand = new RelayCommand<string>(placeholder =>
        {
        });

        // Renders the first preview so PreviewImage is set as soon as the view binds.
        RefreshPreview();
    }

    /// <summary>
    /// Called whenever canvas width or height changes.
    /// </summary>
    private void ClampAllBlocks()
    {
        // The display size is recomputed before the image position is clamped, because the clamp
        // bounds depend on the new size.
        RecalculateImageDisplaySize();
        ClampImagePosition();
        ClampParagraphPosition();
    }

    // ── Image Detection ──────────────────────────────────────────────────────

    private void DetectImageRatio(string path)
    {
        // OnLoad makes EndInit read the whole file, so a missing or unreadable image fails inside
        // this try and is ignored, leaving the previous aspect ratio in place.
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();

            if (bmp.PixelWidth > 0 && bmp.PixelHeight > 0)
            {
                // Example: a 400 by 100 pixel image gives a ratio of 4.0.
                _template.ImageBlock.NativeAspectRatio = (double)bmp.PixelWidth / bmp.PixelHeight;
                RecalculateImageDisplaySize();
                ClampImagePosition();
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Display size follows canvas height, not width. Example: canvas height 200, ratio 4, scale
    /// 0.5 gives a target of 160 high and 640 wide, so a display size of 320 by 80.
    /// </summary>
    private void RecalculateImageDisplaySize()
    {
        var img = _template.ImageBlock;
        // Affichée à 80% de la hauteur du canvas actuel
        double targetHeight = _canvasHeight * 0.8;
        double targetWidth = targetHeight * img.NativeAspectRatio;

        // Appliquer le % de zoom
        img.DisplayWidth = targetWidth * img.Scale;
        img.DisplayHeight = targetHeight * img.Scale;

        OnPropertyChanged(nameof(ImageDisplayWidth));
        OnPropertyChanged(nameof(ImageDisplayHeight));
    }

    // ── Clamping : l'image reste dans le canvas ──────────────────────────────

    /// <summary>
    /// X va de 0 à CanvasWidth - DisplayWidth.
    /// </summary>
    private double ClampImageX(double x)
        => Math.Max(0, Math.Min(x, _canvasWidth - _template.ImageBlock.DisplayWidth));

    /// <summary>
    /// Y va de 0 à CanvasHeight - DisplayHeight.
    /// </summary>
    private double ClampImageY(double y)
        => Math.Max(0, Math.Min(y, _canvasHeight - _template.ImageBlock.DisplayHeight));

    /// <summary>
    /// Writes to the template directly, bypassing the ImageX and ImageY setters and their 0.1
    /// tolerance, then raises change notifications for both.
    /// </summary>
    private void ClampImagePosition()
    {
        _template.ImageBlock.X = ClampImageX(_template.ImageBlock.X);
        _template.ImageBlock.Y = ClampImageY(_template.ImageBlock.Y);
        OnPropertyChanged(nameof(ImageX));
        OnPropertyChanged(nameof(ImageY));
    }

    // ── Clamping : le paragraphe ne peut PAS déborder du canvas ──────────────

    public void ClampParagraphPosition()
    {
        // Moves the block first, then trims its size. Example: canvas 300 wide, X 50, width 400: X
        // becomes max(0, min(50, -100)) = 0, and width becomes min(400, 300) = 300.
        var p = _template.ParagraphBlock;

        // Assurer que le bloc reste entièrement dans le canvas
        p.X = Math.Max(0, Math.Min(p.X, _canvasWidth - p.Width));
        p.Y = Math.Max(0, Math.Min(p.Y, _canvasHeight - p.Height));

        // Borner les dimensions au canvas
        p.Width = Math.Min(p.Width, _canvasWidth - p.X);
        p.Height = Math.Min(p.Height, _canvasHeight - p.Y);

        OnPropertyChanged(nameof(ParagraphX));
        OnPropertyChanged(nameof(ParagraphY));
        OnPropertyChanged(nameof(ParagraphWidth));
        OnPropertyChanged(nameof(ParagraphHeight));
    }

    // ── Keyboard Nudge ───────────────────────────────────────────────────────

    public void NudgeImage(double dx, double dy)
    {
        // Goes through the setters, so a nudge is clamped to the canvas, and a step of 0.1 or less
        // is ignored.
        ImageX += dx;
        ImageY += dy;
    }

    public void NudgeParagraph(double dx, double dy)
    {
        // Same path for the paragraph: each axis is clamped by its own setter, so a nudge past an
        // edge stops at the edge instead of being rejected.
        ParagraphX += dx;
        ParagraphY += dy;
    }

    // ── Dialogs ──────────────────────────────────────────────────────────────

    private void BrowseImage()
    {
        // On confirmation the path is set before the block is enabled, so the aspect ratio is
        // already detected when the block turns on; cancel changes nothing.
        var dlg = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp|Tous les fichiers|*.*",
            Title = "Sélectionner l'image de signature"
        };

        if (dlg.ShowDialog() == true)
        {
            ImagePath = dlg.FileName;
            ImageEnabled = true;
        }
    }

    /// <summary>
    /// Canvas size is truncated to integers by the cast, e.g. 450.7 becomes 450; the date uses
    /// dd/MM/yyyy and the time HH:mm from the local clock. Any rendering exception clears the
    /// preview instead of propagating.
    /// </summary>
    public void RefreshPreview()
    {
        try
        {
            string now = DateTime.Now.ToString("dd/MM/yyyy");
            string time = DateTime.Now.ToString("HH:mm");
            PreviewImage = SignatureTemplateRendererV3.RenderPreview(
                _template, (int)_canvasWidth, (int)_canvasHeight,
                _signerName, now, time);
        }
        catch
        {
            PreviewImage = null;
        }
    }

    /// <summary>
    /// Replaces the runs and redraws without raising a ParagraphRuns change, unlike the property
    /// setter.
    /// </summary>
    public void UpdateRuns(List<RichTextRun> runs)
    {
        _template.ParagraphBlock.Runs = runs;
        RefreshPreview();
    }

    /// <summary>
    /// Returns the same instance given to the constructor, with all edits already applied.
    /// </summary>
    public SignatureTemplateV3 GetTemplate() => _template;
}
