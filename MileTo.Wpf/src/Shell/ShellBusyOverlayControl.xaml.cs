/*
 * Code-behind that only loads the overlay's XAML layout.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Shell;

public partial class ShellBusyOverlayControl : UserControl
{
    public ShellBusyOverlayControl()
    {
        InitializeComponent();
    }
}
