using Wpf.Ui.Controls;

namespace RenviNex;

public partial class MainWindow : FluentWindow
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
