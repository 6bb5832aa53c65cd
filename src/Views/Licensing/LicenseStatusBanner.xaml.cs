/*
 * Declares a WPF user control whose only code loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace RenviNex.Views.Licensing;

public partial class LicenseStatusBanner : UserControl
{
    public LicenseStatusBanner()
    {
        InitializeComponent();
    }
}
