namespace Norrinix.Core.Install;

/// <summary>Shares a download speed limit between every file of an install.</summary>
public sealed class BandwidthLimiter(TimeProvider time)
{
    private readonly object gate = new();
    private long rate;
    // The timestamp at which the bytes granted so far have been paid for.
    private long paidUntil;

    /// <summary>Bytes per second; 0 means no limit.</summary>
    public long Rate
    {
        get => Interlocked.Read(ref rate);
        set => Interlocked.Exchange(ref rate, Math.Max(0, value));
    }

    /// <summary>Waits until <paramref name="bytes"/> more bytes fit under the limit.</summary>
    public async ValueTask WaitAsync(long bytes, CancellationToken ct)
    {
        var limit = Rate;
        if (limit <= 0 || bytes <= 0) return;
        long wait;
        lock (gate)
        {
            var now = time.GetTimestamp();
            // Time left unused gives back at most one second of bytes at once.
            paidUntil = Math.Max(paidUntil, now - time.TimestampFrequency);
            paidUntil += (long)(bytes * (double)time.TimestampFrequency / limit);
            wait = paidUntil - now;
        }
        if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait / (double)time.TimestampFrequency), time, ct).ConfigureAwait(false);
    }
}
