/*
 * Holds immutable download tuning with defaults for segment and parallelism limits, timeouts,
 * retry counts and delays. It also has an HTTP/3 switch, whose effective value Http3Requested
 * resolves from an environment variable, then a caller setting, then true.
 */
namespace Norrinix.Core;

public sealed record DownloadOptions
{
    /// <summary>
    /// 8L &lt;&lt; 20 is 8 MiB; MinSegmentBytes and MinStealBytes below are 1 MiB and 4 MiB, built
    /// the same way.
    /// </summary>
    public long SegmentThreshold { get; init; } = 8L << 20;
    public int Connections { get; init; } = 4;

    public long ParallelBelowBytesPerSecond { get; init; } = 4_000_000;
    public TimeSpan ParallelProbeWindow { get; init; } = TimeSpan.FromSeconds(1);
    public int SmallFileParallelism { get; init; } = 8;

    public long MinSegmentBytes { get; init; } = 1L << 20;
    public long MinStealBytes { get; init; } = 4L << 20;
    public int MaxSegments { get; init; } = 64;

    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(20);
    public int MaxAttempts { get; init; } = 5;
    public int MaxTotalAttempts { get; init; } = 40;

    public long ProgressResetBytes { get; init; } = 256 * 1024;
    public TimeSpan RetryBaseDelay { get; init; } = TimeSpan.FromSeconds(1);
    public TimeSpan RetryMaxDelay { get; init; } = TimeSpan.FromSeconds(16);
    public TimeSpan RetryAfterCap { get; init; } = TimeSpan.FromSeconds(30);

    public bool Http3 { get; init; } = true;

    /// <summary>
    /// The environment variable wins when it parses: "off" gives false whatever the setting. An
    /// unrecognized value such as "maybe" falls through to setting, and a null setting gives true.
    /// </summary>
    public static bool Http3Requested(bool? setting) =>
        ParseSwitch(Environment.GetEnvironmentVariable("NORRINIX_HTTP3")) ?? setting ?? true;

    /// <summary>
    /// Input is trimmed and lower-cased first, so " YES " is true; null or any other word yields
    /// null.
    /// </summary>
    public static bool? ParseSwitch(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "0" or "false" or "off" or "no" => false,
            "1" or "true" or "on" or "yes" => true,
            _ => null
        };
}
