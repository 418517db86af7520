using System.Windows.Controls;

namespace MileTo.Wpf.Features.Purchases;

/// <summary>
/// Lista de compra consolidada desde la cubicación; el DataContext es el
/// <see cref="PurchaseListViewModel"/> que entrega la fábrica de páginas.
/// </summary>
public partial class PurchaseListView : UserControl
{
    public PurchaseListView()
    {
        InitializeComponent();
    }
}
