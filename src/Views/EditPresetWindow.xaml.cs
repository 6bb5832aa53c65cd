/*
 * Dialog that shows a preset's anchor, offsets and size in points rounded to whole numbers. It
 * returns the trimmed name and whether to take the current position.
 */
using System.Windows;
using RenviNex.Models;

namespace RenviNex.Views;

/// <summary>Renames a preset and, when a current rectangle exists, can take its position.</summary>
public partial class EditPresetWindow : Window
{
    public EditPresetWindow(string name, RectangleData rect, bool hasCurrentRect)
    {
        InitializeComponent();
        NameBox.Text = name;
        PositionText.Text = $"Position enregistrée : ancre {rect.Anchor}, décalage {rect.OffsetX:F0} × {rect.OffsetY:F0} pt, taille {rect.Width:F0} × {rect.Height:F0} pt";
        TakeCurrentBox.IsEnabled = hasCurrentRect;
    }

    public string PresetName => NameBox.Text.Trim();

    /// <summary>
    /// True only when the box was enabled at construction, because a current rectangle exists, and
    /// is also checked.
    /// </summary>
    public bool PositionChanged => TakeCurrentBox.IsEnabled && TakeCurrentBox.IsChecked == true;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // An empty trimmed name keeps the dialog open and puts the focus back on the name.
        if (PresetName.Length == 0) { NameBox.Focus(); return; }
        DialogResult = true;
    }
}
