/*
 * Builds one in-memory game for the install tests. Its files hold random bytes and are served at
 * both the primary and backup CDN base URLs. A gzip-compressed JSON list of their paths, sizes and
 * hashes is served at the manifest URL. The options carry that list's own hash and size and shrink
 * every delay, and the release pins the executable's hash. Tests create an installer, build a
 * request through RequestAsync (which loads the list), install, and compare the results with
 * AssertInstalled.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Norrinix.Core;
using Norrinix.Core.Resolution;
using Norrinix.Stubs;

namespace Norrinix.Tests;

/// <summary>A small game: its files served by the download-host stand-in, its gzip list, options and release.</summary>
public sealed class GameFixture
{
    public const string Exe = "FortniteGame/Binaries/Win64/FortniteClient-Win64-Shipping.exe";
    public const string Big = "FortniteGame/Content/Paks/big.pak";
    /// <summary>
    /// 64 &lt;&lt; 10 is 65,536 bytes. Of the six files, only big.pak (300,000 bytes) is larger, so
    /// an install sees one bulk file and five small ones.
    /// </summary>
    public const long BulkThreshold = 64 << 10;

    public DownloadHosts Hosts { get; } = new();
    public Dictionary<string, byte[]> Files { get; } = new()
    {
        [Exe] = RandomNumberGenerator.GetBytes(2000),
        [Big] = RandomNumberGenerator.GetBytes(300_000),
        ["FortniteGame/Content/a.txt"] = RandomNumberGenerator.GetBytes(5000),
        ["FortniteGame/Content/b.txt"] = RandomNumberGenerator.GetBytes(7000),
        ["Engine/Build/Build.version"] = """{"Changelist":38202817,"BranchName":"++Fortnite+Release-32.11"}"""u8.ToArray(),
        ["Engine/empty.ini"] = [],
    };
    public byte[] List { get; }
    public GameInstallerOptions Options { get; }
    public LauncherManifest Release { get; }

    public GameFixture()
    {
        foreach (var (path, bytes) in Files)
        {
            Hosts.Serve(UrlOf(path), bytes);
            Hosts.Serve(GameDistribution.BackupCdnBaseUrl + path, bytes);
        }
        var json = JsonSerializer.Serialize(new
        {
            format = GameManifest.FormatName, build = GameDistribution.BuildVersion, folderName = GameDistribution.FolderName,
            baseUrl = GameDistribution.CdnBaseUrl, generatedUtc = "2026-12-01T00:00:00Z", totalFiles = Files.Count,
            totalBytes = Files.Values.Sum(f => (long)f.Length),
            files = Files.Select(f => new object[] { f.Key, f.Value.Length, Sha(f.Value) }),
        });
        using var gzip = new MemoryStream();
        // The GZipStream is disposed before ToArray so its final block is flushed into the
        // MemoryStream. Reading earlier would give a truncated list.
        using (var writer = new GZipStream(gzip, CompressionLevel.Fastest)) writer.Write(System.Text.Encoding.UTF8.GetBytes(json));
        List = gzip.ToArray();
        Hosts.Serve(GameDistribution.ManifestUrl, List);
        Options = new GameInstallerOptions
        {
            ManifestSha256 = Sha(List), ManifestBytes = List.Length, BulkThreshold = BulkThreshold,
            SmallConcurrencyStart = 4, DiskMarginBytes = 0, FreeSpaceProbe = _ => long.MaxValue / 2,
            RetryBaseDelay = TimeSpan.FromMilliseconds(1), RetryMaxDelay = TimeSpan.FromMilliseconds(5),
            NotFoundRetries = 1, NotFoundRetryDelay = TimeSpan.FromMilliseconds(5), CongestionPause = TimeSpan.FromMilliseconds(5),
            ProgressInterval = TimeSpan.FromMilliseconds(20), HashWorkers = 2,
        };
        Release = new LauncherManifest("1.0.0", new BaseGame(Exe, Sha(Files[Exe])), []);
    }

    public static string UrlOf(string path) => GameDistribution.CdnBaseUrl + path;

    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public GameInstaller Installer(GameInstallerOptions? options = null) => new(options ?? Options, Hosts);

    /// <summary>
    /// The list is loaded through the same installer the test uses. deep is passed through for
    /// plans that must catch damaged files of the right size.
    /// </summary>
    public async Task<InstallRequest> RequestAsync(GameInstaller installer, string root, bool deep = false) =>
        new(root, await installer.LoadManifestAsync(root, CancellationToken.None), Release, SkipShared: true, Deep: deep);

    public void AssertInstalled(string root)
    {
        foreach (var (path, bytes) in Files) Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(root, path)));
    }
}
