/*
 * Exercises MishimaTimeStore end to end against a real database file in a temporary folder:
 * sessions are created or opened, series and event tables are registered, samples and events are
 * appended, and the results of queries, reports and failures are checked. Every call returns a
 * Result, which the Ok helpers unwrap (failing the test on an error) and the Code helper reads on
 * an expected error. Each test builds its own session, and a test that reopens a file disposes the
 * first session before opening it again.
 */
using Velreza.Result;
using Velreza.Result.Errors;
using Velreza.Time;
using Velreza.Time.MishimaTime;
using Xunit;

namespace Velreza.Time.MishimaTime.Tests;

using Result = global::Velreza.Result.Result;

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose after it, so each test gets a fresh
/// folder and no database is shared between tests.
/// </summary>
public sealed class MishimaTimeStoreTests : IDisposable
{
    /// <summary>
    /// The message column's type is written in lower case, and registration is expected to succeed,
    /// so type names are matched without regard to case. The six columns line up in order with the
    /// six cells built by Event.
    /// </summary>
    private static readonly TimeEventTableSchema Logs = new("logs", [
        new("level", "Utf8String", TimeEventIndexKind.Inverted),
        new("message", "utf8string", TimeEventIndexKind.FullText),
        new("f", "Float64", TimeEventIndexKind.None),
        new("i", "Int64", TimeEventIndexKind.None),
        new("u", "UInt64", TimeEventIndexKind.None),
        new("b", "Boolean", TimeEventIndexKind.None)]);

    private readonly string _folder = Directory.CreateTempSubdirectory("mishima-time-tests").FullName;
    private readonly MishimaTimeStore _store = new();

    private string DbPath => Path.Combine(_folder, "test.db");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void CreateReportsAndOpenAfterDisposeSeesTheSameData()
    {
        ulong series, table;
        TimeDoctorReport report;
        using (ITimeSession session = Ok(_store.Create(DbPath, maxActiveSeries: 5)))
        {
            series = Ok(session.RegisterSeries(Key("cpu")));
            Ok(session.AppendSample(series, 10, 1.5));
            table = Ok(session.RegisterEventTable(Logs));
            Ok(session.AppendEvent(table, 10, Event("info", "started")));
            report = Ok(session.Doctor());
        }

        // Comparing one tuple checks all seven report fields at once, including the expected
        // ".wal" path beside the primary file.
        Assert.Equal(
            (DbPath, DbPath + ".wal", 1, 1L, 1, 1L, 5),
            (report.PrimaryPath, report.WalPath, report.ActiveSeriesCount, report.TotalSampleCount, report.ActiveEventTableCount, report.TotalEventCount, report.MaxActiveSeries));
        using ITimeSession reopened = Ok(_store.Open(DbPath));
        // The reopened session is given no series limit, yet its report equals the first one, so
        // the limit of 5 is kept in the file.
        Assert.Equal(report, Ok(reopened.Doctor()));
        // Registering an existing key or schema again returns the id it already has rather than a
        // new one.
        Assert.Equal(series, Ok(reopened.RegisterSeries(Key("cpu"))));
        Assert.Equal(table, Ok(reopened.RegisterEventTable(Logs)));
        Assert.Equal(new[] { new TimeSample(10, 1.5) }, Ok(reopened.QueryRange(series, 0, 100, 10)));
        Assert.Equal(Event("info", "started"), Assert.Single(Ok(reopened.QueryEvents(table, 0, 100, 10))).Cells);
    }

    [Fact]
    public void OpenOrCreateCreatesWhenMissingAndOpensWhenPresent()
    {
        using (ITimeSession created = Ok(_store.OpenOrCreate(DbPath, maxActiveSeries: 3)))
        {
            Ok(created.RegisterSeries(Key("cpu")));
        }

        using ITimeSession opened = Ok(_store.OpenOrCreate($" {DbPath} "));
        TimeDoctorReport report = Ok(opened.Doctor());
        Assert.Equal((1, 3), (report.ActiveSeriesCount, report.MaxActiveSeries));
    }

    [Fact]
    public void RegisterSeriesGivesEachKeyOneId()
    {
        using ITimeSession session = Ok(_store.Create(DbPath));
        ulong a = Ok(session.RegisterSeries(Key("cpu", "a")));
        Assert.NotEqual(a, Ok(session.RegisterSeries(Key("cpu", "b"))));
        Assert.Equal(a, Ok(session.RegisterSeries(Key("cpu", "a"))));
    }

    [Fact]
    public void LastIsTheLatestSampleOrNull()
    {
        using ITimeSession session = Ok(_store.Create(DbPath));
        ulong cpu = Ok(session.RegisterSeries(Key("cpu")));
        Ok(session.AppendSample(cpu, 20, 2));
        // This sample is appended later but is older, so Last must choose by timestamp (20), not
        // by order of append.
        Ok(session.AppendSample(cpu, 10, 1));
        Assert.Equal(new TimeSample(20, 2), Ok(session.Last(cpu)));
        // A series with no samples succeeds with null rather than failing.
        Assert.Null(Ok(session.Last(Ok(session.RegisterSeries(Key("idle"))))));
    }

    [Fact]
    public void QueryRangeIsHalfOpenInTimeOrderAndLimited()
    {
        using ITimeSession session = Ok(_store.Create(DbPath));
        ulong cpu = Ok(session.RegisterSeries(Key("cpu")));
        Ok(session.AppendSampleBatch(cpu, [new(30, 3), new(10, 1), new(40, 4), new(20, 2)]));
        // The range [10, 40) includes 10 but not 40, and results come back sorted even though the
        // batch was not.
        Assert.Equal(new TimeSample[] { new(10, 1), new(20, 2), new(30, 3) }, Ok(session.QueryRange(cpu, 10, 40, 10)));
        // With a limit of 1, the earliest sample in the range is the one kept.
        Assert.Equal(new[] { new TimeSample(10, 1) }, Ok(session.QueryRange(cpu, 0, 100, 1)));
    }

    [Fact]
    public void EventsComeBackAsTheyWentIn()
    {
        using ITimeSession session = Ok(_store.Create(DbPath));
        ulong table = Ok(session.RegisterEventTable(Logs));
        // Event ids count up from 1 in order of append, whatever the timestamp.
        Assert.Equal(1UL, Ok(session.AppendEvent(table, 20, Event("warn", "late"))));
        Assert.Equal(2UL, Ok(session.AppendEvent(table, 10, Event("info", "early"))));
        // The event at 20 falls outside [0, 20), leaving only the event appended second.
        TimeWideEvent early = Assert.Single(Ok(session.QueryEvents(table, 0, 20, 10)));
        Assert.Equal((2UL, 10L), (early.EventId, early.TimestampUnixNanos));
        Assert.Equal(Event("info", "early"), early.Cells);
    }

    [Fact]
    public void LookupAndFullTextSearchFindTheRightEvents()
    {
        using ITimeSession session = Ok(_store.Create(DbPath));
        ulong table = Ok(session.RegisterEventTable(Logs));
        Ok(session.AppendEvent(table, 10, Event("error", "disk full")));
        Ok(session.AppendEvent(table, 20, Event("info", "Disk check: disk ok, disk fine")));
        Ok(session.AppendEvent(table, 30, Event("error", "network down")));
        Assert.Equal(new ulong[] { 1, 3 }, Ok(session.LookupInverted(table, 0, "error", 10)).Select(e => e.EventId));
        // The upper-case query still matches. Event 2 contains "disk" three times and scores 3.0,
        // event 1 once and scores 1.0, and hits are ranked by score.
        Assert.Equal(new[] { (2UL, 3.0), (1UL, 1.0) }, Ok(session.SearchFullText(table, 1, "DISK", 10)).Select(h => (h.EventId, h.Score)));
    }

    [Fact]
    public void EveryCallAfterDisposeIsAnInvalidArgument()
    {
        ITimeSession session = Ok(_store.Create(DbPath));
        session.Dispose();
        // A second Dispose must not throw.
        session.Dispose();
        Assert.All(
            new Result[]
            {
                session.Doctor(), session.RegisterSeries(Key("cpu")), session.AppendSample(1, 1, 1),
                session.AppendSampleBatch(1, []), session.QueryRange(1, 0, 1, 1), session.Last(1),
                session.RegisterEventTable(Logs), session.AppendEvent(1, 1, []), session.QueryEvents(1, 0, 1, 1),
                session.LookupInverted(1, 0, "x", 1), session.SearchFullText(1, 1, "x", 1),
            },
            result => Assert.Equal("TM_INVALID_ARGUMENT", Code(result)));
    }

    [Fact]
    public void BadArgumentsAreInvalidArguments()
    {
        Assert.Equal("TM_INVALID_ARGUMENT", Code(_store.OpenOrCreate(" ")));
        using ITimeSession session = Ok(_store.Create(DbPath));
        ulong table = Ok(session.RegisterEventTable(Logs));
        // Every cell is marked not null but carries no payload, and no name here is Utf8String, so
        // none of them may take a full-text index. The test expects each result to be rejected, as
        // well as a blank metric name and null labels.
        Assert.All(
            new[] { "Nope", "Unknown", "42", "Float64", "Int64", "UInt64", "Boolean" }
                .SelectMany(name => new Result[]
                {
                    session.AppendEvent(table, 1, [new TimeCell(name, false)]),
                    session.RegisterEventTable(new("t", [new("f", name, TimeEventIndexKind.FullText)])),
                })
                .Append(session.RegisterSeries(new(" ", new Dictionary<string, string>())))
                .Append(session.RegisterSeries(new("cpu", null!))),
            result => Assert.Equal("TM_INVALID_ARGUMENT", Code(result)));
    }

    [Fact]
    public void LibraryFailuresWithNoCodeGetTheDefaultCode()
    {
        using ITimeSession session = Ok(_store.Create(DbPath, maxActiveSeries: 1));
        Ok(session.RegisterSeries(Key("cpu")));
        ulong table = Ok(session.RegisterEventTable(Logs));
        // With a limit of 1 series, "mem" exceeds it. Series 99 was never registered, column 1 has
        // a full-text index rather than an inverted one, the file already exists and the
        // ".missing" path does not.
        Assert.All(
            new Result[]
            {
                session.RegisterSeries(Key("mem")), session.AppendSample(99, 1, 1), session.LookupInverted(table, 1, "x", 10),
                _store.Create(DbPath), _store.Open(DbPath + ".missing"),
            },
            result => Assert.Equal("TM_ERROR", Code(result)));
    }

    private static TimeSeriesKey Key(string metricName, string host = "a") =>
        new(metricName, new Dictionary<string, string> { ["host"] = host });

    private static TimeCell[] Event(string level, string message) =>
    [
        new("Utf8String", false, Utf8: level), new("Utf8String", false, Utf8: message), new("Float64", false, F64: 0.5),
        new("Int64", false, I64: -2), new("UInt64", false, U64: ulong.MaxValue), new("Boolean", IsNull: true),
    ];

    private static T Ok<T>(Result<T> result)
    {
        // On success the error is null, hence the null-conditional when passing its message.
        Assert.True(result.IsSuccess(out T value, out IError error), error?.Message);
        return value;
    }

    private static void Ok(Result result) => Assert.True(result.IsSuccess());

    private static string Code(Result result)
    {
        Assert.True(result.IsError(out IError error));
        return error.Code;
    }
}
