/*
 * Exercises Downloader against DownloadHosts, an in-memory set of served URLs that also records
 * each request and can refuse ranges or fail whole hosts. Each test serves random content and
 * builds a request whose expected SHA-256 is that content's hash. It then checks the mode chosen,
 * the bytes at the destination and what is left beside the partial file. A 3 MiB file is over the
 * 1 MiB SegmentThreshold, while files of a few hundred kB are not.
 */
using System.Security.Cryptography;
using Norrinix.Core;
using Norrinix.Stubs;

namespace Norrinix.Tests;

public class DownloaderTests : IDisposable
{
    private const string Url = "https://launcher-host.example/downloads/file.bin";
    private readonly TestFolder folder = new();
    private readonly DownloadHosts hosts = new();
    /// <summary>
    /// Names of events the downloader reports through its callback, added under a lock on the list.
    /// </summary>
    private readonly List<string> events = [];

    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes and 256 &lt;&lt; 10 is 262,144, so a 3 MiB body can be cut
    /// into several segments. MaxAttempts 2 with 1 ms delays keeps retries short.
    /// </summary>
    private static readonly DownloadOptions Fast = new()
    {
        SegmentThreshold = 1 << 20, MinSegmentBytes = 256 << 10, ParallelBelowBytesPerSecond = 0,
        RetryBaseDelay = TimeSpan.FromMilliseconds(1), RetryMaxDelay = TimeSpan.FromMilliseconds(1), MaxAttempts = 2
    };

    public void Dispose() => folder.Dispose();

    private Downloader Downloads() => new(hosts, Fast, (name, _) => { lock (events) events.Add(name); }, false);

    /// <summary>
    /// The body goes to file.partial and is expected to end up at file.bin. Passing sha replaces
    /// the real hash so a test can force a mismatch.
    /// </summary>
    private DownloadRequest Request(byte[] content, string? sha = null) =>
        new(Url, folder.File("file.partial"), folder.File("file.bin"),
            sha ?? Convert.ToHexString(SHA256.HashData(content)), content.Length, "file.bin");

    private static byte[] Content(int size) => RandomNumberGenerator.GetBytes(size);

    [Fact]
    public async Task LargeFileArrivesInSegmentsWithItsHashAndLeavesNoPartialOrLedger()
    {
        var content = Content(3 << 20);
        hosts.Serve(Url, content);
        using var downloads = Downloads();
        var request = Request(content);

        var result = await downloads.DownloadAsync(request, null, CancellationToken.None);

        Assert.Equal("segmented", result.Mode);
        Assert.True(result.Requests > 1);
        Assert.Equal(content, File.ReadAllBytes(request.Destination));
        Assert.False(File.Exists(request.PartialPath));
        Assert.False(File.Exists(request.PartialPath + ".json"));
    }

    [Fact]
    public async Task PartialFromAnEarlierRunIsResumedFromItsEnd()
    {
        var content = Content(300_000);
        hosts.Serve(Url, content);
        var request = Request(content);
        // The first 100,000 bytes are already on disk. Only the remaining 200,000 are fetched, in
        // a single request starting at offset 100,000.
        File.WriteAllBytes(request.PartialPath, content[..100_000]);
        using var downloads = Downloads();

        var result = await downloads.DownloadAsync(request, null, CancellationToken.None);

        Assert.Equal(200_000, result.Downloaded);
        Assert.Equal(100_000, Assert.Single(hosts.Requests).Range!.Ranges.Single().From);
        Assert.Equal(content, File.ReadAllBytes(request.Destination));
    }

    [Fact]
    public async Task WholeFileAnswerToARangeFallsBackToOneGet()
    {
        var content = Content(2 << 20);
        hosts.Serve(Url, content);
        // The host answers range requests with the whole file. The downloader has to notice this
        // and replace the segments with one plain GET, reporting download_fallback.
        hosts.RefuseRanges = true;
        using var downloads = Downloads();

        var result = await downloads.DownloadAsync(Request(content), null, CancellationToken.None);

        Assert.Equal("fallback", result.Mode);
        Assert.Contains("download_fallback", events);
        Assert.Equal(content, File.ReadAllBytes(folder.File("file.bin")));
    }

    [Fact]
    public async Task WrongHashThrowsTheRequestsIntegrityErrorAndLeavesNoPartial()
    {
        var content = Content(100_000);
        hosts.Serve(Url, content);
        using var downloads = Downloads();
        // Sixty-four 'a' characters make a well-formed hash that will not match the random
        // content. The with-expression sets the message the failure must carry.
        var request = Request(content, new string('a', 64)) with { IntegrityError = "damaged" };

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => downloads.DownloadAsync(request, null, CancellationToken.None));

        Assert.Equal("damaged", error.Message);
        Assert.False(File.Exists(request.PartialPath));
        Assert.False(File.Exists(request.Destination));
    }

    [Fact]
    public async Task TransportFailureOnTheLauncherHostIsRetriedOnTheMirror()
    {
        var content = Content(100_000);
        hosts.Serve("https://launcher-mirror.example/downloads/file.bin", content);
        // Every request to launcher-host.example fails at the transport level, so the file can
        // only come from the mirror URL served above.
        hosts.FailingHosts.Add("launcher-host.example");
        using var downloads = Downloads();

        await TrustedDownloadMirror.DownloadAsync(downloads, Request(content), _ => { }, CancellationToken.None);

        Assert.Equal(content, File.ReadAllBytes(folder.File("file.bin")));
        Assert.Contains(hosts.Requests, r => r.Uri.Host == "launcher-mirror.example");
    }

    [Fact]
    public async Task LedgerOfAnotherFileIsNotLoaded()
    {
        var content = Content(2 << 20);
        hosts.Serve(Url, content);
        var request = Request(content);
        // A zero-filled partial of the full length, plus a ledger that lists segments for the
        // file, is left behind. The ledger's sha256 of 'b' characters differs from the request's
        // hash, so the ledger is reset and the whole file is fetched again.
        File.WriteAllBytes(request.PartialPath, new byte[content.Length]);
        File.WriteAllText(request.PartialPath + ".json",
            $$"""{"format":"{{Downloader.StateFormat}}","size":{{content.Length}},"sha256":"{{new string('b', 64)}}","segments":[[0,{{content.Length}},{{content.Length}}]]}""");
        using var downloads = Downloads();

        var result = await downloads.DownloadAsync(request, null, CancellationToken.None);

        Assert.Contains("download_resume_reset", events);
        Assert.Equal(content.Length, result.Downloaded);
        Assert.Equal(content, File.ReadAllBytes(request.Destination));
    }
}
