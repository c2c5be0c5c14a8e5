// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
using Velreza.Result;

namespace MishimaTime;

/// <summary>Creates and opens live databases.</summary>
public static class MishimaTimeLiveDatabaseFactory
{
    public static Result<MishimaTimeLiveDatabase> TryCreateLive(MishimaTimeCreateLiveOptions options) =>
        MishimaTimeLiveDatabase.Create(options.Path, options.MaxActiveSeries);

    public static Result<MishimaTimeLiveDatabase> TryOpenLive(MishimaTimeOpenLiveOptions options) =>
        MishimaTimeLiveDatabase.Open(options.Path);
}
