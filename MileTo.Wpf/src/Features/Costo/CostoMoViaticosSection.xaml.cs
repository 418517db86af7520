/*
 * Code-behind that only loads the XAML-defined labor viáticos section.
 */
using System.Windows.Controls;

namespace MileTo.Wpf.Features.Costo;

public partial class CostoMoViaticosSection : UserControl
{
    public CostoMoViaticosSection()
    {
        InitializeComponent();
    }
}
