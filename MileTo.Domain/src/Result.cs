/*
 * Result pairs a success flag with a value or an error, and the unused side stays default;
 * ValidationError's Field defaults to empty.
 */
namespace MileTo;

public readonly record struct Result<TValue, TError>(bool IsSuccess, TValue? Value, TError? Error)
{
    public bool IsFailure => !IsSuccess;
    public static Result<TValue, TError> Success(TValue value) => new(true, value, default);
    public static Result<TValue, TError> Failure(TError error) => new(false, default, error);
}

public sealed record ValidationError(string Code, string Message, string Field = "");
