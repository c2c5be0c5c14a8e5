using Velreza.Result;

namespace Velreza.Time;

using Result = global::Velreza.Result.Result;

/// <summary>
/// Session over one open database. Failures come back as error results; after Dispose every call
/// returns a TM_INVALID_ARGUMENT error.
/// </summary>
public interface ITimeSession : IDisposable
{
    /// <summary>Reports the database's files, counts and format versions.</summary>
    Result<TimeDoctorReport> Doctor();

    /// <summary>Registers a series and returns its id; a key already registered gets its id.</summary>
    Result<ulong> RegisterSeries(TimeSeriesKey key);

    /// <summary>Appends one sample to a series.</summary>
    Result AppendSample(ulong seriesId, long timestampUnixNanos, double value);

    /// <summary>Appends samples to a series in the order given.</summary>
    Result AppendSampleBatch(ulong seriesId, IReadOnlyList<TimeSample> samples);

    /// <summary>
    /// Returns at most <paramref name="limit"/> samples with fromInclusive &lt;= timestamp &lt;
    /// toExclusive, in time order.
    /// </summary>
    Result<IReadOnlyList<TimeSample>> QueryRange(ulong seriesId, long fromInclusive, long toExclusive, int limit);

    /// <summary>Returns the sample with the greatest timestamp, or null when the series has none.</summary>
    Result<TimeSample?> Last(ulong seriesId);

    /// <summary>Registers an event table and returns its id; the same schema again gets its id.</summary>
    Result<ulong> RegisterEventTable(TimeEventTableSchema schema);

    /// <summary>Appends an event whose cells follow the table's fields, and returns its id.</summary>
    Result<ulong> AppendEvent(ulong tableId, long timestampUnixNanos, IReadOnlyList<TimeCell> cells);

    /// <summary>
    /// Returns at most <paramref name="limit"/> events with fromInclusive &lt;= timestamp &lt;
    /// toExclusive, in time order.
    /// </summary>
    Result<IReadOnlyList<TimeWideEvent>> QueryEvents(ulong tableId, long fromInclusive, long toExclusive, int limit);

    /// <summary>
    /// Returns at most <paramref name="limit"/> events whose Inverted field at
    /// <paramref name="fieldOrdinal"/> equals <paramref name="exactValue"/>, in time order.
    /// </summary>
    Result<IReadOnlyList<TimeWideEvent>> LookupInverted(ulong tableId, ushort fieldOrdinal, string exactValue, int limit);

    /// <summary>
    /// Searches the FullText field at <paramref name="fieldOrdinal"/> for the words of
    /// <paramref name="query"/>; at most <paramref name="limit"/> hits, highest score first.
    /// </summary>
    Result<IReadOnlyList<TimeSearchHit>> SearchFullText(ulong tableId, ushort fieldOrdinal, string query, int limit);
}
