// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
namespace MishimaTime;

/// <summary>Which database file to open.</summary>
public sealed record MishimaTimeOpenLiveOptions(string Path);
