/*
 * Contract for opening one PDF, rendering its pages to WPF bitmaps and reading page layouts;
 * implementations are disposable.
 */
using System.Windows.Media.Imaging;
using RenviNex.Models;

namespace RenviNex.Services;

/// <summary>
/// Interface for PDF rendering and page-layout analysis.
/// </summary>
public interface IPdfRenderService : IDisposable
{
    Task OpenDocumentAsync(string filePath);
    void CloseDocument();
    bool IsDocumentOpen { get; }
    string? CurrentFilePath { get; }
    int PageCount { get; }

    /// <summary>
    /// Pages are addressed by index, the dpi defaults to 96, and the result may be null.
    /// </summary>
    Task<BitmapSource?> RenderPageAsync(int pageIndex, float dpi = 96);
    PageLayout GetPageLayout(int pageIndex);
    List<PageLayout> GetAllPageLayouts();
}
