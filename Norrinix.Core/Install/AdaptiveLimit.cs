namespace Norrinix.Core.Install;

/// <summary>
/// The small lane's concurrency, adapted per window (AIMD): congestion halves it once a window, down to the floor;
/// a clean window adds one, toward the start value and, while the speed keeps up, toward the ceiling.
/// </summary>
public sealed class AdaptiveLimit(int start, int min, int max)
{
    private readonly object gate = new();
    private readonly int start = Math.Clamp(start, Math.Max(1, min), Math.Max(1, max));
    private readonly int min = Math.Max(1, min);
    private readonly int max = Math.Max(Math.Max(1, min), max);
    private int limit = Math.Clamp(start, Math.Max(1, min), Math.Max(1, max));
    private long pausedUntil;
    private bool congested;
    private int errors;
    private double lastSpeed;

    public int Limit { get { lock (gate) return limit; } }

    /// <summary>Timestamp before which the lane starts no new file.</summary>
    public long PausedUntil { get { lock (gate) return pausedUntil; } }

    /// <summary>The server said it is overloaded: fewer files at once, and a pause.</summary>
    public void Congestion(long now, long pause)
    {
        lock (gate)
        {
            if (!congested) limit = Math.Max(min, limit / 2);
            congested = true;
            pausedUntil = Math.Max(pausedUntil, now + pause);
        }
    }

    /// <summary>The network could not be reached: a pause, the concurrency unchanged.</summary>
    public void Pause(long now, long pause)
    {
        lock (gate) pausedUntil = Math.Max(pausedUntil, now + pause);
    }

    /// <summary>Another failure: the window is not clean.</summary>
    public void Error()
    {
        lock (gate) errors++;
    }

    public void EndWindow(double bytesPerSecond)
    {
        lock (gate)
        {
            if (!congested && errors == 0 && (limit < start || bytesPerSecond >= lastSpeed))
                limit = Math.Min(max, limit + 1);
            lastSpeed = bytesPerSecond;
            congested = false;
            errors = 0;
        }
    }
}
