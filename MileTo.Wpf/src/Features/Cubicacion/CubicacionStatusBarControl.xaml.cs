/*
 * Code-behind for the status bar control; it only loads the control's XAML-defined content.
 */
using System.Windows;

namespace MileTo.Wpf.Features.Cubicacion;

public partial class CubicacionStatusBarControl
{
    public CubicacionStatusBarControl()
    {
        InitializeComponent();
    }
}
