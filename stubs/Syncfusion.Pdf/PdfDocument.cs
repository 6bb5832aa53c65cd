// Replacement for Syncfusion's loaded-document API on PDFsharp (MIT): open a PDF, read its pages
// and sizes, draw on pages, save (with the signature, when one was added), close.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Security;

namespace Syncfusion.Pdf
{
    public class PdfPageBase
    {
        internal PdfPageBase(PdfSharp.Pdf.PdfPage page)
        {
            Page = page;
            Graphics = new PdfGraphics(page);
        }

        internal PdfSharp.Pdf.PdfPage Page { get; }

        /// <summary>Page size in points.</summary>
        public SizeF Size => new((float)Page.Width.Point, (float)Page.Height.Point);

        /// <summary>Draws straight onto the page's content, top-left origin in points.</summary>
        public PdfGraphics Graphics { get; }
    }

    public class PdfLoadedPage : PdfPageBase
    {
        internal PdfLoadedPage(PdfSharp.Pdf.PdfPage page) : base(page) { }
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public class PdfLoadedDocument : IDisposable
    {
        private readonly List<PdfPageBase> _pages;

        public PdfLoadedDocument(string file)
        {
            FontSetup.Ensure();
            Document = PdfReader.Open(file, PdfDocumentOpenMode.Modify);
            _pages = Document.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => (PdfPageBase)new PdfLoadedPage(p)).ToList();
            Security = new PdfSecurity(Document.SecuritySettings);
        }

        internal PdfSharp.Pdf.PdfDocument Document { get; }

        /// <summary>The signature added to this document, applied when it is saved.</summary>
        internal PdfSignature? Signature { get; set; }

        public IReadOnlyList<PdfPageBase> Pages => _pages;

        public bool IsEncrypted => Document.SecuritySettings.IsEncrypted;

        public PdfSecurity Security { get; }

        public void Save(string file)
        {
            if (Signature is { } signature)
            {
                DigitalSignatureHandler.ForDocument(Document, signature.CreateSigner(), signature.CreateOptions(_pages.IndexOf(signature.Page)));
            }
            Document.Save(file);
        }

        public void Close(bool completely) => Dispose();

        public void Dispose() => Document.Dispose();
    }

    /// <summary>
    /// PDFsharp needs a font resolver outside Windows: every family resolves to a sans-serif TrueType
    /// font found in the system's font folders (Arial on Windows, Liberation or DejaVu on Linux).
    /// </summary>
    internal sealed class FontSetup : IFontResolver
    {
        private static readonly string[] Preferred = ["arial.ttf", "LiberationSans-Regular.ttf", "DejaVuSans.ttf"];
        private static readonly Lazy<bool> Installed = new(() =>
        {
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = new FontSetup();
            return true;
        });
        private static readonly Lazy<byte[]> FontBytes = new(() => File.ReadAllBytes(FindFont()));

        public static void Ensure() => _ = Installed.Value;

        public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
            => new("sans", bold, italic);

        public byte[]? GetFont(string faceName) => FontBytes.Value;

        private static string FindFont()
        {
            var files = new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts", "/usr/local/share/fonts" }
                .Where(d => d.Length > 0 && Directory.Exists(d))
                .SelectMany(d => Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories))
                .ToList();
            foreach (var name in Preferred)
            {
                var hit = files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
            return files.FirstOrDefault() ?? throw new InvalidOperationException("Aucune police TrueType trouvée sur ce poste.");
        }
    }
}

namespace Syncfusion.Pdf.Graphics
{
    /// <summary>
    /// Drawing surface with a top-left origin in points. On a page it draws at once; in a signature
    /// appearance it keeps the operations and replays them when the field is rendered at save time.
    /// </summary>
    public class PdfGraphics
    {
        private readonly PdfSharp.Pdf.PdfPage? _page;
        private readonly List<Action<XGraphics>> _recorded = [];

        internal PdfGraphics(PdfSharp.Pdf.PdfPage? page) => _page = page;

        public void DrawImage(PdfBitmap image, RectangleF bounds)
            => DrawImage(image, bounds.X, bounds.Y, bounds.Width, bounds.Height);

        public void DrawImage(PdfBitmap image, float x, float y, float width, float height)
            => Run(g => g.DrawImage(image.Image, x, y, width, height));

        public void DrawString(string text, PdfStandardFont font, PdfBrush brush, PointF point)
        {
            Run(g =>
            {
                var xfont = new XFont("Helvetica", font.Size);
                double lineHeight = xfont.GetHeight();
                var lines = text.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                    g.DrawString(lines[i], xfont, brush.Brush, point.X, point.Y + i * lineHeight, XStringFormats.TopLeft);
            });
        }

        internal void Replay(XGraphics graphics)
        {
            foreach (var op in _recorded) op(graphics);
        }

        private void Run(Action<XGraphics> op)
        {
            if (_page is null)
            {
                _recorded.Add(op);
                return;
            }
            using var g = XGraphics.FromPdfPage(_page, XGraphicsPdfPageOptions.Append);
            op(g);
        }
    }

    public class PdfBitmap : IDisposable
    {
        public PdfBitmap(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            Image = XImage.FromStream(copy);
        }

        internal XImage Image { get; }

        public void Dispose() => Image.Dispose();
    }

    public enum PdfFontFamily
    {
        Helvetica
    }

    /// <summary>Every family is drawn with the sans-serif font the resolver finds.</summary>
    public class PdfStandardFont
    {
        public PdfStandardFont(PdfFontFamily fontFamily, float size) => Size = size;

        public float Size { get; }
    }

    public class PdfBrush
    {
        internal PdfBrush(XBrush brush) => Brush = brush;
        internal XBrush Brush { get; }
    }

    public static class PdfBrushes
    {
        public static PdfBrush Black { get; } = new(XBrushes.Black);
    }
}
