/*
 * Renders a V3 signature frame to a PNG on a transparent base so it can be overlaid on other
 * content. Render works in fixed steps: an optional solid background, an optional border stroke,
 * then a clip to the area inside the border band. Within that clip it draws the image block and
 * then the paragraph block. The paragraph path splits rich-text runs into lines at newline
 * characters, measures each line for alignment, and draws runs left to right with their own bold,
 * italic, underline and size. Name, date and time placeholders are substituted at draw time.
 */
using System.IO;
using System.Windows.Media.Imaging;
using RenviNex.Models;
using SkiaSharp;

namespace RenviNex.Services;

public static class SignatureTemplateRendererV3
{
    private const string FallbackFont = "Arial";

    /// <summary>
    /// Renders the V3 template to a PNG byte array.
    /// Transparent canvas, optional solid background, border as the frame contour (like a stamp).
    /// Clipped to rounded rect. Only Image + Paragraph blocks.
    /// </summary>
    public static byte[] Render(
        SignatureTemplateV3 template, int widthPx, int heightPx,
        string signerName = "Prénom NOM", string signDate = "", string signTime = "")
    {
        // An empty date or time falls back to the local current moment, formatted with slashes and
        // as 24-hour hours and minutes.
        if (string.IsNullOrEmpty(signDate))
            signDate = DateTime.Now.ToString("dd/MM/yyyy");
        if (string.IsNullOrEmpty(signTime))
            signTime = DateTime.Now.ToString("HH:mm");

        var canvasW = (float)template.CanvasWidth;
        var canvasH = (float)template.CanvasHeight;
        var scaleX = widthPx / canvasW;
        var scaleY = heightPx / canvasH;
        // minScale drives every width and radius so the frame stays uniform when the output aspect
        // differs from the template canvas.
        var minScale = Math.Min(scaleX, scaleY);

        using var bitmap = new SKBitmap(widthPx, heightPx, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);

        // Transparent background (necessary for overlay rendering)
        canvas.Clear(SKColors.Transparent);

        // Outer contour radius
        var outerCorner = (float)template.BorderRadius * minScale;

        // Frame border inset offset: half of border thickness
        var frameBorderHalf = template.BorderEnabled ? Math.Max(1f, (float)template.BorderThickness * minScale) / 2f : 0f;

        // The border colour is parsed even when the border is disabled; an invalid hex falls back
        // to black.
        var borderColor = SKColors.Black;
        if (SKColor.TryParse(template.BorderColorHex, out var bc)) borderColor = bc;

        // Step 1: Solid background for entire outer rect
        if (template.BackgroundMode == FrameBackgroundMode.SolidColor)
        {
            var bgColor = SKColors.White;
            // An invalid background hex falls back to white.
            if (SKColor.TryParse(template.BackgroundColorHex, out var bgParsed)) bgColor = bgParsed;
            using var bgFillPaint = new SKPaint { Color = bgColor, Style = SKPaintStyle.Fill, IsAntialias = true };
            // The fill is inset by half the stroke width so its edge lies on the stroke's centre
            // line and no background shows outside the border. With no border the inset is 0, and
            // the fill covers the whole bitmap.
            canvas.DrawRoundRect(
                SKRect.Create(frameBorderHalf, frameBorderHalf, widthPx - 2 * frameBorderHalf, heightPx - 2 * frameBorderHalf),
                outerCorner, outerCorner, bgFillPaint);
        }

        // Step 2: Border stroke (the actual frame contour)
        if (template.BorderEnabled)
        {
            using var borderStrokePaint = new SKPaint
            {
                Color = borderColor,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = Math.Max(1f, (float)template.BorderThickness * minScale),
                IsAntialias = true,
            };
            // This uses the same half-stroke inset as the fill, so the stroke's outer edge touches
            // the bitmap edge: a 4 px stroke runs from 0 to 4 px in from each side.
            var strokeInset = borderStrokePaint.StrokeWidth / 2f;
            canvas.DrawRoundRect(
                SKRect.Create(strokeInset, strokeInset, widthPx - borderStrokePaint.StrokeWidth, heightPx - borderStrokePaint.StrokeWidth),
                outerCorner, outerCorner, borderStrokePaint);
        }

        // Step 3: Clip to the inner rect (inside border band) with reduced corner radius
        canvas.Save();
        var innerInset = frameBorderHalf * 2f; // inset past both interior + exterior stroke halves
        var innerRect = SKRect.Create(innerInset, innerInset, widthPx - 2 * innerInset, heightPx - 2 * innerInset);
        // The inner radius shrinks by the inset so it stays concentric with the outer curve. A 10
        // px outer radius with a 4 px border gives an inner radius of 6, and small radii clamp at
        // 0.
        var innerCorner = Math.Max(0f, outerCorner - innerInset);
        using (var framePath = new SKPath())
        {
            framePath.AddRoundRect(innerRect, innerCorner, innerCorner, SKPathDirection.Clockwise);
            // Everything drawn after this is cut to the inner rounded rect, so images and text
            // never cover the border band. The Save above and the Restore below limit the clip to
            // block drawing.
            canvas.ClipPath(framePath, SKClipOperation.Intersect, antialias: true);
        }

        // Render Image block
        if (template.ImageBlock.IsEnabled && !string.IsNullOrEmpty(template.ImageBlock.ImagePath) && File.Exists(template.ImageBlock.ImagePath))
        {
            // The image is drawn before the paragraph, so text always lies on top; there is no
            // z-ordering between the two blocks.
            DrawImageBlock(canvas, template.ImageBlock, scaleX, scaleY);
        }

        // Render Paragraph block
        if (template.ParagraphBlock.IsEnabled && template.ParagraphBlock.Runs.Count > 0)
        {
            DrawParagraphBlock(
                canvas, template.ParagraphBlock, scaleX, scaleY,
                signerName, signDate, signTime);
        }

        // Restores the unclipped canvas state saved before the clip.
        canvas.Restore();

        canvas.Flush();

        using var stream = new MemoryStream();
        bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
        return stream.ToArray();
    }

    private static void DrawImageBlock(SKCanvas canvas, ImageBlockV3 block, float scaleX, float scaleY)
    {
        try
        {
            using var bitmap = SKBitmap.Decode(block.ImagePath);
            if (bitmap is null) return;

            var bx = (float)block.X * scaleX;
            var by = (float)block.Y * scaleY;
            // The target box comes from DisplayWidth and DisplayHeight, the area reserved for the
            // image, not from the image's own pixel size.
            var bw = (float)block.DisplayWidth * scaleX;
            var bh = (float)block.DisplayHeight * scaleY;

            // Fit in block bounds (preserving aspect ratio)
            var imgRatio = (float)bitmap.Width / bitmap.Height;
            var blockRatio = bw / bh;

            float drawW, drawH;
            // Comparing ratios picks the limiting side: a 300x100 image (ratio 3) in a 150x100
            // block (ratio 1.5) is width-limited, so it is drawn 150x50 and centred 25 px down.
            if (imgRatio > blockRatio)
            {
                drawW = bw;
                drawH = bw / imgRatio;
            }
            else
            {
                drawH = bh;
                drawW = bh * imgRatio;
            }

            var drawX = bx + (bw - drawW) / 2f;
            var drawY = by + (bh - drawH) / 2f;

            using var paint = new SKPaint { IsAntialias = true };
            canvas.DrawBitmap(bitmap, new SKRect(drawX, drawY, drawX + drawW, drawY + drawH), paint);
        }
        catch { }
    }

    private static void DrawParagraphBlock(
        SKCanvas canvas, ParagraphBlockV3 block, float scaleX, float scaleY,
        string signerName, string signDate, string signTime)
    {
        // Only the block's left, top and width are used. Lines never wrap, and any overflow is cut
        // only by the frame clip.
        var bx = (float)block.X * scaleX;
        var by = (float)block.Y * scaleY;
        var bw = (float)block.Width * scaleX;

        // Build a flat list of lines with per-run formatting
        // Split runs by newlines to compute per-line baselines
        var lines = SplitRunsIntoLines(block.Runs);

        // Compute per-line heights from the largest font size in each line
        var lineHeights = new List<float>();
        foreach (var line in lines)
        {
            float maxFont = 0;
            foreach (var r in line)
            {
                float fs = r.FontSize > 0 ? (float)r.FontSize * scaleY : (float)block.DefaultFontSize * scaleY;
                maxFont = Math.Max(maxFont, fs);
            }
            // Line height is the largest font on the line times LineSpacing; a 12 px and 18 px mix
            // with spacing 1.2 gives 21.6 px. An empty line takes the block's default size.
            if (line.Count == 0) maxFont = (float)block.DefaultFontSize * scaleY;
            float lineH = maxFont * (float)block.LineSpacing;
            lineHeights.Add(lineH);
        }

        // The first baseline sits one default font size below the block top, whatever the first
        // line's largest font. Each later baseline steps down by the height of the line above it.
        var startY = by + (float)block.DefaultFontSize * scaleY;

        for (int li = 0; li < lines.Count; li++)
        {
            var lineRuns = lines[li];
            var lineH = li < lineHeights.Count ? lineHeights[li] : (float)block.DefaultFontSize * scaleY * (float)block.LineSpacing;

            // Compute total line width and draw with alignment
            float lineWidth = 0;
            foreach (var run in lineRuns)
            {
                // Empty runs add no width and are skipped in both the measuring and the drawing
                // pass.
                if (string.IsNullOrEmpty(run.Text)) continue;
                // Width is measured on the substituted text so the alignment matches what is
                // actually drawn.
                string content = SubstitutePlaceholders(run.Text, signerName, signDate, signTime);
                float fontSize = run.FontSize > 0 ? (float)run.FontSize * scaleY : (float)block.DefaultFontSize * scaleY;
                // Width is measured with the same family, weight and slant as the run is drawn.
                using var font = new SKFont(RunTypeface(run), fontSize);
                lineWidth += font.MeasureText(content);
            }

            var startX = bx;
            // Alignment applies only when the whole line fits; a wider line starts at the left
            // edge and its runs are shrunk in the drawing pass.
            if (lineWidth <= bw)
            {
                switch (block.TextAlign)
                {
                    case ParagraphAlign.Center:
                        startX = bx + (bw - lineWidth) / 2f;
                        break;
                    case ParagraphAlign.Right:
                        startX = bx + (bw - lineWidth);
                        break;
                }
            }

            foreach (var run in lineRuns)
            {
                if (string.IsNullOrEmpty(run.Text)) continue;

                string content = SubstitutePlaceholders(run.Text, signerName, signDate, signTime);
                float fontSize = run.FontSize > 0
                    ? (float)run.FontSize * scaleY
                    : (float)block.DefaultFontSize * scaleY;

                using var font = new SKFont(RunTypeface(run), fontSize);
                using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };

                // Scale down if text exceeds remaining width
                var textWidth = font.MeasureText(content);
                // This is the space from the current pen position to the block's right edge. A 300
                // px run with 150 px left is drawn at 150/300 × 0.95 of its size. When no space is
                // left, the run keeps its size.
                var maxRemaining = bx + bw - startX;
                if (textWidth > maxRemaining && maxRemaining > 0)
                {
                    font.Size = fontSize * (maxRemaining / textWidth) * 0.95f;
                    textWidth = font.MeasureText(content);
                }

                // Draw from left to right continuously
                canvas.DrawText(content, startX, startY, SKTextAlign.Left, font, paint);

                // Underline if set
                if (run.Underline)
                {
                    // The underline sits 2 template units below the baseline and spans the run's
                    // measured width, after any shrinking.
                    var underlineY = startY + 2 * scaleY;
                    using var ulPaint = new SKPaint
                    {
                        Color = SKColors.Black,
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = Math.Max(1f, 1f * scaleY),
                        IsAntialias = true
                    };
                    canvas.DrawLine(startX, underlineY, startX + textWidth, underlineY, ulPaint);
                }

                // The pen advances by the drawn width so the next run continues on the same
                // baseline.
                startX += textWidth;
            }

            // The next baseline depends on the tallest font of the line just drawn, times
            // LineSpacing.
            startY += lineH;
        }
    }

    /// <summary>
    /// Measuring and drawing both use this, so the two passes agree on family, weight and slant.
    /// </summary>
    private static SKTypeface RunTypeface(RichTextRun run) => SKTypeface.FromFamilyName(FallbackFont,
        run.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
        SKFontStyleWidth.Normal,
        run.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

    /// <summary>
    /// Splits the run list into lines at "\n" boundaries.
    /// Empty text parts are dropped.
    /// </summary>
    private static List<List<RichTextRun>> SplitRunsIntoLines(List<RichTextRun> runs)
    {
        var lines = new List<List<RichTextRun>>();
        var currentLine = new List<RichTextRun>();

        foreach (var run in runs)
        {
            // A run whose text is exactly a newline closes the current line, even an empty one,
            // which produces a blank line.
            if (run.Text == "\n")
            {
                lines.Add(currentLine);
                currentLine = new List<RichTextRun>();
            }
            else
            {
                // A run may contain embedded \n
                var parts = run.Text.Split('\n');
                // Each part after the first starts a new line. Empty parts are dropped but their
                // breaks still count, so a\n\nb gives lines [a], [], [b].
                for (int pi = 0; pi < parts.Length; pi++)
                {
                    if (pi > 0)
                    {
                        lines.Add(currentLine);
                        currentLine = new List<RichTextRun>();
                    }
                    if (!string.IsNullOrEmpty(parts[pi]))
                    {
                        // Each split part becomes a new run carrying the source run's bold,
                        // italic, underline and font size.
                        currentLine.Add(new RichTextRun
                        {
                            Text = parts[pi],
                            Bold = run.Bold,
                            Italic = run.Italic,
                            Underline = run.Underline,
                            FontSize = run.FontSize,
                        });
                    }
                }
            }
        }

        // An empty trailing line is not kept, so text ending in a newline adds no final blank
        // line.
        if (currentLine.Count > 0)
            lines.Add(currentLine);

        return lines;
    }

    /// <summary>
    /// This is the same case-insensitive substitution as the first renderer, plus {heure} and
    /// {time} for the signing time.
    /// </summary>
    private static string SubstitutePlaceholders(string content, string name, string date, string time)
        => content
            .Replace("{nom}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", date, StringComparison.OrdinalIgnoreCase)
            .Replace("{heure}", time, StringComparison.OrdinalIgnoreCase)
            .Replace("{time}", time, StringComparison.OrdinalIgnoreCase)
            .Replace("{prénom}", name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Renders the template and returns a WPF BitmapSource for use in the preview.
    /// </summary>
    public static BitmapSource RenderPreview(
        SignatureTemplateV3 template, int widthPx, int heightPx,
        string signerName = "Prénom NOM", string signDate = "", string signTime = "")
    {
        // Preview and export share the same Render output, converted through
        // PngBitmap.ToFrozenBitmap.
        return PngBitmap.ToFrozenBitmap(Render(template, widthPx, heightPx, signerName, signDate, signTime));
    }
}
