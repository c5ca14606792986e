namespace Norrinix.Launcher.ViewModels;

/// <summary>Everything the dock may read, captured once</summary>
public sealed record DockInput(
    LauncherState State,
    LauncherPage Page,
    bool LoginInProgress = false,
    bool? Online = null,
    string? ServerMessage = null,
    bool UpdateAvailable = false,
    bool Pausing = false,
    bool CanInstall = true,
    string? Locating = null,
    bool Probe = false,
    bool GameStarted = false,
    string? WorkMessage = null,
    string? GameRoot = null,
    string? InstallTitle = null,
    long MissingBytes = 0,
    int MissingFiles = 0,
    int PresentFiles = 0,
    string Version = "",
    bool DeepCheck = false,
    string? BackgroundWork = null,
    bool Busy = false,
    bool CanCancel = false,
    bool Finishing = false,
    bool MisplacedShared = false);
