using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace RenviNex.Tests;

internal static class TestFiles
{
    /// <summary>An A4 PDF with the given number of pages, each with a grey frame.</summary>
    public static string MakePdf(string path, int pages)
    {
        using var document = new PdfDocument();
        for (int i = 0; i < pages; i++)
        {
            var page = document.AddPage();
            using var g = XGraphics.FromPdfPage(page);
            g.DrawRectangle(XPens.Gray, 20, 20, page.Width.Point - 40, page.Height.Point - 40);
        }
        document.Save(path);
        return path;
    }
}
