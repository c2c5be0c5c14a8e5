// The library's example: runs each job once on a database in a temporary folder, prints what comes
// back, then opens the file again after Dispose and reads the data back.
using System.Collections;
using Velreza.Result;
using Velreza.Result.Errors;
using Velreza.Time;
using Velreza.Time.MishimaTime;

// The new temporary folder has no example.db yet, so OpenOrCreate below takes its create path.
string folder = Directory.CreateTempSubdirectory("mishima-time-example").FullName;
string path = Path.Combine(folder, "example.db");
var store = new MishimaTimeStore();

// A maxActiveSeries of 10 caps the database at ten series. Value exits the process on any error,
// so later lines can rely on each earlier call having worked.
ITimeSession session = Value(store.OpenOrCreate(path, maxActiveSeries: 10), "OpenOrCreate");
ulong cpu = Value(session.RegisterSeries(new TimeSeriesKey("cpu", new Dictionary<string, string> { ["host"] = "a" })), "RegisterSeries");
Show(session.AppendSample(cpu, 1_000, 0.5), "AppendSample");
// The batch is appended out of time order (3000, then 2000). The half-open range [0, 3000) below
// therefore returns the samples at 1000 and 2000 in time order and leaves out 3000.
Show(session.AppendSampleBatch(cpu, [new TimeSample(3_000, 0.9), new TimeSample(2_000, 0.7)]), "AppendSampleBatch");
Value(session.QueryRange(cpu, 0, 3_000, 10), "QueryRange [0, 3000)");
// This returns the sample at 3000, the greatest timestamp, even though 2000 was appended after it.
Value(session.Last(cpu), "Last");

ulong logs = Value(
    session.RegisterEventTable(new TimeEventTableSchema("logs", [
        new TimeEventField("level", "Utf8String", TimeEventIndexKind.Inverted),
        new TimeEventField("message", "Utf8String", TimeEventIndexKind.FullText),
        new TimeEventField("latency", "Float64", TimeEventIndexKind.None)])),
    "RegisterEventTable");
// Cells follow the schema's field order: level, message, latency.
Value(session.AppendEvent(logs, 1_500, [Text("error"), Text("Disk full on disk 2"), new TimeCell("Float64", false, F64: 12.5)]), "AppendEvent");
Value(session.AppendEvent(logs, 2_500, [Text("info"), Text("disk checked"), new TimeCell("Float64", IsNull: true)]), "AppendEvent");
Value(session.QueryEvents(logs, 0, 10_000, 10), "QueryEvents");
// Ordinal 0 is level, the Inverted field, so only the event at 1500 matches "error".
Value(session.LookupInverted(logs, 0, "error", 10), "LookupInverted level = error");
Value(session.SearchFullText(logs, 1, "disk", 10), "SearchFullText 'disk'");
Value(session.Doctor(), "Doctor");
session.Dispose();
// Show is used rather than Value because an error is expected here, and Value would end the
// process on it.
Show(session.Doctor(), "Doctor after Dispose");

// The cpu and logs ids handed out by the first session are used again on the reopened database.
ITimeSession reopened = Value(store.Open(path), "Open");
Value(reopened.QueryRange(cpu, 0, long.MaxValue, 10), "QueryRange after reopening");
Value(reopened.QueryEvents(logs, 0, long.MaxValue, 10), "QueryEvents after reopening");
Value(reopened.Doctor(), "Doctor after reopening");
reopened.Dispose();
Directory.Delete(folder, recursive: true);

static TimeCell Text(string text) => new("Utf8String", false, Utf8: text);

// On failure this prints the error and exits with code 1, so it never returns a default value.
static T Value<T>(Result<T> result, string job)
{
    if (!result.IsSuccess(out T value, out IError error))
    {
        Console.WriteLine($"{job}: error {error.Code}: {error.Message}");
        Environment.Exit(1);
    }

    Console.WriteLine($"{job}: {Describe(value)}");
    return value;
}

static void Show(Result result, string job) =>
    Console.WriteLine(result.IsError(out IError error) ? $"{job}: error {error.Code}: {error.Message}" : $"{job}: ok");

// Calls itself for nested values. A cell prints its first non-null payload. The object? casts let
// the ?? chain mix its types. The "not string" arm keeps a string from being listed as its
// characters.
static string Describe(object? value) => value switch
{
    null => "null",
    TimeWideEvent e => $"#{e.EventId} at {e.TimestampUnixNanos}: {Describe(e.Cells)}",
    TimeCell cell => cell.IsNull ? "null" : $"{(object?)cell.Utf8 ?? (object?)cell.F64 ?? (object?)cell.I64 ?? (object?)cell.U64 ?? cell.Boolean}",
    IEnumerable items and not string => $"[{string.Join(", ", items.Cast<object?>().Select(Describe))}]",
    _ => value.ToString()!,
};
