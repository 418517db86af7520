/*
 * Defines immutable result records for budget calculations: a per-concept outcome with its base,
 * rate, unrounded and rounded values and the subtotals before and after it, a base-versus-compared
 * value pair with its difference, and a trace of executed steps with elapsed time.
 */
using System;
using System.Collections.Generic;

namespace MileTo
{
    public sealed record ConceptDifference
    {
        /// <summary>
        /// Code defaults to an empty string rather than null, and ConceptResult's string members
        /// follow the same rule.
        /// </summary>
        public string Code { get; init; } = "";
        public decimal BaseValue { get; init; }
        public decimal ComparedValue { get; init; }
        public decimal Difference { get; init; }
    }

    public sealed record ConceptResult
    {
        public string ConceptId { get; init; } = "";
        public string Code { get; init; } = "";
        public EconomicCategory Category { get; init; }
        public CalculationBase UsedBase { get; init; }
        public decimal BaseValue { get; init; }
        public CalculationType CalcType { get; init; }
        public decimal RateOrAmount { get; init; }
        public decimal UnroundedValue { get; init; }
        public decimal RoundedValue { get; init; }
        public decimal PreviousSubtotal { get; init; }
        public decimal PostSubtotal { get; init; }
        public bool AffectsPrice { get; init; }
        public bool IsInformative { get; init; }
        public int Order { get; init; }
        /// <summary>
        /// Warnings and Errors default to empty arrays, so results built without them can be
        /// enumerated without null checks.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> Errors { get; init; } = Array.Empty<string>();
        public string Explanation { get; init; } = "";
    }

    public sealed record EconomicCalculationTrace
    {
        public int StepsExecuted { get; init; }
        public TimeSpan Elapsed { get; init; }
        public IReadOnlyList<EconomicStep> Steps { get; init; } = Array.Empty<EconomicStep>();
    }
}
