namespace MileTo;

/// <summary>
/// One row of the preview that the UI shows before confirming a batch replace.
/// All numbers are pre-computed so the UI never has to recompute totals.
/// </summary>
public sealed record MaterialOccurrencePreview(
    string ItemId,
    string PartidaItem,
    string PartidaDescripcion,
    string Modulo,
    string SourceCodigo,
    string SourceDescripcion,
    string SourceUnidad,
    decimal Cantidad,
    decimal PrecioUnitarioActualClp,
    decimal SubtotalActualClp,
    string TargetCodigo,
    string TargetDescripcion,
    string TargetUnidad,
    decimal NuevoPrecioUnitarioClp,
    decimal NuevoSubtotalClp,
    decimal DeltaClp);

/// <summary>
/// Totals for a confirmed batch replace, in Chilean pesos. The three counts track budget items,
/// quantity-takeoff rows and unit-price-analysis rows separately, and Ocurrencias keeps the per-row
/// preview lines behind these totals.
/// </summary>
public sealed record MaterialBatchReplaceResult(
    int PartidasActualizadas,
    int FilasCubicacionModificadas,
    int FilasApuModificadas,
    decimal CostoTotalAnteriorClp,
    decimal CostoTotalNuevoClp,
    decimal DeltaTotalClp,
    IReadOnlyList<MaterialOccurrencePreview> Ocurrencias);
