/*
 * Holds one row of settable values (decimals, flags and text) with no logic of its own. Callers
 * fill it property by property after construction. Each string property starts non-null.
 */
using System.Text.Json.Serialization;

namespace MileTo;

public sealed class ApuCondicionesLaboralesRow
{
    public decimal FactorAlturaPct { get; set; }
    public bool TrabajoNocturno { get; set; }
    public decimal RecargoNocturnoPct { get; set; }
    public bool EdificioEnOperacion { get; set; }
    public decimal RecargoOperacionPct { get; set; }
    /// <summary>
    /// Defaults to "NORMAL"; nothing here limits which strings may be assigned.
    /// </summary>
    public string NivelDificultad { get; set; } = "NORMAL";
    public decimal FactorRepetitividadPct { get; set; }
    public decimal HorasExtraordinariasPct { get; set; }
    public decimal RecargoHoraExtraPct { get; set; }
    /// <summary>
    /// Defaults to "CDMX", and like the other strings accepts any value.
    /// </summary>
    public string Ubicacion { get; set; } = "CDMX";
    public decimal FactorUbicacionPct { get; set; }
    public string CondicionesEspeciales { get; set; } = string.Empty;
    public decimal FactorCondicionesEspecialesPct { get; set; }
    public decimal HorasPorJornada { get; set; }
    public decimal DiasPorSemana { get; set; }
    public decimal DiasEstimados { get; set; }
    public string CuadrillaReferencia { get; set; } = string.Empty;
    /// <summary>
    /// Nothing in this class links the estimated and real values that follow.
    /// </summary>
    public decimal RendimientoEstimadoHH { get; set; }
    public decimal RendimientoRealHH { get; set; }
}
