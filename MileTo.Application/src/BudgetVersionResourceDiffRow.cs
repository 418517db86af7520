/*
 * Records how one resource's quantity and UF amount differ between the baseline and current budget
 * versions.
 */
namespace MileTo;

public sealed record BudgetVersionResourceDiffRow(
    string Codigo,
    string Descripcion,
    string Unidad,
    decimal CantidadBase,
    decimal CantidadActual,
    decimal DeltaCantidad,
    decimal UfUnitario,
    decimal DeltaTotalUf,
    RevisionDiffKind DiffKind);
