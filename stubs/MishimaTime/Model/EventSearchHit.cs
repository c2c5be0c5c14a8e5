// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
namespace MishimaTime.Model;

/// <summary>An event found by a full-text search, with its score.</summary>
public sealed record EventSearchHit(ulong EventId, long TimestampUnixNanos, double Score);
