// Stand-in for the Velreza.Result package, which no registry serves: only what this project calls.
using Velreza.Result.Errors;

namespace Velreza.Result;

/// <summary>The outcome of an operation that gives a value: the value, or an error.</summary>
public sealed class Result<T> : Result
{
    private readonly T _value;

    internal Result(T value, IError? error) : base(error) => _value = value;

    public bool IsSuccess(out T value, out IError error)
    {
        value = _value;
        error = ErrorValue!;
        return ErrorValue is null;
    }

    /// <summary>Maps the value of a success; an error passes through unchanged.</summary>
    public Result<TOut> Map<TOut>(Func<T, TOut> map) =>
        ErrorValue is null ? Success(map(_value)) : Error<TOut>(ErrorValue);
}
