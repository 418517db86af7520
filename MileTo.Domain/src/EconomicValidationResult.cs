/*
 * Validation outcome with errors and warnings kept apart; both lists default to empty arrays, not
 * null.
 */
namespace MileTo;

public sealed record EconomicValidationResult
{
    public bool IsValid { get; init; }
    public IReadOnlyList<EconomicValidationError> Errors { get; init; } = Array.Empty<EconomicValidationError>();
    public IReadOnlyList<EconomicValidationError> Warnings { get; init; } = Array.Empty<EconomicValidationError>();
}
