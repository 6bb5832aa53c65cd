/*
 * Draws a signature template into a PNG. Render first scales template units to the requested pixel
 * size, then clears the bitmap and strokes an optional rounded border. It then runs the visible
 * PFX, image and text blocks in ascending ZIndex order and encodes the result. Each block helper
 * maps its template rectangle through the same scaleX and scaleY, while stroke widths and radii
 * use the smaller of the two so they stay uniform when the aspect ratio changes. Text lines get
 * their name and date placeholders filled in as they are drawn, and RenderPreview wraps the same
 * PNG bytes for WPF display.
 */
using System.IO;
using System.Windows.Media.Imaging;
using RenviNex.Models;
using SkiaSharp;

namespace RenviNex.Services;

public static class SignatureTemplateRenderer
{
    /// <summary>
    /// Renders a signature template to a PNG byte array of the given pixel size.
    /// Template coordinates are scaled from the template canvas size to <paramref name="widthPx"/> x <paramref name="heightPx"/>.
    /// </summary>
    public static byte[] Render(
        SignatureTemplate template,
        int widthPx,
        int heightPx,
        string signerName = "Prénom NOM",
        string signDate = "")
    {
        // An empty date is replaced by the local current date, written as day, month and year
        // separated by spaces.
        if (string.IsNullOrEmpty(signDate))
            signDate = DateTime.Now.ToString("dd MM yyyy");

        var canvasW = (float)template.CanvasWidth;
        var canvasH = (float)template.CanvasHeight;

        // Pixels per template unit on each axis: a 300-unit-wide canvas rendered at 600 px gives
        // scaleX 2, and scales of 2 and 1.5 make minScale 1.5.
        var scaleX = widthPx / canvasW;
        var scaleY = heightPx / canvasH;
        var minScale = Math.Min(scaleX, scaleY);

        using var bitmap = new SKBitmap(widthPx, heightPx, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);

        canvas.Clear(template.WhiteBackground ? SKColors.White : SKColors.Transparent);

        // Background / border
        if (template.ShowBorder)
        {
            SKColor borderColor = SKColors.Black;
            // An unparseable hex string leaves the border black.
            if (SKColor.TryParse(template.BorderColorHex, out var parsed))
                borderColor = parsed;

            using var borderPaint = new SKPaint
            {
                Color = borderColor,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1f, (float)template.BorderThickness * minScale),
                IsAntialias = true
            };
            // The stroke is centred on the path, so the rectangle is pulled in by half the stroke
            // width to keep the whole line inside the bitmap. A 2-unit border at minScale 1.5
            // gives a 3 px stroke whose centre runs 1.5 px in from each edge.
            var inset = borderPaint.StrokeWidth / 2f;
            var rx = (float)template.CornerRadius * minScale;
            var ry = (float)template.CornerRadius * minScale;
            canvas.DrawRoundRect(
                SKRect.Create(inset, inset, widthPx - borderPaint.StrokeWidth, heightPx - borderPaint.StrokeWidth),
                rx, ry, borderPaint);
        }

        // Sort blocks by ZIndex for rendering order
        var blocks = new List<(int z, Action draw)>();

        // Each visible block is queued as a deferred draw so all of them can be sorted by ZIndex
        // before any pixels are written; the closures capture canvas and run before it is disposed
        // at the end of Render.
        if (template.PfxBlock.IsVisible)
        {
            blocks.Add((template.PfxBlock.ZIndex, () =>
                DrawPfxBlock(canvas, template, template.PfxBlock, scaleX, scaleY, minScale)));
        }

        // The image block is skipped when the path is empty or the file does not exist, so that
        // area simply stays blank.
        if (template.ImageBlock.IsVisible && !string.IsNullOrEmpty(template.ImagePath) && File.Exists(template.ImagePath))
        {
            var imgPath = template.ImagePath;
            blocks.Add((template.ImageBlock.ZIndex, () =>
                DrawImageBlock(canvas, imgPath, template.ImageBlock, scaleX, scaleY)));
        }

        if (template.TextBlock.IsVisible && template.TextLines.Count > 0)
        {
            blocks.Add((template.TextBlock.ZIndex, () =>
                DrawTextBlock(canvas, template, template.TextBlock, scaleX, scaleY, signerName, signDate)));
        }

        // OrderBy is a stable sort, so blocks with equal ZIndex draw in the order they were queued
        // (PFX, image, text), with later ones on top.
        foreach (var (_, draw) in blocks.OrderBy(b => b.z))
            draw();

        canvas.Flush();

        using var stream = new MemoryStream();
        bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        return stream.ToArray();
    }

    private const string FallbackFont = "Arial";

    private static void DrawPfxBlock(
        SKCanvas canvas, SignatureTemplate template, SignatureBlockDef block,
        float scaleX, float scaleY, float minScale)
    {
        // Block coordinates are template units; multiplying by the axis scales turns them into the
        // pixel edges of the rectangle.
        var rect = new SKRect(
            (float)block.X * scaleX,
            (float)block.Y * scaleY,
            (float)(block.X + block.Width) * scaleX,
            (float)(block.Y + block.Height) * scaleY);

        // Draw a themed placeholder box.
        using var bgPaint = new SKPaint { Color = SKColor.Parse("#EFF6FF"), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var borderPaint = new SKPaint { Color = SKColor.Parse("#3B82F6"), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f * minScale };

        // Fill and outline share the same 4-unit radius scaled by minScale, so the outline traces
        // the fill's edge exactly.
        var r = 4f * minScale;
        canvas.DrawRoundRect(rect, r, r, bgPaint);
        canvas.DrawRoundRect(rect, r, r, borderPaint);

        if (template.ShowPfxDetails)
        {
            // Show "Certificat Valide" label
            var label = "Certificat Valide";
            using var labelPaint = new SKPaint { Color = SKColor.Parse("#1D4ED8"), IsAntialias = true };
            var tf = SKTypeface.FromFamilyName(FallbackFont, SKFontStyleWeight.Bold, SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
            // The label is 14 units scaled by minScale but never below 6 px, so it stays readable
            // in small renders.
            var fontSize = Math.Max(6f, (float)(14f * minScale));
            using var font = new SKFont(tf, fontSize);
            // The text is centred on MidX, and the baseline drops 35% of the font size below MidY
            // so the letters sit roughly centred vertically.
            canvas.DrawText(label, rect.MidX, rect.MidY + font.Size * 0.35f, SKTextAlign.Center, font, labelPaint);
        }
    }

    private static void DrawImageBlock(
        SKCanvas canvas, string imagePath, SignatureBlockDef block,
        float scaleX, float scaleY)
    {
        try
        {
            using var bitmap = SKBitmap.Decode(imagePath);
            // Decode yields null for an unreadable image, and the block is then left empty.
            if (bitmap is null) return;

            var rect = new SKRect(
                (float)block.X * scaleX,
                (float)block.Y * scaleY,
                (float)(block.X + block.Width) * scaleX,
                (float)(block.Y + block.Height) * scaleY);

            // Fit image in block rect (preserving aspect ratio)
            var scale = Math.Min(rect.Width / bitmap.Width, rect.Height / bitmap.Height);
            // The smaller ratio fits the whole image inside the block: a 200x100 image in a
            // 100x100 rect gives scale 0.5, a 100x50 draw, centred 25 px down.
            var drawW = bitmap.Width * scale;
            var drawH = bitmap.Height * scale;

            var drawX = rect.Left + (rect.Width - drawW) / 2f;
            var drawY = rect.Top + (rect.Height - drawH) / 2f;

            canvas.DrawBitmap(bitmap, new SKRect(drawX, drawY, drawX + drawW, drawY + drawH));
        }
        catch { /* Skip if image cannot be loaded */ }
    }

    private static void DrawTextBlock(
        SKCanvas canvas, SignatureTemplate template, SignatureBlockDef block,
        float scaleX, float scaleY, string signerName, string signDate)
    {
        var rect = new SKRect(
            (float)block.X * scaleX,
            (float)block.Y * scaleY,
            (float)(block.X + block.Width) * scaleX,
            (float)(block.Y + block.Height) * scaleY);

        var lineCount = template.TextLines.Count;
        // The block height is split evenly between lines, whatever each line's font size.
        var lineHeight = rect.Height / lineCount;

        for (int i = 0; i < lineCount; i++)
        {
            var line = template.TextLines[i];
            var content = SubstitutePlaceholders(line.Content, signerName, signDate);
            // Font size follows scaleY only, matching the vertical share each line gets, with a 6
            // px minimum.
            var fontSize = Math.Max(6f, (float)(line.FontSize * scaleY));

            var typeface = SKTypeface.FromFamilyName(FallbackFont,
                line.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal,
                line.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

            using var font = new SKFont(typeface, fontSize);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

            // Measure text to apply alignment
            var textWidth = font.MeasureText(content);
            // Scale font down if text too wide
            if (textWidth > rect.Width && textWidth > 0)
            {
                // Shrinks to 95% of the fitting size to leave a small margin: 200 px of text in a
                // 100 px rect gives ratio 0.475. The width is then remeasured so alignment uses
                // the reduced size.
                var ratio = rect.Width / textWidth * 0.95f;
                font.Size = fontSize * ratio;
                textWidth = font.MeasureText(content);
            }

            float textX;
            switch (line.Alignment)
            {
                case SignatureTextAlignment.Center:
                    textX = rect.Left + (rect.Width - textWidth) / 2f;
                    break;
                case SignatureTextAlignment.Right:
                    textX = rect.Right - textWidth;
                    break;
                // Any alignment other than Center or Right draws flush left.
                default:
                    textX = rect.Left;
                    break;
            }

            // The baseline sits 72% of the way down each line's slot, leaving room above for
            // ascenders and below for descenders.
            var textY = rect.Top + lineHeight * i + lineHeight * 0.72f;
            canvas.DrawText(content, textX, textY, SKTextAlign.Left, font, paint);
        }
    }

    /// <summary>
    /// Replacements ignore case, and {nom}, {name} and {prénom} all receive the same full signer
    /// name.
    /// </summary>
    private static string SubstitutePlaceholders(string content, string name, string date)
        => content
            .Replace("{nom}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", date, StringComparison.OrdinalIgnoreCase)
            .Replace("{prénom}", name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Renders the template and returns a WPF BitmapSource for use in the preview.
    /// </summary>
    public static BitmapSource RenderPreview(
        SignatureTemplate template,
        int widthPx,
        int heightPx,
        string signerName = "Prénom NOM",
        string signDate = "")
    {
        // Goes through Render and hands the PNG bytes to PngBitmap.ToFrozenBitmap, so preview and
        // export share one drawing path.
        return PngBitmap.ToFrozenBitmap(Render(template, widthPx, heightPx, signerName, signDate));
    }
}
