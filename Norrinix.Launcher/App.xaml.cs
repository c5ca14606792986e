/*
 * Starts the launcher in a fixed order: read the command line, choose the interface language, open
 * the local store, then write an activation receipt and sweep stale update folders. File errors
 * from those two steps are only recorded, so start-up goes on. It then builds one Downloader and
 * one GameInstallerOptions and hands both to the installer, the self-updater and the view model.
 * The window's dialogs and process start are wrapped in a LauncherHost. The window is shown before
 * control passes to MainViewModel.StartAsync.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using Norrinix.Core;
using Norrinix.Launcher.Localization;
using Norrinix.Launcher.ViewModels;

namespace Norrinix.Launcher;

/// <summary>The start: options, language, store, update housekeeping, the Core classes, the window.</summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var options = LaunchOptions.Parse(e.Args);
        Lang.Current = Lang.Resolve(null, Environment.GetEnvironmentVariable(Lang.EnvironmentVariable), CultureInfo.CurrentUICulture);
        LocalStore store;
        // The store has to exist before the later steps, because they record their errors into it;
        // without it the launcher can only show a message and exit with code 1.
        try { store = new LocalStore(); }
        catch (Exception)
        {
            MessageBox.Show(UiText.DataFolderUnusable, "Norrinix", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        // Only a run started with an activation nonce writes a receipt.
        if (options.ActivationNonce is { } nonce)
        {
            try { LauncherUpdatePaths.WriteActivationReceipt(nonce); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { store.RecordError("activation", ex); }
        }
        try { LauncherSelfUpdater.CleanupStaleUpdates(); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { store.RecordError("update_cleanup", ex); }

        void Log(string name, IReadOnlyList<KeyValuePair<string, string>> fields) => store.RecordEvent(name, fields);
        var downloads = new Downloader(new DownloadOptions { Http3 = DownloadOptions.Http3Requested(null) }, Log);
        // The view model later passes this same GameRunning check to game preparation, so the
        // installer and the play flow agree on whether the game is open.
        var installerOptions = new GameInstallerOptions { GameRunning = UpdateEngine.IsGameRunning };
        var window = new MainWindow();
        var model = new MainViewModel(new ApiClient(), new GameInstaller(installerOptions, log: Log), downloads, store,
            new LauncherSelfUpdater(downloads), installerOptions, options,
            new LauncherHost(window.OpenBrowser, window.OpenFolder, window.PickFolder, System.Diagnostics.Process.Start,
                window.Confirm, Shutdown, Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Norrinix.exe")));
        window.DataContext = model;
        MainWindow = window;
        window.Show();
        // The window is already visible and bound here, so the states StartAsync moves through
        // appear on screen as they change.
        await model.StartAsync();
    }
}
