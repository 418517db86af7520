/*
 * Code-behind for a status bar control that only loads its markup.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Shell;

public partial class ShellStatusBarControl : UserControl
{
    public ShellStatusBarControl()
    {
        InitializeComponent();
    }
}
