/*
 * Wraps a BudgetVersionResourceDiffRow for display. Quantities pass through, while the delta, UF
 * amounts and diff kind become text, with currency formatting left to the injected
 * VersionsCurrencyFormat.
 */
namespace MileTo.Wpf.Features.Versions;

/// <summary>
/// Fila de presentación de un cambio de material/mano de obra de la partida seleccionada,
/// con montos en la moneda activa.
/// </summary>
public sealed class VersionsResourceDiffVm
{
    private readonly VersionsCurrencyFormat currency;

    public VersionsResourceDiffVm(BudgetVersionResourceDiffRow source, VersionsCurrencyFormat currency)
    {
        Source = source;
        this.currency = currency;
    }

    public BudgetVersionResourceDiffRow Source { get; }

    public string Codigo => Source.Codigo;
    public string Descripcion => Source.Descripcion;
    public string Unidad => Source.Unidad;
    public decimal CantidadBase => Source.CantidadBase;
    public decimal CantidadActual => Source.CantidadActual;

    /// <summary>
    /// Zero shows a dash, and positives get an explicit plus because N2 only signs negatives: 1.5
    /// gives +1.50 and −2 gives -2.00.
    /// </summary>
    public string DeltaCantidadText =>
        Source.DeltaCantidad == 0 ? "—"
        : Source.DeltaCantidad > 0 ? $"+{Source.DeltaCantidad:N2}"
        : $"{Source.DeltaCantidad:N2}";

    public string UnitarioText => currency.FromUf(Source.UfUnitario);
    public string DeltaTotalText => currency.FromUfSigned(Source.DeltaTotalUf);

    /// <summary>
    /// Any kind not listed shows as unchanged.
    /// </summary>
    public string EstadoText => Source.DiffKind switch
    {
        RevisionDiffKind.Adicional => "Agregado",
        RevisionDiffKind.Deductivo => "Eliminado",
        RevisionDiffKind.Modificado => "Modificado",
        _ => "Sin cambio"
    };
}
