namespace MileTo;

/// <summary>Detalle editable dentro de una categoría del Gasto Operacional (FASE OBRAS).</summary>
public sealed class GastoOperacionalItemRow
{
    /// <summary>
    /// Each new row gets its own 32-character hex id without dashes ("N" format).
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Concepto { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal PrecioUnitarioClp { get; set; }
}
