/*
 * Holds the ordered set of economic concepts that the engine applies to a unit direct cost, and
 * builds a default eight-step chain of concepts. Callers read the concepts through
 * GetActiveConcepts, which filters and sorts them, so inactive entries never reach the
 * calculation.
 */
using System.Collections.Generic;
using System.Linq;

namespace MileTo;

/// <summary>
/// Economic configuration for a budget/project/client.
/// </summary>
public sealed record EconomicConfig
{
    /// <summary>
    /// Defaults to an empty array, so a config built without concepts produces no steps instead of
    /// a null reference.
    /// </summary>
    public IReadOnlyList<EconomicConcept> Concepts { get; init; } = System.Array.Empty<EconomicConcept>();
    public bool EnableCumulativePercentageRounding { get; init; } = true;
    public string EngineVersion { get; init; } = "1.0.0";

    public IReadOnlyList<EconomicConcept> GetActiveConcepts()
    {
        // Keeps only active concepts and sorts them by Order. OrderBy is stable, so concepts that
        // share an Order keep their list position. A new list is built on each call.
        return Concepts.Where(c => c.IsActive).OrderBy(c => c.Order).ToList().AsReadOnly();
    }

    public static EconomicConfig CreateDefault()
    {
        var concepts = new List<EconomicConcept>();
        // The post-increment numbers the eight concepts 1 through 8 in the order they are added,
        // which is the order they are applied in.
        int order = 1;
        concepts.Add(new EconomicConcept { Code = "INDIRECT", Name = "Costos indirectos", Category = EconomicCategory.IndirectCost, CalculationBase = CalculationBase.DirectCost, Value = 8, Order = order++, AffectsFinalPrice = true });
        concepts.Add(new EconomicConcept { Code = "OVERHEAD", Name = "Gastos generales", Category = EconomicCategory.Overhead, CalculationBase = CalculationBase.DirectCost, Value = 14, Order = order++, AffectsFinalPrice = true });
        concepts.Add(new EconomicConcept { Code = "CONTINGENCY", Name = "Contingencia", Category = EconomicCategory.Contingency, CalculationBase = CalculationBase.DirectCostPlusIndirect, Value = 3, Order = order++, AffectsFinalPrice = true });
        concepts.Add(new EconomicConcept { Code = "RISK", Name = "Riesgo", Category = EconomicCategory.Risk, CalculationBase = CalculationBase.PreviousSubtotal, Value = 2, Order = order++, AffectsFinalPrice = true });
        concepts.Add(new EconomicConcept { Code = "PROFIT", Name = "Utilidad", Category = EconomicCategory.Profit, CalculationBase = CalculationBase.SubtotalBeforeProfit, Value = 18, Order = order++, AffectsFinalPrice = true });
        concepts.Add(new EconomicConcept { Code = "DISCOUNT", Name = "Descuento", Category = EconomicCategory.Discount, CalculationBase = CalculationBase.PriceBeforeDiscounts, Value = 0, Order = order++, AffectsFinalPrice = true });
        // Rounds its amount to 2 decimals, while the other defaults keep the record's default of
        // 4.
        concepts.Add(new EconomicConcept { Code = "VAT", Name = "IVA", Category = EconomicCategory.Tax, CalculationBase = CalculationBase.PreviousSubtotal, Value = 19, Order = order++, AffectsFinalPrice = true, RoundingDecimals = 2 });
        // Informative, with AffectsFinalPrice false, so it is reported and totalled but never
        // changes the running subtotal.
        concepts.Add(new EconomicConcept { Code = "WITHHOLDING", Name = "Retención contractual", Category = EconomicCategory.InformativeWithholding, CalculationBase = CalculationBase.FinalPreviousPrice, Value = 10, Order = order++, AffectsFinalPrice = false, IsInformative = true });
        return new EconomicConfig { Concepts = concepts.AsReadOnly() };
    }
}
