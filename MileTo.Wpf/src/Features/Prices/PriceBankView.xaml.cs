using System.Windows.Controls;

namespace MileTo.Wpf.Features.Prices;

/// <summary>
/// Banco de precios global: búsqueda, edición, importación y aplicación de precios al proyecto
/// abierto. Recibe su <see cref="PriceBankViewModel"/> por constructor.
/// </summary>
public partial class PriceBankView : UserControl
{
    public PriceBankView(PriceBankViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    /// <summary>Llegada desde otra pantalla con un código: el banco queda filtrado por él.</summary>
    public void ApplyNavContext(PriceBankNavigationContext context)
    {
        if (DataContext is PriceBankViewModel vm)
            vm.SearchText = context.SearchTerm ?? "";
    }
}
