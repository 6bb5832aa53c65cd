/*
 * Manages the signature library stored in AppSettings and edits one signature at a time. Library
 * actions change _settings, save through the settings service and rebuild the list. Rebuilding
 * reselects an entry, and its SelectionChanged builds a new view model over a deep copy, which
 * drops any unsaved edits. The paragraph is edited in a RichTextBox: LoadRuns turns stored runs
 * into a FlowDocument, and each text change reads the document back into runs for the view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using RenviNex.Models;
using RenviNex.Services;
using RenviNex.ViewModels;
using Wpf.Ui.Controls;

namespace RenviNex.Views;

/// <summary>
/// Signature library (create, duplicate, delete, set default: saved at once) beside the designer of
/// the selected signature, which edits a copy until Save puts it back through SignatureLibrary.Upsert.
/// </summary>
public partial class SignatureDesignerV3Window : FluentWindow
{
    /// <summary>
    /// The label adds "(par défaut)" to the default signature's name; selection is matched on
    /// Template.Id, not on the label.
    /// </summary>
    private sealed record LibraryEntry(SignatureTemplateV3 Template, string Label);

    private readonly ISettingsService _settingsService;
    private readonly AppSettings _settings;
    private SignatureDesignerV3ViewModel? _vm;
    /// <summary>
    /// True only while LoadRuns replaces the editor's document, so that TextChanged does not write
    /// partial content back.
    /// </summary>
    private bool _loadingRuns;

    public SignatureDesignerV3Window(ISettingsService settingsService)
    {
        InitializeComponent();
        _settingsService = settingsService;
        _settings = settingsService.Current;
        FontSizeBox.ItemsSource = new double[] { 8, 10, 12, 14, 16, 18, 20, 24, 28, 32, 40, 48 };
        AlignBox.ItemsSource = Enum.GetValues<ParagraphAlign>();
        BlockBox.ItemsSource = new[] { "Image", "Paragraphe" };

        // An empty library first gets one signature, which is saved and selected. Otherwise the
        // default is selected, or the first entry when there is no default.
        if (_settings.Signatures.Count == 0) SaveLibrary(SignatureLibrary.Create(_settings, "Ma signature").Id);
        else RefreshLibrary(SignatureLibrary.GetDefault(_settings)?.Id);
    }

    private string? SelectedId => (LibraryList.SelectedItem as LibraryEntry)?.Template.Id;

    private void RefreshLibrary(string? selectId)
    {
        var entries = _settings.Signatures
            .Select(s => new LibraryEntry(s, s.Id == _settings.DefaultSignatureId ? $"{s.Name} (par défaut)" : s.Name))
            .ToList();
        LibraryList.ItemsSource = entries;
        // When selectId is null or not found, the first entry is selected; an empty list leaves
        // nothing selected.
        LibraryList.SelectedItem = entries.FirstOrDefault(e => e.Template.Id == selectId) ?? entries.FirstOrDefault();
    }

    private void SaveLibrary(string? selectId)
    {
        _settingsService.Save(_settings);
        RefreshLibrary(selectId);
    }

    private void LibraryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LibraryList.SelectedItem is not LibraryEntry entry) return;
        // The designer edits a clone. The original Id is set on it so that Upsert in Save targets
        // the same library entry.
        var copy = entry.Template.DeepClone();
        copy.Id = entry.Template.Id;
        _vm = new SignatureDesignerV3ViewModel(copy);
        Designer.DataContext = _vm;
        LoadRuns(copy.ParagraphBlock.Runs);
    }

    private void New_Click(object sender, RoutedEventArgs e) => SaveLibrary(SignatureLibrary.Create(_settings).Id);

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        // The copy is selected only when Duplicate returns one.
        if (SelectedId is { } id && SignatureLibrary.Duplicate(_settings, id) is { } copy) SaveLibrary(copy.Id);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedId is not { } id) return;
        if (!FluentDialog.Confirm("Supprimer cette signature ?", "Confirmer la suppression", "Supprimer", "Annuler", true)) return;
        // After a deletion, the selection moves to the default signature. A false result is shown
        // as the library having to keep at least one signature.
        if (SignatureLibrary.Delete(_settings, id)) SaveLibrary(_settings.DefaultSignatureId);
        else FluentDialog.Info("La bibliothèque doit garder au moins une signature.", "Suppression impossible");
    }

    private void SetDefault_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedId is not { } id) return;
        SignatureLibrary.SetDefault(_settings, id);
        SaveLibrary(id);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null) return;
        var edited = _vm.GetTemplate();
        // The edited copy replaces or adds the stored template. SaveLibrary then reselects it,
        // which clones it again for further edits.
        SignatureLibrary.Upsert(_settings, edited);
        SaveLibrary(edited.Id);
    }

    // ── Paragraph as rich text ─────────────────────────────────────────────

    private void LoadRuns(List<RichTextRun> runs)
    {
        _loadingRuns = true;
        var document = new FlowDocument();
        var paragraph = new Paragraph();
        foreach (var run in runs)
        {
            // Each '\n' closes the current paragraph. For example, a run "A\nB" puts "A" in the
            // open paragraph and starts a new one holding "B". Empty parts add no Run but still
            // break, so "\n\n" yields empty paragraphs.
            var parts = run.Text.Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    document.Blocks.Add(paragraph);
                    paragraph = new Paragraph();
                }
                if (parts[i].Length == 0) continue;
                var inline = new Run(parts[i])
                {
                    FontWeight = run.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontStyle = run.Italic ? FontStyles.Italic : FontStyles.Normal,
                    TextDecorations = run.Underline ? TextDecorations.Underline : null,
                };
                // A size of zero or less lets the run inherit the editor's size; ReadInlines maps
                // that size back to 0.
                if (run.FontSize > 0) inline.FontSize = run.FontSize;
                paragraph.Inlines.Add(inline);
            }
        }
        // The last paragraph is always added, so an empty run list still gives one empty
        // paragraph.
        document.Blocks.Add(paragraph);
        ParagraphEditor.Document = document;
        // Any TextChanged raised while the document was replaced has been ignored through the
        // flag.
        _loadingRuns = false;
    }

    private List<RichTextRun> ReadRuns()
    {
        var runs = new List<RichTextRun>();
        var paragraphs = ParagraphEditor.Document.Blocks.OfType<Paragraph>().ToList();
        for (int i = 0; i < paragraphs.Count; i++)
        {
            // Paragraph boundaries become "\n" runs, the inverse of LoadRuns: paragraphs "A" and
            // "B" give runs A, "\n", B.
            if (i > 0) runs.Add(new RichTextRun { Text = "\n" });
            ReadInlines(paragraphs[i].Inlines, runs);
        }
        return runs;
    }

    private void ReadInlines(InlineCollection inlines, List<RichTextRun> runs)
    {
        foreach (var inline in inlines)
        {
            switch (inline)
            {
                // Empty runs are skipped.
                case Run run when run.Text.Length > 0:
                    runs.Add(new RichTextRun
                    {
                        Text = run.Text,
                        Bold = run.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight(),
                        Italic = run.FontStyle == FontStyles.Italic,
                        Underline = IsUnderlined(run),
                        // A size equal to the editor's own means "the paragraph's default size".
                        FontSize = Math.Abs(run.FontSize - ParagraphEditor.FontSize) < 0.01 ? 0 : run.FontSize,
                    });
                    break;
                // Spans are flattened recursively. Their weight, style and size reach the inner
                // run through inherited properties, and their underline through IsUnderlined.
                case Span span:
                    ReadInlines(span.Inlines, runs);
                    break;
                // A line break also becomes "\n", so on reload it turns into a paragraph break.
                case LineBreak:
                    runs.Add(new RichTextRun { Text = "\n" });
                    break;
            }
        }
    }

    private static bool IsUnderlined(Inline inline)
    {
        // Walks from the run up through the enclosing inlines until the parent is not an Inline,
        // such as the Paragraph. An underline set on an enclosing Span is not seen in the run's
        // own TextDecorations.
        for (DependencyObject? element = inline; element is Inline current; element = current.Parent)
        {
            if (current.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true) return true;
        }
        return false;
    }

    private void ParagraphEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Every edit sends a whole new run list to the view model.
        if (!_loadingRuns) _vm?.UpdateRuns(ReadRuns());
    }

    private void FontSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (FontSizeBox.SelectedItem is double size)
            ParagraphEditor.Selection.ApplyPropertyValue(TextElement.FontSizeProperty, size);
        // Gives the focus back to the editor after the combo box took it.
        ParagraphEditor.Focus();
    }

    /// <summary>Puts {nom}, {date} or {heure} where the caret is, in place of any selection.</summary>
    private void InsertPlaceholder_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the placeholder text, and assigning Selection.Text replaces
        // whatever is selected.
        ParagraphEditor.Selection.Text = (string)((FrameworkElement)sender).Tag;
        // Moves the caret past the inserted text, so typing continues after it.
        ParagraphEditor.CaretPosition = ParagraphEditor.Selection.End;
        ParagraphEditor.Focus();
    }

    /// <summary>Arrow keys nudge the block chosen in the Keyboard box, outside text fields.</summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Ignored while any text box, the paragraph editor included, has focus, so the arrows
        // still move the caret; also ignored when no block is chosen.
        if (_vm == null || Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase || _vm.SelectedBlockType == null) return;
        (double dx, double dy) = e.Key switch
        {
            Key.Left => (-1d, 0d),
            Key.Right => (1d, 0d),
            Key.Up => (0d, -1d),
            Key.Down => (0d, 1d),
            _ => (0d, 0d),
        };
        // Other keys pass through unhandled.
        if (dx == 0 && dy == 0) return;
        // "Image" moves the image; any other chosen value moves the paragraph, by one unit per key
        // press.
        if (_vm.SelectedBlockType == "Image") _vm.NudgeImage(dx, dy);
        else _vm.NudgeParagraph(dx, dy);
        e.Handled = true;
    }
}
