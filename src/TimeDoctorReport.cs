namespace Velreza.Time;

/// <summary>What Doctor reports of a database: its files, counts, limit and format versions.</summary>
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
