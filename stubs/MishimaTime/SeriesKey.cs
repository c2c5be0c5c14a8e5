// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
namespace MishimaTime;

/// <summary>A series' metric name and label pairs.</summary>
public sealed record SeriesKey(string MetricName, IReadOnlyDictionary<string, string> Labels);
