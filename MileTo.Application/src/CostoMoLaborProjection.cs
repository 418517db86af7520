using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// One per-cargo labor cost line — dotación × monthly salary × per-cargo percentage = monthly
/// cost; × project-month count = project cost. Directa lines are restricted to the
/// <see cref="LaborLineClassifier"/> white-list; Indirecta to the reference's indirecta labels.
/// </summary>
public sealed record CostoMoLaborLine(
    // The cargo label grid column `Cargo`, verbatim — there is no cargo code list.
    string Cargo,
    // Grid column (reference C): headcount for the cargo
    int Dotacion,
    // Grid column (reference D): monthly salary, CLP, not indexed across months
    decimal SueldoMensualClp,
    // Grid column (reference E): resolved per-cargo share; 0 = no applicable percentage
    decimal Pct,
    // Grid column (reference A): from the LaborLineClassifier white-list (Directa); from the reference indirecta list (Indirecta)
    bool IsDirecta,
    decimal FraccionObra = 1m,
    // Derived (computed): reference §3/§4 — the calculation message's monthly cost, salary × dotación × pct (reference H = D × C × E)
    decimal TotalMensualClp = 0m,
    // Grid column (reference K): project months staffed
    int Meses = 1,
    // Derived (computed): reference §3/§4 — the calculation message's project cost, monthly cost × K; NOT the xlsm's bare salary
    decimal TotalObraClp = 0m);

/// <summary>
/// Per-funnel and overall project-labor totals — monthly, pre-"cantidad de obras", matching the
/// xlsm <c>VentasMOCargo4</c> (projection) cards verbatim.
/// </summary>
public sealed record CostoMoLaborTotals(
    // Grid columns H summed over Directa lines: monthly cost, salary × dotación × pct
    decimal DirectaClp,
    // Grid columns H summed over Indirecta lines: monthly cost, salary × dotación × pct
    decimal IndirectaClp,
    // Grid columns H summed over all lines: DirectaClp + IndirectaClp
    decimal TotalClp,
    // Grid column E summed over Directa lines (Pct is a share, not a multiplier)
    decimal DirectaPct,
    // Grid column E summed over Indirecta lines (Pct is a share, not a multiplier)
    decimal IndirectaPct,
    // Grid column C summed over Directa lines, integer per the write-time C rule
    int DirectaDotacion,
    // Grid column C summed over all lines
    int TotalDotacion,
    // Project cost — monthly cost × Meses per line, summed over Directa lines (reference §4)
    decimal DirectaObraClp = 0m,
    // Project cost — monthly cost × Meses per line, summed over Indirecta lines (reference §4)
    decimal IndirectaObraClp = 0m,
    // Project cost — monthly cost × Meses per line, summed over all lines (reference §4)
    decimal TotalObraClp = 0m);

/// <summary>
/// The projection view: every labor line partitioned by funnel, with its totals.
/// </summary>
public sealed record CostoMoLaborProjection(
    // Labor lines with IsDirecta true (white-list); drives the funnel revenue projection
    IReadOnlyList<CostoMoLaborLine> Directa,
    // Labor lines with IsDirecta false — the xlsm projection has no indirecta section; carried
    // for callers
    IReadOnlyList<CostoMoLaborLine> Indirecta,
    // Sums per CostoMoLaborTotals role
    CostoMoLaborTotals Totals
);
