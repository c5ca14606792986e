/*
 * Drives the launcher's install flow through MainViewModel, starting from a saved session. It
 * covers choosing or locating a game folder, installing, pausing and resuming, retrying after a
 * file the host never serves, verifying a damaged file, and keeping the chosen download speed.
 * Each test starts a model from the shared harness, acts through RunAsync with the dock's current
 * action, and checks the state, the dock and the files the fixture expects.
 */
using System.Net;
using Norrinix.Core;
using Norrinix.Launcher.Localization;
using Norrinix.Launcher.ViewModels;

namespace Norrinix.Tests;

public class LauncherInstallTests : IDisposable
{
    private readonly LauncherHarness harness = new();

    /// <summary>
    /// Every test here starts with a saved session, so StartAsync goes past sign-in to the folder
    /// choice.
    /// </summary>
    public LauncherInstallTests() => harness.SignedInBefore();

    public void Dispose() => harness.Dispose();

    private async Task<MainViewModel> StartedAsync(GameInstallerOptions? options = null)
    {
        var model = harness.Model(installerOptions: options);
        await model.StartAsync();
        return model;
    }

    [Fact]
    public async Task ChosenEmptyFolderIsInstalledAndSaved()
    {
        var model = await StartedAsync();
        // With no saved game root the model asks for a location and keeps the dock button off.
        Assert.Equal(LauncherState.NeedsLocation, model.State);
        Assert.False(model.Dock.ButtonEnabled);

        await model.ChooseInstallFolderAsync(harness.Library);
        Assert.Equal(harness.Root, model.InstallRoot);
        // The failed checks are joined into the assertion message to show why installing was
        // refused.
        Assert.True(model.CanInstall, string.Join(", ", model.LocationChecks));
        Assert.Equal((DockAction.Install, true), (model.Dock.Action, model.Dock.ButtonEnabled));

        await model.RunAsync(model.Dock.Action);

        Assert.Equal(LauncherState.Ready, model.State);
        harness.Game.AssertInstalled(harness.Root);
        Assert.Equal(harness.Root, new Norrinix.Core.LocalStore(harness.Store).LoadSettings().GameRoot);
    }

    [Fact]
    public async Task ExistingGameIsFoundAndChecked()
    {
        harness.Installed();
        // Deleting the settings drops the saved game root while the files stay, so the model has
        // to find the game by searching the library.
        File.Delete(Path.Combine(harness.Store, "settings.json"));
        var model = await StartedAsync();

        await model.LocateExistingGameAsync(harness.Library);

        Assert.Equal(harness.Root, model.GameRoot);
        Assert.StartsWith(CoreText.LocateFound(harness.Root), model.LocateMessage);
        Assert.Equal(LauncherState.Ready, model.State);
    }

    [Fact]
    public async Task FolderWithoutTheSpaceNeededCannotBeChosen()
    {
        // The probe reports only 1000 bytes free, which the test expects to fail the space check.
        var model = await StartedAsync(harness.Game.Options with { FreeSpaceProbe = _ => 1000 });

        await model.ChooseInstallFolderAsync(harness.Library);

        Assert.False(model.CanInstall);
        Assert.Contains(new LocationCheck(UiText.CheckSpaceShort, false), model.LocationChecks);
        Assert.False(model.Dock.ButtonEnabled);
    }

    [Fact]
    public async Task PauseDuringTheDownloadThenResumeFinishesIt()
    {
        var given = new TaskCompletionSource();
        // For the big file only, the host returns its first 150,000 bytes through a StallingStream
        // tied to given, which holds the install in its download. Other URLs get null and are
        // served normally.
        harness.Game.Hosts.Intercept = request => request.RequestUri!.AbsoluteUri != GameFixture.UrlOf(GameFixture.Big) ? null
            : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new StallingStream(harness.Game.Files[GameFixture.Big][..150_000], given)) };
        var model = await StartedAsync();
        await model.ChooseInstallFolderAsync(harness.Library);
        var install = model.RunAsync(DockAction.Install);
        await given.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // given only shows the request was made. The model's state can lag behind it, so the test
        // polls for Installing.
        await LauncherHarness.Until(() => model.State == LauncherState.Installing);
        Assert.Equal(DockAction.Pause, model.Dock.Action);

        // Pressing the dock's Pause ends the pending install task in the Paused state.
        await model.RunAsync(model.Dock.Action);
        await install;
        Assert.Equal(LauncherState.Paused, model.State);

        // Removing the interceptor lets the resume fetch the big file in full.
        harness.Game.Hosts.Intercept = null;
        await model.RunAsync(model.Dock.Action);
        Assert.Equal(LauncherState.Ready, model.State);
        harness.Game.AssertInstalled(harness.Root);
    }

    [Fact]
    public async Task FileTheHostNeverServesEndsInErrorAndRetryGetsIt()
    {
        var url = GameFixture.UrlOf("FortniteGame/Content/a.txt");
        // One file can't be fetched, so the install ends in Error counting one file. Serving it
        // again and pressing the dock's action retries.
        harness.Game.Hosts.Remove(url);
        var model = await StartedAsync();
        await model.ChooseInstallFolderAsync(harness.Library);

        await model.RunAsync(DockAction.Install);
        Assert.Equal(LauncherState.Error, model.State);
        Assert.Equal(UiText.FilesNotDownloaded(1), model.ErrorMessage);

        harness.Game.Hosts.Serve(url, harness.Game.Files["FortniteGame/Content/a.txt"]);
        await model.RunAsync(model.Dock.Action);
        Assert.Equal(LauncherState.Ready, model.State);
        harness.Game.AssertInstalled(harness.Root);
    }

    [Fact]
    public async Task VerifyFindsADamagedFileAndOffersTheDownload()
    {
        harness.Installed();
        var model = await StartedAsync();
        Assert.Equal(LauncherState.Ready, model.State);
        var damaged = Path.Combine(harness.Root, "FortniteGame", "Content", "b.txt");
        // 7000 zero bytes overwrite b.txt, so its hash no longer matches.
        File.WriteAllBytes(damaged, new byte[7000]);

        model.VerifyCommand.Execute(null);
        // VerifyCommand runs in the background, so the test waits for Checking to end.
        await LauncherHarness.Until(() => model.State != LauncherState.Checking);

        Assert.Equal(LauncherState.ReadyToInstall, model.State);
        // The plan holds the one damaged file, and the dock offers Resume to fetch it.
        Assert.Equal((1, DockAction.Resume), (model.Plan!.MissingFiles, model.Dock.Action));
        await model.RunAsync(model.Dock.Action);
        harness.Game.AssertInstalled(harness.Root);
    }

    [Fact]
    public async Task SpeedChoiceIsKeptForTheNextStart()
    {
        var model = await StartedAsync();
        model.DownloadLimit = model.SpeedChoices.Single(choice => choice.BytesPerSecond == 10_000_000);

        // A fresh model over the same store reads back the saved limit.
        Assert.Equal(10_000_000, harness.Model().DownloadLimit.BytesPerSecond);
    }
}
