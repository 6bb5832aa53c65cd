/*
 * Hosts the update view model and closes when that view model raises RequestClose.
 */
using System.Windows;
using RenviNex.ViewModels.Update;
using Wpf.Ui.Controls;

namespace RenviNex.Views.Update;

public partial class UpdateWindow : FluentWindow
{
    public UpdateWindow(UpdateViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.RequestClose += (_, _) => Close();
    }
}
