using System.IO;
using System.Windows.Media.Imaging;
using PDFtoImage;
using RenviNex.Models;
using SkiaSharp;

namespace RenviNex.Services;

/// <summary>
/// Page count, sizes and images through PDFium (PDFtoImage). The file's bytes are read once, so the
/// file itself stays free, for in-place signing among others.
/// </summary>
public sealed class PdfRenderService : IPdfRenderService
{
    private byte[]? _bytes;
    private List<PageLayout> _layouts = [];

    public bool IsDocumentOpen => _bytes != null;
    public string? CurrentFilePath { get; private set; }
    public int PageCount => _layouts.Count;

    public async Task OpenDocumentAsync(string filePath)
    {
        var bytes = await File.ReadAllBytesAsync(filePath);
        var sizes = await Task.Run(() => Conversion.GetPageSizes(bytes));
        _layouts = sizes.Select(s => new PageLayout(s.Width, s.Height)).ToList();
        _bytes = bytes;
        CurrentFilePath = filePath;
    }

    public void CloseDocument()
    {
        _bytes = null;
        _layouts = [];
        CurrentFilePath = null;
    }

    /// <summary>Renders at the dpi asked and returns a frozen image, usable from any thread.</summary>
    public async Task<BitmapSource?> RenderPageAsync(int pageIndex, float dpi = 96)
    {
        var bytes = _bytes;
        if (bytes == null || pageIndex < 0 || pageIndex >= PageCount) return null;

        var png = await Task.Run(() =>
        {
            using var bitmap = Conversion.ToImage(bytes, page: pageIndex, options: new RenderOptions(Dpi: (int)Math.Round(dpi)));
            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        });

        return PngBitmap.ToFrozenBitmap(png);
    }

    public PageLayout GetPageLayout(int pageIndex) => _layouts[pageIndex];

    public List<PageLayout> GetAllPageLayouts() => [.. _layouts];

    public void Dispose() => CloseDocument();
}
