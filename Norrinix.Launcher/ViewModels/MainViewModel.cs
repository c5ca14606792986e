/*
 * Runs the launcher as one state machine. StartAsync checks for a launcher update, restores a
 * saved session and continues into fetching status and release, settling the game folder and a
 * quick check. CheckAsync plans the install, InstallAsync runs it under a token that Pause and
 * Cancel trip, and PlayAsync prepares the game through UpdateEngine before starting it with a
 * one-time exchange code. Failing flows go through Fail, which keeps the message and the flow that
 * Retry runs again. Every change ends in Changed, so the window rereads all properties.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows.Input;
using Norrinix.Core;
using Norrinix.Core.Resolution;
using Norrinix.Launcher.Localization;

namespace Norrinix.Launcher.ViewModels;

/// <summary>
/// What the window lends the view model: opening an address or a folder, picking a folder, starting a process,
/// asking to confirm, closing the launcher, and where the launcher itself lives.
/// </summary>
public sealed record LauncherHost(
    Action<Uri> OpenBrowser,
    Action<string> OpenFolder,
    Func<string, string?> PickFolder,
    Func<ProcessStartInfo, Process?> StartProcess,
    Func<string, string, bool> Confirm,
    Action Shutdown,
    string LauncherPath);

/// <summary>A download speed the player can choose; 0 is no limit.</summary>
public sealed record SpeedChoice(long BytesPerSecond)
{
    /// <summary>
    /// Zero shows the Maximum label; any other value, such as 50_000_000, is formatted as a speed.
    /// </summary>
    public string Label => BytesPerSecond == 0 ? UiText.SpeedMaximum : Formatting.Speed(BytesPerSecond);
}

/// <summary>A button's action for the views; its flows catch their own errors.</summary>
public sealed class Command(Func<Task> run) : ICommand
{
    /// <summary>
    /// The buttons never grey out, because CanExecute is always true and the event never fires, so
    /// each flow checks its own preconditions, such as Busy.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    /// <summary>
    /// Execute returns at the flow's first await, so a second click can start the same flow while
    /// the first is still running.
    /// </summary>
    public async void Execute(object? parameter) => await run();
}

/// <summary>
/// The launcher's state and flows: start, sign-in, location, check, install, play, the
/// launcher update and the Settings page. Free of WPF types; the window binds to it.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged
{
    public const string StatusPath = "v1/status";
    public const string ReleasePath = "v1/launcher/release";
    /// <summary>
    /// Windows' classic path length, against which ChooseInstallFolderAsync measures the install
    /// root.
    /// </summary>
    private const int MaxPath = 260;

    private readonly ApiClient api;
    private readonly GameInstaller installer;
    private readonly Downloader downloads;
    private readonly LocalStore store;
    private readonly LauncherSelfUpdater updater;
    private readonly GameInstallerOptions installerOptions;
    private readonly SharedInstallVerifier verifier;
    private readonly LaunchOptions options;
    private readonly LauncherHost host;
    private LauncherSettings settings;
    /// <summary>
    /// Token source of the running install or launcher update; Pause and Cancel cancel it, and its
    /// flow clears it when done.
    /// </summary>
    private CancellationTokenSource? work;
    /// <summary>
    /// Token source of the sign-in in progress; while LoginInProgress is set, Cancel stops this one
    /// instead of work.
    /// </summary>
    private CancellationTokenSource? login;
    /// <summary>
    /// The flow that Retry runs again, stored by Fail; while it is null, Retry restarts from
    /// StartAsync.
    /// </summary>
    private Func<Task>? retry;
    /// <summary>
    /// Built by the last CheckAsync and reused by InstallAsync, so Resume continues the same plan.
    /// </summary>
    private InstallRequest? request;
    private LauncherPage page;

    public MainViewModel(ApiClient api, GameInstaller installer, Downloader downloads, LocalStore store,
        LauncherSelfUpdater updater, GameInstallerOptions installerOptions, LaunchOptions options, LauncherHost host,
        SharedInstallVerifier? verifier = null)
    {
        (this.api, this.installer, this.downloads, this.store, this.updater) = (api, installer, downloads, store, updater);
        (this.installerOptions, this.options, this.host) = (installerOptions, options, host);
        // When no verifier is passed in, a fresh SharedInstallVerifier is created.
        this.verifier = verifier ?? new SharedInstallVerifier();
        // Each new or cleared session goes straight to the store, which is where StartAsync
        // restores it from on the next run.
        api.SessionChanged += store.SaveTokens;
        settings = store.LoadSettings();
        // The saved limit reaches the installer before any download can begin.
        installer.BandwidthLimitBytesPerSecond = settings.DownloadLimitBytesPerSecond;
        // The dock's action is read at click time, not when the command is built, so the button
        // follows the current state.
        DockCommand = new Command(() => RunAsync(Dock.Action));
        SettingsCommand = new Command(() => ShowAsync(LauncherPage.Settings));
        SignOutCommand = new Command(SignOutAsync);
        SaveNameCommand = new Command(SaveNameAsync);
        OpenLogsCommand = new Command(() => { OpenLogs(); return Task.CompletedTask; });
        // Verify does nothing while another flow is busy or before a game folder is known.
        VerifyCommand = new Command(() => Busy || GameRoot is null ? Task.CompletedTask : CheckAsync(deep: true));
        RecheckCommand = new Command(() => CheckAsync(deep: false));
        PickInstallFolderCommand = new Command(() => Picked(UiText.PickInstallFolderTitle(GameDistribution.FolderName), ChooseInstallFolderAsync));
        PickExistingGameCommand = new Command(() => Picked(UiText.PickExistingGameTitle, LocateExistingGameAsync));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ICommand DockCommand { get; }
    public ICommand SettingsCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand SaveNameCommand { get; }
    public ICommand OpenLogsCommand { get; }
    public ICommand VerifyCommand { get; }
    public ICommand RecheckCommand { get; }
    public ICommand PickInstallFolderCommand { get; }
    public ICommand PickExistingGameCommand { get; }

    public LauncherState State { get; private set; } = LauncherState.Starting;
    public LauncherPage Page => page;
    public int PageIndex => (int)page;
    public bool LoginInProgress { get; private set; }
    public ServerStatus? Status { get; private set; }
    public LauncherManifest? Release { get; private set; }
    public bool UpdateAvailable { get; private set; }
    public bool Pausing { get; private set; }
    public string? Locating { get; private set; }
    public bool GameStarted { get; private set; }
    public string? WorkMessage { get; private set; }
    public bool DeepCheck { get; private set; }
    public bool CanCancel { get; private set; }
    public InstallPlan? Plan { get; private set; }
    public InstallProgress? Progress { get; private set; }
    public string? MisplacedShared { get; private set; }
    /// <summary>A passing word for the player: a cancelled sign-in, a postponed update, a moved folder.</summary>
    public string? Notice { get; private set; }
    public string? ErrorMessage { get; private set; }
    public string? InstallRoot { get; private set; }
    public IReadOnlyList<LocationCheck> LocationChecks { get; private set; } = [];
    public string? LocateMessage { get; private set; }
    public string? NameStatus { get; private set; }
    public string? NameMessage { get; private set; }
    public string NameText { get; set; } = "";
    public string? SettingsMessage { get; private set; }
    public string? GameRoot => settings.GameRoot;
    public string? AccountName => api.Session?.User.DisplayName;
    public string AccountText => api.Session is null ? UiText.NotSignedIn : UiText.SignedInWithDiscord;
    public bool SignedIn => api.Session is not null;
    /// <summary>
    /// False while no checks exist and while any check is still Pending, even one marked Ok, so the
    /// measuring placeholder blocks installing.
    /// </summary>
    public bool CanInstall => LocationChecks.Count > 0 && LocationChecks.All(check => check.Ok && !check.Pending);
    /// <summary>
    /// True once every byte has arrived but the Downloading phase has not ended, e.g. 500 of 500
    /// bytes done; a BytesTotal of 0 never counts.
    /// </summary>
    public bool Finishing => Progress is { Phase: InstallPhase.Downloading, BytesTotal: > 0 } p && p.BytesDone >= p.BytesTotal;

    /// <summary>
    /// CanCancel keeps Busy true during the launcher update check, which runs while State is still
    /// Starting.
    /// </summary>
    public bool Busy => State is LauncherState.Checking or LauncherState.Installing or LauncherState.WaitingForNetwork
        or LauncherState.Preparing or LauncherState.Playing || Locating is not null || CanCancel;

    /// <summary>
    /// The percentage is shown only while downloading or waiting for the network; other busy states
    /// get the general text.
    /// </summary>
    public string? BackgroundWork => !Busy ? null
        : State is LauncherState.Installing or LauncherState.WaitingForNetwork
            ? UiText.SettingsBackgroundDownload(Formatting.Percent(Progress?.BytesDone ?? 0, Progress?.BytesTotal ?? 0))
            : UiText.SettingsBackgroundWork;

    /// <summary>
    /// A fresh snapshot on every read; DockPresenter turns it into the dock, so the dock is
    /// recomputed whenever Changed fires.
    /// </summary>
    public DockInput Input => new(State, Page, LoginInProgress, Status?.Online, Status?.Message, UpdateAvailable, Pausing,
        CanInstall, Locating, options.Probe, GameStarted, WorkMessage, GameRoot,
        Finishing ? UiText.InstallTitleFinishing : Progress?.Phase == InstallPhase.Checking ? UiText.InstallTitleChecking : null,
        Plan?.MissingBytes ?? 0, Plan?.MissingFiles ?? 0, Plan?.PresentFiles ?? 0, LauncherTrust.CurrentVersion, DeepCheck,
        BackgroundWork, Busy, CanCancel, Finishing, MisplacedShared is not null);

    public DockModel Dock => DockPresenter.For(Input);

    /// <summary>
    /// Arm order matters: Probe wins over an update, and only a server known to be offline (Online
    /// == false) picks the offline text; an unknown status reads as online.
    /// </summary>
    public string? HeroText => State switch
    {
        LauncherState.Starting => UiText.HeroStarting,
        LauncherState.SignedOut => UiText.HeroSignedOut,
        LauncherState.Playing => UiText.HeroPlaying,
        LauncherState.Ready when options.Probe => UiText.HeroProbe,
        LauncherState.Ready when UpdateAvailable => Status?.Online == false ? UiText.HeroUpdateOffline : UiText.HeroUpdate,
        LauncherState.Ready => Status?.Online == false ? UiText.HeroReadyOffline : UiText.HeroReady,
        _ => null
    };

    public bool ShowHero => State is LauncherState.Starting or LauncherState.SignedOut or LauncherState.Ready or LauncherState.Playing;
    public bool ShowLocation => State == LauncherState.NeedsLocation;
    public bool ShowWork => State is LauncherState.Checking or LauncherState.Preparing;
    public bool ShowInstall => State is LauncherState.ReadyToInstall or LauncherState.Installing
        or LauncherState.WaitingForNetwork or LauncherState.Paused;
    public bool ShowError => State == LauncherState.Error;

    public string WorkTitle => State == LauncherState.Preparing ? UiText.WorkTitlePreparing
        : DeepCheck ? UiText.WorkTitleVerify : UiText.WorkTitleCheck;
    public string WorkNote => State == LauncherState.Preparing ? UiText.WorkNotePreparing
        : DeepCheck ? UiText.WorkNoteVerify : UiText.WorkNoteQuick(Progress?.BytesTotal ?? 0);

    /// <summary>
    /// A misplaced shared cache message replaces the plan summary; with some files present the
    /// partial wording is used, otherwise the fresh one.
    /// </summary>
    public string InstallLead => Plan is not { } plan ? "" : MisplacedShared ?? (plan.PresentFiles > 0
        ? UiText.PlanPartial(plan.PresentFiles, plan.MissingFiles, plan.MissingBytes)
        : UiText.PlanFresh(plan.MissingFiles, plan.MissingBytes));
    public string InstallPercent => Formatting.Percent(Progress?.BytesDone ?? 0, Progress?.BytesTotal ?? 0) + "%";
    /// <summary>
    /// Before any progress arrives, the amount falls back to the plan's missing bytes, then to 0.
    /// </summary>
    public string InstallAmount => UiText.InstallOf(Progress?.BytesTotal ?? Plan?.MissingBytes ?? 0);
    public string InstallSpeed => Progress?.Phase == InstallPhase.WaitingForNetwork ? UiText.WaitingForNetwork
        : Formatting.Speed(Progress?.BytesPerSecond ?? 0);
    public string InstallRemaining => Formatting.Remaining(Progress?.Remaining);
    public string InstallFiles => Formatting.FilesFraction(Progress?.FilesDone ?? 0, Progress?.FilesTotal ?? Plan?.MissingFiles ?? 0);
    public string BulkLane => Progress is { } p ? UiText.BulkLabel(p.Bulk.FilesTotal) + " · " + Formatting.Size(p.Bulk.BytesDone) + " / " + Formatting.Size(p.Bulk.BytesTotal) : "";
    public string SmallLane => Progress is { } p ? Formatting.FilesFraction(p.Small.FilesDone, p.Small.FilesTotal) : "";
    public string? FailedFiles => Progress is { FailedFiles: > 0 } p ? UiText.FilesToRetry(p.FailedFiles) : null;

    /// <summary>
    /// Values are bytes per second, listed from no limit down to 5 MB/s.
    /// </summary>
    public IReadOnlyList<SpeedChoice> SpeedChoices { get; } =
        [new(0), new(50_000_000), new(25_000_000), new(10_000_000), new(5_000_000)];

    public SpeedChoice DownloadLimit
    {
        // A saved limit that matches no listed choice is returned as its own SpeedChoice instead
        // of being replaced by another value.
        get => SpeedChoices.FirstOrDefault(choice => choice.BytesPerSecond == settings.DownloadLimitBytesPerSecond)
               ?? new SpeedChoice(settings.DownloadLimitBytesPerSecond);
        set
        {
            // A list being rebuilt briefly selects nothing.
            if (value is null) return;
            // The installer gets the new limit at once, and Save then persists it.
            installer.BandwidthLimitBytesPerSecond = value.BytesPerSecond;
            Save(settings with { DownloadLimitBytesPerSecond = value.BytesPerSecond });
            Changed();
        }
    }

    /// <summary>Every property may follow a change, so the window reads them all again.</summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    /// <summary>
    /// Retry runs the flow that last failed, with its own arguments, because Fail stored it as a
    /// closure.
    /// </summary>
    public Task RunAsync(DockAction action) => action switch
    {
        DockAction.BackToPlay => ShowAsync(LauncherPage.Play),
        DockAction.Cancel => Cancel(),
        DockAction.Login => LoginAsync(),
        DockAction.Install => InstallHereAsync(),
        DockAction.Resume => InstallAsync(),
        DockAction.Pause => Pause(),
        DockAction.Play => PlayAsync(),
        DockAction.Retry => (retry ?? StartAsync)(),
        _ => Task.CompletedTask
    };

    private Task Cancel()
    {
        (LoginInProgress ? login : work)?.Cancel();
        return Task.CompletedTask;
    }

    private Task Pause()
    {
        // Pausing is raised before the token is cancelled, so the dock shows the pause while
        // InstallAsync unwinds into Paused.
        Pausing = true;
        work?.Cancel();
        Changed();
        return Task.CompletedTask;
    }

    public async Task ShowAsync(LauncherPage target)
    {
        page = target;
        Changed();
        // The name status is fetched again each time Settings opens while signed in.
        if (target == LauncherPage.Settings && SignedIn) await LoadNameStatusAsync();
    }

    // ---- Start and sign-in ---------------------------------------------

    public async Task StartAsync()
    {
        State = LauncherState.Starting;
        Changed();
        // True means the update helper has started and the launcher is shutting down, so start-up
        // must go no further.
        if (!options.SkipLauncherUpdate && await LauncherUpdateAsync()) return;
        // A session already held in memory is kept; saved tokens are read only when none is
        // present.
        if (api.Session is null && store.LoadTokens() is { } saved) api.Restore(saved);
        await ContinueAsync();
    }

    private async Task ContinueAsync()
    {
        if (api.Session is null)
        {
            State = LauncherState.SignedOut;
            Changed();
            return;
        }
        State = LauncherState.Starting;
        Changed();
        try
        {
            // A failed status request does not stop start-up; the server is then treated as
            // offline with a fixed message.
            try { Status = await api.GetAsync<ServerStatus>(StatusPath, false, CancellationToken.None); }
            catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
            {
                Status = new ServerStatus(false, UiText.MilanUnavailable);
            }
            // The release request has no catch of its own, so its failure goes to Fail with
            // ContinueAsync as the retry.
            Release = await api.GetAsync<LauncherManifest>(ReleasePath, false, CancellationToken.None);
            // True only when a version was prepared before and the release is newer: prepared
            // 1.2.0 against release 1.3.0 gives true, while no prepared version gives false.
            UpdateAvailable = settings.PreparedVersion is { } prepared &&
                              SemanticVersion.Parse(Release.Version).CompareTo(SemanticVersion.Parse(prepared)) > 0;
            // A saved folder that lost the executable is searched again; if nothing is found and
            // the folder itself is gone, it is forgotten, but an existing folder is kept for the
            // check to report on.
            if (GameRoot is { } saved && !GameFolderLocator.ContainsExecutable(saved))
            {
                var moved = await GameFolderLocator.RelocateSavedAsync(saved, new GameLocatorOptions().WithManifest(Release));
                if (moved?.GameRoot is { } found)
                {
                    Save(settings with { GameRoot = found });
                    Notice = UiText.GameFolderRelocated(found);
                }
                else if (!Directory.Exists(saved))
                {
                    Save(settings with { GameRoot = null });
                    Notice = UiText.SavedFolderMissing;
                }
            }
            if (GameRoot is null)
            {
                State = LauncherState.NeedsLocation;
                Changed();
                return;
            }
        }
        catch (Exception ex)
        {
            Fail(ex, ContinueAsync, "start");
            return;
        }
        // Called outside the try because CheckAsync handles its own failures.
        await CheckAsync(deep: false);
    }

    private async Task LoginAsync()
    {
        using var cancel = new CancellationTokenSource();
        login = cancel;
        LoginInProgress = true;
        Notice = null;
        Changed();
        try
        {
            var tokens = await api.LoginAsync(OpenBrowserForLogin, cancel.Token);
            Notice = UiText.SignedInHello(tokens.User.DisplayName);
            // Cleared before ContinueAsync so the dock leaves the sign-in view while start-up goes
            // on; the finally clears it again on every path.
            LoginInProgress = false;
            await ContinueAsync();
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            Notice = UiText.LoginCancelled;
        }
        catch (Exception ex)
        {
            Fail(ex, LoginAsync, "login");
        }
        finally
        {
            LoginInProgress = false;
            login = null;
            Changed();
        }
    }

    private void OpenBrowserForLogin(Uri address)
    {
        // Any failure to open the browser becomes an InvalidOperationException carrying the
        // launcher's message, which MessageFor then shows unchanged.
        try { host.OpenBrowser(address); }
        catch (Exception ex) { throw new InvalidOperationException(UiText.LoginBrowserFailed, ex); }
    }

    public async Task SignOutAsync()
    {
        // Signing out is refused while any flow runs.
        if (Busy) return;
        try { await api.LogoutAsync(CancellationToken.None); }
        catch (InvalidOperationException ex)
        {
            // The saved session could not be removed: say so, and Retry removes it again.
            page = LauncherPage.Play;
            Fail(ex, SignOutAsync, "logout");
            return;
        }
        Notice = UiText.SignedOutNotice;
        NameStatus = null;
        page = LauncherPage.Play;
        State = LauncherState.SignedOut;
        Changed();
    }

    // ---- In-game name and logs (Settings) ------------------------------

    public async Task LoadNameStatusAsync()
    {
        NameStatus = UiText.NameLoading;
        Changed();
        try
        {
            var status = await api.GetDisplayNameStatusAsync(CancellationToken.None);
            // Checked in order: ChangedBefore == false (not null) means a first change; then a
            // change allowed now, or no known next date, means it can change; otherwise the
            // cooldown date is shown.
            NameStatus = status.ChangedBefore == false ? UiText.NameFirstChange
                : status.CanChange || status.NextChangeAt is null ? UiText.NameCanChange
                : UiText.NameCooldownState(status.NextChangeAt.Value);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or DisplayNameException or TaskCanceledException)
        {
            NameStatus = UiText.NameStatusUnavailable;
        }
        Changed();
    }

    public async Task SaveNameAsync()
    {
        // The name is normalized before it is validated, and an invalid name is reported without
        // asking the server.
        var name = DisplayNameRules.Normalize(NameText);
        var invalid = DisplayNameRules.Validate(name);
        if (invalid != DisplayNameError.None)
        {
            NameMessage = DisplayNameRules.Message(invalid);
            Changed();
            return;
        }
        // The date in the confirmation is worked out from the local clock; the server's reply
        // decides the real cooldown.
        var next = DateTimeOffset.Now.AddDays(DisplayNameRules.CooldownDays);
        // Declining the confirmation leaves every message as it was.
        if (!host.Confirm(UiText.NameConfirmTitle, UiText.NameConfirmBody(name, next))) return;
        NameMessage = UiText.NameSaving;
        Changed();
        try
        {
            var change = await api.ChangeDisplayNameAsync(name, CancellationToken.None);
            NameMessage = UiText.NameSaved(change.User.DisplayName);
            NameText = "";
            // The status is reloaded so Settings shows the new cooldown after a change.
            await LoadNameStatusAsync();
        }
        catch (DisplayNameException ex)
        {
            NameMessage = DisplayNameRules.Message(ex.Error, ex.NextChangeAt);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            NameMessage = MessageFor(ex);
        }
        Changed();
    }

    public void OpenLogs()
    {
        try
        {
            // The folder is created first so Explorer opens a folder that exists even before
            // anything has been logged.
            Directory.CreateDirectory(store.LogDirectory);
            host.OpenFolder(store.LogDirectory);
        }
        catch (Exception)
        {
            SettingsMessage = UiText.LogsOpenFailed(store.LogDirectory);
            Changed();
        }
    }

    // ---- Location, check and install -----------------------------------

    private async Task Picked(string title, Func<string, Task> then)
    {
        // Closing the picker without a choice does nothing.
        if (host.PickFolder(title) is { } folder) await then(folder);
    }

    /// <summary>The game goes into GameDistribution.FolderName inside the chosen folder; the checks decide CanInstall.</summary>
    public async Task ChooseInstallFolderAsync(string folder)
    {
        string root;
        // An unusable folder name yields a single failing check, which keeps CanInstall false.
        try { root = Path.Combine(Path.GetFullPath(folder), GameDistribution.FolderName); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            LocationChecks = [new(UiText.InvalidPath, false)];
            Changed();
            return;
        }
        InstallRoot = root;
        // These two checks need only the path, so they are shown at once while free space is
        // measured.
        LocationCheck[] placed = [OneDriveCheck(root), SystemCheck(root)];
        LocationChecks = [new(UiText.CheckMeasuring, false, Pending: true), .. placed];
        Changed();
        try
        {
            var manifest = await installer.LoadManifestAsync(root, CancellationToken.None);
            // The space needed is judged for a plan in which every manifest file is missing.
            var need = GameInstaller.RequiredFreeBytes(new InstallPlan(manifest.TotalFiles, manifest.TotalBytes, 0, 0, false, []), installerOptions);
            // A negative reading means free space could not be measured; the check then passes,
            // deferring the space question to the download.
            var free = installerOptions.FreeSpaceProbe(folder);
            LocationCheck space = free < 0 ? new(UiText.CheckSpaceBeforeDownload, true)
                : free >= need ? new(UiText.CheckSpaceOk, true) : new(UiText.CheckSpaceShort, false);
            // The longest game path must still fit under the Windows path limit.
            var maximum = MaxPath - 2 - manifest.Files.Select(file => file.Path.Length).DefaultIfEmpty(0).Max();
            LocationCheck length = root.Length <= maximum
                ? new(UiText.CheckPathShort(root.Length), true) : new(UiText.CheckPathLong(root.Length, maximum), false);
            LocationChecks = [space, .. placed, length];
        }
        catch (Exception ex)
        {
            // The measuring placeholder is replaced by the error, and that failing check blocks
            // installing.
            LocationChecks = [new(MessageFor(ex), false), .. placed];
        }
        Changed();
    }

    private static LocationCheck OneDriveCheck(string root)
    {
        // The root counts as OneDrive when it lies under a folder named by these environment
        // variables, when any path part starts with OneDrive, or when any existing folder above it
        // is a reparse point.
        var oneDrive = new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" }
            .Select(Environment.GetEnvironmentVariable).OfType<string>().Where(path => path.Length > 0);
        var inside = oneDrive.Any(path => IsInside(root, path)) ||
                     root.Split(Path.DirectorySeparatorChar).Any(part => part.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase));
        // Walks from the root up to the drive root and stops at the first hit.
        for (var folder = new DirectoryInfo(root); !inside && folder is not null; folder = folder.Parent)
            inside = folder.Exists && (folder.Attributes & FileAttributes.ReparsePoint) != 0;
        return inside ? new(UiText.CheckInOneDrive, false) : new(UiText.CheckOutsideOneDrive, true);
    }

    private static LocationCheck SystemCheck(string root)
    {
        // GetFolderPath gives an empty string for a folder this system lacks; those are dropped so
        // they cannot match.
        var system = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.Windows }
            .Select(Environment.GetFolderPath).Where(path => path.Length > 0);
        return system.Any(path => IsInside(root, path)) ? new(UiText.CheckInSystem, false) : new(UiText.CheckOutsideSystem, true);
    }

    /// <summary>
    /// The separator is appended before comparing, so C:\Program Files2 does not count as inside
    /// C:\Program Files; the folder itself counts, and case is ignored.
    /// </summary>
    private static bool IsInside(string path, string folder) =>
        path.StartsWith(Path.TrimEndingDirectorySeparator(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
        || path.Equals(folder, StringComparison.OrdinalIgnoreCase);

    private async Task InstallHereAsync()
    {
        if (!CanInstall || InstallRoot is null) return;
        // The root is saved first because CheckAsync reads it through GameRoot.
        Save(settings with { GameRoot = InstallRoot });
        await CheckAsync(deep: false, install: true);
    }

    /// <summary>"I already have the game": finds the game from the chosen folder and checks it.</summary>
    public async Task LocateExistingGameAsync(string folder)
    {
        Locating = UiText.SearchingFolder;
        LocateMessage = null;
        Changed();
        GameLocateResult result;
        // Locating is cleared whether or not the search throws, so Busy does not stay set.
        try { result = await GameFolderLocator.LocateAsync(folder, new GameLocatorOptions().WithManifest(Release)); }
        finally
        {
            Locating = null;
            Changed();
        }
        LocateMessage = result.Message;
        Changed();
        if (result.GameRoot is not { } root) return;
        Save(settings with { GameRoot = root });
        await CheckAsync(deep: false);
    }

    private async Task CheckAsync(bool deep, bool install = false)
    {
        // Each caller sets the game folder before calling.
        var root = GameRoot!;
        State = LauncherState.Checking;
        DeepCheck = deep;
        Progress = null;
        WorkMessage = UiText.LoadingGameList;
        Changed();
        try
        {
            var manifest = await installer.LoadManifestAsync(root, CancellationToken.None);
            WorkMessage = UiText.CheckingShared;
            Changed();
            var shared = await verifier.VerifyAsync(root);
            // A misplaced cache is searched for only when the shared cache is not installed.
            var misplaced = shared.IsInstalled ? null : GameFolderLocator.FindMisplacedShared(root);
            MisplacedShared = misplaced is null ? null : GameFolderLocator.MisplacedSharedMessage(root, misplaced);
            WorkMessage = deep ? UiText.ReadingEveryFile : UiText.CheckingPresentFiles;
            request = new InstallRequest(root, manifest, Release!, shared.IsInstalled, deep);
            Plan = await installer.PlanAsync(request, new Reporter<InstallProgress>(OnCheckProgress), CancellationToken.None);
            WorkMessage = null;
            // Ready when nothing is missing; otherwise the install page shows the plan.
            State = Plan.MissingFiles > 0 ? LauncherState.ReadyToInstall : LauncherState.Ready;
            Changed();
        }
        catch (Exception ex)
        {
            Fail(ex, () => CheckAsync(deep, install), "check");
            return;
        }
        // The install follows only when asked for and when files are missing; a failed check has
        // already returned.
        if (install && State == LauncherState.ReadyToInstall) await InstallAsync();
    }

    private void OnCheckProgress(InstallProgress progress)
    {
        Progress = progress;
        // Only a deep check replaces the work message with byte and file counts.
        if (DeepCheck)
            WorkMessage = UiText.DeepCheckNumbers(progress.BytesDone, progress.BytesTotal, progress.FilesDone, progress.FilesTotal);
        Changed();
    }

    private async Task InstallAsync()
    {
        // Without a prior check there is no plan to install.
        if (request is null) return;
        using var cancel = new CancellationTokenSource();
        work = cancel;
        State = LauncherState.Installing;
        Pausing = false;
        Progress = null;
        Changed();
        try
        {
            // Deep is forced off, so the install does not re-read every file a second time.
            var result = await installer.InstallAsync(request with { Deep = false }, new Reporter<InstallProgress>(OnInstallProgress), cancel.Token);
            Progress = null;
            if (result.Complete)
            {
                Plan = null;
                State = LauncherState.Ready;
            }
            else Fail(UiText.FilesNotDownloaded(result.Failed), InstallAsync);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Pause and Cancel both cancel this token, so either ends in Paused, with request and
            // Plan kept for Resume.
            State = LauncherState.Paused;
        }
        catch (Exception ex)
        {
            Fail(ex, InstallAsync, "install");
        }
        finally
        {
            Pausing = false;
            work = null;
            Changed();
        }
    }

    private void OnInstallProgress(InstallProgress progress)
    {
        // Reports that arrive after the install has left these states are dropped, so a late
        // report cannot flip Paused or Error back.
        if (State is not (LauncherState.Installing or LauncherState.WaitingForNetwork)) return;
        Progress = progress;
        State = progress.Phase == InstallPhase.WaitingForNetwork ? LauncherState.WaitingForNetwork : LauncherState.Installing;
        Changed();
    }

    // ---- Play and the launcher update ----------------------------------

    private async Task PlayAsync()
    {
        // Does nothing in probe mode, when the server is not known to be online, or without a
        // folder or release.
        if (options.Probe || Status?.Online != true || GameRoot is not { } root || Release is null) return;
        State = LauncherState.Preparing;
        WorkMessage = CoreText.CheckingGamePatch;
        Changed();
        try
        {
            // Passing CancellationToken.None means preparation cannot be cancelled from the dock
            // once it starts.
            var prepared = await UpdateEngine.PrepareGameAsync(root, Release, downloads,
                new Reporter<TransferProgress>(OnTransferProgress), CancellationToken.None, installerOptions.GameRunning);
            // The prepared version is saved before the game starts, so the next start compares the
            // release against it.
            Save(settings with { PreparedVersion = prepared.Version });
            UpdateAvailable = false;
            State = LauncherState.Playing;
            WorkMessage = CoreText.ConnectingToMilan;
            Changed();
            var session = await api.CreateGameSessionAsync(CancellationToken.None);
            var exe = GameFolderLocator.ExecutablePath(root);
            var start = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe)!, UseShellExecute = false };
            start.ArgumentList.Add("-AUTH_TYPE=exchangecode");
            // The exchange code from the new game session is handed to the game as its sign-in.
            start.ArgumentList.Add("-AUTH_PASSWORD=" + session.ExchangeCode);
            // A null from StartProcess is turned into the launch error.
            using var process = host.StartProcess(start) ?? throw new InvalidOperationException(CoreText.LaunchComponentsMissing);
            GameStarted = true;
            Changed();
            // The state stays Playing until the game exits.
            await process.WaitForExitAsync();
            GameStarted = false;
            WorkMessage = null;
            Notice = UiText.MatchEnded;
            State = LauncherState.Ready;
        }
        catch (Exception ex)
        {
            GameStarted = false;
            Fail(ex, PlayAsync, "play");
        }
        Changed();
    }

    private void OnTransferProgress(TransferProgress progress)
    {
        // Numbers are added only to download steps with a known total; check steps show their
        // message alone.
        WorkMessage = progress.Total > 0 && progress.Step is ProgressStep.LauncherUpdateDownload or ProgressStep.GamePreparationDownload
            ? progress.Message + " " + UiText.TransferNumbers(progress.Current, progress.Total, progress.BytesPerSecond ?? 0)
            : progress.Message;
        Changed();
    }

    /// <summary>True when a verified update was handed to the helper and the launcher closes.</summary>
    private async Task<bool> LauncherUpdateAsync()
    {
        using var cancel = new CancellationTokenSource();
        work = cancel;
        CanCancel = true;
        WorkMessage = CoreText.CheckingLauncherUpdates;
        Changed();
        try
        {
            var staged = await updater.PrepareAsync(LauncherTrust.CurrentVersion, new Reporter<TransferProgress>(OnTransferProgress), cancel.Token);
            // Null means there is no update to apply, and start-up goes on.
            if (staged is null) return false;
            var helper = Path.Combine(Path.GetDirectoryName(host.LauncherPath) ?? "", "Norrinix.Updater.exe");
            // The helper has to sit beside the launcher's own executable; without it the update is
            // skipped for this run.
            if (!File.Exists(helper))
            {
                Notice = UiText.UpdateHelperMissing;
                return false;
            }
            // Cancelling is switched off here, since the verified update is about to be handed to
            // the helper.
            CanCancel = false;
            WorkMessage = UiText.UpdateVerifiedRestarting;
            Changed();
            await using (var stream = File.OpenRead(helper))
                await LauncherSelfUpdater.StartHelperAsync(staged, stream, host.LauncherPath, CancellationToken.None, options.Probe);
            host.Shutdown();
            return true;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // A cancelled update check is postponed, not an error: the method returns false and
            // start-up continues.
            Notice = UiText.LauncherUpdatePostponed;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and noted, and start-up still continues instead of
            // showing the error page.
            store.RecordError("launcher_update", ex);
            Notice = UiText.LauncherUpdateFailed;
        }
        finally
        {
            CanCancel = false;
            WorkMessage = null;
            work = null;
            Changed();
        }
        return false;
    }

    // ---- Errors and settings -------------------------------------------

    private void Fail(Exception error, Func<Task> again, string area)
    {
        // The full exception is recorded under the flow's area, while the player sees only
        // MessageFor's text.
        store.RecordError(area, error);
        Fail(MessageFor(error), again);
    }

    private void Fail(string message, Func<Task> again)
    {
        ErrorMessage = message;
        // Retry will run this flow again.
        retry = again;
        State = LauncherState.Error;
        Changed();
    }

    /// <summary>Core messages are written for the player; a connection that failed and anything else get the launcher's words.</summary>
    private static string MessageFor(Exception error) => error switch
    {
        DisplayNameException name => DisplayNameRules.Message(name.Error, name.NextChangeAt),
        HttpRequestException { HttpRequestError: not HttpRequestError.Unknown } => UiText.Unreachable,
        HttpRequestException or InvalidOperationException or InvalidDataException or IOException or TimeoutException => error.Message,
        _ => UiText.Unexpected
    };

    private void Save(LauncherSettings changed)
    {
        // The new settings take effect in memory even when writing them fails; the failure appears
        // only as a Settings message.
        settings = changed;
        try { store.SaveSettings(changed); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SettingsMessage = UiText.SettingsSaveFailed(store.DirectoryPath);
        }
        Changed();
    }

    /// <summary>Reports at once, on the reporting thread, so a flow's last report lands before the flow ends.</summary>
    private sealed class Reporter<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
