/*
 * Code-behind for the workflow stepper control; it only loads its XAML.
 */
using System.Windows.Automation;
using System.Windows.Controls;

namespace MileTo.Wpf.Shell;

public partial class ShellWorkflowStepper : UserControl
{
    public ShellWorkflowStepper()
    {
        InitializeComponent();
    }
}
