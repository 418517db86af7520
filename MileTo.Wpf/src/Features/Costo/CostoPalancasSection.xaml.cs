/*
 * Code-behind that only loads the XAML-defined palancas section.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Costo;

public partial class CostoPalancasSection : UserControl
{
    public CostoPalancasSection()
    {
        InitializeComponent();
    }
}
