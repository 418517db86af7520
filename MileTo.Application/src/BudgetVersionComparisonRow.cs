/*
 * Describes one item compared between a baseline and a current budget version, with UF totals
 * fixed at construction and quantity, unit price and CLP pairs set by initializer.
 */
using System;
using System.Collections.Generic;

namespace MileTo;

public sealed record BudgetVersionComparisonRow(
    string ItemId,
    string Item,
    string Descripcion,
    decimal BaselineUf,
    decimal CurrentUf,
    decimal DeltaUf,
    decimal DeltaPct,
    string Estado)
{
    public string Unidad { get; init; } = "GL";
    public decimal CantidadBase { get; init; }
    public decimal CantidadActual { get; init; }
    /// <summary>
    /// Each delta here is recomputed on read as current minus base, e.g. quantity 10 to 12 gives 2;
    /// a drop gives a negative value.
    /// </summary>
    public decimal DeltaCantidad => CantidadActual - CantidadBase;
    public decimal PuUfBase { get; init; }
    public decimal PuUfActual { get; init; }
    public decimal DeltaPuUf => PuUfActual - PuUfBase;
    public decimal BaselineClp { get; init; }
    public decimal CurrentClp { get; init; }
    public decimal DeltaClp => CurrentClp - BaselineClp;
    public RevisionDiffKind DiffKind { get; init; }
    public string DisplayBadge { get; init; } = "SIN CAMBIO";
    public string DetalleCambio { get; init; } = "";
    public IReadOnlyList<BudgetVersionResourceDiffRow> ResourceDiffs { get; init; } = Array.Empty<BudgetVersionResourceDiffRow>();
}
