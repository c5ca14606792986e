/*
 * Turns a DockInput snapshot into the bottom dock's title, detail and button with no side effects,
 * so the same input always yields the same DockModel. For handles the settings page itself and
 * sends every other page to ForPlay, which picks a model from the launcher state and its flags.
 * For then lays any locating message over that result. Play and ReadyModel build the two shared
 * Play-button shapes that several states reuse.
 */
using Norrinix.Launcher.Localization;

namespace Norrinix.Launcher.ViewModels;

/// <summary>
/// The bottom dock: title, detail, the button and the action it triggers.
/// </summary>
public sealed record DockModel(
    string Title,
    string Detail,
    DockButtonKind Kind,
    string ButtonText,
    DockButtonIcon Icon,
    bool ButtonEnabled,
    DockAction Action,
    bool TitleIsWarning = false)
{
}

/// <summary>
/// The bottom dock is a pure function of the launcher state, so the decision (which button, which title and
/// detail, enabled or not) is testable without a window.
/// </summary>
public static class DockPresenter
{
    public static DockModel For(DockInput input)
    {
        // On the settings page the launcher state is ignored. The detail falls back from
        // background work to the locating message to a default text, and the back button stays
        // enabled.
        if (input.Page == LauncherPage.Settings)
        {
            return new DockModel("Norrinix " + input.Version,
                input.BackgroundWork ?? input.Locating ?? UiText.DockSettingsDefault,
                DockButtonKind.Secondary, UiText.BackToPlay, DockButtonIcon.None, true, DockAction.BackToPlay);
        }

        var model = ForPlay(input);
        // While a location is being looked up, any play-page state shows that message and disables
        // its button. NeedsLocation is left out because its own arm already shows Locating as the
        // detail and disables Install. For example, state Ready with Locating set gives that text
        // as the detail and a greyed Play button.
        if (input.Locating != null && input.State != LauncherState.NeedsLocation)
        {
            model = model with { Detail = input.Locating, ButtonEnabled = false };
        }

        return model;
    }

    /// <summary>
    /// A Play button that is always disabled and has no action. It serves the busy states
    /// (Starting, Checking, Preparing) and the fallback arm, so the dock looks the same while work
    /// runs.
    /// </summary>
    private static DockModel Play(string title, string detail) => new DockModel(
        title, detail, DockButtonKind.Primary, UiText.Play, DockButtonIcon.Play, false, DockAction.None);

    /// <summary>
    /// Play is enabled only when Online is exactly true; a null (not yet known) counts as offline.
    /// It also stays disabled in probe mode. The action stays Play even when the button is
    /// disabled.
    /// </summary>
    private static DockModel ReadyModel(DockInput input, string title, string detail) => new DockModel(
        title, detail, DockButtonKind.Primary, UiText.Play, DockButtonIcon.Play,
        input.Online is true && !input.Probe, DockAction.Play);

    /// <summary>
    /// Arms are tried top to bottom and the first match wins, so a guarded arm must come before the
    /// unguarded arm for the same state. Starting with CanCancel beats the probe case. For Ready,
    /// an offline server is checked before UpdateAvailable, so the update notice is hidden while
    /// offline. Pause is disabled while pausing or, during Installing, while finishing. The
    /// NeedsLocation title uses fixed size and file counts, not values from the input.
    /// </summary>
    private static DockModel ForPlay(DockInput input) => input.State switch
    {
        LauncherState.Starting when input.CanCancel => new DockModel(
            UiText.DockLauncherUpdateTitle,
            input.WorkMessage ?? Core.CoreText.CheckingLauncherUpdates,
            DockButtonKind.Secondary, UiText.Cancel, DockButtonIcon.None, true, DockAction.Cancel),
        LauncherState.Starting when input.Probe && !input.Busy => Play(UiText.DockProbeTitle,
            input.WorkMessage ?? UiText.DockProbeDetail),
        LauncherState.Starting => Play(UiText.DockStartingTitle,
            input.WorkMessage ?? UiText.DockStartingDetail),
        LauncherState.SignedOut when !input.LoginInProgress => new DockModel(
            UiText.DockSignedOutTitle, UiText.DockSignedOutDetail,
            DockButtonKind.Discord, UiText.SignInWithDiscord, DockButtonIcon.Discord, true, DockAction.Login),
        LauncherState.SignedOut => new DockModel(
            UiText.DockLoginInBrowserTitle, UiText.DockLoginInBrowserDetail,
            DockButtonKind.Secondary, UiText.Cancel, DockButtonIcon.None, true, DockAction.Cancel),
        LauncherState.NeedsLocation => new DockModel(
            // The size of the whole game before install.
            UiText.DockFullGame(121903063929L, 119047L),
            input.Locating ?? UiText.DockResumeHint, DockButtonKind.Primary,
            UiText.Install, DockButtonIcon.None,
            input.CanInstall && input.Locating == null, DockAction.Install),
        LauncherState.Checking => Play(
            input.DeepCheck ? UiText.DockVerifyAllTitle : UiText.DockCheckingFilesTitle,
            input.WorkMessage ?? UiText.DockCheckingGameFiles),
        LauncherState.ReadyToInstall when !input.MisplacedShared => new DockModel(
            UiText.DockMissing(input.MissingBytes, input.MissingFiles),
            UiText.DockKeepsFilesHint,
            DockButtonKind.Primary, input.PresentFiles > 0 ? UiText.ResumeDownload : UiText.Install,
            DockButtonIcon.None, true, DockAction.Resume),
        LauncherState.ReadyToInstall => new DockModel(
            UiText.DockMissing(input.MissingBytes, input.MissingFiles),
            UiText.DockMisplacedHint,
            DockButtonKind.Secondary, UiText.DownloadAnyway, DockButtonIcon.None, true, DockAction.Resume),
        LauncherState.Installing => new DockModel(
            input.Pausing ? UiText.Pausing : (input.InstallTitle ?? UiText.Downloading),
            input.GameRoot ?? "",
            DockButtonKind.Secondary, UiText.Pause, DockButtonIcon.None, !input.Pausing && !input.Finishing,
            DockAction.Pause),
        LauncherState.WaitingForNetwork => new DockModel(
            input.Pausing ? UiText.Pausing : UiText.DockNoConnectionTitle, UiText.DockNoConnectionDetail,
            DockButtonKind.Secondary, UiText.Pause, DockButtonIcon.None, !input.Pausing, DockAction.Pause,
            TitleIsWarning: !input.Pausing),
        LauncherState.Paused => new DockModel(
            UiText.DockPausedTitle, UiText.DockPausedDetail,
            DockButtonKind.Primary, UiText.Resume, DockButtonIcon.None, true, DockAction.Resume),
        LauncherState.Preparing => Play(UiText.DockPreparingTitle,
            input.WorkMessage ?? Core.CoreText.CheckingGamePatch),
        // Play is enabled only while the server is known to be online.
        LauncherState.Ready when input.Online is false => ReadyModel(input,
            UiText.DockServerUnavailableTitle, input.ServerMessage ?? UiText.DockServerOffDetail),
        LauncherState.Ready when input.UpdateAvailable => ReadyModel(input,
            UiText.DockUpdateAvailableTitle, UiText.DockUpdateAvailableDetail),
        LauncherState.Ready => ReadyModel(input,
            UiText.DockReadyTitle, input.Online is null ? UiText.CheckingMilanServer : UiText.DockReadyDetail),
        LauncherState.Playing => new DockModel(
            input.GameStarted ? UiText.InGame : UiText.DockStartingGameTitle,
            input.GameStarted ? UiText.DockInGameDetail : (input.WorkMessage ?? Core.CoreText.ConnectingToMilan),
            DockButtonKind.Primary, UiText.InGame, DockButtonIcon.None, false, DockAction.None),
        LauncherState.Error => new DockModel(
            UiText.DockErrorTitle, UiText.DockErrorDetail,
            DockButtonKind.Primary, UiText.Retry, DockButtonIcon.None, true, DockAction.Retry),
        _ => Play("Norrinix", "")
    };
}
