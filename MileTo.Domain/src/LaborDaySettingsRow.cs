/*
 * Holds labor-day settings; new rows default to 8 hours per day, 5 days per week and productivity
 * factor 1.
 */
namespace MileTo;

public sealed class LaborDaySettingsRow
{
    public decimal ValorJornadaUf { get; set; }
    public decimal HorasPorJornada { get; set; } = 8m;
    public decimal DiasPorSemana { get; set; } = 5m;
    public decimal FactorProductividad { get; set; } = 1m;
    public string CuadrillaDefault { get; set; } = "1 maestro + 1 ayudante";
}
