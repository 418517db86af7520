namespace MileTo;

/// <summary>
/// Una fila de oferta cliente-ready. Las filas de titulo de categoria tienen
/// <see cref="EsTitulo"/> = true.
/// </summary>
public sealed class OfferClienteRow
{
    public string Id { get; set; } = "";
    public string Item { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    public decimal Cantidad { get; set; }
    public decimal TotalUf { get; set; }

    /// <summary>Precio unitario (UF/unidad). Calculado desde TotalUf/Cantidad.</summary>
    public decimal PrecioUnitarioUf => Cantidad > 0m ? Money.Round(TotalUf / Cantidad) : 0m;

    public bool EsTitulo { get; set; }
    public string Observaciones { get; set; } = "";
}
