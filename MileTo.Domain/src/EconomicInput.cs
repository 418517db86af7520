using System;

namespace MileTo;

/// <summary>
/// Unified input model for the economic calculation engine.
/// All monetary values should be provided in a consistent currency.
/// </summary>
public sealed record EconomicInput
{
    /// <summary>Direct unit cost (sum of all direct cost components per unit).</summary>
    public decimal UnitDirectCost { get; init; }

    /// <summary>Material component of direct cost (for informational purposes).</summary>
    public decimal Materials { get; init; }

    /// <summary>Labor component of direct cost (for informational purposes).</summary>
    public decimal Labor { get; init; }

    /// <summary>Equipment component of direct cost (for informational purposes).</summary>
    public decimal Equipment { get; init; }

    /// <summary>Tools component of direct cost (for informational purposes).</summary>
    public decimal Tools { get; init; }

    /// <summary>Subcontract component of direct cost (for informational purposes).</summary>
    public decimal Subcontract { get; init; }

    /// <summary>Transport component of direct cost (for informational purposes).</summary>
    public decimal Transport { get; init; }

    /// <summary>Auxiliaries component of direct cost (for informational purposes).</summary>
    public decimal Auxiliaries { get; init; }

    /// <summary>Quantity of the partida for total cost calculation.</summary>
    public decimal PartidaQuantity { get; init; } = 1m;

    /// <summary>Currency code (default: "CLP").</summary>
    public string Currency { get; init; } = "CLP";

    /// <summary>
    /// Effective date for temporal resolution of indicators.
    /// Defaults to current UTC time if not specified.
    /// Must be provided explicitly for reproducible calculations.
    /// </summary>
    public DateTime EffectiveDate { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Complete economic configuration snapshot.
    /// When provided, overrides all internal defaults.
    /// </summary>
    public EconomicConfig Config { get; init; } = EconomicConfig.CreateDefault();

    /// <summary>Engine version for reproducibility tracking.</summary>
    public string EngineVersion { get; init; } = "1.0.0";
}
