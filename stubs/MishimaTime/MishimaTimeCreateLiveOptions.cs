// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
namespace MishimaTime;

/// <summary>Where to create a database, and how many series it may hold (0: no limit).</summary>
public sealed record MishimaTimeCreateLiveOptions(string Path)
{
    public int MaxActiveSeries { get; init; }
}
