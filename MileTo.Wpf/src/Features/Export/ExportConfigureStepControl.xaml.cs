/*
 * Code-behind for the export configure step; it only loads its XAML.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Export;

public partial class ExportConfigureStepControl : UserControl
{
    public ExportConfigureStepControl()
    {
        InitializeComponent();
    }
}
