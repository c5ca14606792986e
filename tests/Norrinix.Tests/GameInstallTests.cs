/*
 * Drives GameInstaller end to end against the GameFixture files, installing into a fresh folder
 * for each test. A run loads and checks the gzip list, can plan what is missing, then downloads
 * the one bulk file and the small ones. It resumes from .rfpart files and retries busy, damaged or
 * missing answers, and LastStatistics records how files and retries were counted. Tests steer the
 * served answers through Hosts.Intercept and Remove, and change options with with-expressions.
 * Release-manifest validation is checked too, and two helpers give synchronous progress and a body
 * that stalls.
 */
using System.Diagnostics;
using System.Net;
using Norrinix.Core;
using Norrinix.Core.Resolution;
using Norrinix.Stubs;

namespace Norrinix.Tests;

public class GameInstallTests : IDisposable
{
    private readonly TestFolder folder = new();
    private readonly GameFixture game = new();

    public void Dispose() => folder.Dispose();

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own TestFolder and Root.
    /// </summary>
    private string Root => Path.Combine(folder.Path, GameDistribution.FolderName);

    /// <summary>
    /// The request is built with the same installer, so the list is loaded through it before the
    /// install starts.
    /// </summary>
    private async Task<InstallResult> InstallAsync(GameInstaller installer, CancellationToken ct = default) =>
        await installer.InstallAsync(await game.RequestAsync(installer, Root), null, ct);

    [Fact]
    public async Task EmptyFolderIsPlannedInstalledAndThenComplete()
    {
        using var installer = game.Installer();
        var request = await game.RequestAsync(installer, Root);
        var plan = await installer.PlanAsync(request, null, CancellationToken.None);
        // On an empty folder, the plan counts all six files and all their bytes as missing.
        Assert.Equal(game.Files.Count, plan.MissingFiles);
        Assert.Equal(game.Files.Values.Sum(f => (long)f.Length), plan.MissingBytes);

        var progress = new List<InstallProgress>();
        // Reports reach the list before InstallAsync returns, so the checks below see the final
        // Downloading report.
        var result = await installer.InstallAsync(request, new SynchronousProgress<InstallProgress>(progress.Add), CancellationToken.None);

        Assert.True(result.Complete);
        Assert.Equal(game.Files.Count, result.Downloaded);
        game.AssertInstalled(Root);
        // One bulk file and five small ones, split by the fixture's threshold.
        Assert.Equal((1, game.Files.Count - 1), (installer.LastStatistics!.BulkFiles, installer.LastStatistics.SmallFiles));
        Assert.Contains(progress, p => p.Phase == InstallPhase.Downloading && p.BytesDone == p.BytesTotal);
        // No .rfpart partial file remains once every file is complete.
        Assert.Empty(Directory.EnumerateFiles(Root, "*.rfpart", SearchOption.AllDirectories));
        // A second plan finds nothing missing and verifies all six files.
        var again = await installer.PlanAsync(request, null, CancellationToken.None);
        Assert.Equal((0, game.Files.Count), (again.MissingFiles, again.VerifiedFiles));
    }

    [Fact]
    public async Task SecondLoadComesFromTheCache()
    {
        using var installer = game.Installer();
        await installer.LoadManifestAsync(Root, CancellationToken.None);
        // With the list no longer served, the second load can only succeed from the copy kept by
        // the first load.
        game.Hosts.Remove(GameDistribution.ManifestUrl);

        var manifest = await installer.LoadManifestAsync(Root, CancellationToken.None);

        Assert.Equal(game.Files.Count, manifest.TotalFiles);
    }

    [Fact]
    public async Task ListWithAnotherHashIsRefused()
    {
        // Sixty-four 'c' characters do not equal the real list hash, so loading fails with
        // GameListMismatch after the backup manifest URL has also been tried.
        using var installer = game.Installer(game.Options with { ManifestSha256 = new string('c', 64) });
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => installer.LoadManifestAsync(Root, CancellationToken.None));
        Assert.Equal(CoreText.GameListMismatch, error.Message);
        Assert.Contains(game.Hosts.Requests, r => r.Uri.AbsoluteUri == GameDistribution.BackupManifestUrl);
    }

    [Fact]
    public async Task InterruptedFileResumesFromItsPart()
    {
        var big = Path.Combine(Root, GameFixture.Big);
        Directory.CreateDirectory(Path.GetDirectoryName(big)!);
        // 100,000 bytes of big.pak left in its .rfpart make the installer ask for the rest, from
        // offset 100,000, in one request.
        File.WriteAllBytes(big + ".rfpart", game.Files[GameFixture.Big][..100_000]);
        using var installer = game.Installer();

        Assert.True((await InstallAsync(installer)).Complete);

        var asked = Assert.Single(game.Hosts.Requests, r => r.Uri.AbsoluteUri == GameFixture.UrlOf(GameFixture.Big));
        Assert.Equal(100_000, asked.Range!.Ranges.Single().From);
        game.AssertInstalled(Root);
    }

    [Fact]
    public async Task BusyServerAndDamagedBytesAreRetried()
    {
        var busy = GameFixture.UrlOf("FortniteGame/Content/a.txt");
        var damaged = GameFixture.UrlOf("FortniteGame/Content/b.txt");
        var answered = new HashSet<string>();
        // Intercept sees each request first, and returning null keeps the normal answer. The
        // answered set alters only the first request per URL: a.txt gets a 503 once, and b.txt
        // gets 7,000 zero bytes of the right size whose hash fails. The retries then get the real
        // files.
        game.Hosts.Intercept = request =>
        {
            var url = request.RequestUri!.AbsoluteUri;
            if (!answered.Add(url)) return null;
            if (url == busy) return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            if (url == damaged) return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[7000]) };
            return null;
        };
        using var installer = game.Installer();

        Assert.True((await InstallAsync(installer)).Complete);

        game.AssertInstalled(Root);
        // Each fault is counted once under its kind.
        Assert.Equal(1, installer.LastStatistics!.RetryKinds["http_503"]);
        Assert.Equal(1, installer.LastStatistics.RetryKinds["hash"]);
    }

    [Fact]
    public async Task FileStillMissingAfterItsRetriesLeavesTheInstallIncomplete()
    {
        // a.txt is no longer served, so every attempt for it gets a 404.
        game.Hosts.Remove(GameFixture.UrlOf("FortniteGame/Content/a.txt"));
        using var installer = game.Installer();

        var result = await InstallAsync(installer);

        Assert.False(result.Complete);
        Assert.Equal(1, result.Failed);
        Assert.Equal(["FortniteGame/Content/a.txt"], result.FailedSample);
        // Two 404s are counted for a.txt, and it is then reported as the one failed file.
        Assert.Equal(2, installer.LastStatistics!.RetryKinds["http_404"]);
    }

    [Fact]
    public async Task CancelledInstallKeepsItsPartsAndALaterOneCompletes()
    {
        // half completes once the stalling body has handed over its 150,000 bytes. Only big.pak
        // gets that body.
        var half = new TaskCompletionSource();
        game.Hosts.Intercept = request =>
            request.RequestUri!.AbsoluteUri != GameFixture.UrlOf(GameFixture.Big) ? null
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new StallingStream(game.Files[GameFixture.Big][..150_000], half)) };
        using var installer = game.Installer();
        using var cancel = new CancellationTokenSource();
        var install = InstallAsync(installer, cancel.Token);
        // The 20-second bound ends the wait if the body is never read to its end.
        await half.Task.WaitAsync(TimeSpan.FromSeconds(20));
        var part = Path.Combine(Root, GameFixture.Big + ".rfpart");
        while (!File.Exists(part) || new FileInfo(part).Length < 150_000) await Task.Delay(10);
        cancel.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => install);
        // Cancelling leaves the part at its full 150,000 bytes.
        Assert.Equal(150_000, new FileInfo(part).Length);

        game.Hosts.Intercept = null;
        Assert.True((await InstallAsync(installer)).Complete);
        // The later install asks for big.pak from offset 150,000.
        Assert.Equal(150_000, game.Hosts.Requests.Last(r => r.Uri.AbsoluteUri == GameFixture.UrlOf(GameFixture.Big)).Range!.Ranges.Single().From);
        game.AssertInstalled(Root);
    }

    [Fact]
    public async Task TooLittleSpaceEndsWithTheBytesNeeded()
    {
        // Only 1,000 bytes are free, with a 500-byte margin. RequiredBytes is the sum of all file
        // sizes plus that margin, a little over 314,500.
        using var installer = game.Installer(game.Options with { FreeSpaceProbe = _ => 1000, DiskMarginBytes = 500 });

        var error = await Assert.ThrowsAsync<GameInstallStorageException>(() => InstallAsync(installer));

        Assert.Equal("disk_full", error.Kind);
        Assert.Equal(game.Files.Values.Sum(f => (long)f.Length) + 500, error.RequiredBytes);
        Assert.Equal(1000, error.AvailableBytes);
    }

    [Fact]
    public async Task SpeedLimitSlowsTheDownload()
    {
        using var installer = game.Installer();
        // The limit is set on the installer itself, not in its options, before the install starts.
        installer.BandwidthLimitBytesPerSecond = 100_000;
        var watch = Stopwatch.StartNew();

        Assert.True((await InstallAsync(installer)).Complete);

        // About 314 kB at 100 kB/s, less the one second of bytes an idle limiter lends at once.
        Assert.True(watch.Elapsed > TimeSpan.FromSeconds(1.5), watch.Elapsed.ToString());
    }

    [Fact]
    public async Task DeepPlanCatchesADamagedFileOfTheRightSize()
    {
        using var installer = game.Installer();
        await InstallAsync(installer);
        var damaged = Path.Combine(Root, "FortniteGame", "Content", "a.txt");
        var written = File.GetLastWriteTimeUtc(damaged);
        File.WriteAllBytes(damaged, new byte[5000]);
        // Damage keeps the size; its write time differs from the one the install recorded.
        File.SetLastWriteTimeUtc(damaged, written.AddMinutes(-5));

        // A normal plan finds nothing missing after the damage. Only the deep plan reports a.txt.
        Assert.Equal(0, (await installer.PlanAsync(await game.RequestAsync(installer, Root), null, CancellationToken.None)).MissingFiles);
        var deep = await installer.PlanAsync(await game.RequestAsync(installer, Root, deep: true), null, CancellationToken.None);

        Assert.Equal(["FortniteGame/Content/a.txt"], deep.SampleMissing);
    }

    [Fact]
    public void ReleaseFilesThatCouldHarmTheGameAreRefused()
    {
        var exe = new BaseGame(GameFixture.Exe, new string('a', 64));
        // This local File shadows System.IO.File inside the method. An empty sha becomes 64 'b'
        // characters, a valid hex hash.
        ManifestFile File(string path, string sha = "") =>
            new(path, "https://launcher-host.example/downloads/" + path, sha.Length == 0 ? new string('b', 64) : sha, 10);
        // Each release is refused with its own message: a hash that is not hex, a path in the
        // reserved .norrinix folder, a path leaving the root, the base executable written with
        // backslashes, and two paths that differ only in case.
        foreach (var (files, message) in new (ManifestFile[], string)[]
        {
            ([File("ok.txt", "nothex")], CoreText.UpdateManifestInvalid),
            ([File(".norrinix/state.json")], CoreText.UpdateTouchesReservedFolder),
            ([File("../outside.txt")], CoreText.UpdatePathUnsafe),
            ([File(GameFixture.Exe.Replace('/', '\\'))], CoreText.BaseGameNotOverwritable),
            ([File("a/b.txt"), File("A/B.txt")], CoreText.ManifestDuplicatePaths),
        })
        {
            var error = Assert.Throws<InvalidDataException>(() => UpdateEngine.ValidateManifest(Root, new LauncherManifest("1.0.0", exe, files)));
            Assert.Equal(message, error.Message);
        }
    }
}

/// <summary>Reports synchronously, so a test sees every report before the call returns.</summary>
public sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// The lock stops reports from parallel workers running the callback at the same time, so a
    /// plain List.Add callback is never entered concurrently.
    /// </summary>
    public void Report(T value) { lock (this) report(value); }
}

/// <summary>A body that gives its bytes, signals, then waits until the reader gives up.</summary>
public sealed class StallingStream(byte[] bytes, TaskCompletionSource given) : Stream
{
    private int position;
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        // Bytes are handed out in pieces no larger than the caller's buffer. Once all are given,
        // the stream signals and then waits until cancelled, so the read ends with an
        // OperationCanceledException from Task.Delay rather than a zero-byte return.
        if (position < bytes.Length)
        {
            var count = Math.Min(buffer.Length, bytes.Length - position);
            bytes.AsMemory(position, count).CopyTo(buffer);
            position += count;
            return count;
        }
        // TrySetResult lets later reads past the end signal again without throwing.
        given.TrySetResult();
        await Task.Delay(Timeout.Infinite, ct);
        return 0;
    }
    /// <summary>
    /// The synchronous Read blocks on the async one, so it also stalls after the bytes.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    /// <summary>
    /// Only forward reads are supported. The length, position setter, seek, set-length and write
    /// members throw NotSupportedException.
    /// </summary>
    public override long Length => throw new NotSupportedException();
    public override long Position { get => position; set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
