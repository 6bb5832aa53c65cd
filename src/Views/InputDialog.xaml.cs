using System.Windows;

namespace RenviNex.Views;

/// <summary>Asks for one line of text.</summary>
public partial class InputDialog : Window
{
    private InputDialog(string title, string prompt, string? defaultValue)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        ValueBox.Text = defaultValue ?? "";
        Loaded += (_, _) => { ValueBox.Focus(); ValueBox.SelectAll(); };
    }

    /// <summary>The text entered, or null when the dialog is cancelled.</summary>
    public static string? Show(Window? owner, string title, string prompt, string? defaultValue = null)
    {
        var dialog = new InputDialog(title, prompt, defaultValue) { Owner = owner };
        return dialog.ShowDialog() == true ? dialog.ValueBox.Text : null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
