namespace MileTo.Wpf.Features.Prices;

/// <summary>
/// One row of the preview of bank prices to apply to the open project: the project's current
/// price next to the bank's. <see cref="Source"/> is handed back to the apply.
/// </summary>
public sealed class PriceBankUpdateVm
{
    public PriceBankUpdateVm(PriceBankPriceUpdate source)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
    }

    public PriceBankPriceUpdate Source { get; }

    public string Codigo => Source.Codigo;
    public string Descripcion => Source.Descripcion;
    public decimal MatClpAnterior => Source.MatClpAnterior;
    public decimal MatClpNuevo => Source.MatClpNuevo;
    public decimal MoClpAnterior => Source.MoClpAnterior;
    public decimal MoClpNuevo => Source.MoClpNuevo;
    public string ProveedorNuevo => Source.ProveedorNuevo;
    public DateTime FechaPrecioNuevo => Source.FechaPrecioNuevo;
}
