using System.Windows;
using System.Windows.Controls;
using RenviNex.ViewModels.Licensing;
using Wpf.Ui.Controls;

namespace RenviNex.Views.Licensing;

/// <summary>
/// Fenêtre « Mon compte » — connexion à l'espace licence distant.
/// </summary>
public partial class AccountWindow : FluentWindow
{
    private readonly AccountViewModel _vm;

    public AccountWindow(AccountViewModel vm)
    {
        InitializeComponent();
        _vm = vm;
        DataContext = vm;
    }

    /// <summary>
    /// PasswordBox n'est pas bindable nativement (la propriété Password n'est pas une
    /// DependencyProperty) : on la recopie dans le ViewModel à chaque frappe.
    /// </summary>
    private void PasswordBox_OnChanged(object sender, RoutedEventArgs e)
    {
        // The password is copied on every keystroke, so the view model always holds the current
        // text.
        _vm.Password = ((System.Windows.Controls.PasswordBox)sender).Password;
    }
}
