namespace MileTo;

/// <summary>
/// Dónde se usa un código de material: una fila por partida y área, con su cantidad y su parte
/// (en %) del total del código.
/// </summary>
public sealed record MaterialUsageBreakdown(
    string ItemId,
    string ItemNumber,
    string ItemDescripcion,
    string Area,
    decimal Cantidad,
    decimal Porcentaje,
    string Codigo,
    string Descripcion);
