/*
 * Immutable records carrying a batch family replacement's preview (mapping rows, counts, old and
 * new totals, delta, percentage) and its result (counts of updated partidas, rows and items, plus
 * totals).
 */
using System.Collections.Generic;

namespace MileTo;

public sealed record FamilyBatchReplacePreview(
    IReadOnlyList<FamilyItemMapping> Mappings,
    int PartidasAfectadasCount,
    int TotalOcurrenciasCount,
    decimal CostoTotalAnteriorClp,
    decimal CostoTotalNuevoClp,
    decimal DeltaTotalClp,
    decimal VariacionPorcentual);

public sealed record FamilyBatchReplaceResult(
    int PartidasActualizadas,
    int FilasCubicacionModificadas,
    int FilasApuModificadas,
    decimal CostoTotalAnteriorClp,
    decimal CostoTotalNuevoClp,
    decimal DeltaTotalClp,
    int ItemsReemplazados);
