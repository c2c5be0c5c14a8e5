using Velreza.Result.Errors;

namespace Velreza.Time;

/// <summary>Builds the errors that the time store's API returns.</summary>
public static class TimeErrors
{
    /// <summary>An error with <paramref name="message"/> and <paramref name="code"/>, TM_ERROR by default.</summary>
    public static IError Error(string message, string code = "TM_ERROR") => new SimpleError(code, message);
}
