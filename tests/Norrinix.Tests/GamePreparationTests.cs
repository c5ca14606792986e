/*
 * Tests game preparation against a temporary game folder. Each test writes the executable and pak
 * files it needs, builds a release whose base executable hash and two pak entries point at bytes
 * the download host serves, and runs UpdateEngine.PrepareGameAsync on that folder. The tests
 * expect several things: missing or changed paks are downloaded and a second run reuses the
 * result; a listed source executable is replaced; a failed hash check leaves no pak and no
 * .norrinix/prepare folder behind; and a running game or an unrecognised executable is refused.
 */
using System.Security.Cryptography;
using Norrinix.Core;
using Norrinix.Core.Resolution;
using Norrinix.Stubs;

namespace Norrinix.Tests;

public class GamePreparationTests : IDisposable
{
    private const string Host = "https://launcher-host.example/downloads/patch/";
    private readonly TestFolder folder = new();
    private readonly DownloadHosts hosts = new();
    /// <summary>
    /// Fresh random bytes for each test instance, so every test's hashes come from new content.
    /// </summary>
    private readonly byte[] exe = RandomNumberGenerator.GetBytes(3000);
    private readonly byte[] first = RandomNumberGenerator.GetBytes(4000);
    private readonly byte[] second = RandomNumberGenerator.GetBytes(5000);

    public void Dispose() => folder.Dispose();

    private string Root => folder.Path;

    /// <summary>
    /// Registers both paks with the host on every call, so a test can build several releases.
    /// secondSha replaces only the second pak's expected hash, which lets that one file fail its
    /// check.
    /// </summary>
    private LauncherManifest Release(BaseGameRepair? repair = null, string? secondSha = null)
    {
        hosts.Serve(Host + "first.pak", first);
        hosts.Serve(Host + "second.pak", second);
        return new("1.2.0", new BaseGame(GameFixture.Exe, GameFixture.Sha(exe), repair),
        [
            new("FortniteGame/Content/Paks/first.pak", Host + "first.pak", GameFixture.Sha(first), first.Length),
            new("FortniteGame/Content/Paks/second.pak", Host + "second.pak", secondSha ?? GameFixture.Sha(second), second.Length),
        ]);
    }

    private void Put(string relative, byte[] bytes)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    private byte[] Read(string relative) => File.ReadAllBytes(Path.Combine(Root, relative));

    /// <summary>
    /// Runs preparation with no progress reporter and a running-game check that, by default,
    /// reports nothing running.
    /// </summary>
    private Task<GamePreparationResult> PrepareAsync(LauncherManifest release, Func<string, bool>? running = null)
    {
        var downloads = new Downloader(hosts, null, null, false);
        return UpdateEngine.PrepareGameAsync(Root, release, downloads, null, CancellationToken.None, running ?? (_ => false));
    }

    [Fact]
    public async Task MissingAndStalePatchFilesAreDownloadedThenNothingChanges()
    {
        Put(GameFixture.Exe, exe);
        // A zero-filled pak of the right length but the wrong hash. With the absent first.pak it
        // is expected to count as stale, which gives 2 updated files.
        Put("FortniteGame/Content/Paks/second.pak", new byte[5000]);
        var release = Release();

        var result = await PrepareAsync(release);

        Assert.Equal(new GamePreparationResult(GamePreparationState.Updated, "1.2.0", 2, false), result);
        Assert.Equal(first, Read("FortniteGame/Content/Paks/first.pak"));
        Assert.Equal(second, Read("FortniteGame/Content/Paks/second.pak"));
        Assert.False(Directory.Exists(Path.Combine(Root, ".norrinix", "prepare")));
        // A second run over the same release finds everything in place, so the result is Ready
        // with zero files and Reused set.
        Assert.Equal(new GamePreparationResult(GamePreparationState.Ready, "1.2.0", 0, false, Reused: true), await PrepareAsync(release));
    }

    [Fact]
    public async Task AcceptedSourceExecutableIsRepaired()
    {
        var source = RandomNumberGenerator.GetBytes(2500);
        Put(GameFixture.Exe, source);
        hosts.Serve(Host + "client.exe", exe);
        // The repair entry names the hash and length of the bytes now on disk and where to fetch
        // the expected executable. Preparation is expected to replace the 2500-byte source with
        // the 3000-byte exe.
        var release = Release(new BaseGameRepair(GameFixture.Sha(source), source.Length, Host + "client.exe", exe.Length));

        var result = await PrepareAsync(release);

        Assert.True(result.BaseRepaired);
        Assert.Equal(exe, Read(GameFixture.Exe));
    }

    [Fact]
    public async Task FailedDownloadLeavesTheGameAsItWas()
    {
        Put(GameFixture.Exe, exe);
        // Sixty-four nines never match the SHA-256 of the second pak, so preparation throws. The
        // test expects even the first pak never to land in the game folder.
        var release = Release(secondSha: new string('9', 64));

        await Assert.ThrowsAsync<InvalidDataException>(() => PrepareAsync(release));

        Assert.False(File.Exists(Path.Combine(Root, "FortniteGame", "Content", "Paks", "first.pak")));
        Assert.False(Directory.Exists(Path.Combine(Root, ".norrinix", "prepare")));
    }

    [Fact]
    public async Task RunningGameOrUnknownExecutableIsRefused()
    {
        Put(GameFixture.Exe, exe);
        // A running check that always answers true makes preparation refuse with the
        // close-the-game message.
        var running = await Assert.ThrowsAsync<InvalidOperationException>(() => PrepareAsync(Release(), _ => true));
        Assert.Equal(CoreText.CloseFortniteBeforeVerify, running.Message);

        // Ten zero bytes match neither the release's executable hash nor any repair source, since
        // Release() is called without one. Preparation refuses with the copy-not-supported
        // message.
        Put(GameFixture.Exe, new byte[10]);
        var unknown = await Assert.ThrowsAsync<InvalidDataException>(() => PrepareAsync(Release()));
        Assert.Equal(CoreText.CopyNotSupportedRepair, unknown.Message);
    }
}
