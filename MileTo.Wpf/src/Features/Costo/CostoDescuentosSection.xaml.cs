using System.Windows.Controls;

namespace MileTo.Wpf.Features.Costo;

/// <summary>Precio de venta y descuentos comerciales.</summary>
public partial class CostoDescuentosSection : UserControl
{
    public CostoDescuentosSection() => InitializeComponent();
}
