/*
 * Fills a GroupEditViewModel either from an existing LayoutGroup or from a suggested name, binds
 * the window to it, and turns it into a GroupEditResult on OK. Each combo box lists every value of
 * its enum.
 */
using System.Windows;
using RenviNex.Models;
using RenviNex.ViewModels;

namespace RenviNex.Views;

/// <summary>Creates or edits a layout group through GroupEditViewModel.</summary>
public partial class GroupEditWindow : Window
{
    private readonly GroupEditViewModel _vm = new();

    /// <summary>A new group, named after the current file when there is one.</summary>
    public GroupEditWindow(string? suggestedName) : this(null, suggestedName) { }

    public GroupEditWindow(LayoutGroup group) : this(group, group.Name) { }

    private GroupEditWindow(LayoutGroup? group, string? name)
    {
        InitializeComponent();
        AnchorBox.ItemsSource = Enum.GetValues<AnchorCorner>();
        PageModeBox.ItemsSource = Enum.GetValues<PageSelectionMode>();
        PageReferenceBox.ItemsSource = Enum.GetValues<PageReference>();

        _vm.GroupName = name ?? "";
        if (group is null)
        {
            // For a new group, the suggested name also becomes the preview file name; an existing
            // group keeps its own settings instead.
            if (!string.IsNullOrEmpty(name)) _vm.PreviewFileName = name;
        }
        else
        {
            _vm.SelectedAnchor = group.DefaultAnchor;
            _vm.HasIndexRule = group.IndexRule != null;
            // Without an index rule, both index fields default to 1 while HasIndexRule is false.
            _vm.IndexFromEnd = group.IndexRule?.IndexFromEnd ?? 1;
            _vm.IndexLength = group.IndexRule?.IndexLength ?? 1;
            _vm.SelectedPageMode = group.MultiPageRule.Mode;
            _vm.SelectedPageReference = group.MultiPageRule.Reference;
            _vm.SinglePageNumber = group.MultiPageRule.SinglePage;
            _vm.RangeStart = group.MultiPageRule.RangeStart;
            _vm.RangeEnd = group.MultiPageRule.RangeEnd;
        }
        // Signature choices come from the app's current settings. The group's SignatureId, null
        // for a new group, is passed for the preselection.
        _vm.LoadSignatureChoices(((App)Application.Current).SettingsService.Current, group?.SignatureId);
        DataContext = _vm;
    }

    /// <summary>Null until the dialog is confirmed.</summary>
    public GroupEditResult? Result { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A blank name keeps the dialog open and leaves Result null.
        if (string.IsNullOrWhiteSpace(_vm.GroupName)) return;
        Result = _vm.ToResult();
        DialogResult = true;
    }
}
