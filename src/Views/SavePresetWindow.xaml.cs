using System.IO;
using System.Windows;
using RenviNex.Models;

namespace RenviNex.Views;

/// <summary>
/// Names a new preset from the current position; the index is pre-filled from the group's index
/// rule applied to the current file name.
/// </summary>
public partial class SavePresetWindow : Window
{
    public SavePresetWindow(RectangleData current, AnchorCorner anchor, IndexExtractionRule? indexRule, string? fileName)
    {
        InitializeComponent();
        PositionText.Text = $"Ancre {anchor} — décalage {current.OffsetX:F0} × {current.OffsetY:F0} pt, taille {current.Width:F0} × {current.Height:F0} pt";
        var index = fileName != null ? indexRule?.Extract(Path.GetFileNameWithoutExtension(fileName)) : null;
        IndexBox.Text = index ?? "";
        NameBox.Text = index ?? "";
        Loaded += (_, _) => NameBox.Focus();
    }

    public string PresetName => NameBox.Text.Trim();

    /// <summary>Null when left empty, so the preset matches on its name.</summary>
    public string? IndexValue => string.IsNullOrWhiteSpace(IndexBox.Text) ? null : IndexBox.Text.Trim();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (PresetName.Length == 0) { NameBox.Focus(); return; }
        DialogResult = true;
    }
}
