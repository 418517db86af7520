namespace MileTo;

/// <summary>Mapeo automático tubería flexible e metros por caja.</summary>
public sealed class FlexibleMapSC
{
    public string Diametro { get; set; } = "";

    public string TipoFlexible { get; set; } = "";

    /// <summary>
    /// Flexible conduit metres per box, default 0.5 m, keyed by diameter text.
    /// </summary>
    public decimal MetrosPorCaja { get; set; } = 0.5m;
}
