/*
 * Checks for a newer launcher, stages it on disk and hands it to a separate helper process.
 * PrepareAsync fetches a small update description, verifies it with the trusted key and, if it is
 * newer, downloads the payload into a folder named by its SHA-256. StartHelperAsync then writes
 * the embedded helper into that folder and launches it. It waits for the helper to write an
 * acknowledgement file. Both methods add the staging folder to the static InUse set, which is
 * shared across all instances and guarded by CleanupGate.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Norrinix.Core;

public sealed record StagedLauncherUpdate(LauncherUpdateManifest Manifest, string PayloadPath, string ManifestPath, string Directory);

public sealed record UpdateCleanupResult(int Folders, int Files, long Bytes, int Receipts);

public sealed partial class LauncherSelfUpdater : IDisposable
{
    private static readonly string[] StagingFileNames =
        ["manifest.json", "Norrinix.partial", "Norrinix.partial.json", "Norrinix.new.exe", "Norrinix.Updater.exe", "helper-ready"];

    internal static readonly TimeSpan ReceiptGrace = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Full paths of staging folders in use by this process, compared case-insensitively. The byte
    /// value is ignored, so the dictionary acts as a thread-safe set.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> InUse =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly object CleanupGate = new();
    private readonly Downloader downloads;
    private readonly bool ownsDownloads;
    private readonly string? trustedKey;
    /// <summary>
    /// When null, PrepareAsync falls back to LauncherUpdatePaths.UpdatesRoot.
    /// </summary>
    private readonly string? updatesRoot;

    /// <summary>
    /// Builds its own Downloader, so ownsDownloads is true and Dispose releases it.
    /// </summary>
    public LauncherSelfUpdater(HttpMessageHandler? handler = null, string? trustedKey = null)
        : this(handler is null ? new Downloader() : new Downloader(handler), trustedKey, true, null)
    {
    }

    /// <summary>
    /// The caller keeps ownership of the supplied Downloader; Dispose leaves it alone.
    /// </summary>
    public LauncherSelfUpdater(Downloader downloads, string? trustedKey = null)
        : this(downloads, trustedKey, false, null)
    {
    }

    internal LauncherSelfUpdater(Downloader downloads, string? trustedKey, bool ownsDownloads, string? updatesRoot)
    {
        this.downloads = downloads;
        this.ownsDownloads = ownsDownloads;
        this.trustedKey = trustedKey;
        this.updatesRoot = updatesRoot;
    }

    public async Task<StagedLauncherUpdate?> PrepareAsync(string currentVersion, IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        progress?.Report(new(CoreText.CheckingLauncherUpdates, 0, 0, null, ProgressStep.LauncherUpdateCheck));
        // The whole metadata fetch is capped at two minutes, and each attempt inside it at 15
        // seconds. One slow attempt cannot use up the full budget.
        using var metadataTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        metadataTimeout.CancelAfter(TimeSpan.FromMinutes(2));
        var bytes = await TrustedDownloadMirror.ExecuteAsync(
            LauncherTrust.UpdateUrl,
            async url =>
            {
                using var attemptTimeout = CancellationTokenSource.CreateLinkedTokenSource(metadataTimeout.Token);
                attemptTimeout.CancelAfter(TimeSpan.FromSeconds(15));
                using var request = downloads.CreateRequest(new Uri(url));
                using var response = await downloads.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, attemptTimeout.Token).ConfigureAwait(false);
                // The final request URI differs from the one asked for when a redirect was
                // followed. The response is rejected in that case.
                if (response.RequestMessage?.RequestUri?.AbsoluteUri != url) throw new InvalidDataException(CoreText.UpdateAddressChanged);
                if (!response.IsSuccessStatusCode) throw new HttpRequestException(CoreText.LauncherUpdateCheckFailed((int)response.StatusCode), null, response.StatusCode);
                // A declared length over 16 KiB is refused before reading. The loop below still
                // enforces the same cap when no length is declared.
                if (response.Content.Headers.ContentLength is > 16 * 1024) throw new InvalidDataException(CoreText.UpdateDescriptionTooLarge);
                try
                {
                    await using var stream = await response.Content.ReadAsStreamAsync(attemptTimeout.Token).ConfigureAwait(false);
                    using var metadata = new MemoryStream();
                    var buffer = new byte[4096]; int read;
                    while ((read = await stream.ReadAsync(buffer, attemptTimeout.Token).ConfigureAwait(false)) > 0)
                    {
                        // The check runs before each write, so the buffer never grows past 16384
                        // bytes. With 4096-byte reads, four full reads reach exactly 16384; any
                        // further byte throws.
                        if (metadata.Length + read > 16 * 1024) throw new InvalidDataException(CoreText.UpdateDescriptionTooLarge);
                        metadata.Write(buffer, 0, read);
                    }
                    return metadata.ToArray();
                }
                catch (IOException transfer) { throw new HttpRequestException(CoreText.UpdateServerTimeout, transfer); }
            }, ct).ConfigureAwait(false);
        var json = System.Text.Encoding.UTF8.GetString(bytes);
        var update = SignedLauncherUpdate.ReadAndVerify(json, trustedKey);
        // Returns null when the signed version is not newer, before any folder or file is created.
        if (!SignedLauncherUpdate.IsNewer(update, currentVersion)) return null;
        var root = updatesRoot ?? LauncherUpdatePaths.UpdatesRoot;
        LauncherUpdatePaths.RejectLinks(root);
        Directory.CreateDirectory(root);
        // Naming the folder by the lower-cased hash means a retry of the same update lands in the
        // same folder. An already downloaded payload can then be reused.
        var directory = LauncherUpdatePaths.SafeChild(root, update.Sha256.ToLowerInvariant());
        // Marked before the folder is created, so it is already protected while files are written
        // into it.
        MarkInUse(directory);
        Directory.CreateDirectory(directory);
        var manifestPath = LauncherUpdatePaths.SafeChild(directory, "manifest.json");
        LocalStore.AtomicWrite(manifestPath, System.Text.Encoding.UTF8.GetBytes(json));
        var payload = LauncherUpdatePaths.SafeChild(directory, "Norrinix.new.exe");
        // A complete earlier payload is reused only if both its length and hash match the signed
        // values.
        if (File.Exists(payload) && new FileInfo(payload).Length == update.Size && await UpdateEngine.HashMatchesAsync(payload, update.Sha256, ct).ConfigureAwait(false))
            return new(update, payload, manifestPath, directory);
        var partial = LauncherUpdatePaths.SafeChild(directory, "Norrinix.partial");
        LauncherUpdatePaths.SafeChild(directory, "Norrinix.partial.json");
        var message = CoreText.UpdatingLauncherTo(update.Version);
        long lastReport = 0;
        await TrustedDownloadMirror.DownloadAsync(downloads, new DownloadRequest(
            update.Url, partial, payload, update.Sha256, update.Size, "Norrinix-" + update.Version + ".exe")
            {
                FollowRedirects = false,
                RedirectError = CoreText.UpdateAddressChanged,
                SizeError = CoreText.UpdateSizeInvalid,
                IntegrityError = CoreText.UpdateIntegrityKeepCurrent
            }, written =>
            {
                var now = Environment.TickCount64;
                // Throttles progress to one report per 150 ms. The final report, where written
                // equals the size, always goes through. For example, a report at tick 1000
                // suppresses one at 1100, and the next goes out at 1150 or later.
                if (written != update.Size && now - Interlocked.Read(ref lastReport) < 150) return;
                Interlocked.Exchange(ref lastReport, now);
                progress?.Report(new(message, written, update.Size, downloads.Meter.BytesPerSecond, ProgressStep.LauncherUpdateDownload));
            }, ct).ConfigureAwait(false);
        // The finished file is checked again against the signed size and hash. A mismatch deletes
        // it so a later call cannot reuse it.
        if (new FileInfo(payload).Length != update.Size || !await UpdateEngine.HashMatchesAsync(payload, update.Sha256, ct).ConfigureAwait(false))
        {
            File.Delete(payload);
            throw new InvalidDataException(CoreText.UpdateIntegrityKeepCurrent);
        }
        return new(update, payload, manifestPath, directory);
    }

    public static async Task StartHelperAsync(StagedLauncherUpdate update, Stream embeddedHelper, string target, CancellationToken ct, bool probe = false)
    {
        // Protect the staging folder from concurrent cleanup from here on.
        MarkInUse(update.Directory);
        var helperPath = LauncherUpdatePaths.SafeChild(update.Directory, "Norrinix.Updater.exe");
        using var helperBytes = new MemoryStream();
        await embeddedHelper.CopyToAsync(helperBytes, ct).ConfigureAwait(false);
        var helperData = helperBytes.ToArray();
        // The hash is taken from the in-memory bytes. Reading the written file back and comparing
        // detects a copy damaged on disk.
        var helperHash = Convert.ToHexString(SHA256.HashData(helperData));
        LocalStore.AtomicWrite(helperPath, helperData);
        if (!await UpdateEngine.HashMatchesAsync(helperPath, helperHash, ct).ConfigureAwait(false))
            throw new InvalidDataException(CoreText.UpdateHelperDamaged);
        using var parent = Process.GetCurrentProcess();
        var acknowledgement = LauncherUpdatePaths.SafeChild(update.Directory, "helper-ready");
        // A leftover acknowledgement from an earlier run is removed so it cannot be mistaken for
        // this helper's reply.
        if (File.Exists(acknowledgement)) File.Delete(acknowledgement);
        var startInfo = new ProcessStartInfo(helperPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        // Both the process ID and the start time in UTC ticks are passed. Together they identify
        // this exact parent process, even if its ID is later reused.
        foreach (var argument in new[]
        {
            "--parent-pid", parent.Id.ToString(CultureInfo.InvariantCulture),
            "--parent-start", parent.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
            "--target", target,
            "--staged", update.PayloadPath,
            "--manifest", update.ManifestPath
        }) startInfo.ArgumentList.Add(argument);
        // The probe flag and the current language code reach the helper only through its
        // environment.
        if (probe) startInfo.Environment["NORRINIX_UPDATE_PROBE"] = "1";
        startInfo.Environment["NORRINIX_LANG"] = Lang.Code;
        using var child = Process.Start(startInfo) ?? throw new IOException(CoreText.UpdateStartFailed);
        var helperStarted = false;
        Exception? failure = null;
        try
        {
            var readyWatch = Stopwatch.StartNew();
            // Polls every 100 ms for up to 15 seconds. Only an acknowledgement containing this
            // process's ID counts as a start.
            while (readyWatch.Elapsed < TimeSpan.FromSeconds(15))
            {
                if (File.Exists(acknowledgement))
                {
                    var text = await File.ReadAllTextAsync(acknowledgement, ct).ConfigureAwait(false);
                    if (text == parent.Id.ToString(CultureInfo.InvariantCulture)) { helperStarted = true; break; }
                }
                // The helper exiting before acknowledging is treated as a failure.
                if (child.HasExited) throw new IOException(CoreText.UpdateFolderProtected);
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
            if (!helperStarted) throw new IOException(CoreText.UpdateHelperNotResponding);
        }
        catch (Exception failed) { failure = failed; }
        // Never leave a helper running that did not confirm it started.
        if (!helperStarted && !child.HasExited)
        {
            child.Kill();
            await child.WaitForExitAsync().ConfigureAwait(false);
        }
        // Rethrows with the original stack trace preserved.
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    private static void MarkInUse(string directory)
    {
        // Registration happens under CleanupGate, so it is serialized with any other code that
        // holds that lock.
        lock (CleanupGate)
            InUse.TryAdd(Path.GetFullPath(directory), 0);
    }

    /// <summary>
    /// Uses the default updates root and the current UTC time.
    /// </summary>
    public static UpdateCleanupResult CleanupStaleUpdates() =>
        CleanupStaleUpdates(LauncherUpdatePaths.UpdatesRoot, DateTime.UtcNow);

    public void Dispose()
    {
        if (ownsDownloads) downloads.Dispose();
    }
}
