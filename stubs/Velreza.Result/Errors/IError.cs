// Stand-in for the Velreza.Result package, which no registry serves: only what this project calls.
namespace Velreza.Result.Errors;

/// <summary>An error: a code, which may be blank, and a message.</summary>
public interface IError
{
    string Code { get; }

    string Message { get; }
}
