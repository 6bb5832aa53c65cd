using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenviNex.Models;

/// <summary>
/// One signature of the library (V3): a canvas with an optional background and border, an image
/// block and a rich-text paragraph whose runs may hold the {nom}, {date} and {heure} placeholders.
/// </summary>
public class SignatureTemplateV3
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    public double CanvasWidth { get; set; } = 300;
    public double CanvasHeight { get; set; } = 100;
    public FrameBackgroundMode BackgroundMode { get; set; } = FrameBackgroundMode.Transparent;
    public string BackgroundColorHex { get; set; } = "#FFFFFF";
    public bool BorderEnabled { get; set; } = true;
    public double BorderThickness { get; set; } = 1.5;
    public string BorderColorHex { get; set; } = "#1F2937";
    public double BorderRadius { get; set; } = 6;
    public bool PfxEnabled { get; set; }

    /// <summary>Width of the placed signature on the page, in points.</summary>
    public double SignatureWidthPts { get; set; } = 120;

    public ImageBlockV3 ImageBlock { get; set; } = new();
    public ParagraphBlockV3 ParagraphBlock { get; set; } = new();

    /// <summary>Canvas width / height, the ratio the placed rectangle keeps.</summary>
    [JsonIgnore]
    public double AspectRatio => CanvasHeight > 0 ? CanvasWidth / CanvasHeight : 3;

    /// <summary>A full copy under a new Id.</summary>
    public SignatureTemplateV3 DeepClone()
    {
        var copy = JsonSerializer.Deserialize<SignatureTemplateV3>(JsonSerializer.Serialize(this))!;
        copy.Id = Guid.NewGuid().ToString();
        return copy;
    }
}

public class ImageBlockV3
{
    public bool IsEnabled { get; set; }
    public string? ImagePath { get; set; }
    public double X { get; set; } = 10;
    public double Y { get; set; } = 10;
    public double Scale { get; set; } = 1;
    public double NativeAspectRatio { get; set; } = 1;
    public double DisplayWidth { get; set; } = 80;
    public double DisplayHeight { get; set; } = 80;
}

public class ParagraphBlockV3
{
    public bool IsEnabled { get; set; } = true;
    public double X { get; set; } = 12;
    public double Y { get; set; } = 12;
    public double Width { get; set; } = 276;
    public double Height { get; set; } = 76;
    public double LineSpacing { get; set; } = 1.3;
    public double DefaultFontSize { get; set; } = 22;
    public ParagraphAlign TextAlign { get; set; } = ParagraphAlign.Left;

    public List<RichTextRun> Runs { get; set; } =
    [
        new() { Text = "Signé par {nom}\n", Bold = true },
        new() { Text = "Le {date} à {heure}" },
    ];
}

public class RichTextRun
{
    public string Text { get; set; } = "";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    /// <summary>0 uses the paragraph's default size.</summary>
    public double FontSize { get; set; }
}
