/*
 * Tests the launcher's self-update. LauncherRelease signs an update manifest with a fresh P-256
 * key and serves the manifest and a random payload on a download host. The updater built from it
 * stages downloads under a folder named by the payload's SHA-256. The tests expect a newer version
 * to be downloaded and verified, an equal version to give nothing, and a bad signature or hash to
 * be refused. They also expect a staged payload to be reused, ApplyAsync to roll back a failed
 * activation, and cleanup to remove only stale update folders and old activation receipts.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Norrinix.Core;
using Norrinix.Stubs;

namespace Norrinix.Tests;

/// <summary>A launcher update description signed with the test's own key, and its payload, on the download-host stand-in.</summary>
public sealed class LauncherRelease : IDisposable
{
    public const string PayloadUrl = "https://launcher-host.example/downloads/Norrinix-1.1.0.exe";
    /// <summary>
    /// A new key for each release. Its public half is passed to the updater as trusted, so
    /// signatures made here verify only against it.
    /// </summary>
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public DownloadHosts Hosts { get; } = new();
    public byte[] Payload { get; } = RandomNumberGenerator.GetBytes(200_000);
    public string TrustedKey => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    /// <summary>
    /// Lowercase hex of the payload's SHA-256, which also names the staging folder.
    /// </summary>
    public string Sha => Convert.ToHexStringLower(SHA256.HashData(Payload));

    public LauncherRelease(string version = "1.1.0", string? sha = null, bool badSignature = false)
    {
        // sha overrides the hash written in the manifest without changing the payload, so checking
        // the download fails.
        var manifest = new LauncherUpdateManifest(version, PayloadUrl, sha ?? Sha, Payload.Length, null);
        // The signature covers SignedLauncherUpdate.Payload of the manifest while Signature is
        // still null, in DER form.
        var signature = key.SignData(SignedLauncherUpdate.Payload(manifest), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // Flipping the last bit of the DER signature breaks verification while the manifest stays
        // unchanged.
        if (badSignature) signature[^1] ^= 1;
        // The manifest is served as web-style JSON at the update URL, with the base64 signature
        // attached.
        Hosts.Serve(LauncherTrust.UpdateUrl, JsonSerializer.SerializeToUtf8Bytes(manifest with { Signature = Convert.ToBase64String(signature) }, JsonDefaults.Web));
        Hosts.Serve(PayloadUrl, Payload);
    }

    public LauncherSelfUpdater Updater(string updatesRoot) =>
        new(new Downloader(Hosts, null, null, false), TrustedKey, true, updatesRoot);

    public void Dispose() => key.Dispose();
}

public class LauncherUpdateTests : IDisposable
{
    private readonly TestFolder folder = new();

    public void Dispose() => folder.Dispose();

    private string Updates => folder.File("updates");

    [Fact]
    public async Task NewerVersionIsStagedVerifiedAndReported()
    {
        using var release = new LauncherRelease();
        using var updater = release.Updater(Updates);
        var reports = new List<TransferProgress>();

        var staged = await updater.PrepareAsync("1.0.0", new SynchronousProgress<TransferProgress>(reports.Add), CancellationToken.None);

        Assert.Equal("1.1.0", staged!.Manifest.Version);
        Assert.Equal(Path.Combine(Updates, release.Sha, "Norrinix.new.exe"), staged.PayloadPath);
        Assert.Equal(release.Payload, File.ReadAllBytes(staged.PayloadPath));
        // The first report is the update check, and some later download report reaches the full
        // payload length.
        Assert.Equal(ProgressStep.LauncherUpdateCheck, reports[0].Step);
        Assert.Contains(reports, r => r.Step == ProgressStep.LauncherUpdateDownload && r.Current == release.Payload.Length);
    }

    [Fact]
    public async Task SameVersionGivesNothingAndABadSignatureIsRefused()
    {
        using (var same = new LauncherRelease("1.0.0"))
        using (var updater = same.Updater(Updates))
            Assert.Null(await updater.PrepareAsync("1.0.0", null, CancellationToken.None));

        using var forged = new LauncherRelease(badSignature: true);
        using var refusing = forged.Updater(Updates);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => refusing.PrepareAsync("1.0.0", null, CancellationToken.None));
        Assert.Equal(CoreText.UpdateSignatureInvalid, error.Message);
    }

    [Fact]
    public async Task PayloadWithTheWrongHashIsRefusedAndNothingStaysStaged()
    {
        var sha = new string('d', 64);
        using var release = new LauncherRelease(sha: sha);
        using var updater = release.Updater(Updates);

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => updater.PrepareAsync("1.0.0", null, CancellationToken.None));

        Assert.Equal(CoreText.UpdateIntegrityKeepCurrent, error.Message);
        // After the hash failure the staging folder still holds the manifest, but no payload or
        // partial download.
        Assert.Equal(["manifest.json"], Directory.GetFiles(Path.Combine(Updates, sha)).Select(Path.GetFileName));
    }

    [Fact]
    public async Task PayloadAlreadyStagedIsNotDownloadedAgain()
    {
        using var release = new LauncherRelease();
        using var updater = release.Updater(Updates);
        await updater.PrepareAsync("1.0.0", null, CancellationToken.None);

        // The second call finds the payload already staged, so the host sees only one request for
        // it.
        var staged = await updater.PrepareAsync("1.0.0", null, CancellationToken.None);

        Assert.NotNull(staged);
        Assert.Single(release.Hosts.Requests, r => r.Uri.AbsoluteUri == LauncherRelease.PayloadUrl);
    }

    [Fact]
    public async Task ApplySwapsTheLauncherAndRollsBackAFailedStart()
    {
        using var release = new LauncherRelease();
        using var updater = release.Updater(Updates);
        var staged = (await updater.PrepareAsync("1.0.0", null, CancellationToken.None))!;
        var target = folder.File("Norrinix.exe");
        byte[] old = [1, 2, 3];

        // Activation returning false and activation throwing both make ApplyAsync return false and
        // restore the old three bytes.
        foreach (var activate in new Func<Task<bool>>[] { () => Task.FromResult(false), () => throw new IOException("no start") })
        {
            File.WriteAllBytes(target, old);
            Assert.False(await LauncherUpdateInstaller.ApplyAsync(target, staged.PayloadPath, staged.Manifest, activate, CancellationToken.None));
            Assert.Equal(old, File.ReadAllBytes(target));
        }

        Assert.True(await LauncherUpdateInstaller.ApplyAsync(target, staged.PayloadPath, staged.Manifest, () => Task.FromResult(true), CancellationToken.None));
        Assert.Equal(release.Payload, File.ReadAllBytes(target));
        // A successful swap leaves only the launcher in its folder, with no backup or temporary
        // file beside it.
        Assert.Equal(["Norrinix.exe"], Directory.GetFiles(folder.Path).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CleanupRemovesStaleUpdatesAndKeepsWhatIsInUseOrFresh()
    {
        using var release = new LauncherRelease();
        using var updater = release.Updater(Updates);
        var inUse = (await updater.PrepareAsync("1.0.0", null, CancellationToken.None))!.Directory;
        // A folder with a partial download and a manifest, 100 + 20 bytes and not in use, which
        // cleanup is expected to remove.
        var stale = Path.Combine(Updates, new string('e', 64));
        Directory.CreateDirectory(stale);
        File.WriteAllBytes(Path.Combine(stale, "Norrinix.partial"), new byte[100]);
        File.WriteAllBytes(Path.Combine(stale, "manifest.json"), new byte[20]);
        // A folder holding an unrecognised file, which cleanup is expected to keep.
        var foreign = Path.Combine(Updates, new string('f', 64));
        Directory.CreateDirectory(foreign);
        File.WriteAllText(Path.Combine(foreign, "notes.txt"), "not an update file");
        var old = LauncherUpdatePaths.WriteActivationReceipt(Updates, Guid.NewGuid().ToString("N"));
        // Backdating a receipt by an hour makes it old enough to remove, while the fresh one
        // stays.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-1));
        var fresh = LauncherUpdatePaths.WriteActivationReceipt(Updates, Guid.NewGuid().ToString("N"));

        var result = LauncherSelfUpdater.CleanupStaleUpdates(Updates, DateTime.UtcNow);

        // The counts 1, 2, 120 and 1 match the one stale folder, its two files totalling 120
        // bytes, and the one old receipt.
        Assert.Equal(new UpdateCleanupResult(1, 2, 120, 1), result);
        Assert.False(Directory.Exists(stale));
        Assert.True(Directory.Exists(inUse) && Directory.Exists(foreign) && File.Exists(fresh));
        Assert.False(File.Exists(old));
    }
}
