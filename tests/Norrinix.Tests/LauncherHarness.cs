/*
 * Builds the launcher's MainViewModel for tests from a NorrinixService, a GameFixture, a signed
 * LauncherRelease and a temporary folder, and records what a window would otherwise do. Model
 * wires a LauncherHost whose callbacks fill the Opened, OpenedFolders, Started and Confirmed
 * lists. SignedInBefore and Installed seed the store and the game folder before a model starts.
 * Until polls a condition for tests that race background work.
 */
using System.Diagnostics;
using Norrinix.Core;
using Norrinix.Launcher.ViewModels;
using Norrinix.Stubs;

namespace Norrinix.Tests;

/// <summary>The launcher's view model over the Core classes and the stand-ins, with a window's delegates recorded.</summary>
public sealed class LauncherHarness : IDisposable
{
    public TestFolder Folder { get; } = new();
    public NorrinixService Service { get; } = new();
    public GameFixture Game { get; } = new();
    public LauncherRelease Update { get; }
    public List<Uri> Opened { get; } = [];
    public List<string> OpenedFolders { get; } = [];
    public List<ProcessStartInfo> Started { get; } = [];
    public List<(string Title, string Body)> Confirmed { get; } = [];
    /// <summary>
    /// When true, opening a sign-in link approves it at once as the account named Alpha. Tests turn
    /// it off to leave sign-in pending.
    /// </summary>
    public bool ApproveSignIn { get; set; } = true;
    public bool Shutdown { get; private set; }
    public string Store => Folder.File("store");
    public string Library => Folder.File("Games");
    /// <summary>
    /// The game always sits in a fixed subfolder of the library, not in the library itself.
    /// </summary>
    public string Root => Path.Combine(Library, GameDistribution.FolderName);

    public LauncherHarness(string updateVersion = "0.0.1")
    {
        Update = new LauncherRelease(updateVersion);
        // The service offers the fixture's release, so a started model finds the game files the
        // fixture expects.
        Service.Release = Game.Release;
        Directory.CreateDirectory(Library);
    }

    public MainViewModel Model(LaunchOptions? options = null, GameInstallerOptions? installerOptions = null,
        Action<string>? openFolder = null)
    {
        installerOptions ??= Game.Options;
        // Host callbacks, in order: open a link, open a folder, one returning null, start a
        // process (a 0.2-second sleep, so Play waits for a real exit), confirm a dialog (always
        // yes), shut down, and the launcher's own path.
        var host = new LauncherHost(
            uri => { Opened.Add(uri); if (ApproveSignIn) Service.Approve(uri, "Alpha"); },
            openFolder ?? OpenedFolders.Add,
            _ => null,
            start => { Started.Add(start); return Process.Start("sleep", "0.2"); },
            (title, body) => { Confirmed.Add((title, body)); return true; },
            () => Shutdown = true,
            Folder.File("Norrinix.exe"));
        // Launcher updates are skipped unless the caller passes its own options, so most tests
        // never reach the update check.
        return new MainViewModel(new ApiClient(Service), Game.Installer(installerOptions), new Downloader(Game.Hosts, null, null, false),
            new LocalStore(Store), Update.Updater(Folder.File("updates")), installerOptions,
            options ?? new LaunchOptions(SkipLauncherUpdate: true), host);
    }

    /// <summary>A session saved by an earlier run.</summary>
    public void SignedInBefore()
    {
        Service.AddAccount("a1", "Alpha");
        // Writes tokens straight into the store, so a model built later restores the session
        // without opening a sign-in link.
        new LocalStore(Store).SaveTokens(Service.IssueTokens("a1"));
    }

    /// <summary>The whole game already in its folder, saved as the game folder.</summary>
    public void Installed()
    {
        foreach (var (path, bytes) in Game.Files)
        {
            var file = Path.Combine(Root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, bytes);
        }
        var store = new LocalStore(Store);
        // Keeps all other saved settings and sets only the game root.
        store.SaveSettings(store.LoadSettings() with { GameRoot = Root });
    }

    public static async Task Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            // Polls every 10 ms and gives up after 20 seconds, so a hung model fails the test
            // rather than blocking it.
            if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("the condition never held");
            await Task.Delay(10);
        }
    }

    public void Dispose()
    {
        Update.Dispose();
        Folder.Dispose();
    }
}
