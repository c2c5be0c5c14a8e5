using Velreza.Result;

namespace Velreza.Time;

/// <summary>
/// Entry point of a time store: creates or opens a database file and hands back a session that
/// owns it until the session is disposed.
/// </summary>
public interface ITimeStore
{
    /// <summary>
    /// Creates a new database at <paramref name="databaseFilePath"/>; fails when the file already
    /// exists. A <paramref name="maxActiveSeries"/> of 0 sets no limit on the number of series.
    /// </summary>
    Result<ITimeSession> Create(string databaseFilePath, int maxActiveSeries = 0);

    /// <summary>Opens an existing database; fails when the file is missing or not a database.</summary>
    Result<ITimeSession> Open(string databaseFilePath);

    /// <summary>
    /// Opens the database when the file exists, and creates it with
    /// <paramref name="maxActiveSeries"/> otherwise.
    /// </summary>
    Result<ITimeSession> OpenOrCreate(string databaseFilePath, int maxActiveSeries = 0);
}
