/*
 * Aggregates a version comparison: UF totals, counts of added, removed, changed and unchanged
 * rows, and the rows themselves. CLP figures are not stored but derived on read from the UF
 * amounts and ValorUf, so changing either shifts every CLP value.
 */
using System;
using System.Collections.Generic;

namespace MileTo;

public sealed class BudgetVersionComparisonSummary
{
    public decimal BaselineUf { get; init; }
    public decimal CurrentUf { get; init; }
    public decimal DeltaUf => CurrentUf - BaselineUf;
    /// <summary>
    /// A zero baseline skips division: 0 to 0 reports 0%, 0 to anything else reports 100%;
    /// otherwise 100 to 110 gives 10%.
    /// </summary>
    public decimal DeltaPct => BaselineUf == 0m
        ? (CurrentUf == 0m ? 0m : 100m)
        : (DeltaUf / BaselineUf) * 100m;
    public int AddedCount { get; init; }
    public int RemovedCount { get; init; }
    public int ChangedCount { get; init; }
    public int UnchangedCount { get; init; }
    public bool MuestraUf => !string.Equals(MonedaPresupuesto, "CLP", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Rounds to whole pesos with halves away from zero, e.g. 2.5 UF at rate 3 gives 7.5, shown as
    /// 8.
    /// </summary>
    public decimal BaselineClp => Math.Round(BaselineUf * ValorUf, 0, MidpointRounding.AwayFromZero);
    public decimal CurrentClp => Math.Round(CurrentUf * ValorUf, 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Difference of the two rounded totals, so it can differ from rounding DeltaUf times ValorUf.
    /// </summary>
    public decimal DeltaClp => CurrentClp - BaselineClp;
    public decimal TotalAdicionalesUf { get; init; }
    public decimal TotalDeductivosUf { get; init; }
    public decimal TotalAdicionalesClp => Math.Round(TotalAdicionalesUf * ValorUf, 0, MidpointRounding.AwayFromZero);
    public decimal TotalDeductivosClp => Math.Round(TotalDeductivosUf * ValorUf, 0, MidpointRounding.AwayFromZero);
    public decimal NetVariationUf => DeltaUf;
    public decimal NetVariationClp => DeltaClp;
    public string BaselineLabel { get; init; } = "Versión base";
    public string CurrentLabel { get; init; } = "Estado actual";
    public decimal ValorUf { get; init; } = PriceConversion.DefaultValorUfClp;
    public string MonedaPresupuesto { get; init; } = "CLP";
    public string ProjectTitle { get; init; } = "Proyecto";
    public string ClientName { get; init; } = "";
    public string ContractorName { get; init; } = "";
    public DateTime FechaComparacion { get; init; } = AppClock.Now;
    public IReadOnlyList<BudgetVersionComparisonRow> Rows { get; init; } = Array.Empty<BudgetVersionComparisonRow>();
}
