namespace RenviNex.Models;

/// <summary>V2 stamp template: border, certificate box, picture and text lines on a canvas.</summary>
public class SignatureTemplate
{
    public double CanvasWidth { get; set; } = 300;
    public double CanvasHeight { get; set; } = 100;
    public bool WhiteBackground { get; set; }
    public bool ShowBorder { get; set; } = true;
    public double BorderThickness { get; set; } = 1.5;
    public string BorderColorHex { get; set; } = "#1F2937";
    public double CornerRadius { get; set; } = 6;
    public string? ImagePath { get; set; }
    public bool ShowPfxDetails { get; set; }

    public SignatureBlockDef PfxBlock { get; set; } = new() { IsVisible = false, X = 200, Y = 10, Width = 90, Height = 80 };
    public SignatureBlockDef ImageBlock { get; set; } = new() { X = 10, Y = 10, Width = 80, Height = 80, ZIndex = 1 };
    public SignatureBlockDef TextBlock { get; set; } = new() { X = 10, Y = 10, Width = 280, Height = 80, ZIndex = 2 };

    public List<SignatureTextLine> TextLines { get; set; } =
    [
        new() { Content = "Signé par {nom}", FontSize = 14, Bold = true },
        new() { Content = "Le {date}", FontSize = 12 },
    ];
}

public class SignatureBlockDef
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public bool IsVisible { get; set; } = true;
    public int ZIndex { get; set; }
}

public class SignatureTextLine
{
    public string Content { get; set; } = "";
    public double FontSize { get; set; } = 12;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public SignatureTextAlignment Alignment { get; set; } = SignatureTextAlignment.Left;
}
