using MileTo.Wpf.Infrastructure;

namespace MileTo.Wpf.Features.Epp;

/// <summary>Un servicio del catálogo: concepto + precio unitario en CLP (sólo para agregar filas).</summary>
public sealed class EppCatalogEntryVm
{
    public string Concepto { get; init; } = "";
    public string Codigo { get; init; } = "";
    public decimal Precio { get; init; }
    /// <summary>
    /// N0 shows whole pesos with the current culture's thousands separator, for example 12500
    /// becomes "$ 12,500" or "$ 12.500".
    /// </summary>
    public string PrecioLabel => $"$ {Precio:N0}";
}
