/*
 * Entry point for economic calculations. It validates the configuration, then hands the
 * computation and the scenario work to static engines.
 */
namespace MileTo;

public sealed class EconomicCalculationService : IEconomicCalculationService
{
    public EconomicResult Calculate(EconomicInput input, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        ct.ThrowIfCancellationRequested();

        // A fresh validator runs on each call. An invalid configuration returns a result with
        // errors formatted as "[code] message" plus the echoed input values, instead of throwing,
        // and the engine is never reached.
        var validation = new EconomicValidation().ValidateForCalculation(input.Config);
        if (!validation.IsValid)
        {
            return new EconomicResult
            {
                Errors = validation.Errors.Select(e => $"[{e.Code}] {e.Message}").ToList().AsReadOnly(),
                UnitDirectCost = input.UnitDirectCost,
                PartidaQuantity = input.PartidaQuantity,
                Currency = input.Currency,
                EngineVersion = input.EngineVersion,
                CalculationDate = DateTime.UtcNow
            };
        }

        return EconomicEngine.Calculate(input, ct);
    }

    public EconomicValidationResult Validate(EconomicConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return new EconomicValidation().ValidateForCalculation(config);
    }

    /// <summary>
    /// Scenario calculation skips the configuration validation done in Calculate and goes straight
    /// to the scenario engine.
    /// </summary>
    public EconomicResult CalculateScenario(Scenario scenario, EconomicInput baseInput, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(baseInput);
        ct.ThrowIfCancellationRequested();
        return ScenarioEngine.CalculateScenario(scenario, baseInput, ct);
    }

    public ScenarioComparison Compare(EconomicResult baseResult, EconomicResult comparedResult, string baseName, string comparedName)
    {
        // The names pass through unchecked; only the two results must be non-null.
        ArgumentNullException.ThrowIfNull(baseResult);
        ArgumentNullException.ThrowIfNull(comparedResult);
        return ScenarioEngine.Compare(baseResult, comparedResult, baseName, comparedName);
    }
}
