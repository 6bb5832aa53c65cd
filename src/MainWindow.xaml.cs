using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using RenviNex.Adorners;
using RenviNex.Services;
using RenviNex.ViewModels;
using RenviNex.ViewModels.Licensing;
using RenviNex.Views;
using RenviNex.Views.Licensing;
using Wpf.Ui.Controls;

namespace RenviNex;

/// <summary>
/// Main window: documents, the current page with its signature rectangle, presets, and the
/// entries to Options, the signature designer, news and the account.
/// </summary>
public partial class MainWindow : FluentWindow
{
    private readonly MainViewModel _vm;
    private readonly App _app = (App)Application.Current;
    private readonly CertificateService _certificates = new();
    private readonly LayoutGroupService _layoutGroups = new();
    private ResizeAdorner? _adorner;
    private Point? _dragStart;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel(
            () => new PdfRenderService(),
            new SignatureService(_certificates),
            _certificates,
            _layoutGroups,
            _app.SettingsService,
            _app.LicenseService);
        _vm.GetViewportSize = () => (PageScroller.ViewportWidth, PageScroller.ViewportHeight);
        _vm.PresetsViewModel.OwnerWindow = this;
        _vm.OptionsRequested += (_, _) => OpenOptions();
        _vm.DesignerV3Requested += (_, _) => new SignatureDesignerV3Window(_app.SettingsService) { Owner = this }.ShowDialog();
        _vm.PropertyChanged += OnViewModelPropertyChanged;
        DataContext = _vm;

        ContentRendered += (_, _) => _vm.CheckStartupConfig();
        Closed += (_, _) => _vm.Dispose();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.CurrentSignatureRectangle) or nameof(MainViewModel.CurrentPageImage)
            or nameof(MainViewModel.Zoom) or nameof(MainViewModel.HasDocument))
        {
            UpdatePageOverlay();
        }
    }

    /// <summary>Sizes the page to the zoom and draws the current rectangle from its offsets.</summary>
    private void UpdatePageOverlay()
    {
        var layout = CurrentLayout();
        var rect = _vm.CurrentSignatureRectangle;
        double scale = MainViewModel.PtsToPixels * _vm.Zoom;
        if (layout != null)
        {
            PageHost.Width = layout.WidthPts * scale;
            PageHost.Height = layout.HeightPts * scale;
        }

        if (layout == null || rect == null)
        {
            SignatureBox.Visibility = Visibility.Collapsed;
            RemoveAdorner();
            return;
        }

        var (x, y) = rect.ToAbsoluteTopLeft(layout.WidthPts, layout.HeightPts);
        Canvas.SetLeft(SignatureBox, x * scale);
        Canvas.SetTop(SignatureBox, y * scale);
        SignatureBox.Width = rect.Width * scale;
        SignatureBox.Height = rect.Height * scale;
        SignatureBox.Visibility = Visibility.Visible;

        // The adorner keeps the ratio it sees when created, so it is made again for the new size.
        RemoveAdorner();
        var layer = AdornerLayer.GetAdornerLayer(SignatureBox);
        if (layer == null) return;
        _adorner = new ResizeAdorner(SignatureBox, uniformScale: true);
        _adorner.RectChanged += (_, args) =>
        {
            if (CurrentLayout() is { } l)
                _vm.UpdateSignatureRectangle(_vm.CurrentPageIndex, args.NewRect.X, args.NewRect.Y, args.NewRect.Width,
                    args.NewRect.Height, l.WidthPts, l.HeightPts, _vm.Zoom);
        };
        layer.Add(_adorner);
    }

    private void RemoveAdorner()
    {
        if (_adorner == null) return;
        AdornerLayer.GetAdornerLayer(SignatureBox)?.Remove(_adorner);
        _adorner = null;
    }

    private Models.PageLayout? CurrentLayout()
    {
        var session = _vm.ActiveDocument?.Session;
        if (session == null || _vm.CurrentPageIndex < 0 || _vm.CurrentPageIndex >= session.TotalPages) return null;
        return session.RenderService.GetPageLayout(_vm.CurrentPageIndex);
    }

    private void SignatureBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(SignatureCanvas);
        SignatureBox.CaptureMouse();
        e.Handled = true;
    }

    private void SignatureBox_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragStart is not { } start) return;
        var now = e.GetPosition(SignatureCanvas);
        double toPts = 1 / (MainViewModel.PtsToPixels * _vm.Zoom);
        _dragStart = now;
        _vm.MoveSignature((now.X - start.X) * toPts, (now.Y - start.Y) * toPts);
    }

    private void SignatureBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragStart = null;
        SignatureBox.ReleaseMouseCapture();
    }

    private void SignatureBox_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        _vm.ScaleSignatureFromCenter(e.Delta > 0 ? 5 : -5);
        e.Handled = true;
    }

    /// <summary>Arrow keys move the rectangle by 1 pt, 10 pt with Shift, unless a text field has the focus.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox || _vm.CurrentSignatureRectangle == null) return;
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
        (double dx, double dy) = e.Key switch
        {
            Key.Left => (-step, 0d),
            Key.Right => (step, 0d),
            Key.Up => (0d, -step),
            Key.Down => (0d, step),
            _ => (0d, 0d),
        };
        if (dx == 0 && dy == 0) return;
        _vm.MoveSignature(dx, dy);
        e.Handled = true;
    }

    private void GrowSignature_Click(object sender, RoutedEventArgs e) => _vm.ScaleSignatureFromCenter(10);

    private void ShrinkSignature_Click(object sender, RoutedEventArgs e) => _vm.ScaleSignatureFromCenter(-10);

    private void Propagate_Click(object sender, RoutedEventArgs e) => _vm.PropagateCurrentRectangleToAllPages();

    private async void Document_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DocumentItemViewModel item)
            await _vm.OpenDocumentAsync(item.FilePath);
    }

    private void OpenOptions()
    {
        var options = new OptionsViewModel(_certificates, _app.SettingsService, _layoutGroups, _app.LicenseService!);
        new OptionsWindow(options) { Owner = this }.ShowDialog();
        // Options may have emptied the presets file.
        _vm.PresetsViewModel.Reload();
    }

    private async void News_Click(object sender, RoutedEventArgs e)
    {
        if (!await _app.OpenNewsOnDemandAsync(this))
            FluentDialog.Info("Aucune nouveauté n'est disponible pour le moment.", "Nouveautés");
    }

    private void Account_Click(object sender, RoutedEventArgs e)
        => new AccountWindow(new AccountViewModel(_app.LicenseService!)) { Owner = this }.ShowDialog();
}
