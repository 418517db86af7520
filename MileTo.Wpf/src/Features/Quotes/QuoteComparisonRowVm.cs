/*
 * Holds one read-only comparison row that pairs the selected supplier's price for an item with the
 * best supplier's price for it. The absolute and percentage differences are recomputed from those
 * two prices on every read.
 */
namespace MileTo.Wpf.Features.Quotes;

public sealed class QuoteComparisonRowVm
{
    public QuoteComparisonRowVm(
        string codigo,
        string descripcion,
        string proveedorSeleccionado,
        decimal precioSeleccionado,
        string proveedorMejor,
        decimal precioMejor,
        string categoria,
        decimal precioSeleccionadoClp = 0m,
        decimal precioMejorClp = 0m)
    {
        Codigo = codigo;
        Descripcion = descripcion;
        ProveedorSeleccionado = proveedorSeleccionado;
        PrecioSeleccionado = precioSeleccionado;
        ProveedorMejor = proveedorMejor;
        PrecioMejor = precioMejor;
        Categoria = categoria;
        // The CLP prices default to 0 when the caller omits them, and neither difference uses
        // them.
        PrecioSeleccionadoClp = precioSeleccionadoClp;
        PrecioMejorClp = precioMejorClp;
    }

    public string Codigo { get; }
    public string Descripcion { get; }
    public string ProveedorSeleccionado { get; }
    public decimal PrecioSeleccionado { get; }
    public string ProveedorMejor { get; }
    public decimal PrecioMejor { get; }
    public decimal DeltaUf => PrecioSeleccionado - PrecioMejor;
    /// <summary>
    /// Gives the selected price as a percentage above the best price. For example, selected 12 and
    /// best 10 gives (12-10)/10*100 = 20. A best price of zero or less gives 0 instead of dividing
    /// by it.
    /// </summary>
    public decimal DeltaPct => PrecioMejor > 0m ? (PrecioSeleccionado - PrecioMejor) / PrecioMejor * 100m : 0m;
    public string Categoria { get; }
    public decimal PrecioSeleccionadoClp { get; }
    public decimal PrecioMejorClp { get; }
}
