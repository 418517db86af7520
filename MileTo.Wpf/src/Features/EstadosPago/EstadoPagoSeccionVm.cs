namespace MileTo.Wpf.Features.EstadosPago;

/// <summary>Capítulo/título con sus partidas en la hoja de cobro.</summary>
public sealed class EstadoPagoSeccionVm
{
    public string Capitulo { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list, so a section built without partidas is never null.
    /// </summary>
    public IReadOnlyList<EstadoPagoPartidaVm> Partidas { get; init; } = Array.Empty<EstadoPagoPartidaVm>();
}
