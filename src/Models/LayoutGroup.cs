namespace RenviNex.Models;

/// <summary>A group of named positions (presets), with the rules that pick pages and presets.</summary>
public class LayoutGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public AnchorCorner DefaultAnchor { get; set; }
    public IndexExtractionRule? IndexRule { get; set; }
    /// <summary>Signature of the library used by this group; null uses the default one.</summary>
    public string? SignatureId { get; set; }
    public MultiPageRule MultiPageRule { get; set; } = new();
    public List<NamedPreset> Presets { get; set; } = [];
}

public class NamedPreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    /// <summary>Index value matched against the file name; null matches on Name.</summary>
    public string? IndexValue { get; set; }
    public RectangleData Rect { get; set; } = new();
}

/// <summary>A stored signature position: anchor, offsets and size in points.</summary>
public class RectangleData
{
    public RectangleData() { }

    public RectangleData(AnchorCorner anchor, double offsetX, double offsetY, double width, double height)
    {
        Anchor = anchor;
        OffsetX = offsetX;
        OffsetY = offsetY;
        Width = width;
        Height = height;
    }

    public AnchorCorner Anchor { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    public static RectangleData FromSignatureRectangle(SignatureRectangle rect)
        => new(rect.Anchor, rect.OffsetX, rect.OffsetY, rect.Width, rect.Height);
}

/// <summary>
/// Reads the index from the end of a file name: IndexLength characters, the first one
/// IndexFromEnd characters from the end (1 = last character).
/// </summary>
public class IndexExtractionRule
{
    public int IndexFromEnd { get; set; } = 1;
    public int IndexLength { get; set; } = 1;

    /// <summary>Null when the name is too short for the rule.</summary>
    public string? Extract(string fileName)
    {
        int start = fileName.Length - IndexFromEnd;
        if (IndexFromEnd < 1 || IndexLength < 1 || start < 0 || start + IndexLength > fileName.Length) return null;
        return fileName.Substring(start, IndexLength);
    }
}

/// <summary>Which pages of a document get a signature rectangle.</summary>
public class MultiPageRule
{
    public PageSelectionMode Mode { get; set; }
    public int SinglePage { get; set; } = 1;
    public PageReference Reference { get; set; }
    public int RangeStart { get; set; } = 1;
    public int RangeEnd { get; set; } = 1;

    /// <summary>0-based page indices, in order; numbers the document lacks are dropped and flagged.</summary>
    public PageResolution ResolvePages(int pageCount)
    {
        IEnumerable<int> numbers = Mode switch
        {
            PageSelectionMode.SinglePage => [SinglePage],
            PageSelectionMode.Range => Enumerable.Range(Math.Min(RangeStart, RangeEnd), Math.Abs(RangeEnd - RangeStart) + 1),
            _ => Enumerable.Range(1, pageCount),
        };
        var wanted = numbers.ToList();
        var pages = wanted.Where(n => n >= 1 && n <= pageCount)
            .Select(n => Reference == PageReference.FromEnd && Mode != PageSelectionMode.AllPages ? pageCount - n : n - 1)
            .Distinct().Order().ToList();
        return new PageResolution(pages, wanted.Any(n => n < 1 || n > pageCount));
    }

    public string Describe()
    {
        string fromEnd = Reference == PageReference.FromEnd ? " en partant de la fin" : "";
        return Mode switch
        {
            PageSelectionMode.SinglePage when Reference == PageReference.FromEnd && SinglePage == 1 => "Dernière page",
            PageSelectionMode.SinglePage => $"Page {SinglePage}{fromEnd}",
            PageSelectionMode.Range => $"Pages {Math.Min(RangeStart, RangeEnd)} à {Math.Max(RangeStart, RangeEnd)}{fromEnd}",
            _ => "Toutes les pages",
        };
    }

    public bool ValueEquals(MultiPageRule? other)
        => other is not null && Mode == other.Mode && SinglePage == other.SinglePage && Reference == other.Reference
           && RangeStart == other.RangeStart && RangeEnd == other.RangeEnd;
}

/// <summary>What the group dialog returns.</summary>
public class GroupEditResult
{
    public string Name { get; set; } = "";
    public AnchorCorner DefaultAnchor { get; set; }
    public IndexExtractionRule? IndexRule { get; set; }
    public string? SignatureId { get; set; }
    public MultiPageRule MultiPageRule { get; set; } = new();
}
