using System.Windows;
using RenviNex.ViewModels.Licensing;
using Wpf.Ui.Controls;

namespace RenviNex.Views.Licensing;

/// <summary>
/// Compte à rebours hors-ligne, fermé à la demande du ViewModel.
/// </summary>
public partial class OfflineCountdownDialog : FluentWindow
{
    /// <summary>true = reconnecté à temps.</summary>
    public bool Reconnected { get; private set; }

    public OfflineCountdownDialog(OfflineCountdownDialogViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Reconnected is set before Close, so the caller reads the outcome after the dialog
        // returns.
        vm.RequestClose += (_, reconnected) => { Reconnected = reconnected; Dispatcher.Invoke(Close); };
        // Disposing on Closed stops the view model's resources even when the user closes the
        // window.
        Closed += (_, _) => vm.Dispose();
    }
}
