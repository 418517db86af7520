/*
 * Immutable material control totals: decimal quantities, counts of TotalMateriales and three
 * statuses, and PorcentajeGlobal as a double.
 */
namespace MileTo
{
    public sealed record MaterialControlSummary(
        decimal TotalCubicado,
        decimal TotalSolicitado,
        decimal TotalPendiente,
        decimal TotalExceso,
        int TotalMateriales,
        int CantidadSobrepedidos,
        int CantidadPendientes,
        int CantidadCompletos,
        double PorcentajeGlobal);
}
