/*
 * Code-behind for the drawer view; its constructor only loads the XAML markup.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.CubicacionSc;

public partial class CubicacionScCambioLineaDrawerControl : UserControl
{
    public CubicacionScCambioLineaDrawerControl()
    {
        InitializeComponent();
    }
}
