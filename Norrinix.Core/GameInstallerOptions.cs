using System;
using System.Threading.Tasks;

namespace Norrinix.Core;

/// <summary>
/// Tuning and injected policy for the game installer. Plain with-expression
/// overrides for test shortcuts; knobs the live flow overrides
/// still make absent-key defaulting matter.
/// </summary>
public sealed record GameInstallerOptions
{
    /// <summary>Current verified ManifestEnvelope to adopt when
    /// game-manifest.json is absent or malformed. The app host refreshes
    /// this with each released Build so first install stays near launch
    /// size at any patch age.</summary>
    public string ManifestUrl { get; init; } = GameDistribution.ManifestUrl;
    /// <summary>SHA-256 of <see cref="ManifestUrl"/>'s compressed bytes.
    /// The verified envelope also carries its own outer hash and ECDSA
    /// signature; this pin lets the installer reject a stale edge copy
    /// before reading it.</summary>
    public string ManifestSha256 { get; init; } = GameDistribution.ManifestSha256;
    /// <summary>Exact expected manifest-*.json.gz size (7924599). With
    /// the SHA this makes bootstrap bandwidth deterministic: partial
    /// resume after interruption, no retry on Content-Length mismatch.</summary>
    public long ManifestBytes { get; init; } = GameDistribution.ManifestBytes;
    /// <summary>Bytes above which a missing file joins the bulk lane
    /// rather than its game subdirectory's small lane.</summary>
    public long BulkThreshold { get; init; } = 8L * 1024 * 1024;
    /// <summary>Total in-flight bulk-lane files.</summary>
    public int BulkFiles { get; init; } = 3;
    /// <summary>Starting per-subdirectory small-lane concurrency
    /// (measured perf 2 files/s at 8; pure-small
    /// trial: 20-file shards → 23 Mbps of a provider that
    /// single-connection-caps at ~25).</summary>
    public int SmallConcurrencyStart { get; init; } = 24;
    /// <summary>Adaptation floor (clean windows creep toward start).</summary>
    public int SmallConcurrencyMin { get; init; } = 4;
    /// <summary>Per-subdirectory class ceiling: 101 Mbps peak at
    /// c=96. This bounds
    /// filesystem in-flight state; genuine 503/429/Retry-After still
    /// shrinks AIMD.</summary>
    public int SmallConcurrencyMax { get; init; } = 96;
    /// <summary>Maximum concurrent small-lane files whose
    /// hash-compressed fetch race connection per subdirectory: the first
    /// finalized stream wins, the loser is cancelled mid-compressed-
    /// stream, and its network pressure never reaches the game store.</summary>
    public int SmallConnections { get; init; } = 3;
    /// <summary>Headers deadline per GET attempt (20 s).</summary>
    public TimeSpan HeaderTimeout { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>Per-read idle timeout (30 s).</summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>Headroom kept free beyond the staging bytes (2 GiB).</summary>
    public long DiskMarginBytes { get; init; } = 1L << 31;
    /// <summary>Free-space probe for the staging volume. Injected for
    /// deterministic tests; the default reads the OS volume.</summary>
    public Func<string, long> FreeSpaceProbe { get; init; } =
        DiskSpace.FreeBytes;
    /// <summary>Time source for progress records and the in-place
    /// rollback grace — injected
    /// for deterministic tests. Delays
    /// (retries, HTTP timeouts) are solver mechanics and stay on
    /// Task.Delay/CancellationTokenSource real time, exactly the
    /// archive installer's split.</summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;
    /// <summary>TCP/TLS connect bound per fresh connection — kills
    /// connect hangs in seconds; a
    /// timed-out connect is a recoverable connection fault.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);
    /// <summary>Base backoff, doubled and jittered per attempt:
    /// 1 s (was 2 s — a transient GET failure costs at
    /// most 1 s before same-fingerprint retry; mid-file resume absorbs
    /// breaks, a fast failure is just a free connection).</summary>
    public TimeSpan RetryBaseDelay { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>Backoff cap per attempt.</summary>
    public TimeSpan RetryMaxDelay { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>Ceiling for an honored single Retry-After — remaining
    /// integrity budget does not matter: over the cap the edge is
    /// saturated, and the next interval covers it.</summary>
    public TimeSpan RetryAfterCap { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>Origin 404 continuation count before solver-clear in
    /// progress. The driver reports solver-clearing progress and waits for
    /// the publication-repair integration.</summary>
    public int NotFoundRetries { get; init; } = 5;
    /// <summary>Origin 404 continuation wait, also shown to the UI.</summary>
    public TimeSpan NotFoundRetryDelay { get; init; } = TimeSpan.FromSeconds(24);
    /// <summary>Integrity attempts per planned write, each a fresh
    /// origin GET with its own mismatch cap.</summary>
    public int IntegrityAttempts { get; init; } = 3;
    /// <summary>Served-byte local-read cap per file (7 raced file-hash
    /// reads + 1 staging pre-classification).</summary>
    public int LocalAttempts { get; init; } = 8;
    /// <summary>AIMD window length.</summary>
    public TimeSpan AdaptWindow { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>Worker backoff added after a congestion window.
    /// One shared dispatch pause.</summary>
    public TimeSpan CongestionPause { get; init; } = TimeSpan.FromSeconds(2);
    /// <summary>After ten consecutive network-class faults, the driver
    /// restarts the game and reports wait-for-network for this period
    /// while continuing the heal probes (45 s).</summary>
    public TimeSpan NetworkWaitAfter { get; init; } = TimeSpan.FromSeconds(45);
    /// <summary>Throttle for serve-progress records; continuation and
    /// file-boundary records are never throttled.</summary>
    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(250);
    /// <summary>Span bounding the byte-differential speed estimate.</summary>
    public TimeSpan SpeedWindow { get; init; } = TimeSpan.FromSeconds(5);
    /// <summary>Cadence of the per-lane rate diagnostic log — solver
    /// mechanics, <i>not</i> serve-progress.json.</summary>
    public TimeSpan RateLogInterval { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>Concurrent local file-hash workers per lane (the warm
    /// reconcile scans every file; cores/2 clamped 2–8).</summary>
    public int HashWorkers { get; init; } =
        Math.Clamp(Environment.ProcessorCount / 2, 2, 8);
    /// <summary>Whether the game runtime is running. Injected: the app host
    /// probes Process.GetProcessesByName.
    /// The default conservatively reports not-running.</summary>
    public Func<string, bool> GameRunning { get; init; } = _ => false;
}
