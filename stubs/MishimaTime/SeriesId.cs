// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
namespace MishimaTime;

/// <summary>A series' id, from 1.</summary>
public readonly record struct SeriesId(ulong Value);
