namespace Norrinix.Core.Install;

/// <summary>Shares a download speed limit between every file of an install.</summary>
public sealed class BandwidthLimiter(TimeProvider time)
{
    /// <summary>Bytes per second; 0 means no limit.</summary>
    public long Rate { get; set; }
}
