/*
 * Downloads one file over HTTPS into a partial file, checks its SHA-256, and moves it into place.
 * Small files, and files when only one connection is allowed, use a single GET that resumes from
 * the end of the partial. Larger files use parallel range requests that write into a preallocated
 * file. A JSON segment ledger beside the partial records how far each range got, so a later run
 * can resume. Transient failures are retried with backoff, and a stuck segment can be requeued. A
 * server that refuses ranges drops the transfer to a single GET, and a hash mismatch gets one
 * clean restart. Throughput and failures are reported to the HTTP/3 policy, and every outcome is
 * written to the optional structured log.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Norrinix.Core;

public sealed partial class Downloader : IDisposable
{
    /// <summary>
    /// Format tag that Persist writes into every segment ledger, alongside the file size and hash.
    /// </summary>
    public const string StateFormat = "norrinix-segments-v1";
    /// <summary>
    /// Cut points between segments are rounded down to multiples of 64 KiB in PrepareTable, Take
    /// and Spread. A segment's End is only unaligned when it is the file's own end.
    /// </summary>
    private const int Alignment = 65536;
    /// <summary>
    /// ArrayPool may hand back a larger array, so every network read is sliced to exactly this many
    /// bytes.
    /// </summary>
    private const int BufferSize = 256 * 1024;
    /// <summary>
    /// Upper bound on how long an idle segmented worker sleeps before it asks the table for work
    /// again.
    /// </summary>
    private static readonly TimeSpan SegmentPollInterval = TimeSpan.FromMilliseconds(200);
    private readonly HttpClient http;
    /// <summary>
    /// Starts at 0. The first DownloadAsync swaps it to 1, so the HTTP/3 state is logged once per
    /// Downloader however many files go through it.
    /// </summary>
    private int loggedState;

    public DownloadOptions Options { get; }
    public Http3Policy Http3 { get; }
    public Action<string, IReadOnlyList<KeyValuePair<string, string>>>? Log { get; set; }
    /// <summary>
    /// Receives every byte read from the network. In segmented mode this includes bytes dropped
    /// after a steal shortened a segment, so it can exceed what reached disk.
    /// </summary>
    public TransferMeter Meter { get; } = new();
    internal HttpClient Http => http;
    public string UserAgent { get; } = $"Norrinix-Launcher/{LauncherTrust.CurrentVersion}";

    /// <summary>
    /// Uses the handler from CreateHandler built with the same options, so ConnectTimeout follows
    /// them.
    /// </summary>
    public Downloader(DownloadOptions? options = null,
        Action<string, IReadOnlyList<KeyValuePair<string, string>>>? log = null)
        : this(CreateHandler(options), options, log)
    {
    }

    public Downloader(HttpMessageHandler handler, DownloadOptions? options = null,
        Action<string, IReadOnlyList<KeyValuePair<string, string>>>? log = null)
        : this(handler, options, log, null)
    {
    }

    /// <summary>
    /// A non-null quicSupported replaces the runtime QUIC probe, which lets the HTTP/3 policy be
    /// built for either case.
    /// </summary>
    internal Downloader(HttpMessageHandler handler, DownloadOptions? options,
        Action<string, IReadOnlyList<KeyValuePair<string, string>>>? log, bool? quicSupported)
    {
        Options = options ?? new DownloadOptions();
        Log = log;
        Http3 = new Http3Policy(Options.Http3, quicSupported ?? QuicSupported());
        // Every time the policy disables HTTP/3 a log event is written with its reason.
        Http3.Disabled += reason => Write("download_http3_disabled", ("reason", reason));
        // No overall client timeout is set: stalls are caught per read by IdleTimer and caller
        // cancellation comes through the token, so a long but moving transfer is never cut off.
        http = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        // HTTP/3 is only the default when the policy starts enabled. Together with
        // RequestVersionOrLower, the client can still negotiate down to HTTP/2 or HTTP/1.1.
        http.DefaultRequestVersion = Http3.Enabled ? HttpVersion.Version30 : HttpVersion.Version11;
        http.DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
    }

    /// <summary>
    /// Redirects, decompression and cookies are all off, so the bytes written to disk are exactly
    /// the bytes that Content-Length, Content-Range and the hash describe. Pooled connections are
    /// dropped after 30 s idle and recycled after 10 min.
    /// </summary>
    public static SocketsHttpHandler CreateHandler(DownloadOptions? options = null) =>
        new()
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            ConnectTimeout = (options ?? new DownloadOptions()).ConnectTimeout,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        };

    // The static, rather than instance, QUIC surface means a missing msquic never becomes a method stub.
    private static bool QuicSupported()
    {
        // Only the listed load or platform errors count as "no QUIC"; any other exception
        // propagates.
        try
        {
            return System.Net.Quic.QuicConnection.IsSupported;
        }
        catch (Exception ex) when (ex is DllNotFoundException or TypeInitializationException or PlatformNotSupportedException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Each request is a GET whose HTTP version is chosen by the policy from the lane flags. The
    /// single path passes multiplexed true, and segment requests pass tcpLane for worker 0 only.
    /// </summary>
    internal HttpRequestMessage CreateRequest(Uri uri, bool tcpLane = false, bool multiplexed = false) =>
        new(HttpMethod.Get, uri)
        {
            Version = Http3.RequestVersion(tcpLane, multiplexed),
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };

    public async Task<DownloadResult> DownloadAsync(DownloadRequest request,
        Action<long>? progress, CancellationToken ct)
    {
        // The size must lie between 0 and 16 GiB inclusive (17,179,869,184 bytes), and the hash
        // must pass UpdateEngine.IsHash before anything touches disk.
        if (!UpdateEngine.IsHash(request.Sha256) || request.Size is < 0 or > 16 * 1024L * 1024 * 1024)
            throw new InvalidDataException(CoreText.InvalidFileSizeOrHash);
        // Only absolute https URLs without user info are accepted.
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0)
            throw new InvalidDataException(CoreText.HttpsRequired);
        // Exchange returns the old value, so only the first call on this instance sees 0 and
        // writes the HTTP/3 state event.
        if (Interlocked.Exchange(ref loggedState, 1) == 0)
        {
            Write("download_http3", ("state", Http3.State),
                ("quic", Http3.QuicSupported ? "1" : "0"), ("requested", Http3.Requested ? "1" : "0"));
        }

        var job = new Job(request, uri, progress);
        var watch = Stopwatch.StartNew();
        // The exception filter below calls LogFailure, which logs and returns false. The original
        // exception therefore propagates with its stack untouched, and every failure path gets a
        // log line.
        try
        {
            // A partial that is already complete and hash-correct is moved into place with no
            // network request, and reported with mode "present".
            if (await TryCompleteExistingAsync(job, ct).ConfigureAwait(false))
                return job.Result(watch.Elapsed, "present");
            // The loop ends only by return or throw. Because a redownload needs pass 0, it runs at
            // most two passes.
            for (var pass = 0;; pass++)
            {
                // Only the mode, fallback reason and resumed bytes are reset here. Downloaded
                // bytes, requests, retries and peak connections keep adding up across passes.
                job.StartPass();
                // Segmented mode needs more than one connection and a size of at least
                // max(SegmentThreshold, 2). For example, with a threshold of 0 a 1-byte file still
                // goes single.
                if (Options.Connections > 1 && request.Size >= Math.Max(Options.SegmentThreshold, 2))
                {
                    try
                    {
                        await SegmentedAsync(job, ct).ConfigureAwait(false);
                    }
                    catch (RangeUnsupportedException ex)
                    {
                        // Ranges are unusable, so the partial and ledger are wiped and the whole
                        // file is fetched with one GET. The mode stays "fallback" through
                        // SingleAsync.
                        job.Mode = "fallback";
                        job.FallbackReason = ex.Reason;
                        Write("download_fallback", ("file", request.Name), ("reason", ex.Reason));
                        ResetPartial(request);
                        await SingleAsync(job, ct).ConfigureAwait(false);
                    }
                }
                else
                    await SingleAsync(job, ct).ConfigureAwait(false);
                // Both paths only leave bytes in the partial, so the hash over that file decides
                // success.
                if (await UpdateEngine.HashMatchesAsync(request.PartialPath, request.Sha256, ct).ConfigureAwait(false))
                {
                    // Overwrite replaces any older destination file. The ledger is removed only
                    // after the move.
                    File.Move(request.PartialPath, request.Destination, overwrite: true);
                    TryDelete(StatePath(request));
                    var result = job.Result(watch.Elapsed, job.Mode);
                    LogResult(job, result, "ok", null);
                    return result;
                }

                // A mismatch gets one clean start when resumed or parallel writes may be to blame; a fresh
                // single download that fails the hash is final.
                var redownload = pass == 0 && (job.Mode != "single" || job.ResumedBytes > 0);
                // The partial and ledger are removed before either throwing or retrying, so a bad
                // file is never resumed.
                ResetPartial(request);
                if (!redownload) throw new InvalidDataException(request.IntegrityError);
                // Counts clean restarts for the result log, which adds "redownloads" when this is
                // non-zero.
                job.Redownloads++;
                Write("download_redownload", ("file", request.Name), ("reason", "hash_mismatch"), ("mode", job.Mode));
            }
        }
        catch (Exception ex) when (LogFailure(job, watch, ex, ct)) { throw; }
    }

    // Cancellation is logged under its own kind so it does not read as a real error.
    private bool LogFailure(Job job, Stopwatch watch, Exception ex, CancellationToken ct)
    {
        // Cancellation counts only when the caller's token fired and the exception is
        // OperationCanceledException. A transient failure logs its own kind, and a status failure
        // logs as, for example, "http_503".
        var kind = ct.IsCancellationRequested && ex is OperationCanceledException ? "cancelled"
            : ex is TransientDownloadException transient ? transient.Kind
            : ex is HttpRequestException { StatusCode: { } status } ? "http_" + ((int)status).ToString(CultureInfo.InvariantCulture)
            : ex is HttpRequestException ? "network"
            : ex is InvalidDataException ? "invalid"
            : ex is IOException ? "io" : "error";
        // The partial result at the moment of failure is logged with outcome "failed".
        LogResult(job, job.Result(watch.Elapsed, job.Mode), "failed", kind);
        return false;
    }

    private void LogResult(Job job, DownloadResult result, string outcome, string? error)
    {
        // A floor of 1 ms keeps the MB/s division finite for files served instantly.
        var seconds = Math.Max(result.Duration.TotalSeconds, 1e-3);
        var fields = new List<(string, string)>
        {
            ("file", job.Request.Name), ("bytes", result.Bytes.ToString(CultureInfo.InvariantCulture)),
            ("new", result.Downloaded.ToString(CultureInfo.InvariantCulture)),
            ("ms", ((long)result.Duration.TotalMilliseconds).ToString(CultureInfo.InvariantCulture)),
            ("mb_s", (result.Downloaded / 1e6 / seconds).ToString("0.00", CultureInfo.InvariantCulture)),
            ("conns", result.Connections.ToString(CultureInfo.InvariantCulture)),
            ("proto", result.Protocols), ("colo", result.Colo ?? "-"), ("cache", result.CacheStatus ?? "-"),
            ("requests", result.Requests.ToString(CultureInfo.InvariantCulture)),
            ("retries", result.Retries.ToString(CultureInfo.InvariantCulture)),
            ("mode", result.Mode), ("result", outcome)
        };
        // The optional fields appear only when they carry information, which keeps ordinary log
        // lines short.
        if (job.ResumedBytes > 0) fields.Add(("resumed", job.ResumedBytes.ToString(CultureInfo.InvariantCulture)));
        if (job.FallbackReason is not null) fields.Add(("fallback", job.FallbackReason));
        if (job.Redownloads > 0) fields.Add(("redownloads", job.Redownloads.ToString(CultureInfo.InvariantCulture)));
        if (job.Requeues > 0) fields.Add(("requeued", job.Requeues.ToString(CultureInfo.InvariantCulture)));
        if (error is not null) fields.Add(("error", error));
        Write("download_file", [.. fields]);
    }

    private void Write(string name, params (string Key, string Value)[] fields)
    {
        // The delegate is read once, so a concurrent change of Log between the null check and the
        // call cannot break this write.
        var log = Log;
        if (log is null) return;
        // Only IO, access and invalid-operation errors from the sink are swallowed. Any other
        // exception from the sink reaches the caller.
        try { log(name, fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)).ToArray()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Diagnostics never change a completed install.
        }
    }

    /// <summary>
    /// The ledger sits beside the partial, named by appending ".json" to the partial path.
    /// </summary>
    private static string StatePath(DownloadRequest request) => request.PartialPath + ".json";

    private static void TryDelete(string path)
    {
        // Best effort: a file that cannot be deleted is left behind without failing the download.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deleting the partial is not guarded, so failing to remove it fails the download. Deleting
    /// the ledger is best effort.
    /// </summary>
    private static void ResetPartial(DownloadRequest request)
    {
        if (File.Exists(request.PartialPath)) File.Delete(request.PartialPath);
        TryDelete(StatePath(request));
    }

    // A finished partial is verified and moved into place without a request; an oversized partial is thrown away.
    private async Task<bool> TryCompleteExistingAsync(Job job, CancellationToken ct)
    {
        var request = job.Request;
        // Without a partial, any ledger left over describes nothing and is removed.
        if (!File.Exists(request.PartialPath))
        {
            TryDelete(StatePath(request));
            return false;
        }

        var present = new FileInfo(request.PartialPath).Length;
        // A partial longer than the expected size cannot be this file.
        if (present > request.Size)
        {
            ResetPartial(request);
            return false;
        }

        var hasState = File.Exists(StatePath(request));
        var segments = hasState ? LoadState(StatePath(request), request) : null;
        // A ledger file that LoadState rejects makes the partial's content unknown, so both are
        // discarded.
        if (hasState && segments is null)
        {
            Write("download_resume_reset", ("file", request.Name), ("reason", "state_invalid"));
            ResetPartial(request);
            return false;
        }

        // The segment ledger proves current-run writes, not old bytes below the resume boundary.
        if (present != request.Size ||
            segments is not null && !segments.All(s => s.Done == s.End - s.Start)) return false;
        if (await UpdateEngine.HashMatchesAsync(request.PartialPath, request.Sha256, ct).ConfigureAwait(false))
        {
            File.Move(request.PartialPath, request.Destination, overwrite: true);
            TryDelete(StatePath(request));
            // Progress jumps straight to the full size because no bytes were transferred.
            job.Progress?.Invoke(request.Size);
            return true;
        }
        // A full-length partial that fails the hash is deleted so the pass starts fresh.
        ResetPartial(request);
        return false;
    }

    /// <summary>
    /// Runs single-GET attempts in a loop, each resuming from the partial's current length.
    /// failures is the current error streak and total is every failure in this call, capped by
    /// MaxAttempts and MaxTotalAttempts respectively.
    /// </summary>
    private async Task SingleAsync(Job job, CancellationToken ct)
    {
        var request = job.Request;
        // Single mode keeps no segment ledger, so a partial left with one is not trusted.
        if (File.Exists(StatePath(request))) ResetPartial(request);
        // Keeps the "fallback" label set by DownloadAsync; any other mode becomes "single".
        job.Mode = job.Mode == "fallback" ? "fallback" : "single";
        var failures = 0;
        var total = 0;
        var first = true;
        while (true)
        {
            // The partial is measured again before each attempt because the last failed attempt
            // may have appended to it.
            var existing = File.Exists(request.PartialPath) ? new FileInfo(request.PartialPath).Length : 0L;
            if (existing > request.Size)
            {
                File.Delete(request.PartialPath);
                existing = 0;
            }
            // Only the length found before the first attempt counts as resumed. Bytes kept from a
            // failed retry in this call were downloaded here.
            if (first)
            {
                job.ResumedBytes = existing;
                first = false;
            }
            // A partial already at full size is left for the caller's hash check without another
            // request.
            if (existing == request.Size && File.Exists(request.PartialPath)) return;

            try
            {
                await SingleAttemptAsync(job, existing, ct).ConfigureAwait(false);
                return;
            }
            catch (TransientDownloadException failure) when (!ct.IsCancellationRequested)
            {
                var present = File.Exists(request.PartialPath) ? new FileInfo(request.PartialPath).Length : 0L;
                // An attempt that appended at least ProgressResetBytes starts a new streak. For
                // example, with a 1 MB threshold, an attempt that added 3 MB before dropping
                // leaves failures at 1 after the increment.
                if (present - existing >= Options.ProgressResetBytes) failures = 0;
                failures++;
                total++;
                if (failures >= Options.MaxAttempts || total >= Options.MaxTotalAttempts)
                    ExceptionDispatchInfo.Capture(failure.Final).Throw();
                job.AddRetry();
                // Backoff grows with the current streak, not the total, so a recently progressing
                // download retries quickly.
                await DelayAsync(failures, failure.RetryAfter, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task SingleAttemptAsync(Job job, long existing, CancellationToken ct)
    {
        var request = job.Request;
        // The timer is linked to the caller's token and re-armed after every successful read. A
        // connection that delivers nothing for IdleTimeout ends as a "stall".
        using var idle = new IdleTimer(ct, Options.IdleTimeout);
        // Resume from the end of the partial; a fresh file asks for no range.
        var sent = await SendAsync(job, existing > 0 ? existing : null, null,
            tcpLane: false, multiplexed: true, idle, ct).ConfigureAwait(false);
        using var response = sent.Response;
        var received = 0L;
        long started = 0;
        // Entered only after a response arrived, so peak concurrency counts open bodies. The
        // finally always leaves.
        job.EnterConnection();
        try
        {
            if (!response.IsSuccessStatusCode) ThrowForStatus(response);
            var contentRange = response.Content.Headers.ContentRange;
            // A resumed 206 must start exactly at the partial's length and name the full file
            // size, or appending would corrupt the file.
            if (existing > 0 && response.StatusCode == HttpStatusCode.PartialContent)
            {
                if (contentRange is null || contentRange.From != existing ||
                    contentRange.Length != request.Size)
                {
                    throw new InvalidDataException(CoreText.InvalidResumeResponse);
                }
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                // A plain 200 carries the whole file, so writing restarts at offset 0 and the file
                // is truncated.
                existing = 0;
            }
            else if (response.StatusCode == HttpStatusCode.PartialContent && contentRange is { From: 0 })
            {
                // A 206 from byte 0 is also the whole file from the start.
                existing = 0;
            }
            else throw new InvalidDataException(CoreText.WrongFileResponse);
            // The declared length must equal what is still missing. For example, size 100 with 40
            // present expects Content-Length 60. An absent header is allowed and checked by
            // counting instead.
            if (response.Content.Headers.ContentLength is { } length &&
                length != request.Size - existing)
                throw new InvalidDataException(request.SizeError);

            await using var input = await OpenBodyAsync(response, idle, ct).ConfigureAwait(false);
            // Append keeps the resumed prefix, and Create truncates for a restart from 0. No other
            // writer may share the file.
            await using var output = new FileStream(request.PartialPath,
                existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None,
                1024 * 1024, true);
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            try
            {
                var cursor = existing;
                int count;
                while ((count = await ReadNetworkAsync(input, buffer, idle, ct).ConfigureAwait(false)) > 0)
                {
                    // Throughput timing starts at the first received bytes, so request and header
                    // latency are left out of the rate.
                    if (started == 0) started = Stopwatch.GetTimestamp();
                    // More bytes than the file size is a wrong file, not a network hiccup, so it
                    // fails without retry.
                    if (cursor + count > request.Size)
                        throw new InvalidDataException(request.SizeError);
                    await output.WriteAsync(buffer.AsMemory(0, count), ct).ConfigureAwait(false);
                    cursor += count;
                    received += count;
                    Meter.Add(count);
                    job.AddDownloaded(count);
                    // Single mode reports the absolute file position, which includes any resumed
                    // prefix.
                    job.Progress?.Invoke(cursor);
                }
                await output.FlushAsync(ct).ConfigureAwait(false);
                // A body that ends early is transient and retried from the new partial length.
                if (cursor != request.Size)
                {
                    throw new TransientDownloadException(
                        "short_body", new NetworkTransferException(CoreText.DownloadInterrupted));
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        // An HTTP status failure is the same from either protocol, so it does not count against a lane.
        catch (TransientDownloadException ex)
            when (!ex.Kind.StartsWith("http_", StringComparison.Ordinal))
        {
            // Network-level failures are charged to the protocol that served the response,
            // together with whether HTTP/3 was expected.
            Http3.ReportFailure(sent.ExpectedH3, response.Version, ex);
            throw;
        }
        finally
        {
            job.LeaveConnection();
            // Measured whether the transfer succeeded or not.
            if (started != 0)
            {
                // Reported even for failed attempts once any bytes arrived, so a slow but broken
                // lane still informs the policy.
                Http3.ReportThroughput(response.Version, received, Stopwatch.GetElapsedTime(started).TotalSeconds);
            }
        }
    }

    private async Task SegmentedAsync(Job job, CancellationToken ct)
    {
        var request = job.Request;
        // The table is built before the file is opened because PrepareTable may delete or trim the
        // partial.
        var table = PrepareTable(job);
        job.Mode = "segmented";
        // OpenOrCreate keeps resumed bytes. Below, the file is set to its full size so any segment
        // can write at its own offset.
        using var handle = File.OpenHandle(request.PartialPath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None, FileOptions.Asynchronous);
        if (RandomAccess.GetLength(handle) != request.Size)
            RandomAccess.SetLength(handle, request.Size);
        // Cancelling this source stops every worker and the monitor when one worker fails, while
        // the caller's token still cancels everything.
        using var fileCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // firstBytes is set true by the first write or by a worker that finishes its loop, and
        // false by a worker that fails. join tells workers 1 and up whether to start. finished
        // marks that a worker found no pending segments.
        var firstBytes = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var join = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The other workers join only when no speed probe is set or the first connection proves slow.
        async Task Monitor()
        {
            try
            {
                // A failed first connection means there is nothing to parallelise. The finally
                // then sets join to false so the waiting workers exit.
                if (!await firstBytes.Task.WaitAsync(fileCts.Token).ConfigureAwait(false)) return;
                if (Options.ParallelBelowBytesPerSecond > 0 &&
                    !await FirstConnectionSlowAsync(job, table, finished.Task, fileCts.Token).ConfigureAwait(false))
                    return;
                // The first connection's remaining range is cut into parts before the other
                // workers are released to take them.
                table.Spread(Options.Connections);
                join.TrySetResult(true);
            }
            catch (OperationCanceledException) { }
            finally { if (!join.Task.IsCompleted) join.TrySetResult(false); }
        }

        // Holds the first real failure. CompareExchange keeps it against later ones, including
        // cancellations it caused.
        Exception? failure = null;

        async Task Worker(int index)
        {
            try
            {
                // Only the first connection starts; the others wait for the monitor's decision.
                if (index > 0 && !await join.Task.WaitAsync(fileCts.Token).ConfigureAwait(false)) return;
                while (true)
                {
                    Segment? segment;
                    // Take returns null both when everything is taken and when pending segments
                    // are still in backoff. The loop tells these apart with AnyPending.
                    while ((segment = table.Take()) is null)
                    {
                        if (!table.AnyPending)
                        {
                            // No unfinished or active segment remains, so this worker announces
                            // the end to the others and leaves.
                            finished.TrySetResult();
                            break;
                        }
                        // A re-queue may arm a backoff right as a worker finds no ready work.
                        if (finished.Task.IsCompleted) break;
                        // The sleep lasts until the earliest backed-off segment is due, at most
                        // 200 ms, and is cut short when another worker finishes the table.
                        await Task.WhenAny(
                            Task.Delay(table.PollDelay(SegmentPollInterval), fileCts.Token), finished.Task)
                            .ConfigureAwait(false);
                        fileCts.Token.ThrowIfCancellationRequested();
                    }
                    if (segment is null) break;
                    try
                    {
                        // Only worker 0 asks for the TCP lane.
                        await RunSegmentAsync(job, table, segment, handle, firstBytes, index == 0, fileCts.Token)
                            .ConfigureAwait(false);
                    }
                    finally { table.Release(segment); }
                }
                // A worker that ran out of work without writing still releases the monitor, with
                // true.
                firstBytes.TrySetResult(true);
            }
            catch (Exception ex)
            {
                // A cancellation triggered through fileCts is a side effect of another failure or
                // of the caller and is not recorded. Any other exception, including a
                // timeout-style cancellation, is recorded.
                if (ex is not OperationCanceledException || !fileCts.IsCancellationRequested)
                    Interlocked.CompareExchange(ref failure, ex, null);
                firstBytes.TrySetResult(false);
                try { fileCts.Cancel(); } catch (ObjectDisposedException) { }
            }
        }

        // Connections workers plus the monitor all run to the end. The finally forces a ledger
        // write even on failure, so the next resume sees the latest progress.
        try
        {
            await Task.WhenAll(Enumerable.Range(0, Options.Connections)
                .Select(Worker).Append(Monitor())).ConfigureAwait(false);
        }
        finally { table.Persist(force: true); }
        // Caller cancellation takes priority over any recorded worker failure.
        ct.ThrowIfCancellationRequested();
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        // A premature FIN with all connections otherwise healthy must not end as a hash failure.
        if (!table.Complete) throw new InvalidDataException(CoreText.DownloadInterrupted);
    }

    // Slow when the bytes received over a full probe window fall below the threshold.
    private async Task<bool> FirstConnectionSlowAsync(Job job, SegmentTable table, Task finished,
        CancellationToken ct)
    {
        // The probe window is in Stopwatch ticks and at least one tick long.
        var window = Math.Max(1L, (long)(Options.ParallelProbeWindow.TotalSeconds * Stopwatch.Frequency));
        // The probe samples four times per window, but never faster than every 10 ms. For example,
        // a 2 s window polls every 500 ms.
        var poll = TimeSpan.FromMilliseconds(
            Math.Max(10, Options.ParallelProbeWindow.TotalMilliseconds / 4));
        var samples = new Queue<(long T, long Bytes)>();
        while (!table.Complete)
        {
            var now = Stopwatch.GetTimestamp();
            var bytes = job.Downloaded;
            samples.Enqueue((now, bytes));
            while (samples.Count > 1 && now - samples.ElementAt(1).T >= window) samples.Dequeue();
            // After trimming, the oldest kept sample is the newest one still at least a window
            // old, so the rate covers a full window once enough time has passed.
            var (oldest, oldestBytes) = samples.Peek();
            // Before a full window has passed the speed is treated as infinite, so the connection
            // is never judged slow early. For example, 1,000,000 bytes over 2.5 s is 400,000 B/s,
            // which is slow against a 1,000,000 B/s threshold.
            var speed = now - oldest >= window
                ? (bytes - oldestBytes) * (double)Stopwatch.Frequency / (now - oldest) : double.MaxValue;
            if (speed < Options.ParallelBelowBytesPerSecond)
            {
                Write("download_parallel", ("file", job.Request.Name),
                    ("mb_s", (speed / 1e6).ToString("0.00", CultureInfo.InvariantCulture)));
                return true;
            }
            var tick = await Task.WhenAny(Task.Delay(poll, ct), finished).ConfigureAwait(false);
            // The table finished before the probe decided, so no spreading is needed.
            if (tick == finished) return false;
            ct.ThrowIfCancellationRequested();
        }
        // A table completed during probing means the first connection was fast enough.
        return false;
    }

    /// <summary>
    /// Retries one segment until it reaches its current end, which may shrink if it is stolen from.
    /// The segment is requeued when other segments are still moving, and otherwise the final
    /// failure is thrown.
    /// </summary>
    private async Task RunSegmentAsync(Job job, SegmentTable table, Segment segment,
        SafeFileHandle handle, TaskCompletionSource<bool> firstBytes, bool tcpLane, CancellationToken ct)
    {
        var failures = 0;
        // State when this error streak began, to tell whether our own progress or another worker's made it move.
        var presentAtStreak = 0L;
        var ownAtStreak = 0L;
        while (true)
        {
            var (position, end) = table.Bounds(segment);
            // A segment that a steal shortened to what is already written is done.
            if (position >= end) return;
            try
            {
                await SegmentAttemptAsync(job, table, segment, position, end, handle, firstBytes, tcpLane, ct)
                    .ConfigureAwait(false);
                return;
            }
            catch (TransientDownloadException failure) when (!ct.IsCancellationRequested)
            {
                // Enough progress since this attempt began starts a fresh error streak.
                var reached = table.Bounds(segment).Position;
                // Progress is measured from this attempt's start position, the same rule as in
                // single mode.
                if (reached - position >= Options.ProgressResetBytes) failures = 0;
                if (failures == 0)
                {
                    // The table total and this segment's own position are snapshotted when a
                    // streak begins.
                    presentAtStreak = table.Present;
                    ownAtStreak = reached;
                }
                failures++;
                // The total attempt cap holds even when progress resets the local retry streak.
                if (table.AddAttempt(segment) >= Options.MaxTotalAttempts)
                    ExceptionDispatchInfo.Capture(failure.Final).Throw();
                if (failures >= Options.MaxAttempts)
                {
                    // If other segments advanced during this streak there is parallelism left to use: back off
                    // this segment and let it be taken again later. A lone segment is the whole transfer, so
                    // its failure is final.
                    var parallelBelow = table.Present - presentAtStreak -
                                        (table.Bounds(segment).Position - ownAtStreak);
                    // Growth of the table total not explained by this segment is progress by
                    // others. For example, the total grew 10 MB to 16 MB while this segment added
                    // 2 MB, leaving 4 MB from others, so the segment is requeued.
                    if (failures > 1 && parallelBelow > 0)
                    {
                        // The backoff is stored on the segment instead of slept here. After
                        // Release, Take skips the segment until it is due, and this worker returns
                        // for other work.
                        table.Requeue(segment, RetryDelay(failures, failure.RetryAfter));
                        job.AddRequeue();
                        Write("download_segment_requeued", ("file", job.Request.Name), ("reason", failure.Kind));
                        return;
                    }
                    // No other segment moved during the streak, so this failure ends the whole
                    // transfer.
                    ExceptionDispatchInfo.Capture(failure.Final).Throw();
                }
                job.AddRetry();
                await DelayAsync(failures, failure.RetryAfter, ct).ConfigureAwait(false);
            }
        }
    }

    private async Task SegmentAttemptAsync(Job job, SegmentTable table, Segment segment, long position, long end,
        SafeFileHandle handle, TaskCompletionSource<bool> firstBytes, bool tcpLane, CancellationToken ct)
    {
        var request = job.Request;
        using var idle = new IdleTimer(ct, Options.IdleTimeout);
        // The inclusive range is position to end − 1.
        var sent = await SendAsync(job, position, end - 1, tcpLane, multiplexed: false, idle, ct)
            .ConfigureAwait(false);
        using var response = sent.Response;
        var received = 0L;
        long started = 0;
        job.EnterConnection();
        try
        {
            // A 200 to a range request means the server ignored Range, which RangeRefused turns
            // into a fallback or a retry.
            if (response.StatusCode == HttpStatusCode.OK) throw RangeRefused(table, "no_range");
            if (!response.IsSuccessStatusCode) ThrowForStatus(response);
            var contentRange = response.Content.Headers.ContentRange;
            // Every part of Content-Range must match exactly. For example, position 0 and end
            // 65,536 need "bytes 0-65535/Size" and, if present, Content-Length 65,536.
            if (response.StatusCode != HttpStatusCode.PartialContent || contentRange is null ||
                contentRange.Unit != "bytes" || contentRange.From != position || contentRange.To != end - 1 ||
                contentRange.Length != request.Size ||
                (response.Content.Headers.ContentLength is { } length && length != end - position))
                throw RangeRefused(table, "bad_content_range");
            // A changed ETag or Last-Modified means the parts may come from different file
            // versions. This throws straight to DownloadAsync, which wipes the partial and falls
            // back to a single GET.
            if (!table.ConfirmRange(response.Headers.ETag?.Tag, response.Content.Headers.LastModified))
                throw new RangeUnsupportedException("validator_changed");

            using var input = await OpenBodyAsync(response, idle, ct).ConfigureAwait(false);
            var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);
            var cursor = position;
            try
            {
                int count;
                while ((count = await ReadNetworkAsync(input, buffer, idle, ct).ConfigureAwait(false)) > 0)
                {
                    if (started == 0) started = Stopwatch.GetTimestamp();
                    Meter.Add(count);
                    received += count;
                    // A steal may have moved this segment's end while the bytes were in flight.
                    var allowed = (int)Math.Min(count, table.End(segment) - cursor);
                    // A steal may have shortened the segment, so only bytes up to its current end
                    // are written. For example, cursor 1,000,000 with End moved to 1,048,576 and
                    // 262,144 bytes read writes 48,576 bytes and stops.
                    if (allowed <= 0) break;
                    // Positional writes let all workers share one handle, because the table keeps
                    // their ranges disjoint.
                    await RandomAccess.WriteAsync(handle, buffer.AsMemory(0, allowed), cursor, ct)
                        .ConfigureAwait(false);
                    cursor += allowed;
                    job.AddDownloaded(allowed);
                    // Progress is recorded after the bytes are written, so the ledger never claims
                    // bytes that are not on disk.
                    table.Advance(segment, cursor);
                    firstBytes.TrySetResult(true);
                    // Segmented progress reports the total bytes present across all segments, not
                    // a file position.
                    job.Progress?.Invoke(table.Present);
                    // Reading stops at the segment's end even if the server keeps sending.
                    if (allowed < count || cursor >= table.End(segment)) break;
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
            // Ending before the current end is transient. RunSegmentAsync retries from the
            // recorded position.
            if (cursor < table.End(segment))
            {
                throw new TransientDownloadException(
                    "short_body", new NetworkTransferException(CoreText.DownloadInterrupted));
            }
        }
        // A refused range and an HTTP status failure are the same from either protocol, so neither counts
        // against a lane.
        catch (TransientDownloadException ex)
            when (!ex.Kind.StartsWith("http_", StringComparison.Ordinal) &&
                  ex.Final is not RangeUnsupportedException)
        {
            // Range refusals and status failures are excluded by the filter. Only network-level
            // failures count against the protocol.
            Http3.ReportFailure(sent.ExpectedH3, response.Version, ex);
            throw;
        }
        finally
        {
            job.LeaveConnection();
            if (started != 0)
            {
                Http3.ReportThroughput(response.Version, received, Stopwatch.GetElapsedTime(started).TotalSeconds);
            }
        }
    }

    /// <summary>
    /// Before any range has been confirmed, a refusal falls back to one GET. Once a 206 has been
    /// seen, the same refusal becomes a retryable transient error.
    /// </summary>
    private static Exception RangeRefused(SegmentTable table, string reason)
    {
        if (!table.RangeConfirmed) return new RangeUnsupportedException(reason);
        return new TransientDownloadException(reason, new RangeUnsupportedException(reason));
    }

    private SegmentTable PrepareTable(Job job)
    {
        var request = job.Request;
        var statePath = StatePath(request);
        // A ledger is reused only when it loads and the partial has the full preallocated size.
        // Otherwise both are discarded.
        if (File.Exists(request.PartialPath) && File.Exists(statePath))
        {
            var saved = LoadState(statePath, request);
            if (saved is not null && new FileInfo(request.PartialPath).Length == request.Size)
            {
                // The resumed count is the sum of each segment's finished bytes from the ledger.
                job.ResumedBytes = saved.Sum(s => s.Done);
                return new SegmentTable(saved, statePath, request, Options);
            }
            Write("download_resume_reset", ("file", request.Name), ("reason", "state_invalid"));
            ResetPartial(request);
        }
        // Any ledger not reused is removed before a new table is laid out.
        TryDelete(statePath);

        // A shorter partial without a ledger is kept as a finished first segment.
        var kept = 0L;
        // A partial without a ledger shorter than the file is treated as a contiguous prefix. One
        // at or above the full size is deleted.
        if (File.Exists(request.PartialPath))
        {
            var length = new FileInfo(request.PartialPath).Length;
            if (length < request.Size) kept = length;
            else File.Delete(request.PartialPath);
        }
        var segments = new List<Segment>();
        if (kept > 0) segments.Add(new Segment { Start = 0, End = kept, Done = kept });
        var remaining = request.Size - kept;
        // With a speed probe the first connection starts alone; the table is spread later if it is slow.
        var count = Options.ParallelBelowBytesPerSecond > 0
            ? 1
            : (int)Math.Clamp(remaining / Math.Max(1L, Options.MinSegmentBytes), 1L, Math.Max(1, Options.Connections));
        // With a speed probe configured, one segment covers the rest. Otherwise the count is
        // remaining / MinSegmentBytes, clamped to 1 through Connections.
        var start = kept;
        // Example: size 10,000,000, nothing kept, 4 connections, 1,000,000 MinSegmentBytes gives 4
        // parts cut at 2,490,368, 4,980,736, 7,471,104 and 10,000,000 after 64 KiB alignment.
        for (var part = 1; part <= count; part++)
        {
            var cut = part == count ? request.Size : kept + remaining * part / count;
            if (part < count) cut -= cut % Alignment;
            // A cut that alignment pulled back to or before the previous one is skipped, so no
            // empty segments are created.
            if (cut > start)
            {
                segments.Add(new Segment { Start = start, End = cut });
                start = cut;
            }
        }
        // Guarantees the segments reach the file's end.
        if (start < request.Size) segments.Add(new Segment { Start = start, End = request.Size });
        job.ResumedBytes = kept;
        var table = new SegmentTable(segments, statePath, request, Options);
        // The new layout is written before any range is requested.
        table.Persist(force: true);
        return table;
    }

    /// <summary>
    /// Matches an Alt-Svc entry beginning "h3=" at the start or after whitespace or a comma,
    /// ignoring case. For example, "h3=\":443\"" matches but "h3-29=" does not.
    /// </summary>
    private static bool AdvertisesH3(HttpResponseMessage response) =>
        response.Headers.TryGetValues("Alt-Svc", out var values) &&
        values.Any(v => Regex.IsMatch(v, "(^|[\\s,])h3=", RegexOptions.IgnoreCase));

    /// <summary>
    /// 5xx and 429 become transient "http_NNN" errors carrying Retry-After. Other statuses throw
    /// HttpRequestException from EnsureSuccessStatusCode, which the retry loops do not catch.
    /// </summary>
    private static void ThrowForStatus(HttpResponseMessage response)
    {
        var status = (int)response.StatusCode;
        try
        {
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException ex) when (status >= 500 || status == 429)
        {
            var retry = response.Headers.RetryAfter;
            // Retry-After may be a delta or a date. A date is turned into a wait from now, and a
            // past date gives a negative wait that RetryDelay ignores.
            var retryAfter = retry?.Delta ??
                (retry?.Date is { } date ? date - DateTimeOffset.UtcNow : default(TimeSpan?));
            throw new TransientDownloadException("http_" + status.ToString(CultureInfo.InvariantCulture), ex,
                retryAfter);
        }
    }

    private static async Task<Stream> OpenBodyAsync(HttpResponseMessage response, IdleTimer idle,
        CancellationToken ct)
    {
        try
        {
            var stream = await response.Content.ReadAsStreamAsync(idle.Token).ConfigureAwait(false);
            // The idle timer is re-armed once headers and the body stream are available.
            idle.Reset();
            return stream;
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A cancellation that did not come from the caller can only be the idle timer firing,
            // so it is a stall.
            throw new TransientDownloadException("stall",
                new NetworkTransferException(CoreText.DownloadStalled, ex));
        }
        catch (Exception ex) when ((ex is IOException or HttpRequestException) && !ct.IsCancellationRequested)
        {
            throw new TransientDownloadException("network",
                new NetworkTransferException(CoreText.DownloadInterrupted, ex));
        }
    }

    private static async Task<int> ReadNetworkAsync(Stream input, byte[] buffer, IdleTimer idle,
        CancellationToken ct)
    {
        try
        {
            // The slice is fixed at BufferSize even if the pooled array is larger.
            var count = await input.ReadAsync(buffer.AsMemory(0, BufferSize), idle.Token).ConfigureAwait(false);
            idle.Reset();
            return count;
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TransientDownloadException("stall",
                new NetworkTransferException(CoreText.DownloadStalled, ex));
        }
        catch (Exception ex) when ((ex is IOException or HttpRequestException) && !ct.IsCancellationRequested)
        {
            throw new TransientDownloadException("network",
                new NetworkTransferException(CoreText.DownloadInterrupted, ex));
        }
    }

    private async Task DelayAsync(int failures, TimeSpan? retryAfter, CancellationToken ct) =>
        await Task.Delay(RetryDelay(failures, retryAfter), ct).ConfigureAwait(false);

    // Exponential backoff with jitter; a server's Retry-After stretches it up to a cap.
    private TimeSpan RetryDelay(int failures, TimeSpan? retryAfter)
    {
        // Doubles per failure from RetryBaseDelay and is capped at RetryMaxDelay, then up to 25%
        // jitter is added. For example, base 500 ms and failure 3 gives 2,000 ms, then 2,000–2,500
        // ms.
        var ms = Math.Min(Options.RetryBaseDelay.TotalMilliseconds * Math.Pow(2, Math.Max(0, failures - 1)),
            Options.RetryMaxDelay.TotalMilliseconds);
        ms += Random.Shared.NextDouble() * ms * 0.25;
        // A positive Retry-After can only lengthen the wait, and never beyond RetryAfterCap.
        if (retryAfter is { } wait && wait > TimeSpan.Zero)
            ms = Math.Max(ms, Math.Min(wait.TotalMilliseconds, Options.RetryAfterCap.TotalMilliseconds));
        return TimeSpan.FromMilliseconds(ms);
    }

    public void Dispose() => http.Dispose();

    /// <summary>
    /// A half-open byte range [Start, End) whose first Done bytes are on disk. Active marks a
    /// worker holding it. The table reads and changes all of these fields under its gate.
    /// </summary>
    internal sealed class Segment
    {
        public long Start;
        public long End;
        public long Done;
        public bool Active;
        public int Attempts;
        // Monotonic tick before which no connection should take this segment: its last attempt's backoff.
        public long NotBefore;
    }

    /// <summary>
    /// Ledger JSON layout: each segment is stored as [Start, End, Done].
    /// </summary>
    private sealed record SegmentState(string Format, long Size, string Sha256, long[][] Segments);

    private sealed class SegmentTable
    {
        /// <summary>
        /// gate guards the segment list and flags. writeGate orders ledger writes and is always
        /// taken before gate, never inside it.
        /// </summary>
        private readonly object gate = new();
        private readonly object writeGate = new();
        private List<Segment> segments;
        private string statePath;
        private DownloadRequest request;
        private DownloadOptions options;
        /// <summary>
        /// Environment.TickCount64 in milliseconds at the last ledger write. It is read with
        /// Interlocked outside the gate by Advance.
        /// </summary>
        private long lastPersist;
        /// <summary>
        /// Starts dirty so the first non-forced persist still writes.
        /// </summary>
        private bool dirty = true;
        private bool rangeConfirmed;
        /// <summary>
        /// The first ETag and Last-Modified seen are kept, and every later range response is
        /// compared against them.
        /// </summary>
        private string? etag;
        private DateTimeOffset? lastModified;

        // Any 206 proves this origin supports ranges; until then a refused range may legitimately fall
        // back to one GET. Afterwards, refusals and wrong bodies join the retry path.
        public bool RangeConfirmed { get { lock (gate) return rangeConfirmed; } }

        public SegmentTable(List<Segment> segments, string statePath, DownloadRequest request,
            DownloadOptions options)
        { this.segments = segments; this.statePath = statePath; this.request = request; this.options = options; }

        public bool AnyPending
        {
            // Pending means held by a worker or not yet finished, including segments waiting out a
            // backoff.
            get { lock (gate) return segments.Any(s => s.Active || s.Start + s.Done < s.End); }
        }

        // Delay until the earliest not-yet-ready pending segment becomes runnable, capped at `max` so a
        // newly spreadable table is still noticed promptly. Called only when no segment is runnable.
        public TimeSpan PollDelay(TimeSpan max)
        {
            lock (gate)
            {
                var now = Stopwatch.GetTimestamp();
                var wait = (long)(max.TotalSeconds * Stopwatch.Frequency);
                foreach (var s in segments)
                    if (!s.Active && s.Start + s.Done < s.End && s.NotBefore > now)
                        wait = Math.Min(wait, s.NotBefore - now);
                // Rounded up to at least 1 ms. For example, a segment due in 50 ms with a 200 ms
                // cap gives 50 ms.
                return TimeSpan.FromSeconds(Math.Max(wait, Stopwatch.Frequency / 1000) /
                                            (double)Stopwatch.Frequency);
            }
        }

        // Retry pacing: setting Active false must not let a connection re-ask for its own failed segment in
        // a tight loop; the delay is recorded on the segment, not slept here, so other segments keep going.
        public int AddAttempt(Segment segment)
        { lock (gate) return ++segment.Attempts; }

        public void Requeue(Segment segment, TimeSpan wait)
        { lock (gate) segment.NotBefore = Stopwatch.GetTimestamp() + (long)(Math.Max(0, wait.TotalSeconds) * Stopwatch.Frequency); }

        public bool ConfirmRange(string? tag, DateTimeOffset? modified)
        {
            lock (gate)
            {
                // A validator missing from either response is not compared; only two present
                // values that differ fail.
                if (tag is not null)
                {
                    if (etag is null) etag = tag;
                    else if (!string.Equals(etag, tag, StringComparison.Ordinal)) return false;
                }
                if (modified is not null)
                {
                    if (lastModified is null) lastModified = modified;
                    else if (lastModified != modified) return false;
                }
                // A successful check also marks ranges as confirmed for RangeRefused.
                return rangeConfirmed = true;
            }
        }

        // First pending tail in file order, else steal the middle of the largest active tail.
        public Segment? Take()
        {
            // Segments are handed out in list order, which is file order. Taking marks the segment
            // Active under the same lock, so two workers never get the same one.
            lock (gate)
            {
                var now = Stopwatch.GetTimestamp();
                var delayed = false;
                foreach (var s in segments)
                    if (!s.Active && s.Start + s.Done < s.End)
                    {
                        // While any idle segment is in backoff, Take returns null and steals
                        // nothing. The worker waits for the backoff instead of splitting an active
                        // segment.
                        if (s.NotBefore > now) { delayed = true; continue; }
                        s.Active = true;
                        return s;
                    }
                if (delayed) return null;
                // Stealing stops when the list reaches MaxSegments.
                if (segments.Count >= options.MaxSegments) return null;
                Segment? victim = null;
                // Only an active segment with at least max(MinStealBytes, 128 KiB) left is split,
                // and the one with most left wins.
                foreach (var s in segments)
                    if (s.Active && s.End - (s.Start + s.Done) >= Math.Max(options.MinStealBytes, 128 * 1024) &&
                        (victim is null || s.End - (s.Start + s.Done) > victim.End - (victim.Start + victim.Done)))
                        victim = s;
                if (victim is null) return null;
                var cursor = victim.Start + victim.Done;
                // Split at the aligned midpoint of what is left. For example, cursor 1,000,000 and
                // End 3,000,000 give 1,966,080, leaving [1,966,080, 3,000,000) to the thief.
                var midpoint = cursor + (victim.End - cursor) / 2;
                midpoint -= midpoint % Alignment;
                if (midpoint <= cursor || midpoint >= victim.End) return null;
                var stolen = new Segment { Start = midpoint, End = victim.End, Active = true };
                // The victim's worker sees its smaller End through End() and stops at the cut.
                victim.End = midpoint;
                // The stolen part is inserted right after its victim to keep the list in file
                // order.
                segments.Insert(segments.IndexOf(victim) + 1, stolen);
                dirty = true;
                return stolen;
            }
        }

        // Startup recovery: when the first connection is slow, its remaining range is cut into parts that
        // free workers can take.
        public void Spread(int connections)
        {
            lock (gate)
            {
                // Nothing is split while an idle unfinished segment exists, because free workers
                // can take that one first.
                if (segments.Any(s => !s.Active && s.Start + s.Done < s.End)) return;
                Segment? victim = null;
                foreach (var s in segments)
                    if (s.Active && (victim is null ||
                        s.End - (s.Start + s.Done) > victim.End - (victim.Start + victim.Done)))
                        victim = s;
                if (victim is null) return;
                var cursor = victim.Start + victim.Done;
                var end = victim.End;
                var remaining = end - cursor;
                // Parts allowed are MaxSegments − count + 1, clamped to 1 through connections. For
                // example, MaxSegments 16 with one segment and 4 connections allows 4.
                var more = Math.Clamp(options.MaxSegments - segments.Count + 1, 1, Math.Max(1, connections));
                // Each part should hold at least MinSegmentBytes, so a short remainder gets fewer
                // parts.
                var target = Math.Clamp(remaining / Math.Max(1, options.MinSegmentBytes), 1, more);
                var cuts = new List<long>();
                for (var part = 1L; part < target; part++)
                {
                    var cut = cursor + remaining * part / target;
                    cut -= cut % Alignment;
                    // Aligned cuts that repeat the previous cut or reach the end are dropped.
                    if (cut > (cuts.Count == 0 ? cursor : cuts[^1]) && cut < end) cuts.Add(cut);
                }
                if (cuts.Count == 0) return;
                // The active victim keeps the first part, and its worker stops at the new End.
                victim.End = cuts[0];
                var position = segments.IndexOf(victim);
                for (var part = 0; part < cuts.Count; part++)
                    segments.Insert(position + 1 + part,
                        new Segment { Start = cuts[part], End = part + 1 < cuts.Count ? cuts[part + 1] : end });
                dirty = true;
            }
        }

        public void Release(Segment segment) { lock (gate) segment.Active = false; }

        public (long Position, long End) Bounds(Segment segment)
        { lock (gate) return (segment.Start + segment.Done, segment.End); }

        public long End(Segment segment) { lock (gate) return segment.End; }
        public long Present { get { lock (gate) return segments.Sum(s => s.Done); } }
        public bool Complete { get { lock (gate) return segments.All(s => s.Done == s.End - s.Start); } }

        public void Advance(Segment segment, long cursor)
        {
            lock (gate)
            {
                // Done only grows, and never beyond End − Start, even when a steal has just moved
                // End below the writer's cursor.
                segment.Done = Math.Max(segment.Done, Math.Min(cursor, segment.End) - segment.Start);
                dirty = true;
            }
            // A cheap check outside the lock limits ledger writes from progress to about one per
            // second.
            if (Environment.TickCount64 - Interlocked.Read(ref lastPersist) >= 1000) Persist(force: false);
        }

        public void Persist(bool force)
        {
            lock (writeGate)
            {
                byte[] bytes;
                lock (gate)
                {
                    // A forced call always writes. An unforced one needs unsaved changes and at
                    // least a second since the last write.
                    if (!dirty && !force) return;
                    if (!force && Environment.TickCount64 - lastPersist < 1000) return;
                    // The snapshot is serialised under gate, but the file is written outside it so
                    // workers are not blocked on disk.
                    bytes = JsonSerializer.SerializeToUtf8Bytes(new SegmentState(
                        StateFormat, request.Size, request.Sha256.ToUpperInvariant(),
                        segments.Select(s => new[] { s.Start, s.End, s.Done }).ToArray()),
                        JsonDefaults.Web);
                    dirty = false;
                    Interlocked.Exchange(ref lastPersist, Environment.TickCount64);
                }
                // Best effort: a failed ledger write costs resume precision, never the download itself.
                try { LocalStore.AtomicWrite(statePath, bytes); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Pairs the response with the flag that ReportFailure receives next to the response's real
    /// version.
    /// </summary>
    private sealed record Sent(HttpResponseMessage Response, bool ExpectedH3);

    /// <summary>
    /// A token that fires when the outer token does, or when Reset has not been called for timeout
    /// since creation or the last Reset.
    /// </summary>
    private sealed class IdleTimer : IDisposable
    {
        private readonly CancellationTokenSource source;
        private readonly TimeSpan timeout;
        public IdleTimer(CancellationToken outer, TimeSpan timeout)
        { this.timeout = timeout; source = CancellationTokenSource.CreateLinkedTokenSource(outer); source.CancelAfter(timeout); }
        public CancellationToken Token => source.Token;
        /// <summary>
        /// A Reset that races with disposal is ignored.
        /// </summary>
        public void Reset() { try { source.CancelAfter(timeout); } catch (ObjectDisposedException) { } }
        public void Dispose() => source.Dispose();
    }

    // Collects what served the file so that every outcome can be logged.
    private sealed class Job
    {
        /// <summary>
        /// gate guards the uri and the three name sets. Counters are updated with Interlocked, so
        /// workers can record them without locking.
        /// </summary>
        private readonly object gate = new();
        private Uri uri;
        /// <summary>
        /// Sorted sets give a stable, deduplicated comma list in the result.
        /// </summary>
        private readonly SortedSet<string> protocols = new(StringComparer.Ordinal);
        private readonly SortedSet<string> colos = new(StringComparer.Ordinal);
        private readonly SortedSet<string> caches = new(StringComparer.Ordinal);
        private int requests, retries, active, maxActive;
        private long downloaded;
        private int requeues;

        public Job(DownloadRequest request, Uri uri, Action<long>? progress)
        { Request = request; this.uri = uri; Progress = progress; Mode = "single"; }
        public DownloadRequest Request { get; }
        public Action<long>? Progress { get; }
        public Uri Uri { get { lock (gate) return uri; } set { lock (gate) uri = value; } }
        public string Mode { get; set; }
        public string? FallbackReason { get; set; }
        public long ResumedBytes { get; set; }
        public int Redownloads { get; set; }
        public int Requeues => Volatile.Read(ref requeues);
        public void AddRequeue() => Interlocked.Increment(ref requeues);

        /// <summary>
        /// Only per-pass fields are reset. Byte, request and retry counters keep adding up across
        /// passes.
        /// </summary>
        public void StartPass() { Mode = "single"; FallbackReason = null; ResumedBytes = 0; }
        public void AddRequest() => Interlocked.Increment(ref requests);
        public void AddRetry() => Interlocked.Increment(ref retries);
        public void AddDownloaded(long bytes) => Interlocked.Add(ref downloaded, bytes);
        public long Downloaded => Interlocked.Read(ref downloaded);

        public void EnterConnection()
        {
            // A compare-and-swap loop raises maxActive to the new count unless another thread
            // already set it higher.
            var current = Interlocked.Increment(ref active);
            int best;
            do
            {
                best = Volatile.Read(ref maxActive);
            } while (current > best && Interlocked.CompareExchange(ref maxActive, current, best) != best);
        }

        public void LeaveConnection() => Interlocked.Decrement(ref active);

        public void Observe(HttpResponseMessage response)
        {
            // Major version 3 or above is "h3", 2 is "h2", and anything else is "h1".
            var protocol = response.Version.Major >= 3 ? "h3" : response.Version.Major == 2 ? "h2" : "h1";
            string? colo = null;
            string? cache = null;
            if (response.Headers.TryGetValues("cf-ray", out var values))
            {
                // Only a trailing hyphen followed by three uppercase letters in the first cf-ray
                // value is kept as the colo.
                var match = Regex.Match(values.FirstOrDefault() ?? "", "-([A-Z]{3})\\z");
                if (match.Success) colo = match.Groups[1].Value;
            }
            // Only a plain uppercase cache status is recorded.
            if (response.Headers.TryGetValues("cf-cache-status", out var cacheValues))
            {
                var value = (cacheValues.FirstOrDefault() ?? "").Trim();
                if (Regex.IsMatch(value, "^[A-Z]{2,12}\\z")) cache = value;
            }
            lock (gate)
            {
                protocols.Add(protocol);
                if (colo is not null) colos.Add(colo);
                if (cache is not null) caches.Add(cache);
            }
        }

        /// <summary>
        /// Connections reports the peak number of bodies open at once, not the configured count.
        /// </summary>
        public DownloadResult Result(TimeSpan duration, string mode)
        {
            lock (gate)
                return new DownloadResult(Request.Size, Interlocked.Read(ref downloaded), duration,
                    Volatile.Read(ref maxActive),
                    protocols.Count == 0 ? "-" : string.Join(",", protocols),
                    colos.Count == 0 ? null : string.Join(",", colos),
                    caches.Count == 0 ? null : string.Join(",", caches),
                    Volatile.Read(ref requests), Volatile.Read(ref retries), mode);
        }
    }
}
