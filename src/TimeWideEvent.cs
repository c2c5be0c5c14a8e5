namespace Velreza.Time;

/// <summary>An event read back from a table, with its id, time and cells in field order.</summary>
public sealed record TimeWideEvent(ulong EventId, long TimestampUnixNanos, IReadOnlyList<TimeCell> Cells);
