/*
 * Checks how SignatureLibrary manages the names, order and default of the signatures held in an
 * AppSettings, and checks the output of the V3 and V2 stamp renderers. The rendered PNG bytes are
 * decoded with SkiaSharp and judged by single pixels or by how many dark pixels a region holds.
 */
using RenviNex.Models;
using RenviNex.Services;
using SkiaSharp;

namespace RenviNex.Tests;

public class DesignerTests
{
    [Fact]
    public void LibraryKeepsUniqueNamesAndAlwaysOneDefault()
    {
        var s = new AppSettings();
        var first = SignatureLibrary.Create(s);
        var second = SignatureLibrary.Create(s);
        Assert.Equal(first.Id, s.DefaultSignatureId);
        // The first signature already took the base name, so the second gets the suffix "(2)".
        Assert.Equal("Nouvelle signature (2)", second.Name);

        var copy = SignatureLibrary.Duplicate(s, first.Id)!;
        // The duplicate is inserted right after its source, at index 1, which puts it ahead of the
        // second signature.
        Assert.Equal(1, s.Signatures.IndexOf(copy));
        Assert.NotEqual(first.Id, copy.Id);
        Assert.Equal("Nouvelle signature (copie)", copy.Name);

        Assert.True(SignatureLibrary.Delete(s, first.Id));
        // Deleting the default signature moves the default to the copy, which now heads the list.
        Assert.Equal(copy.Id, s.DefaultSignatureId);
        var edited = copy.DeepClone();
        edited.Id = copy.Id;
        edited.Name = "Visa";
        SignatureLibrary.Upsert(s, edited);
        Assert.Equal(["Visa", second.Name], s.Signatures.Select(x => x.Name));
        // An id that matches nothing resolves to the default signature, which here is the edited
        // copy.
        Assert.Same(edited, SignatureLibrary.Resolve(s, "unknown"));

        Assert.True(SignatureLibrary.Delete(s, second.Id));
        // The last remaining signature cannot be deleted: Delete returns false and the list keeps
        // one entry.
        Assert.False(SignatureLibrary.Delete(s, edited.Id));
        Assert.Single(s.Signatures);
    }

    [Fact]
    public void V3StampHasItsSizeBorderBackgroundTextAndImage()
    {
        var template = new SignatureTemplateV3 { BackgroundMode = FrameBackgroundMode.SolidColor, BackgroundColorHex = "#FFEE00", BorderRadius = 20 };
        using var plain = SKBitmap.Decode(SignatureTemplateRendererV3.Render(template, 600, 200, "Jean Dupont"));
        Assert.Equal((600, 200), (plain.Width, plain.Height));
        // Pixel (1, 1) lies outside the 20-unit rounded corner, so the background leaves it
        // transparent.
        Assert.Equal(0, plain.GetPixel(1, 1).Alpha);
        Assert.Equal(new SKColor(0xFF, 0xEE, 0x00), plain.GetPixel(580, 180));

        var block = template.ParagraphBlock;
        // Block units are scaled by 2 to get pixels in this 600 by 200 render. A block at X 10 and
        // width 100, for example, covers pixels 20 to 220.
        var (left, top, right, bottom) = ((int)(block.X * 2), (int)(block.Y * 2), (int)((block.X + block.Width) * 2), (int)((block.Y + block.Height) * 2));
        Assert.True(DarkPixels(plain, left, top, right, bottom) > 200);
        // Above and below the paragraph block, clear of the rounded border's corners.
        Assert.Equal(0, DarkPixels(plain, 50, 8, 550, top - 2) + DarkPixels(plain, 50, bottom + 2, 550, 192));

        // An empty line between two lines keeps its height: "BBBB" sits two lines below "A".
        template.ParagraphBlock.Runs = [new() { Text = "A\n\nBBBB" }];
        using var blankLine = SKBitmap.Decode(SignatureTemplateRendererV3.Render(template, 600, 200));
        // Rows 140 to 190 only hold ink if the empty middle line keeps its height and pushes
        // "BBBB" down.
        Assert.True(DarkPixels(blankLine, 50, 140, 550, 190) > 50);

        var image = Path.Combine(TestEnvironment.NewFolder(), "logo.png");
        using (var red = new SKBitmap(40, 40))
        {
            red.Erase(SKColors.Red);
            File.WriteAllBytes(image, red.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        template.ParagraphBlock.IsEnabled = false;
        template.ImageBlock = new ImageBlockV3 { IsEnabled = true, ImagePath = image, X = 200, Y = 20, DisplayWidth = 60, DisplayHeight = 60 };
        using var withImage = SKBitmap.Decode(SignatureTemplateRendererV3.Render(template, 600, 200));
        // The image at X 200, Y 20 with size 60 covers pixels 400 to 520 across and 40 to 160
        // down. Pixel (460, 100) falls inside it, and pixel (380, 100) falls to its left.
        Assert.Equal(SKColors.Red, withImage.GetPixel(460, 100));
        Assert.NotEqual(SKColors.Red, withImage.GetPixel(380, 100));
    }

    [Fact]
    public void V2StampDrawsItsTextLinesOnWhite()
    {
        var template = new SignatureTemplate { WhiteBackground = true, ShowBorder = false };
        using var bitmap = SKBitmap.Decode(SignatureTemplateRenderer.Render(template, 600, 200, "Jean Dupont", "01 02 2026"));
        Assert.Equal(SKColors.White, bitmap.GetPixel(2, 2));
        // The top half and the bottom half must each hold dark text, one for each line the
        // renderer draws.
        Assert.True(DarkPixels(bitmap, 0, 0, 600, 100) > 200);
        Assert.True(DarkPixels(bitmap, 0, 100, 600, 200) > 100);
    }

    /// <summary>
    /// Counts the pixels in the half-open box [left, right) by [top, bottom) that are mostly opaque
    /// (alpha above 128) and have red, green and blue all below 100.
    /// </summary>
    private static int DarkPixels(SKBitmap bitmap, int left, int top, int right, int bottom)
    {
        int count = 0;
        for (int y = top; y < bottom; y++)
            for (int x = left; x < right; x++)
            {
                var c = bitmap.GetPixel(x, y);
                if (c.Alpha > 128 && c.Red < 100 && c.Green < 100 && c.Blue < 100) count++;
            }
        return count;
    }
}
