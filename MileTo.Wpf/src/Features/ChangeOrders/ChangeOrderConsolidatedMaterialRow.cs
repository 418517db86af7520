/*
 * Plain data holder for one consolidated material row of a change order: type, code, description,
 * unit, total quantity, CLP and UF subtotals, and display text.
 */
#nullable enable
namespace MileTo.Wpf.Features.ChangeOrders;

public sealed class ChangeOrderConsolidatedMaterialRow
{
    public string Tipo { get; set; } = "MAT";
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "UN";
    public decimal CantidadTotal { get; set; }
    public decimal SubtotalClp { get; set; }
    public decimal SubtotalUf { get; set; }
    public string SubtotalDisplay { get; set; } = "";
}
