/*
 * Code-behind that only loads the XAML of the export stepper control.
 */
using System.Windows;
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Export;

public partial class ExportStepperControl : UserControl
{
    public ExportStepperControl()
    {
        InitializeComponent();
    }
}
