/*
 * An immutable summary of one install run, with bulk and small transfers counted apart and rates
 * derived from them.
 */
namespace Norrinix.Core;

public sealed record InstallStatistics(
    TimeSpan Duration,
    long BulkBytes,
    TimeSpan BulkActive,
    int BulkFiles,
    long SmallBytes,
    TimeSpan SmallActive,
    int SmallFiles,
    int SmallResponses,
    int SmallHttp2Responses,
    int SmallInFlightMax,
    int SmallLimitFinal,
    int Retries,
    IReadOnlyDictionary<string, int> RetryKinds,
    int Failed)
{
    /// <summary>
    /// The rate uses active time rather than Duration, and zero active time yields 0.
    /// </summary>
    public double BulkBytesPerSecond => BulkActive > TimeSpan.Zero
        ? BulkBytes / BulkActive.TotalSeconds
        : 0;

    public double SmallBytesPerSecond => SmallActive > TimeSpan.Zero
        ? SmallBytes / SmallActive.TotalSeconds
        : 0;

    /// <summary>
    /// The cast to double avoids integer division, so 3 of 4 responses gives 0.75.
    /// </summary>
    public double Http2Share => SmallResponses <= 0
        ? 0
        : SmallHttp2Responses / (double)SmallResponses;
}
