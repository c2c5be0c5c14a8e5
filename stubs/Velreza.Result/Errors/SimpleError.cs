// Stand-in for the Velreza.Result package, which no registry serves: only what this project calls.
namespace Velreza.Result.Errors;

/// <summary>A plain error with a code and a message.</summary>
public sealed record SimpleError(string Code, string Message) : IError;
