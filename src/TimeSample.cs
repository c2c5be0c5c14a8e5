namespace Velreza.Time;

/// <summary>One value of a series at a time in nanoseconds since the Unix epoch.</summary>
public sealed record TimeSample(long TimestampUnixNanos, double Value);
