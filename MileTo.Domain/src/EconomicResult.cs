using System;
using System.Collections.Generic;

namespace MileTo;

/// <summary>
/// Comprehensive result from the economic engine.
/// Contains all cost buildup components, indicators, and calculation metadata.
/// </summary>
public sealed record EconomicResult
{
    // === Cost Buildup ===

    /// <summary>Direct unit cost (input, echoed).</summary>
    public decimal UnitDirectCost { get; init; }

    /// <summary>Total indirect costs (manual office + fabrica + general).</summary>
    public decimal TotalIndirectCosts { get; init; }

    /// <summary>Overhead (gastos generales / manual de oficina + fabrica).</summary>
    public decimal Overhead { get; init; }

    /// <summary>Administration.</summary>
    public decimal Administration { get; init; }

    /// <summary>Supervision.</summary>
    public decimal Supervision { get; init; }

    /// <summary>Contingency (imprevistos).</summary>
    public decimal Contingency { get; init; }

    /// <summary>Risk (imprevistos de riesgo, tail risk).</summary>
    public decimal Risk { get; init; }

    /// <summary>Profit (utilidad del contratista).</summary>
    public decimal Profit { get; init; }

    /// <summary>Total surcharges on subtotal.</summary>
    public decimal TotalSurcharges { get; init; }

    /// <summary>Total discounts on subtotal.</summary>
    public decimal TotalDiscounts { get; init; }

    /// <summary>Total taxes (VAT).</summary>
    public decimal TotalTaxes { get; init; }

    /// <summary>
    /// Total informative withholdings. This amount is NEVER included in FinalUnitPrice.
    /// It is reported strictly for reference restricted to the Cobrador module.
    /// </summary>
    public decimal TotalInformativeWithholdings { get; init; }

    // === Final Results ===

    /// <summary>Final unit price (sell price per unit, gross of withholdings).</summary>
    public decimal FinalUnitPrice { get; init; }

    /// <summary>Partida quantity.</summary>
    public decimal PartidaQuantity { get; init; }

    /// <summary>Total partida cost (FinalUnitPrice × PartidaQuantity).</summary>
    public decimal TotalPartidaCost { get; init; }

    /// <summary>Currency code.</summary>
    public string Currency { get; init; } = "CLP";

    // === Metadata ===

    /// <summary>Calculation timestamp.</summary>
    public DateTime CalculationDate { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// List of concept implementations that were applied during calculation.
    /// </summary>
    public IReadOnlyList<ConceptResult> ConceptsApplied { get; init; } = Array.Empty<ConceptResult>();

    /// <summary>
    /// List of concepts that were omitted (e.g., due missing config or no active rates).
    /// </summary>
    public IReadOnlyList<string> ConceptsOmitted { get; init; } = Array.Empty<string>();

    /// <summary>Errors encountered during calculation.</summary>
    public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();

    /// <summary>Warnings (non-blocking, advisory).</summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();

    /// <summary>Rounding details for decimal precision traceability.</summary>
    public IReadOnlyList<RoundingDetail> RoundingDetails { get; init; } = Array.Empty<RoundingDetail>();

    /// <summary>Full calculation trace (breadcrumb).</summary>
    public EconomicCalculationTrace Trace { get; init; } = new();

    // === Reproducibility ===

    /// <summary>Engine version that produced this result.</summary>
    public string EngineVersion { get; init; } = "";

    /// <summary>
    /// Deterministic hash of input+config for verifying reproducibility.
    /// Two identical inputs and configs must produce identical hashes.
    /// </summary>
    public string DeterministicHash { get; init; } = "";
}
