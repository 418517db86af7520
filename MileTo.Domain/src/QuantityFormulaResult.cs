/*
 * Holds one formula evaluation's outcome; Resolver uses Value only when Success holds, otherwise
 * it reports Error as a warning.
 */
namespace MileTo;

public sealed record QuantityFormulaResult(decimal Value, bool Success, string? Error);
