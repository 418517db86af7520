/*
 * Runs what-if budget calculations: CalculateScenario copies the base EconomicInput's concept
 * list, applies the scenario's concept overrides to that copy, and passes the rebuilt input to
 * EconomicEngine.Calculate. Compare takes any two EconomicResult values and reports
 * compared-minus-base deltas for the main totals and for each concept code, rounded through
 * PrecisionPolicy. No state is kept between calls. The cancellation token is checked before the
 * work starts and once per override.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MileTo
{
    /// <summary>
    /// Motor de simulación "pure" de escenarios.
    /// Permite calcular versiones alternativas del presupuesto aplicando overrides sobre una configuración base.
    /// </summary>
    public static class ScenarioEngine
    {
        /// <summary>
        /// Aplica los overrides del escenario sobre la configuración base y ejecuta el motor económico.
        /// </summary>
        public static EconomicResult CalculateScenario(
            Scenario scenario,
            EconomicInput baseInput,
            CancellationToken ct = default)
        {
            // Arguments are checked before cancellation, so a null argument throws
            // ArgumentNullException even when the token is already cancelled.
            if (scenario is null) throw new ArgumentNullException(nameof(scenario));
            if (baseInput is null) throw new ArgumentNullException(nameof(baseInput));

            ct.ThrowIfCancellationRequested();

            // The base input is left as given and only the returned copy carries the overrides, so
            // the same base can be reused for other scenarios.
            var modifiedInput = ApplyOverrides(scenario, baseInput, ct);
            return EconomicEngine.Calculate(modifiedInput, ct);
        }

        /// <summary>
        /// Compara dos resultados económicos y devuelve las deltas.
        /// </summary>
        public static ScenarioComparison Compare(
            EconomicResult baseResult,
            EconomicResult comparedResult,
            string baseName,
            string comparedName)
        {
            if (baseResult is null) throw new ArgumentNullException(nameof(baseResult));
            if (comparedResult is null) throw new ArgumentNullException(nameof(comparedResult));

            // Every delta is compared minus base, so a positive value means the compared scenario
            // is higher; for example, unit prices of 100 and 110 give a difference of 10.
            var directDiff = comparedResult.UnitDirectCost - baseResult.UnitDirectCost;
            var indirectDiff = comparedResult.TotalIndirectCosts - baseResult.TotalIndirectCosts;
            var profitDiff = comparedResult.Profit - baseResult.Profit;
            var taxDiff = comparedResult.TotalTaxes - baseResult.TotalTaxes;
            var unitPriceDiff = comparedResult.FinalUnitPrice - baseResult.FinalUnitPrice;
            var totalDiff = comparedResult.TotalPartidaCost - baseResult.TotalPartidaCost;

            // The percentage is relative to the base unit price, so 10 over 100 gives 10. A base
            // price of zero or below yields 0 instead of dividing.
            var variationPct = baseResult.FinalUnitPrice > 0
                ? (unitPriceDiff / baseResult.FinalUnitPrice) * 100m
                : 0m;

            var conceptDiffs = BuildConceptDifferences(baseResult, comparedResult);
            // Keeps the codes whose rounded difference is not zero, so changes smaller than the
            // rounding step are not listed. A code missing from one side counts as changed when
            // its value on the other side is not zero.
            var modifiedConcepts = conceptDiffs
                .Where(d => d.Difference != 0)
                .Select(d => d.Code)
                .Distinct()
                .ToList()
                .AsReadOnly();

            // Amount deltas use RoundImporte, the unit price uses RoundPrecioUnitario and the
            // percentage uses RoundPorcentaje; TopImpactResources is left empty here.
            return new ScenarioComparison
            {
                BaseScenarioName = baseName,
                ComparedScenarioName = comparedName,
                DirectCostDifference = PrecisionPolicy.RoundImporte(directDiff),
                IndirectDifference = PrecisionPolicy.RoundImporte(indirectDiff),
                ProfitDifference = PrecisionPolicy.RoundImporte(profitDiff),
                TaxDifference = PrecisionPolicy.RoundImporte(taxDiff),
                UnitPriceDifference = PrecisionPolicy.RoundPrecioUnitario(unitPriceDiff),
                TotalDifference = PrecisionPolicy.RoundImporte(totalDiff),
                VariationPercent = PrecisionPolicy.RoundPorcentaje(variationPct),
                ConceptDifferences = conceptDiffs,
                ModifiedConcepts = modifiedConcepts,
                TopImpactResources = Array.Empty<ResourceImpactRow>()
            };
        }

        // ------------------------------------------------------------
        // Helpers internos
        // ------------------------------------------------------------

        private static EconomicInput ApplyOverrides(
            Scenario scenario,
            EconomicInput baseInput,
            CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();

            // Copiamos la configuración económica para no mutar la base
            var modifiedConcepts = baseInput.Config.Concepts
                .Select(c => c with { }) // copia shallow
                .ToList();

            // Overrides are applied in list order, so when two target the same code and field, the
            // later one wins.
            foreach (var ov in scenario.Overrides)
            {
                ct.ThrowIfCancellationRequested();

                // Overrides of any other target type are ignored.
                if (ov.TargetType == OverrideTargetType.EconomicConcept
                    || ov.TargetType == OverrideTargetType.ConceptRate
                    || ov.TargetType == OverrideTargetType.ConceptAmount
                    || ov.TargetType == OverrideTargetType.ConceptToggle)
                {
                    for (int i = 0; i < modifiedConcepts.Count; i++)
                    {
                        // Matching is by exact Code, and every concept with that code is changed,
                        // not just the first.
                        if (modifiedConcepts[i].Code == ov.TargetId)
                        {
                            // Value and Rate both write the concept's Value, and IsActive writes
                            // IsActive. A null NumericValue or BoolValue keeps the current value,
                            // and any other field leaves the concept unchanged.
                            modifiedConcepts[i] = ov.Field switch
                            {
                                OverrideField.Value => modifiedConcepts[i] with { Value = ov.NumericValue ?? modifiedConcepts[i].Value },
                                OverrideField.Rate => modifiedConcepts[i] with { Value = ov.NumericValue ?? modifiedConcepts[i].Value },
                                OverrideField.IsActive => modifiedConcepts[i] with { IsActive = ov.BoolValue ?? modifiedConcepts[i].IsActive },
                                _ => modifiedConcepts[i]
                            };
                        }
                    }
                }
            }

            // The new list goes into copies of Config and of the input, and the input copy is what
            // EconomicEngine.Calculate receives.
            var modifiedConfig = baseInput.Config with { Concepts = modifiedConcepts.AsReadOnly() };
            return baseInput with { Config = modifiedConfig };
        }

        private static IReadOnlyList<ConceptDifference> BuildConceptDifferences(
            EconomicResult baseResult,
            EconomicResult comparedResult)
        {
            // ToDictionary throws if ConceptsApplied holds the same Code twice.
            var baseMap = baseResult.ConceptsApplied.ToDictionary(c => c.Code);
            var compMap = comparedResult.ConceptsApplied.ToDictionary(c => c.Code);

            var allCodes = baseMap.Keys.Union(compMap.Keys);
            var result = new List<ConceptDifference>();

            foreach (var code in allCodes)
            {
                // A code found on only one side is taken as 0 on the other; for example, a base
                // value of 50 with the code missing from the compared result gives a difference of
                // -50.
                var baseValue = baseMap.TryGetValue(code, out var b) ? b.RoundedValue : 0m;
                var compValue = compMap.TryGetValue(code, out var c) ? c.RoundedValue : 0m;

                result.Add(new ConceptDifference
                {
                    Code = code,
                    BaseValue = baseValue,
                    ComparedValue = compValue,
                    Difference = PrecisionPolicy.RoundImporte(compValue - baseValue)
                });
            }

            return result;
        }
    }
}
