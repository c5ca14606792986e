/*
 * Exercises Play on an installed game. The constructor saves a session and replaces the release's
 * file list with a single patch pak served by the host; each test then starts a model that must
 * reach Ready. The tests expect Play to download the patch, start the game executable with the
 * service's exchange code, and return to Ready when it exits. An offline server, a newer release,
 * a corrupted patch or probe mode is expected to change the dock or stop the start.
 * LauncherUpdateStartTests runs the start-up self-update check against a newer signed launcher
 * release.
 */
using System.Net;
using System.Security.Cryptography;
using Norrinix.Core;
using Norrinix.Launcher.Localization;
using Norrinix.Launcher.ViewModels;

namespace Norrinix.Tests;

public class LauncherPlayTests : IDisposable
{
    private const string PatchUrl = "https://launcher-host.example/downloads/patch/patch.pak";
    private readonly LauncherHarness harness = new();
    private readonly byte[] patch = RandomNumberGenerator.GetBytes(3000);

    public LauncherPlayTests()
    {
        harness.SignedInBefore();
        harness.Game.Hosts.Serve(PatchUrl, patch);
        // The release lists only the patch pak, so preparing for Play has exactly one listed file
        // to check.
        harness.Service.Release = harness.Game.Release with
        {
            Files = [new ManifestFile("FortniteGame/Content/Paks/patch.pak", PatchUrl, GameFixture.Sha(patch), patch.Length)]
        };
    }

    public void Dispose() => harness.Dispose();

    private async Task<MainViewModel> ReadyAsync(LaunchOptions? options = null)
    {
        harness.Installed();
        var model = harness.Model(options);
        await model.StartAsync();
        // Every test here expects the installed fixture to reach Ready before it acts.
        Assert.Equal(LauncherState.Ready, model.State);
        return model;
    }

    [Fact]
    public async Task PlayPreparesStartsTheGameWithItsExchangeCodeAndReturnsWhenItExits()
    {
        var model = await ReadyAsync();
        Assert.Equal((DockAction.Play, true), (model.Dock.Action, model.Dock.ButtonEnabled));

        await model.RunAsync(model.Dock.Action);

        Assert.Equal(patch, File.ReadAllBytes(Path.Combine(harness.Root, "FortniteGame", "Content", "Paks", "patch.pak")));
        // The process callback records exactly one start, and its 0.2-second sleep lets RunAsync
        // wait for an exit.
        var started = Assert.Single(harness.Started);
        Assert.Equal(Path.Combine(harness.Root, "FortniteGame", "Binaries", "Win64", "FortniteClient-Win64-Shipping.exe"), started.FileName);
        // The argument carries the exchange code of the single game session the service issued.
        Assert.Contains("-AUTH_PASSWORD=" + Assert.Single(harness.Service.GameSessions), started.ArgumentList);
        Assert.Equal(LauncherState.Ready, model.State);
        Assert.Equal(UiText.MatchEnded, model.Notice);
        // After a successful preparation the release version 1.0.0 is saved as prepared.
        Assert.Equal("1.0.0", new LocalStore(harness.Store).LoadSettings().PreparedVersion);
    }

    [Fact]
    public async Task PlayIsOffWhileTheServerIsOffline()
    {
        harness.Service.Status = new ServerStatus(false, "maintenance");
        var model = await ReadyAsync();

        Assert.False(model.Dock.ButtonEnabled);
        // The service's status message shows as the dock detail. Calling Play directly still
        // starts nothing.
        Assert.Equal("maintenance", model.Dock.Detail);
        Assert.Equal(UiText.HeroReadyOffline, model.HeroText);
        await model.RunAsync(DockAction.Play);
        Assert.Empty(harness.Started);
    }

    [Fact]
    public async Task ReleaseNewerThanTheOnePreparedIsAnnounced()
    {
        var store = new LocalStore(harness.Store);
        // An older prepared version makes the current release count as an update.
        store.SaveSettings(store.LoadSettings() with { PreparedVersion = "0.9.0" });

        var model = await ReadyAsync();

        Assert.True(model.UpdateAvailable);
        Assert.Equal(UiText.DockUpdateAvailableTitle, model.Dock.Title);
        Assert.Equal(UiText.HeroUpdate, model.HeroText);
    }

    [Fact]
    public async Task PreparationFailureEndsInError()
    {
        // The host now serves zeros of the right length, so the patch fails its hash and Play ends
        // in Error before any start.
        harness.Game.Hosts.Serve(PatchUrl, new byte[patch.Length]);
        var model = await ReadyAsync();

        await model.RunAsync(DockAction.Play);

        Assert.Equal(LauncherState.Error, model.State);
        Assert.Equal(CoreText.IntegrityFailed, model.ErrorMessage);
        Assert.Empty(harness.Started);
    }

    [Fact]
    public async Task ProbeModeStartsNothing()
    {
        // Probe mode turns the dock button off, and Play neither downloads the patch nor starts
        // the game.
        var model = await ReadyAsync(new LaunchOptions(SkipLauncherUpdate: true, Probe: true));

        Assert.False(model.Dock.ButtonEnabled);
        Assert.Equal(UiText.HeroProbe, model.HeroText);
        await model.RunAsync(DockAction.Play);
        Assert.Empty(harness.Started);
        Assert.False(File.Exists(Path.Combine(harness.Root, "FortniteGame", "Content", "Paks", "patch.pak")));
    }
}

public class LauncherUpdateStartTests
{
    [Fact]
    public async Task NewerLauncherIsVerifiedAndWithoutItsHelperTheStartGoesOn()
    {
        // 99.0.0 is offered as a newer launcher, so the start stages its payload under a folder
        // named by its SHA-256.
        using var harness = new LauncherHarness("99.0.0");
        // Default options don't skip the launcher update check.
        var model = harness.Model(new LaunchOptions());

        await model.StartAsync();

        // The notice reports the helper as missing. The model stays open and carries on to
        // SignedOut.
        Assert.Equal(UiText.UpdateHelperMissing, model.Notice);
        Assert.Equal(LauncherState.SignedOut, model.State);
        Assert.False(harness.Shutdown);
        Assert.Equal(harness.Update.Payload, File.ReadAllBytes(Path.Combine(harness.Folder.File("updates"), harness.Update.Sha, "Norrinix.new.exe")));
    }

    [Fact]
    public async Task CancelDuringTheUpdateCheckPostponesIt()
    {
        using var harness = new LauncherHarness("99.0.0");
        var asked = new TaskCompletionSource();
        // Every update-host request gets an empty StallingStream tied to asked, so the check hangs
        // until cancelled.
        harness.Update.Hosts.Intercept = _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new StallingStream([], asked)) };
        var model = harness.Model(new LaunchOptions());
        var start = model.StartAsync();
        await asked.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal((LauncherState.Starting, DockAction.Cancel), (model.State, model.Dock.Action));

        // Cancel during Starting postpones the update and lets the start finish signed out.
        await model.RunAsync(model.Dock.Action);
        await start;

        Assert.Equal(UiText.LauncherUpdatePostponed, model.Notice);
        Assert.Equal(LauncherState.SignedOut, model.State);
    }
}
