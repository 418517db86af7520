using System;

namespace MileTo;

/// <summary>
/// Economic concept for indirect costs and price formation — configurable, not fixed.
/// </summary>
public sealed record EconomicConcept
{
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Code { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public EconomicCategory Category { get; init; } = EconomicCategory.Other;
    public CalculationType CalculationType { get; init; }
    public CalculationBase CalculationBase { get; init; }
    /// <summary>
    /// Interpreted through CalculationType: a percentage such as 8 means 8%, while FixedAmount,
    /// AmountPerUnit and AmountPerQuantity use it as an amount.
    /// </summary>
    public decimal Value { get; init; }
    public int Order { get; init; }
    public bool IsActive { get; init; } = true;
    public bool AffectsFinalPrice { get; init; } = true;
    /// <summary>
    /// Informative concepts are computed and reported but never change the running subtotal.
    /// </summary>
    public bool IsInformative { get; init; }
    /// <summary>
    /// Decimal places used when the engine rounds this concept's computed value, before it reaches
    /// the running subtotal.
    /// </summary>
    public int RoundingDecimals { get; init; } = 4;
    public DateTime EffectiveDate { get; init; } = DateTime.UtcNow;
    public string ResponsibleUser { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
    public string CompatMetadata { get; init; } = string.Empty;
}
