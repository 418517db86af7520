/*
 * Holds one line of a change order: the item, its change type, base, additional and new
 * quantities, contract unit prices in CLP and UF, subtotals and cost figures. Every figure is a
 * stored property and none is derived from another here, so callers must keep them consistent.
 */
namespace MileTo;

public sealed class ChangeOrderLineRow
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ItemId { get; set; } = "";
    public string Item { get; set; } = "";
    public string DescripcionPartida { get; set; } = "";
    public bool EsTitulo { get; set; }
    public string TipoCambio { get; set; } = "Modificación";
    public string Unidad { get; set; } = "UN";
    public decimal CantidadBase { get; set; }
    public decimal CantidadAdicional { get; set; }
    public decimal CantidadNueva { get; set; }
    public decimal PrecioUnitarioContratoClp { get; set; }
    public decimal PrecioUnitarioContratoUf { get; set; }
    public decimal SubtotalClp { get; set; }
    public decimal SubtotalUf { get; set; }
    public decimal CostoBaseUf { get; set; }
    public decimal CostoNuevoUf { get; set; }
    public decimal DeltaCostoUf { get; set; }
    public bool EsContractual { get; set; } = true;
    public string Nota { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so a new line needs no null check before adding materials.
    /// </summary>
    public List<CubicacionRow> Materiales { get; set; } = [];
}
