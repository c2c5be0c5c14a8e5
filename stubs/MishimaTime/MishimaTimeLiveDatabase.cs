// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;
using MishimaTime.Model;
using MishimaWire;
using Velreza.Result;
using Velreza.Result.Errors;

namespace MishimaTime;

/// <summary>
/// A small file-backed store. The primary file holds a header (magic, format version,
/// MaxActiveSeries); the WAL beside it (the path with ".wal" appended) holds every registration
/// and append, flushed before the call returns, and is replayed on open. Failures are errors with
/// a blank code.
/// </summary>
public sealed class MishimaTimeLiveDatabase : IDisposable
{
    private const int Magic = 0x5453484D;
    private const int FormatVersion = 1;
    private const byte SeriesRecord = 1, SampleRecord = 2, TableRecord = 3, EventRecord = 4;

    private readonly List<(SeriesKey Key, List<SamplePoint> Samples)> _series = new();
    private readonly List<Table> _tables = new();
    private readonly string _primaryPath;
    private readonly int _maxActiveSeries;

    /// <summary>Null while the WAL is replayed, so that replayed records are not written again.</summary>
    private BinaryWriter? _wal;

    private MishimaTimeLiveDatabase(string path, int maxActiveSeries)
    {
        _primaryPath = Path.GetFullPath(path);
        _maxActiveSeries = maxActiveSeries;
    }

    internal static Result<MishimaTimeLiveDatabase> Create(string path, int maxActiveSeries)
    {
        try
        {
            using (var primary = new BinaryWriter(new FileStream(path, FileMode.CreateNew)))
            {
                primary.Write(Magic);
                primary.Write(FormatVersion);
                primary.Write(maxActiveSeries);
            }

            var database = new MishimaTimeLiveDatabase(path, maxActiveSeries);
            database._wal = new BinaryWriter(new FileStream(path + ".wal", FileMode.Create));
            database.Log(wal => { wal.Write(Magic); wal.Write(FormatVersion); });
            return Result.Success(database);
        }
        catch (IOException ex)
        {
            return Result.Error<MishimaTimeLiveDatabase>(Refused(ex.Message));
        }
    }

    internal static Result<MishimaTimeLiveDatabase> Open(string path)
    {
        try
        {
            int maxActiveSeries;
            using (var primary = new BinaryReader(File.OpenRead(path)))
            {
                if (!HasHeader(primary))
                {
                    return Result.Error<MishimaTimeLiveDatabase>(Refused($"'{path}' is not a database of this format."));
                }

                maxActiveSeries = primary.ReadInt32();
            }

            var database = new MishimaTimeLiveDatabase(path, maxActiveSeries);
            var stream = new FileStream(path + ".wal", FileMode.Open);
            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                if (!HasHeader(reader))
                {
                    stream.Dispose();
                    return Result.Error<MishimaTimeLiveDatabase>(Refused($"'{path}.wal' is not a WAL of this format."));
                }

                while (stream.Position < stream.Length)
                {
                    database.Replay(reader);
                }
            }

            database._wal = new BinaryWriter(stream);
            return Result.Success(database);
        }
        catch (IOException ex)
        {
            return Result.Error<MishimaTimeLiveDatabase>(Refused(ex.Message));
        }
    }

    public Result<TimeDoctorReport> TryDoctor() =>
        Result.Success(new TimeDoctorReport(
            _primaryPath,
            _primaryPath + ".wal",
            _series.Count,
            _series.Sum(series => (long)series.Samples.Count),
            _tables.Count,
            _tables.Sum(table => (long)table.Events.Count),
            new FileInfo(_primaryPath).Length,
            _wal!.BaseStream.Length,
            _maxActiveSeries,
            FormatVersion,
            FormatVersion));

    public Result<SeriesId> TryRegisterSeries(SeriesKey key)
    {
        int index = _series.FindIndex(series => series.Key.MetricName == key.MetricName
            && series.Key.Labels.Count == key.Labels.Count
            && series.Key.Labels.All(label => key.Labels.TryGetValue(label.Key, out string? value) && value == label.Value));
        if (index >= 0)
        {
            return Result.Success(new SeriesId((ulong)index + 1));
        }

        if (_maxActiveSeries > 0 && _series.Count >= _maxActiveSeries)
        {
            return Result.Error<SeriesId>(Refused($"The database already holds its maximum of {_maxActiveSeries} series."));
        }

        Log(wal =>
        {
            wal.Write(SeriesRecord);
            wal.Write(key.MetricName);
            wal.Write(key.Labels.Count);
            foreach (KeyValuePair<string, string> label in key.Labels)
            {
                wal.Write(label.Key);
                wal.Write(label.Value);
            }
        });
        _series.Add((new SeriesKey(key.MetricName, new Dictionary<string, string>(key.Labels)), new List<SamplePoint>()));
        return Result.Success(new SeriesId((ulong)_series.Count));
    }

    public Result TryAppend(SeriesId seriesId, long timestampUnixNanos, double value) =>
        TryAppendBatch(seriesId, new[] { new SamplePoint(timestampUnixNanos, value) });

    public Result TryAppendBatch(SeriesId seriesId, IReadOnlyList<SamplePoint> samples)
    {
        if (FindSamples(seriesId) is not { } series)
        {
            return Result.Error(UnknownSeries(seriesId));
        }

        Log(wal =>
        {
            foreach (SamplePoint sample in samples)
            {
                wal.Write(SampleRecord);
                wal.Write(seriesId.Value);
                wal.Write(sample.TimestampUnixNanos);
                wal.Write(sample.Value);
            }
        });
        series.AddRange(samples);
        return Result.Success();
    }

    public Result<IReadOnlyList<SamplePoint>> TryQueryRange(SeriesId seriesId, long fromInclusive, long toExclusive, int limit)
    {
        if (FindSamples(seriesId) is not { } series)
        {
            return Result.Error<IReadOnlyList<SamplePoint>>(UnknownSeries(seriesId));
        }

        return Result.Success<IReadOnlyList<SamplePoint>>(series
            .Where(sample => sample.TimestampUnixNanos >= fromInclusive && sample.TimestampUnixNanos < toExclusive)
            .OrderBy(sample => sample.TimestampUnixNanos)
            .Take(limit)
            .ToArray());
    }

    public Result<SamplePoint?> TryLast(SeriesId seriesId)
    {
        if (FindSamples(seriesId) is not { } series)
        {
            return Result.Error<SamplePoint?>(UnknownSeries(seriesId));
        }

        return Result.Success<SamplePoint?>(series.Count == 0 ? null : series.MaxBy(sample => sample.TimestampUnixNanos));
    }

    public Result<EventTableId> TryRegisterEventTable(EventTableSchema schema)
    {
        int index = _tables.FindIndex(table => table.Schema.TableName == schema.TableName);
        if (index >= 0)
        {
            return _tables[index].Schema.Fields.SequenceEqual(schema.Fields)
                ? Result.Success(new EventTableId((ulong)index + 1))
                : Result.Error<EventTableId>(Refused($"Event table '{schema.TableName}' is registered with other fields."));
        }

        Log(wal =>
        {
            wal.Write(TableRecord);
            wal.Write(schema.TableName);
            wal.Write(schema.Fields.Count);
            foreach (EventFieldSpec field in schema.Fields)
            {
                wal.Write(field.Name);
                wal.Write((byte)field.WireType);
                wal.Write((byte)field.IndexKind);
            }
        });
        _tables.Add(new Table(schema, new List<WideEventRecord>()));
        return Result.Success(new EventTableId((ulong)_tables.Count));
    }

    public Result<ulong> TryAppendEvent(EventTableId tableId, long timestampUnixNanos, ImmutableArray<MishimaCellValue> cells)
    {
        if (FindTable(tableId) is not { } table)
        {
            return Result.Error<ulong>(UnknownTable(tableId));
        }

        IReadOnlyList<EventFieldSpec> fields = table.Schema.Fields;
        if (cells.Length != fields.Count || cells.Where((cell, i) => !cell.IsNull && cell.WireType != fields[i].WireType).Any())
        {
            return Result.Error<ulong>(Refused($"The cells do not match the fields of table '{table.Schema.TableName}'."));
        }

        Log(wal =>
        {
            wal.Write(EventRecord);
            wal.Write(tableId.Value);
            wal.Write(timestampUnixNanos);
            wal.Write(cells.Length);
            foreach (MishimaCellValue cell in cells)
            {
                WriteCell(wal, cell);
            }
        });
        table.Events.Add(new WideEventRecord((ulong)table.Events.Count + 1, timestampUnixNanos, cells));
        return Result.Success((ulong)table.Events.Count);
    }

    public Result<IReadOnlyList<WideEventRecord>> TryQueryEvents(EventTableId tableId, long fromInclusive, long toExclusive, int limit)
    {
        if (FindTable(tableId) is not { } table)
        {
            return Result.Error<IReadOnlyList<WideEventRecord>>(UnknownTable(tableId));
        }

        return InTimeOrder(table.Events.Where(e => e.TimestampUnixNanos >= fromInclusive && e.TimestampUnixNanos < toExclusive), limit);
    }

    public Result<IReadOnlyList<WideEventRecord>> TryLookupInverted(EventTableId tableId, ushort fieldOrdinal, string exactValue, int limit)
    {
        if (!FindIndexed(tableId, fieldOrdinal, EventFieldIndexKind.Inverted).IsSuccess(out Table? table, out IError? error))
        {
            return Result.Error<IReadOnlyList<WideEventRecord>>(error);
        }

        return InTimeOrder(
            table.Events.Where(e => !e.Cells[fieldOrdinal].IsNull && e.Cells[fieldOrdinal].GetUtf8String() == exactValue),
            limit);
    }

    public Result<IReadOnlyList<EventSearchHit>> TrySearchFullText(EventTableId tableId, ushort fieldOrdinal, string query, int limit)
    {
        if (!FindIndexed(tableId, fieldOrdinal, EventFieldIndexKind.FullText).IsSuccess(out Table? table, out IError? error))
        {
            return Result.Error<IReadOnlyList<EventSearchHit>>(error);
        }

        var queryWords = new HashSet<string>(Words(query), StringComparer.OrdinalIgnoreCase);
        return Result.Success<IReadOnlyList<EventSearchHit>>(table.Events
            .Where(e => !e.Cells[fieldOrdinal].IsNull)
            .Select(e => new EventSearchHit(e.EventId, e.TimestampUnixNanos, Words(e.Cells[fieldOrdinal].GetUtf8String()).Count(queryWords.Contains)))
            .Where(hit => hit.Score > 0)
            .OrderByDescending(hit => hit.Score)
            .ThenBy(hit => hit.TimestampUnixNanos)
            .Take(limit)
            .ToArray());
    }

    public void Dispose() => _wal?.Dispose();

    private static bool HasHeader(BinaryReader reader) => reader.ReadInt32() == Magic && reader.ReadInt32() == FormatVersion;

    private static SimpleError Refused(string message) => new(string.Empty, message);

    private static SimpleError UnknownSeries(SeriesId id) => Refused($"Unknown series id {id.Value}.");

    private static SimpleError UnknownTable(EventTableId id) => Refused($"Unknown event table id {id.Value}.");

    private static IEnumerable<string> Words(string text) =>
        Regex.Matches(text, @"[\p{L}\p{N}]+").Select(match => match.Value);

    private static Result<IReadOnlyList<WideEventRecord>> InTimeOrder(IEnumerable<WideEventRecord> events, int limit) =>
        Result.Success<IReadOnlyList<WideEventRecord>>(events.OrderBy(e => e.TimestampUnixNanos).Take(limit).ToArray());

    private List<SamplePoint>? FindSamples(SeriesId id) =>
        id.Value >= 1 && id.Value <= (ulong)_series.Count ? _series[(int)id.Value - 1].Samples : null;

    private Table? FindTable(EventTableId id) =>
        id.Value >= 1 && id.Value <= (ulong)_tables.Count ? _tables[(int)id.Value - 1] : null;

    private Result<Table> FindIndexed(EventTableId id, ushort fieldOrdinal, EventFieldIndexKind kind)
    {
        if (FindTable(id) is not { } table)
        {
            return Result.Error<Table>(UnknownTable(id));
        }

        return fieldOrdinal < table.Schema.Fields.Count && table.Schema.Fields[fieldOrdinal].IndexKind == kind
            ? Result.Success(table)
            : Result.Error<Table>(Refused($"Field {fieldOrdinal} of table '{table.Schema.TableName}' has no {kind} index."));
    }

    private void Log(Action<BinaryWriter> write)
    {
        if (_wal is not null)
        {
            write(_wal);
            _wal.Flush();
        }
    }

    private void Replay(BinaryReader reader)
    {
        switch (reader.ReadByte())
        {
            case SeriesRecord:
                string metricName = reader.ReadString();
                var labels = new Dictionary<string, string>();
                for (int count = reader.ReadInt32(); count > 0; count--)
                {
                    labels.Add(reader.ReadString(), reader.ReadString());
                }

                TryRegisterSeries(new SeriesKey(metricName, labels));
                break;
            case SampleRecord:
                TryAppend(new SeriesId(reader.ReadUInt64()), reader.ReadInt64(), reader.ReadDouble());
                break;
            case TableRecord:
                string tableName = reader.ReadString();
                var fields = new EventFieldSpec[reader.ReadInt32()];
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = new EventFieldSpec(reader.ReadString(), (MishimaWireType)reader.ReadByte(), (EventFieldIndexKind)reader.ReadByte());
                }

                TryRegisterEventTable(new EventTableSchema(tableName, fields));
                break;
            case EventRecord:
                var tableId = new EventTableId(reader.ReadUInt64());
                long timestampUnixNanos = reader.ReadInt64();
                var cells = new MishimaCellValue[reader.ReadInt32()];
                for (int i = 0; i < cells.Length; i++)
                {
                    cells[i] = ReadCell(reader);
                }

                TryAppendEvent(tableId, timestampUnixNanos, cells.ToImmutableArray());
                break;
            default:
                throw new IOException("The WAL holds a record of an unknown kind.");
        }
    }

    private static void WriteCell(BinaryWriter wal, MishimaCellValue cell)
    {
        wal.Write((byte)cell.WireType);
        wal.Write(cell.IsNull);
        if (cell.IsNull)
        {
            return;
        }

        switch (cell.WireType)
        {
            case MishimaWireType.Utf8String: wal.Write(cell.GetUtf8String()); break;
            case MishimaWireType.Float64: wal.Write(cell.GetDouble()); break;
            case MishimaWireType.Int64: wal.Write(cell.GetInt64()); break;
            case MishimaWireType.UInt64: wal.Write(cell.GetUInt64()); break;
            case MishimaWireType.Boolean: wal.Write(cell.GetBoolean()); break;
        }
    }

    private static MishimaCellValue ReadCell(BinaryReader reader)
    {
        var wireType = (MishimaWireType)reader.ReadByte();
        if (reader.ReadBoolean())
        {
            return MishimaCellValue.NullOf(wireType);
        }

        return wireType switch
        {
            MishimaWireType.Utf8String => MishimaCellValue.Utf8String(reader.ReadString()),
            MishimaWireType.Float64 => MishimaCellValue.Double(reader.ReadDouble()),
            MishimaWireType.Int64 => MishimaCellValue.Int64(reader.ReadInt64()),
            MishimaWireType.UInt64 => MishimaCellValue.UInt64(reader.ReadUInt64()),
            MishimaWireType.Boolean => MishimaCellValue.Boolean(reader.ReadBoolean()),
            _ => throw new IOException($"The WAL holds a cell of unknown wire type {wireType}."),
        };
    }

    private sealed record Table(EventTableSchema Schema, List<WideEventRecord> Events);
}
