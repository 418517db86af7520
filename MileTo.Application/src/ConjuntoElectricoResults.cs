namespace MileTo;

/// <summary>
/// Filas de cubicación generadas al expandir un conjunto eléctrico sobre una partida, con los
/// avisos de recursos que no se pudieron resolver.
/// </summary>
public sealed class ConjuntoExpansionResult
{
    public List<CubicacionRow> Rows { get; set; } = new();
    public List<string> Warnings { get; } = new();
}

/// <summary>
/// Totales de una aplicación en lote de un conjunto eléctrico sobre varias partidas.
/// </summary>
public sealed class ConjuntoBulkApplyResult
{
    public int PartidasProcesadas { get; set; }
    public int FilasCubicacion { get; set; }
    /// <summary>APU insertados o actualizados.</summary>
    public int ApusActualizados { get; set; }
    public List<string> Warnings { get; } = new();
}
