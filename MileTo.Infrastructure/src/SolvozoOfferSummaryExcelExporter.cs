
namespace MileTo.Infrastructure;

/// <summary>
/// Preset: offer summaries in the customer's Excel layout.
/// </summary>
public sealed class SolvozoOfferSummaryExcelExporter
    : OfferSummaryExcelExporter
{
    /// <summary>
    /// Parameterless form leaves budget calculation and currency conversion to whatever the base
    /// default constructor sets up.
    /// </summary>
    public SolvozoOfferSummaryExcelExporter()
    {
    }

    /// <summary>
    /// Passes both services straight to the base export; this preset adds no behaviour of its own.
    /// </summary>
    public SolvozoOfferSummaryExcelExporter(
        IBudgetCalculationService budgetCalculation,
        ICurrencyConversionService currencyConversion)
        : base(budgetCalculation, currencyConversion)
    {
    }
}
