namespace MileTo;

/// <summary>Categoría de un concepto económico; decide en qué total acumula su valor.</summary>
public enum EconomicCategory
{
    IndirectCost,
    Overhead,
    Administration,
    Supervision,
    Contingency,
    Risk,
    Profit,
    Surcharge,
    Discount,
    Tax,
    InformativeWithholding,
    Other
}

/// <summary>Cómo se calcula el valor de un concepto a partir de su <see cref="EconomicConcept.Value"/>.</summary>
public enum CalculationType
{
    Percentage,
    FixedAmount,
    AmountPerUnit,
    AmountPerQuantity,
    CumulativePercentage,
    PercentageOnSelectedBase
}

/// <summary>Base sobre la que se aplica un concepto económico.</summary>
public enum CalculationBase
{
    DirectCost,
    Materials,
    Labor,
    Equipment,
    Tools,
    Subcontract,
    Transport,
    Auxiliaries,
    OtherResources,
    DirectCostPlusIndirect,
    PreviousSubtotal,
    SubtotalBeforeProfit,
    SubtotalBeforeTax,
    PriceBeforeDiscounts,
    FinalPreviousPrice,
    Custom
}

public enum EconomicValidationSeverity
{
    Warning,
    Error
}
