using System.IO;
using RenviNex.Services;

namespace RenviNex.Models;

/// <summary>One open PDF: its renderer, page count, fingerprint and signature rectangles.</summary>
public class DocumentSession : IDisposable
{
    public DocumentSession(string filePath, IPdfRenderService renderService)
    {
        FilePath = filePath;
        RenderService = renderService;
    }

    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
    public IPdfRenderService RenderService { get; }
    public int TotalPages { get; set; }
    public SourceFingerprint? SourceFingerprint { get; set; }
    public int LastPageIndex { get; set; }

    /// <summary>Keyed by 0-based page index.</summary>
    public Dictionary<int, SignatureRectangle> SignatureRectangles { get; } = new();

    public SignatureRectangle? GetRectForPage(int pageIndex)
        => SignatureRectangles.TryGetValue(pageIndex, out var rect) ? rect : null;

    public void Dispose() => RenderService.Dispose();
}

/// <summary>Length and last write time of a file, taken when it was opened.</summary>
public sealed record SourceFingerprint(long Length, DateTime LastWriteTimeUtc)
{
    public static SourceFingerprint Capture(string path)
    {
        var info = new FileInfo(path);
        return new SourceFingerprint(info.Length, info.LastWriteTimeUtc);
    }
}

/// <summary>Page size in points, with millimetres rounded for display.</summary>
public sealed record PageLayout(double WidthPts, double HeightPts)
{
    public double WidthMm => Math.Round(WidthPts * 25.4 / 72.0);
    public double HeightMm => Math.Round(HeightPts * 25.4 / 72.0);
}

public class CertificateInfo
{
    public string Thumbprint { get; set; } = "";
    public string SubjectName { get; set; } = "";
    public string IssuerName { get; set; } = "";
    public DateTime NotBefore { get; set; }
    public DateTime NotAfter { get; set; }
    public bool HasPrivateKey { get; set; }

    /// <summary>The multi-line text the Options screen shows.</summary>
    public string DetailedInfo =>
        $"Titulaire : {SubjectName}\nÉmetteur : {IssuerName}\nValide du {NotBefore:dd/MM/yyyy} au {NotAfter:dd/MM/yyyy}\nEmpreinte : {Thumbprint}";
}
