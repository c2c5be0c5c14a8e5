// Stand-in for the Velreza.Result package, which no registry serves: only what this project calls.
using Velreza.Result.Errors;

namespace Velreza.Result;

/// <summary>The outcome of an operation: a success, or an error.</summary>
public class Result
{
    private protected Result(IError? error) => ErrorValue = error;

    private protected IError? ErrorValue { get; }

    public bool IsSuccess() => ErrorValue is null;

    public bool IsError(out IError error)
    {
        error = ErrorValue!;
        return ErrorValue is not null;
    }

    public static Result Success() => new(null);

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result Error(IError error) => new(error);

    public static Result<T> Error<T>(IError error) => new(default!, error);
}
