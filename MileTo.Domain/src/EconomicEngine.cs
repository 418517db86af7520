/*
 * Computes a unit price by walking the active concepts of an EconomicInput in Order. Each concept
 * takes a base, produces a rounded amount and may move a running subtotal that starts at the unit
 * direct cost. Calculate drives the loop. ResolveBase picks the base, ComputeValue turns it into
 * an amount and a formula, AccumulateCategory adds the amount to one per-category total, and
 * ComputeHash fingerprints the applied results. Duplicate orders, negative totals and oversized
 * discounts are collected as errors or warnings rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MileTo;

/// <summary>
/// Deterministic economic engine for configurable cost concepts.
/// No database, console, filesystem, ClosedXML, or UI dependencies.
/// </summary>
public static class EconomicEngine
{
    /// <summary>
    /// Cancellation is checked before any work and again before each concept, so a cancelled token
    /// stops the calculation between steps.
    /// </summary>
    public static EconomicResult Calculate(EconomicInput input, CancellationToken ct = default)
    {
        if (input == null) throw new ArgumentNullException(nameof(input));
        ct.ThrowIfCancellationRequested();
        var concepts = input.Config.GetActiveConcepts();
        var steps = new List<EconomicStep>();
        var applied = new List<ConceptResult>();
        var omitted = new List<string>();
        var errors = new List<string>();
        var warnings = new List<string>();
        var roundingDetails = new List<RoundingDetail>();
        var startedAt = DateTime.UtcNow;

        // Duplicate Order values are reported, but the calculation still runs in the sorted order.
        ValidateOrder(concepts, errors);

        decimal subtotal = input.UnitDirectCost;
        decimal totalIndirect = 0, totalOverhead = 0, totalAdmin = 0, totalSupervision = 0,
            totalContingency = 0, totalRisk = 0, totalProfit = 0, totalSurcharges = 0,
            totalDiscounts = 0, totalTaxes = 0, totalWithholdings = 0;
        int stepNumber = 0;

        foreach (var concept in concepts)
        {
            ct.ThrowIfCancellationRequested();
            stepNumber++;

            // totalIndirect holds only the amounts accumulated so far, so a DirectCostPlusIndirect
            // concept must come after the IndirectCost concepts it should include. With percentage
            // concepts, a direct cost of 100 and an 8% indirect give 8, so a later 3% on that base
            // gives 108 × 3% = 3.24.
            var baseValue = ResolveBase(concept.CalculationBase, input, subtotal, totalIndirect);
            // Percentage types use the resolved base, while CumulativePercentage ignores the base
            // and uses the current subtotal.
            var (unroundedValue, formula) = ComputeValue(concept, baseValue, subtotal);
            // Each concept rounds to its own RoundingDecimals. The rounded value, not the
            // unrounded one, feeds the subtotal, the category totals and the hash.
            var roundedValue = PrecisionPolicy.Apply(unroundedValue, concept.RoundingDecimals);

            // RoundingMode is a fixed label written here, not read from the concept.
            roundingDetails.Add(new RoundingDetail
            {
                ConceptCode = concept.Code,
                UnroundedValue = unroundedValue,
                RoundedValue = roundedValue,
                Decimals = concept.RoundingDecimals,
                RoundingMode = "ToEven"
            });

            decimal previousSubtotal = subtotal;
            // Informative concepts leave the subtotal unchanged. Discounts subtract their amount
            // and every other category adds it. For example, a subtotal of 122 with a 19% tax of
            // 23.18 gives 145.18.
            decimal postSubtotal = concept.IsInformative
                ? subtotal
                : (concept.Category == EconomicCategory.Discount
                    ? subtotal - roundedValue
                    : subtotal + roundedValue);

            // Discounts are excluded here because an overshooting discount is handled by the clamp
            // below as a warning.
            if (postSubtotal < 0 && concept.Category != EconomicCategory.Discount)
                errors.Add($"Negative total after applying '{concept.Code}': {postSubtotal}");

            // Compares against the absolute subtotal. With a subtotal of 50, a discount of 60
            // would give -10, so the post-subtotal becomes 0 instead. The full 60 still goes into
            // TotalDiscounts.
            if (concept.Category == EconomicCategory.Discount && roundedValue > Math.Abs(subtotal))
            {
                warnings.Add($"Discount '{concept.Code}' ({roundedValue}) exceeds previous subtotal ({subtotal}); clamping to zero");
                postSubtotal = 0;
            }

            var humanExplanation = concept.Category == EconomicCategory.Discount
                ? $"{concept.Name}: {baseValue} × {concept.Value}% = {roundedValue} (discount)"
                : $"{concept.Name}: {baseValue} × {concept.Value}% = {roundedValue}";

            var conceptResult = new ConceptResult
            {
                ConceptId = concept.Id,
                Code = concept.Code,
                Category = concept.Category,
                UsedBase = concept.CalculationBase,
                BaseValue = PrecisionPolicy.RoundPrecioUnitario(baseValue),
                CalcType = concept.CalculationType,
                RateOrAmount = concept.Value,
                UnroundedValue = unroundedValue,
                RoundedValue = roundedValue,
                PreviousSubtotal = PrecisionPolicy.RoundImporte(previousSubtotal),
                PostSubtotal = PrecisionPolicy.RoundImporte(postSubtotal),
                AffectsPrice = concept.AffectsFinalPrice,
                IsInformative = concept.IsInformative,
                Order = concept.Order,
                Explanation = humanExplanation
            };
            applied.Add(conceptResult);

            steps.Add(new EconomicStep
            {
                StepNumber = stepNumber,
                ConceptCode = concept.Code,
                Formula = formula,
                BaseValue = PrecisionPolicy.RoundPrecioUnitario(baseValue),
                AppliedValue = roundedValue,
                RoundingDecimals = concept.RoundingDecimals,
                SubtotalBefore = PrecisionPolicy.RoundImporte(previousSubtotal),
                SubtotalAfter = PrecisionPolicy.RoundImporte(postSubtotal),
                Explanation = humanExplanation
            });

            // Only a non-informative concept that affects the price moves the subtotal. Otherwise
            // its post-subtotal appears in the step, but later concepts still see the old
            // subtotal.
            if (!concept.IsInformative && concept.AffectsFinalPrice) subtotal = postSubtotal;
            // Every applied concept is totalled with its rounded amount, including informative
            // concepts and concepts that do not affect the price.
            AccumulateCategory(concept.Category, roundedValue,
                ref totalIndirect, ref totalOverhead, ref totalAdmin, ref totalSupervision,
                ref totalContingency, ref totalRisk, ref totalProfit, ref totalSurcharges,
                ref totalDiscounts, ref totalTaxes, ref totalWithholdings);
        }

        var trace = new EconomicCalculationTrace
        {
            StepsExecuted = stepNumber,
            Elapsed = DateTime.UtcNow - startedAt,
            Steps = steps.AsReadOnly()
        };

        // The final price is the last price-affecting subtotal.
        var finalUnitPrice = PrecisionPolicy.RoundPrecioUnitario(subtotal);
        // Multiplies the rounded unit price, not the raw subtotal, by the quantity, then rounds
        // again.
        var totalPartidaCost = PrecisionPolicy.RoundImporte(finalUnitPrice * input.PartidaQuantity);

        // Category totals are rounded again here after being summed from already rounded amounts.
        // EngineVersion comes from the input, not from the config.
        return new EconomicResult
        {
            UnitDirectCost = PrecisionPolicy.RoundImporte(input.UnitDirectCost),
            TotalIndirectCosts = PrecisionPolicy.RoundImporte(totalIndirect),
            Overhead = PrecisionPolicy.RoundImporte(totalOverhead),
            Administration = PrecisionPolicy.RoundImporte(totalAdmin),
            Supervision = PrecisionPolicy.RoundImporte(totalSupervision),
            Contingency = PrecisionPolicy.RoundImporte(totalContingency),
            Risk = PrecisionPolicy.RoundImporte(totalRisk),
            Profit = PrecisionPolicy.RoundImporte(totalProfit),
            TotalSurcharges = PrecisionPolicy.RoundImporte(totalSurcharges),
            TotalDiscounts = PrecisionPolicy.RoundImporte(totalDiscounts),
            TotalTaxes = PrecisionPolicy.RoundImporte(totalTaxes),
            TotalInformativeWithholdings = PrecisionPolicy.RoundImporte(totalWithholdings),
            FinalUnitPrice = finalUnitPrice,
            PartidaQuantity = input.PartidaQuantity,
            TotalPartidaCost = totalPartidaCost,
            Currency = input.Currency,
            CalculationDate = DateTime.UtcNow,
            ConceptsApplied = applied.AsReadOnly(),
            ConceptsOmitted = omitted.AsReadOnly(),
            Errors = errors.AsReadOnly(),
            Warnings = warnings.AsReadOnly(),
            RoundingDetails = roundingDetails.AsReadOnly(),
            Trace = trace,
            EngineVersion = input.EngineVersion,
            DeterministicHash = ComputeHash(applied)
        };
    }

    /// <summary>
    /// Component bases read the matching input field. Every subtotal-style base, Custom and any
    /// unlisted value resolve to the running subtotal, and OtherResources always resolves to 0.
    /// </summary>
    private static decimal ResolveBase(CalculationBase calcBase, EconomicInput input,
        decimal previousSubtotal, decimal totalIndirect)
    {
        return calcBase switch
        {
            CalculationBase.DirectCost => input.UnitDirectCost,
            CalculationBase.Materials => input.Materials,
            CalculationBase.Labor => input.Labor,
            CalculationBase.Equipment => input.Equipment,
            CalculationBase.Tools => input.Tools,
            CalculationBase.Subcontract => input.Subcontract,
            CalculationBase.Transport => input.Transport,
            CalculationBase.Auxiliaries => input.Auxiliaries,
            CalculationBase.OtherResources => 0,
            CalculationBase.DirectCostPlusIndirect => input.UnitDirectCost + totalIndirect,
            CalculationBase.PreviousSubtotal => previousSubtotal,
            CalculationBase.SubtotalBeforeProfit => previousSubtotal,
            CalculationBase.SubtotalBeforeTax => previousSubtotal,
            CalculationBase.PriceBeforeDiscounts => previousSubtotal,
            CalculationBase.FinalPreviousPrice => previousSubtotal,
            CalculationBase.Custom => previousSubtotal,
            _ => previousSubtotal
        };
    }

    /// <summary>
    /// The fixed, per-unit and per-quantity types all return Value unchanged, with no
    /// multiplication by quantity. An unrecognised type yields 0 with the formula "unknown".
    /// </summary>
    private static (decimal value, string formula) ComputeValue(EconomicConcept concept, decimal baseValue, decimal previousSubtotal)
    {
        return concept.CalculationType switch
        {
            CalculationType.Percentage => (baseValue * concept.Value / 100m, $"{baseValue} × {concept.Value}%"),
            CalculationType.FixedAmount => (concept.Value, $"{concept.Value} (fixed)"),
            CalculationType.AmountPerUnit => (concept.Value, $"{concept.Value} (per unit)"),
            CalculationType.AmountPerQuantity => (concept.Value, $"{concept.Value} (per qty)"),
            CalculationType.CumulativePercentage => (previousSubtotal * concept.Value / 100m, $"{previousSubtotal} × {concept.Value}%"),
            CalculationType.PercentageOnSelectedBase => (baseValue * concept.Value / 100m, $"{baseValue} × {concept.Value}%"),
            _ => (0, "unknown")
        };
    }

    /// <summary>
    /// Categories with no case, such as Other, are not totalled anywhere. The ref parameters write
    /// directly into Calculate's locals.
    /// </summary>
    private static void AccumulateCategory(EconomicCategory cat, decimal value,
        ref decimal indirect, ref decimal overhead, ref decimal admin, ref decimal supervision,
        ref decimal contingency, ref decimal risk, ref decimal profit,
        ref decimal surcharges, ref decimal discounts, ref decimal taxes, ref decimal withholdings)
    {
        switch (cat)
        {
            case EconomicCategory.IndirectCost: indirect += value; break;
            case EconomicCategory.Overhead: overhead += value; break;
            case EconomicCategory.Administration: admin += value; break;
            case EconomicCategory.Supervision: supervision += value; break;
            case EconomicCategory.Contingency: contingency += value; break;
            case EconomicCategory.Risk: risk += value; break;
            case EconomicCategory.Profit: profit += value; break;
            case EconomicCategory.Surcharge: surcharges += value; break;
            case EconomicCategory.Discount: discounts += value; break;
            case EconomicCategory.Tax: taxes += value; break;
            case EconomicCategory.InformativeWithholding: withholdings += value; break;
        }
    }

    /// <summary>
    /// Only active concepts reach this check. Each repeat after the first occurrence adds one
    /// error, so three concepts at Order 2 give two errors.
    /// </summary>
    private static void ValidateOrder(IReadOnlyList<EconomicConcept> concepts, List<string> errors)
    {
        var orders = new HashSet<int>();
        foreach (var c in concepts)
        {
            if (!orders.Add(c.Order))
                errors.Add($"Duplicate order '{c.Order}' for concept '{c.Code}'");
        }
    }

    /// <summary>
    /// The hash depends only on each applied code and rounded value, in application order, so
    /// timing never changes it. The result is the SHA-256 digest as 64 lowercase hex characters.
    /// </summary>
    private static string ComputeHash(IReadOnlyList<ConceptResult> concepts)
    {
        var sb = new StringBuilder();
        foreach (var c in concepts)
            sb.Append(c.Code).Append(':').Append(c.RoundedValue).Append(';');
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        return Convert.ToHexString(sha.ComputeHash(bytes)).ToLowerInvariant();
    }
}
