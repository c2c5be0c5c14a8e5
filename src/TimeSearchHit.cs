namespace Velreza.Time;

/// <summary>An event found by a full-text search, with its score.</summary>
public sealed record TimeSearchHit(ulong EventId, long TimestampUnixNanos, double Score);
