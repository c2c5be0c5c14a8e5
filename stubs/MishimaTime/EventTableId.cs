// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
namespace MishimaTime;

/// <summary>An event table's id, from 1.</summary>
public readonly record struct EventTableId(ulong Value);
