using System.Windows;
using RenviNex.ViewModels.Licensing;
using Wpf.Ui.Controls;

namespace RenviNex.Views.Licensing;

/// <summary>
/// Fenêtre de contrôle de licence : décide si l'utilisateur peut entrer dans l'application
/// (<see cref="CanEnterApp"/>).
/// </summary>
public partial class LicenseGateWindow : FluentWindow
{
    /// <summary>false = l'utilisateur a quitté, l'application ne doit pas démarrer.</summary>
    public bool CanEnterApp { get; private set; }

    public LicenseGateWindow(LicenseGateViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        // Invoke moves the close onto the UI thread, since the event may be raised from a
        // background continuation. CanEnterApp is set before Close so the caller reads it after
        // ShowDialog returns.
        vm.RequestClose += (_, canEnter) => { CanEnterApp = canEnter; Dispatcher.Invoke(Close); };
    }
}
