/*
 * Adapts a MishimaTime live database to the ITimeSession contract by converting this layer's types
 * (series keys, samples, event-table schemas and cells) into the library's native types and back.
 * Each public operation follows the same path. It returns an error if the session is disposed,
 * validates or converts its inputs locally, calls one Try method on the wrapped database, and then
 * converts the native result. Validation errors raised here are returned as they are, while errors
 * from the database go through Map. The only state is the database and a disposed flag, and
 * Dispose releases the database at most once.
 */
using System.Collections.Immutable;
using MishimaTime;
using MishimaTime.Model;
using MishimaWire;
using Velreza.Result;
using Velreza.Result.Errors;

namespace Velreza.Time.MishimaTime;

using Result = global::Velreza.Result.Result;

/// <summary>
/// Owns the database it is given; after Dispose, every operation returns a failed result instead of
/// touching that database.
/// </summary>
public sealed class MishimaTimeSession : ITimeSession
{
    private readonly MishimaTimeLiveDatabase _database;

    /// <summary>
    /// Set only by Dispose and never cleared; EnsureNotDisposed reads it at the start of every
    /// public operation.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// A null database throws at construction rather than failing later on first use.
    /// </summary>
    internal MishimaTimeSession(MishimaTimeLiveDatabase database)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
    }

    public Result<TimeDoctorReport> Doctor()
    {
        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error<TimeDoctorReport>(error);
        }

        Result<global::MishimaTime.TimeDoctorReport> result = _database.TryDoctor();
        // Result.Map runs the projection only on success, so a failed doctor call keeps its native
        // error, which is routed through Map below.
        Result<TimeDoctorReport> mapped = result.Map(static native =>
            new TimeDoctorReport(
                native.PrimaryPath,
                native.WalPath,
                native.ActiveSeriesCount,
                native.TotalSampleCount,
                native.ActiveEventTableCount,
                native.TotalEventCount,
                native.PrimaryLengthBytes,
                native.WalLengthBytes,
                native.MaxActiveSeries,
                native.PrimaryFormatVersion,
                native.WalFormatVersion));

        if (!mapped.IsSuccess(out TimeDoctorReport report, out IError mapError))
        {
            return Result.Error<TimeDoctorReport>(Map(mapError));
        }

        return Result.Success(report);
    }

    public Result<ulong> RegisterSeries(TimeSeriesKey key)
    {
        // A null key throws, whereas bad contents inside a non-null key come back as a failed
        // result with code TM_INVALID_ARGUMENT.
        ArgumentNullException.ThrowIfNull(key);

        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error<ulong>(error);
        }

        // Both checks run before the database is called, so a blank metric name such as "  " never
        // reaches registration.
        if (string.IsNullOrWhiteSpace(key.MetricName))
        {
            return Result.Error<ulong>(TimeErrors.Error("Metric name is required.", "TM_INVALID_ARGUMENT"));
        }

        // An empty labels dictionary is accepted; only a missing one is rejected.
        if (key.Labels is null)
        {
            return Result.Error<ulong>(TimeErrors.Error("Labels dictionary is required (use an empty dictionary for none).", "TM_INVALID_ARGUMENT"));
        }

        var nativeKey = new SeriesKey(key.MetricName, key.Labels);
        Result<SeriesId> result = _database.TryRegisterSeries(nativeKey);

        if (result.IsSuccess(out SeriesId id, out IError registerError))
        {
            // The native SeriesId is unwrapped to its raw ulong, which callers pass back as
            // seriesId to the append and query methods.
            return Result.Success(id.Value);
        }

        return Result.Error<ulong>(Map(registerError));
    }

    public Result AppendSample(ulong seriesId, long timestampUnixNanos, double value)
    {
        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error(error);
        }

        // The series id is not checked here; an unknown id is left to the database to reject.
        Result result = _database.TryAppend(new SeriesId(seriesId), timestampUnixNanos, value);
        if (result.IsSuccess())
        {
            // On success the database's own result is returned unchanged.
            return result;
        }

        result.IsError(out IError appendError);
        return Result.Error(Map(appendError));
    }

    public Result AppendSampleBatch(ulong seriesId, IReadOnlyList<TimeSample> samples)
    {
        ArgumentNullException.ThrowIfNull(samples);

        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error(error);
        }

        // Samples are copied one for one, in the caller's order, into native points; an empty list
        // yields an empty batch that is still sent to the database.
        var batch = new SamplePoint[samples.Count];
        for (int i = 0; i < samples.Count; i++)
        {
            batch[i] = new SamplePoint(samples[i].TimestampUnixNanos, samples[i].Value);
        }

        Result result = _database.TryAppendBatch(new SeriesId(seriesId), batch);
        if (result.IsSuccess())
        {
            return result;
        }

        result.IsError(out IError appendError);
        return Result.Error(Map(appendError));
    }

    public Result<IReadOnlyList<TimeSample>> QueryRange(ulong seriesId, long fromInclusive, long toExclusive, int limit)
    {
        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error<IReadOnlyList<TimeSample>>(error);
        }

        // The range bounds and limit are passed through unchanged, so any check on them happens
        // inside the database.
        Result<IReadOnlyList<SamplePoint>> result =
            _database.TryQueryRange(new SeriesId(seriesId), fromInclusive, toExclusive, limit);

        if (!result.IsSuccess(out IReadOnlyList<SamplePoint> points, out IError queryError))
        {
            return Result.Error<IReadOnlyList<TimeSample>>(Map(queryError));
        }

        // Points are copied into a new array, so the returned list shares no storage with the
        // native result.
        TimeSample[] converted = new TimeSample[points.Count];
        for (int i = 0; i < points.Count; i++)
        {
            converted[i] = new TimeSample(points[i].TimestampUnixNanos, points[i].Value);
        }

        return Result.Success<IReadOnlyList<TimeSample>>(converted);
    }

    public Result<TimeSample?> Last(ulong seriesId)
    {
        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error<TimeSample?>(error);
        }

        Result<SamplePoint?> result = _database.TryLast(new SeriesId(seriesId));
        if (!result.IsSuccess(out SamplePoint? point, out IError lastError))
        {
            return Result.Error<TimeSample?>(Map(lastError));
        }

        // A series with no samples is a success carrying null, not an error.
        TimeSample? converted = point.HasValue
            ? new TimeSample(point.Value.TimestampUnixNanos, point.Value.Value)
            : null;

        return Result.Success(converted);
    }

    public Result<ulong> RegisterEventTable(TimeEventTableSchema schema)
    {
        ArgumentNullException.ThrowIfNull(schema);

        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error<ulong>(error);
        }

        // Conversion errors are already in this layer's form, so they skip Map.
        Result<EventTableSchema> nativeResult = ToNativeSchema(schema);
        if (!nativeResult.IsSuccess(out EventTableSchema? nativeSchema, out IError schemaError))
        {
            return Result.Error<ulong>(schemaError);
        }

        // A successful conversion always produces a schema, which is why the null-forgiving
        // operator is used here.
        Result<EventTableId> registered = _database.TryRegisterEventTable(nativeSchema!);
        if (registered.IsSuccess(out EventTableId id, out IError registerError))
        {
            return Result.Success(id.Value);
        }

        return Result.Error<ulong>(Map(registerError));
    }

    public Result<ulong> AppendEvent(ulong tableId, long timestampUnixNanos, IReadOnlyList<TimeCell> cells)
    {
        ArgumentNullException.ThrowIfNull(cells);

        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error<ulong>(error);
        }

        // Every cell is decoded before the append, so one bad cell rejects the whole event and the
        // database is never called.
        Result<ImmutableArray<MishimaCellValue>> decodedCells = DecodeCells(cells);
        if (!decodedCells.IsSuccess(out ImmutableArray<MishimaCellValue> nativeCells, out IError decodeError))
        {
            return Result.Error<ulong>(decodeError);
        }

        Result<ulong> result = _database.TryAppendEvent(new EventTableId(tableId), timestampUnixNanos, nativeCells);
        if (result.IsSuccess(out ulong id, out IError appendError))
        {
            return Result.Success(id);
        }

        return Result.Error<ulong>(Map(appendError));
    }

    public Result<IReadOnlyList<TimeWideEvent>> QueryEvents(ulong tableId, long fromInclusive, long toExclusive, int limit)
    {
        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error<IReadOnlyList<TimeWideEvent>>(error);
        }

        Result<IReadOnlyList<WideEventRecord>> result =
            _database.TryQueryEvents(new EventTableId(tableId), fromInclusive, toExclusive, limit);

        if (!result.IsSuccess(out IReadOnlyList<WideEventRecord> records, out IError queryError))
        {
            return Result.Error<IReadOnlyList<TimeWideEvent>>(Map(queryError));
        }

        var converted = new TimeWideEvent[records.Count];
        for (int i = 0; i < records.Count; i++)
        {
            converted[i] = ToDto(records[i]);
        }

        return Result.Success<IReadOnlyList<TimeWideEvent>>(converted);
    }

    public Result<IReadOnlyList<TimeWideEvent>> LookupInverted(ulong tableId, ushort fieldOrdinal, string exactValue, int limit)
    {
        // A null value throws, but an empty string is passed to the database like any other value.
        ArgumentNullException.ThrowIfNull(exactValue);

        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error<IReadOnlyList<TimeWideEvent>>(error);
        }

        Result<IReadOnlyList<WideEventRecord>> result =
            _database.TryLookupInverted(new EventTableId(tableId), fieldOrdinal, exactValue, limit);

        if (!result.IsSuccess(out IReadOnlyList<WideEventRecord> records, out IError lookupError))
        {
            return Result.Error<IReadOnlyList<TimeWideEvent>>(Map(lookupError));
        }

        var converted = new TimeWideEvent[records.Count];
        for (int i = 0; i < records.Count; i++)
        {
            converted[i] = ToDto(records[i]);
        }

        return Result.Success<IReadOnlyList<TimeWideEvent>>(converted);
    }

    public Result<IReadOnlyList<TimeSearchHit>> SearchFullText(ulong tableId, ushort fieldOrdinal, string query, int limit)
    {
        ArgumentNullException.ThrowIfNull(query);

        Result ensure = EnsureNotDisposed();
        if (!ensure.IsSuccess())
        {
            ensure.IsError(out IError error);
            return Result.Error<IReadOnlyList<TimeSearchHit>>(error);
        }

        Result<IReadOnlyList<EventSearchHit>> result =
            _database.TrySearchFullText(new EventTableId(tableId), fieldOrdinal, query, limit);

        if (!result.IsSuccess(out IReadOnlyList<EventSearchHit> hits, out IError searchError))
        {
            return Result.Error<IReadOnlyList<TimeSearchHit>>(Map(searchError));
        }

        // Scores and event ids are copied as they are, with no filtering or re-ranking.
        var converted = new TimeSearchHit[hits.Count];
        for (int i = 0; i < hits.Count; i++)
        {
            // Hits keep the order the library returns.
            converted[i] = new TimeSearchHit(hits[i].EventId, hits[i].TimestampUnixNanos, hits[i].Score);
        }

        return Result.Success<IReadOnlyList<TimeSearchHit>>(converted);
    }

    public void Dispose()
    {
        // Repeated calls return early, so the database is disposed at most once.
        if (_disposed)
        {
            return;
        }

        // The flag is set before the database is disposed, so later operations see the session as
        // disposed even if that disposal throws.
        _disposed = true;
        _database.Dispose();
    }

    /// <summary>
    /// Uses the same TM_INVALID_ARGUMENT code as argument validation, so the message is what tells
    /// a disposed session apart.
    /// </summary>
    private Result EnsureNotDisposed()
    {
        return _disposed
            ? Result.Error(TimeErrors.Error("Time session is disposed.", "TM_INVALID_ARGUMENT"))
            : Result.Success();
    }

    /// <summary>
    /// Builds one native field spec per field, in order, and stops at the first field whose wire
    /// type name is rejected.
    /// </summary>
    private static Result<EventTableSchema> ToNativeSchema(TimeEventTableSchema schema)
    {
        var fields = new List<EventFieldSpec>(schema.Fields.Count);

        foreach (TimeEventField field in schema.Fields)
        {
            // Parsing ignores case, so "int64" and "Int64" both match; a name that parses to
            // Unknown is rejected just like one that does not parse.
            if (!Enum.TryParse(field.WireTypeName, ignoreCase: true, out MishimaWireType wireType) ||
                wireType == MishimaWireType.Unknown)
            {
                return Result.Error<EventTableSchema>(TimeErrors.Error($"Unknown wire type '{field.WireTypeName}'.", "TM_INVALID_ARGUMENT"));
            }

            fields.Add(
                new EventFieldSpec(
                    field.Name,
                    wireType,
                    (EventFieldIndexKind)field.IndexKind));
        }

        // An ArgumentException from the native schema constructor becomes a failed result carrying
        // its message, so schema validation does not throw to the caller.
        try
        {
            return Result.Success(new EventTableSchema(schema.TableName, fields));
        }
        catch (ArgumentException ex)
        {
            return Result.Error<EventTableSchema>(TimeErrors.Error(ex.Message, "TM_INVALID_ARGUMENT"));
        }
    }

    private static Result<ImmutableArray<MishimaCellValue>> DecodeCells(IReadOnlyList<TimeCell> cells)
    {
        // Capacity is set to the exact cell count, which MoveToImmutable at the end relies on.
        ImmutableArray<MishimaCellValue>.Builder builder = ImmutableArray.CreateBuilder<MishimaCellValue>(cells.Count);

        foreach (TimeCell cell in cells)
        {
            // The type name is checked before the null flag, so even a null cell needs a valid
            // wire type name.
            if (!Enum.TryParse(cell.WireTypeName, ignoreCase: true, out MishimaWireType wireType) || wireType == MishimaWireType.Unknown)
            {
                return Result.Error<ImmutableArray<MishimaCellValue>>(
                    TimeErrors.Error($"Unknown wire type '{cell.WireTypeName}'.", "TM_INVALID_ARGUMENT"));
            }

            if (cell.IsNull)
            {
                // A null cell keeps its wire type, so the database still knows which type the
                // missing value has.
                builder.Add(MishimaCellValue.NullOf(wireType));
                continue;
            }

            Result<MishimaCellValue> decoded = DecodeNonNullCell(wireType, cell);
            if (!decoded.IsSuccess(out MishimaCellValue value, out IError error))
            {
                return Result.Error<ImmutableArray<MishimaCellValue>>(error);
            }

            builder.Add(value);
        }

        // MoveToImmutable requires the count to equal the capacity; every loop pass that does not
        // return adds exactly one value, so the count equals cells.Count here.
        return Result.Success(builder.MoveToImmutable());
    }

    /// <summary>
    /// Reads only the payload field that matches the wire type and ignores the others.
    /// </summary>
    private static Result<MishimaCellValue> DecodeNonNullCell(MishimaWireType wireType, TimeCell cell)
    {
        if (wireType == MishimaWireType.Utf8String)
        {
            // Missing text becomes an empty string rather than an error, unlike the other four
            // types, which require their payload.
            return Result.Success(MishimaCellValue.Utf8String(cell.Utf8 ?? string.Empty));
        }

        if (wireType == MishimaWireType.Float64)
        {
            if (cell.F64 is null)
            {
                return Result.Error<MishimaCellValue>(TimeErrors.Error("Double cell missing F64.", "TM_INVALID_ARGUMENT"));
            }

            return Result.Success(MishimaCellValue.Double(cell.F64.Value));
        }

        if (wireType == MishimaWireType.Int64)
        {
            if (cell.I64 is null)
            {
                return Result.Error<MishimaCellValue>(TimeErrors.Error("Int64 cell missing I64.", "TM_INVALID_ARGUMENT"));
            }

            return Result.Success(MishimaCellValue.Int64(cell.I64.Value));
        }

        if (wireType == MishimaWireType.UInt64)
        {
            if (cell.U64 is null)
            {
                return Result.Error<MishimaCellValue>(TimeErrors.Error("UInt64 cell missing U64.", "TM_INVALID_ARGUMENT"));
            }

            return Result.Success(MishimaCellValue.UInt64(cell.U64.Value));
        }

        if (wireType == MishimaWireType.Boolean)
        {
            if (cell.Boolean is null)
            {
                return Result.Error<MishimaCellValue>(TimeErrors.Error("Boolean cell missing value.", "TM_INVALID_ARGUMENT"));
            }

            return Result.Success(MishimaCellValue.Boolean(cell.Boolean.Value));
        }

        // Any parsed wire type other than these five is rejected here.
        return Result.Error<MishimaCellValue>(TimeErrors.Error($"Unsupported cell wire type '{wireType}' in MVP.", "TM_INVALID_ARGUMENT"));
    }

    private static TimeWideEvent ToDto(WideEventRecord record)
    {
        // Cells keep the record's order, so each one still lines up with its field position in the
        // table schema.
        var cells = new TimeCell[record.Cells.Length];
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i] = EncodeCell(record.Cells[i]);
        }

        return new TimeWideEvent(record.EventId, record.TimestampUnixNanos, cells);
    }

    private static TimeCell EncodeCell(MishimaCellValue cell)
    {
        // The enum member name is used as the type name, which DecodeCells parses back, so these
        // five types survive a query-then-append round trip.
        string typeName = cell.WireType.ToString();

        if (cell.IsNull)
        {
            return new TimeCell(typeName, IsNull: true);
        }

        if (cell.WireType == MishimaWireType.Utf8String)
        {
            return new TimeCell(typeName, IsNull: false, Utf8: cell.GetUtf8String());
        }

        if (cell.WireType == MishimaWireType.Float64)
        {
            return new TimeCell(typeName, IsNull: false, F64: cell.GetDouble());
        }

        if (cell.WireType == MishimaWireType.Int64)
        {
            return new TimeCell(typeName, IsNull: false, I64: cell.GetInt64());
        }

        if (cell.WireType == MishimaWireType.UInt64)
        {
            return new TimeCell(typeName, IsNull: false, U64: cell.GetUInt64());
        }

        if (cell.WireType == MishimaWireType.Boolean)
        {
            return new TimeCell(typeName, IsNull: false, Boolean: cell.GetBoolean());
        }

        // Other wire types come back as a non-null cell with no payload field set.
        return new TimeCell(typeName, IsNull: false);
    }

    private static IError Map(IError error)
    {
        // An error whose code is null, empty or whitespace is rebuilt through TimeErrors.Error
        // from its message alone; an error that has a code passes through unchanged.
        return string.IsNullOrWhiteSpace(error.Code) ? TimeErrors.Error(error.Message) : error;
    }
}
