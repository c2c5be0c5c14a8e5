/*
 * Opens or creates MishimaTime live database files and wraps each database in a MishimaTimeSession
 * that then owns it. Each entry point first requires a non-blank path and trims it, then calls the
 * library factory and passes any factory error through Map. OpenOrCreate chooses between Create
 * and Open by checking whether the file already exists.
 */
using MishimaTime;
using Velreza.Result;
using Velreza.Result.Errors;

namespace Velreza.Time.MishimaTime;

using Result = global::Velreza.Result.Result;

public sealed class MishimaTimeStore : ITimeStore
{
    /// <inheritdoc />
    public Result<ITimeSession> Create(string databaseFilePath, int maxActiveSeries = 0)
    {
        // A blank path fails here without touching the file system; a path such as " data.db " is
        // trimmed to "data.db".
        Result<string> pathCheck = RequirePath(databaseFilePath);
        if (!pathCheck.IsSuccess(out string path, out IError error))
        {
            return Result.Error<ITimeSession>(error);
        }

        Result<MishimaTimeLiveDatabase> opened =
            MishimaTimeLiveDatabaseFactory.TryCreateLive(new MishimaTimeCreateLiveOptions(path) { MaxActiveSeries = maxActiveSeries });

        if (!opened.IsSuccess(out MishimaTimeLiveDatabase? database, out IError openError))
        {
            return Result.Error<ITimeSession>(Map(openError));
        }

        // The session becomes the owner of the database, so disposing the session disposes the
        // database.
        return TransferSession(database!);
    }

    /// <inheritdoc />
    public Result<ITimeSession> Open(string databaseFilePath)
    {
        Result<string> pathCheck = RequirePath(databaseFilePath);
        if (!pathCheck.IsSuccess(out string path, out IError error))
        {
            return Result.Error<ITimeSession>(error);
        }

        Result<MishimaTimeLiveDatabase> opened =
            MishimaTimeLiveDatabaseFactory.TryOpenLive(new MishimaTimeOpenLiveOptions(path));

        if (!opened.IsSuccess(out MishimaTimeLiveDatabase? database, out IError openError))
        {
            return Result.Error<ITimeSession>(Map(openError));
        }

        return TransferSession(database!);
    }

    /// <inheritdoc />
    public Result<ITimeSession> OpenOrCreate(string databaseFilePath, int maxActiveSeries = 0)
    {
        Result<string> pathCheck = RequirePath(databaseFilePath);
        if (!pathCheck.IsSuccess(out string path, out IError error))
        {
            return Result.Error<ITimeSession>(error);
        }

        // Create and Open run RequirePath again; trimming a path that is already trimmed changes
        // nothing.
        if (!File.Exists(path))
        {
            return Create(path, maxActiveSeries);
        }

        return Open(path);
    }

    private static Result<ITimeSession> TransferSession(MishimaTimeLiveDatabase database)
    {
        return Result.Success<ITimeSession>(new MishimaTimeSession(database));
    }

    private static Result<string> RequirePath(string databaseFilePath)
    {
        if (string.IsNullOrWhiteSpace(databaseFilePath))
        {
            return Result.Error<string>(TimeErrors.Error("Database path is required.", "TM_INVALID_ARGUMENT"));
        }

        return Result.Success(databaseFilePath.Trim());
    }

    private static IError Map(IError error)
    {
        // Same rule as the session's Map: only errors that lack a code are rebuilt from their
        // message.
        return string.IsNullOrWhiteSpace(error.Code) ? TimeErrors.Error(error.Message) : error;
    }
}
