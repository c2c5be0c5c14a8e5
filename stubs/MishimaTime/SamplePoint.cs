// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
namespace MishimaTime;

/// <summary>One sample of a series.</summary>
public readonly record struct SamplePoint(long TimestampUnixNanos, double Value);
