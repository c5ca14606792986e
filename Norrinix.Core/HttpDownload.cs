/*
 * Holds the settings and outcome records for one HTTP download, a thread-safe throughput meter,
 * and a policy that decides when requests should use HTTP/3. TransferMeter keeps timestamped
 * running totals in a sliding window and reports the rate as growth since the oldest sample still
 * inside that window. Http3Policy starts enabled only when HTTP/3 was requested and QUIC is
 * supported. Observe, ReportFailure and ReportThroughput feed it evidence, and any of them may
 * call Disable. Nothing shown turns the policy back on, and the Disabled event fires only on the
 * first change.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Norrinix.Core;

public sealed record DownloadRequest(
    string Url,
    string PartialPath,
    string Destination,
    string Sha256,
    long Size,
    string Name
)
{
    public bool FollowRedirects { get; init; } = true;
    public string IntegrityError { get; init; } = CoreText.IntegrityFailed;
    public string RedirectError { get; init; } = CoreText.UnsafeRedirect;
    public string SizeError { get; init; } = CoreText.DownloadTooLarge;
}

public sealed record DownloadResult(
    long Bytes,
    long Downloaded,
    TimeSpan Duration,
    int Connections,
    string Protocols,
    string Colo,
    string CacheStatus,
    int Requests,
    int Retries,
    string Mode
);

public sealed class TransferMeter
{
    private readonly object gate = new();
    /// <summary>
    /// Each entry pairs a Stopwatch timestamp with the running byte total at that moment.
    /// </summary>
    private readonly Queue<(long At, long Total)> samples = [];
    private readonly long window;
    private readonly long sampleEvery;
    private long total;

    public TransferMeter()
        : this(TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(250)) { }

    internal TransferMeter(TimeSpan window, TimeSpan sampleEvery)
    {
        // Both durations are converted to Stopwatch ticks so they can be compared directly with
        // timestamp differences.
        this.window = (long)(window.TotalSeconds * Stopwatch.Frequency);
        this.sampleEvery = Math.Max(1, (long)(sampleEvery.TotalSeconds * Stopwatch.Frequency));
    }

    public long TotalBytes
    {
        get
        {
            lock (gate)
            {
                return total;
            }
        }
    }

    public void Add(long bytes)
    {
        if (bytes <= 0)
            return;
        var now = Stopwatch.GetTimestamp();
        lock (gate)
        {
            // After a gap longer than the window, the history restarts from the current total, so
            // idle time does not lower the rate.
            if (samples.Count == 0 || now - samples.Last().At > window)
            {
                samples.Clear();
                samples.Enqueue((now, total));
            }
            total += bytes;
            // A new sample is recorded only once sampleEvery ticks have passed since the newest
            // one.
            if (now - samples.Last().At >= this.sampleEvery)
                samples.Enqueue((now, total));
            // At least two samples are kept, and the oldest is dropped only while the second is
            // also older than the window.
            while (samples.Count > 2 && now - samples.ElementAt(1).At > window)
                samples.Dequeue();
        }
    }

    public double BytesPerSecond
    {
        get
        {
            var now = Stopwatch.GetTimestamp();
            lock (gate)
            {
                if (samples.Count == 0)
                    return 0;
                var start = samples.Peek();
                // Picks the newest sample that is at least a window old, or the oldest sample if
                // none is. With a 3s window and samples aged 4.0s, 3.2s and 1.0s, the start is the
                // 3.2s one, so the rate is the bytes added since then divided by 3.2.
                foreach (var sample in samples)
                {
                    if (now - sample.At < window)
                        break;
                    start = sample;
                }
                var elapsed = now - start.At;
                // When less than one sampling interval has elapsed, the rate is 0 rather than a
                // value divided by a tiny interval.
                return
                    elapsed < sampleEvery
                        ? 0
                        : (total - start.Total) / ((double)elapsed / Stopwatch.Frequency);
            }
        }
    }
}

public sealed class Http3Policy(bool requested, bool quicSupported)
{
    /// <summary>
    /// Reports under 1 MiB are ignored, and both protocols need 4 MiB in total before their speeds
    /// are compared.
    /// </summary>
    private const long MinSample = 1024 * 1024;
    private const long MinTotal = 4 * MinSample;

    private long h3Bytes;
    private long tcpBytes;
    private double h3Seconds;
    private double tcpSeconds;
    private bool enabled = requested && quicSupported;
    private bool advertised;
    private bool seen;
    private readonly object gate = new();

    public bool Requested { get; } = requested;
    public bool QuicSupported { get; } = quicSupported;

    public bool Enabled
    {
        get
        {
            lock (gate)
                return enabled;
        }
    }

    public string DisabledReason { get; private set; }

    public event Action<string> Disabled;

    public string State
    {
        get
        {
            lock (gate)
                return
                    enabled ? "enabled"
                    : !Requested ? "off"
                    : !QuicSupported ? "unsupported"
                    : "disabled";
        }
    }

    public bool ExpectH3
    {
        get
        {
            lock (gate)
                return enabled && (advertised || seen);
        }
    }

    public Version RequestVersion(bool tcpLane, bool multiplexed = false)
    {
        // A TCP lane, or a disabled policy, gets HTTP/2 when multiplexed and HTTP/1.1 otherwise.
        // All other requests get HTTP/3.
        return tcpLane || !Enabled ? multiplexed ? HttpVersion.Version20 : HttpVersion.Version11 : HttpVersion.Version30;
    }

    public void Observe(Version protocol, bool altSvcH3, bool expectedH3)
    {
        if (protocol.Major >= 3)
        {
            lock (gate)
                seen = true;
            return;
        }
        bool wasEnabled;
        lock (gate)
        {
            if (altSvcH3)
                advertised = true;
            wasEnabled = enabled;
        }
        // A non-HTTP/3 response disables the policy if HTTP/3 was expected, or if HTTP/3 has never
        // been advertised or seen.
        if (!wasEnabled)
            return;
        if (expectedH3)
            Disable("fallback");
        else if (!altSvcH3 && !ExpectH3)
            Disable("not_advertised");
    }

    public void ReportFailure(bool expectedH3, Version protocol, Exception error)
    {
        if (!Enabled)
            return;
        var handshake = false;
        // Walks the whole inner-exception chain and matches the QUIC exception by its type name.
        for (var item = error; item is not null; item = item.InnerException)
            handshake |= item.GetType().FullName == "System.Net.Quic.QuicException";
        if ((expectedH3 || protocol?.Major >= 3) || handshake)
            Disable("error");
    }

    public void ReportThroughput(Version protocol, long bytes, double seconds)
    {
        if (bytes < MinSample || seconds < 0.2)
            return;
        bool slower;
        lock (gate)
        {
            if (protocol.Major >= 3)
            {
                h3Bytes += bytes;
                h3Seconds += seconds;
            }
            else
            {
                tcpBytes += bytes;
                tcpSeconds += seconds;
            }
            // Example: 8 MiB over HTTP/3 in 4s is 2 MiB/s, and 8 MiB over TCP in 1s is 8 MiB/s.
            // Since 2 is below half of 8, HTTP/3 is disabled.
            slower =
                enabled
                && h3Bytes >= MinTotal
                && tcpBytes >= MinTotal
                && (h3Bytes / h3Seconds) < 0.5 * (tcpBytes / tcpSeconds);
        }
        if (slower)
            Disable("slower");
    }

    public void Disable(string reason)
    {
        bool changed;
        lock (gate)
        {
            // Only the first change from enabled records a reason, and the event is raised outside
            // the lock.
            changed = enabled;
            enabled = false;
            if (changed)
                DisabledReason = reason;
        }
        if (changed)
            Disabled?.Invoke(reason);
    }
}
