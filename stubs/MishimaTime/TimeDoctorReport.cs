// Stand-in for the MishimaTime package, which no registry serves: only what this project calls.
namespace MishimaTime;

/// <summary>A database's files, counts, limit and format versions.</summary>
public sealed record TimeDoctorReport(
    string PrimaryPath,
    string WalPath,
    int ActiveSeriesCount,
    long TotalSampleCount,
    int ActiveEventTableCount,
    long TotalEventCount,
    long PrimaryLengthBytes,
    long WalLengthBytes,
    int MaxActiveSeries,
    int PrimaryFormatVersion,
    int WalFormatVersion);
