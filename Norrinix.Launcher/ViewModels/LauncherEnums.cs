/*
 * Names for the launcher's screen states, its two pages (cast to and from the tab index) and the
 * dock's button kinds, icons and actions.
 */
namespace Norrinix.Launcher.ViewModels;

public enum LauncherState
{
    Starting, SignedOut, NeedsLocation, Checking, ReadyToInstall,
    Installing, WaitingForNetwork, Paused, Preparing, Ready, Playing, Error
}

public enum LauncherPage { Play, Settings }

public enum DockButtonKind { Primary, Secondary, Discord }

public enum DockButtonIcon { None, Play, Discord }

public enum DockAction { None, BackToPlay, Cancel, Login, Install, Resume, Pause, Play, Retry }
