namespace Velreza.Time;

/// <summary>Identifies a series by metric name and label pairs.</summary>
public sealed record TimeSeriesKey(string MetricName, IReadOnlyDictionary<string, string> Labels);
