/*
 * Hosts OptionsViewModel. The combo boxes list every FolderMode, FileNameMode and AppTheme value,
 * and the window closes itself when the view model raises RequestClose.
 */
using System.Windows;
using RenviNex.Models;
using RenviNex.ViewModels;
using Wpf.Ui.Controls;

namespace RenviNex.Views;

/// <summary>Options screen over OptionsViewModel; closes when the view model asks.</summary>
public partial class OptionsWindow : FluentWindow
{
    private readonly OptionsViewModel _vm;

    public OptionsWindow(OptionsViewModel vm)
    {
        InitializeComponent();
        FolderModeBox.ItemsSource = Enum.GetValues<FolderMode>();
        FileNameModeBox.ItemsSource = Enum.GetValues<FileNameMode>();
        ThemeBox.ItemsSource = Enum.GetValues<AppTheme>();
        _vm = vm;
        DataContext = vm;
        vm.RequestClose += (_, _) => Close();
    }

    /// <summary>
    /// Saving is left to the view model; the window closes only through that model's RequestClose.
    /// </summary>
    private void SaveAndClose_Click(object sender, RoutedEventArgs e) => _vm.SaveAndClose();
}
