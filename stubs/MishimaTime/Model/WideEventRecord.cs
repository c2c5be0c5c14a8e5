// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
using System.Collections.Immutable;
using MishimaWire;

namespace MishimaTime.Model;

/// <summary>One event of a table, with its cells in field order.</summary>
public sealed record WideEventRecord(ulong EventId, long TimestampUnixNanos, ImmutableArray<MishimaCellValue> Cells);
