/*
 * Covers what happens when the launcher starts. That includes signing in through the Discord link
 * when no session is saved, reusing and clearing a saved session, cancelling a pending sign-in,
 * and retrying a failed start. It also covers changing the in-game name with its confirmation and
 * cooldown, switching to Settings and back, and opening the logs folder. Each test builds models
 * from a fresh harness, whose host callbacks record links, folders and confirmations for the
 * assertions.
 */
using Norrinix.Core;
using Norrinix.Launcher.Localization;
using Norrinix.Launcher.ViewModels;

namespace Norrinix.Tests;

public class LauncherStartTests : IDisposable
{
    private readonly LauncherHarness harness = new();

    public void Dispose() => harness.Dispose();

    [Fact]
    public async Task StartWithoutASessionSignsInThroughDiscordAndGoesOn()
    {
        var model = harness.Model();
        await model.StartAsync();
        Assert.Equal(LauncherState.SignedOut, model.State);
        Assert.Equal((DockButtonKind.Discord, DockAction.Login), (model.Dock.Kind, model.Dock.Action));

        await model.RunAsync(model.Dock.Action);

        // The harness approved the opened link as Alpha, so the saved tokens carry that name and
        // the model moves on to the folder choice.
        Assert.Equal("discord.com", Assert.Single(harness.Opened).Host);
        Assert.Equal("Alpha", new LocalStore(harness.Store).LoadTokens()!.User.DisplayName);
        Assert.Equal(LauncherState.NeedsLocation, model.State);
        Assert.Equal(UiText.SignedInHello("Alpha"), model.Notice);
    }

    [Fact]
    public async Task SavedSessionIsNotAskedAgainAndSignOutClearsIt()
    {
        harness.SignedInBefore();
        var model = harness.Model();
        await model.StartAsync();
        Assert.Equal(LauncherState.NeedsLocation, model.State);
        // No link is opened because the stored tokens are restored.
        Assert.Empty(harness.Opened);

        await model.SignOutAsync();

        Assert.Equal(LauncherState.SignedOut, model.State);
        Assert.Null(new LocalStore(harness.Store).LoadTokens());
        // Signing out removes the stored tokens and calls the service's logout once.
        Assert.Equal(1, harness.Service.Logouts);
    }

    [Fact]
    public async Task CancelDuringSignInEndsIt()
    {
        // Without approval the sign-in stays pending, so the test waits for the link to open
        // before pressing Cancel.
        harness.ApproveSignIn = false;
        var model = harness.Model();
        await model.StartAsync();
        var login = model.RunAsync(DockAction.Login);
        await LauncherHarness.Until(() => harness.Opened.Count == 1);
        Assert.Equal(DockAction.Cancel, model.Dock.Action);

        await model.RunAsync(model.Dock.Action);
        await login;

        Assert.Equal(LauncherState.SignedOut, model.State);
        Assert.Equal(UiText.LoginCancelled, model.Notice);
        Assert.Equal(DockAction.Login, model.Dock.Action);
    }

    [Fact]
    public async Task FailedStartEndsInErrorAndRetryRunsItAgain()
    {
        harness.SignedInBefore();
        // With no release the service answers 404 and the start ends in Error. Once the release is
        // back, the dock's action reruns the start.
        harness.Service.Release = null;
        var model = harness.Model();
        await model.StartAsync();
        Assert.Equal(LauncherState.Error, model.State);
        Assert.Equal(CoreText.ServiceUnavailable(404), model.ErrorMessage);

        harness.Service.Release = harness.Game.Release;
        await model.RunAsync(model.Dock.Action);

        Assert.Equal(LauncherState.NeedsLocation, model.State);
    }

    [Fact]
    public async Task InGameNameIsShownCheckedConfirmedAndRefusedDuringItsCooldown()
    {
        harness.SignedInBefore();
        var model = harness.Model();
        await model.StartAsync();
        await model.ShowAsync(LauncherPage.Settings);
        Assert.Equal(UiText.NameFirstChange, model.NameStatus);

        // The space breaks the name's character rules, so the name is refused before any
        // confirmation is asked.
        model.NameText = "a b";
        await model.SaveNameAsync();
        Assert.Equal(CoreText.NameCharset, model.NameMessage);
        Assert.Empty(harness.Confirmed);

        // Surrounding spaces are trimmed, so after the confirmation the saved name is Beta.
        model.NameText = " Beta ";
        await model.SaveNameAsync();
        Assert.Equal(UiText.NameConfirmTitle, Assert.Single(harness.Confirmed).Title);
        Assert.Equal(UiText.NameSaved("Beta"), model.NameMessage);
        Assert.Equal("Beta", model.AccountName);
        // Only the first 20 characters of the 10-day cooldown text are compared, so a slightly
        // different end time still matches.
        Assert.StartsWith(UiText.NameCooldownState(DateTimeOffset.Now.AddDays(10))[..20], model.NameStatus);

        model.NameText = "Gamma";
        // A second change inside the cooldown is refused with the cooldown message.
        await model.SaveNameAsync();
        Assert.StartsWith(CoreText.NameCooldown(DateTimeOffset.Now.AddDays(10))[..20], model.NameMessage);
    }

    [Fact]
    public async Task SettingsAndBackToPlaySwitchPagesAndTheDock()
    {
        var model = harness.Model();
        await model.StartAsync();

        await model.ShowAsync(LauncherPage.Settings);
        Assert.Equal(DockAction.BackToPlay, model.Dock.Action);
        Assert.Equal(UiText.DockSettingsDefault, model.Dock.Detail);

        await model.RunAsync(model.Dock.Action);
        // Back to Play returns the dock to Login because this harness has no saved session.
        Assert.Equal((LauncherPage.Play, DockAction.Login), (model.Page, model.Dock.Action));
    }

    [Fact]
    public void LogsOpenTheirFolderOrSayWhereItIs()
    {
        var model = harness.Model();
        model.OpenLogs();
        var logs = Assert.Single(harness.OpenedFolders);
        Assert.Null(model.SettingsMessage);

        // When opening the folder throws, the message names the path the first model opened.
        var failing = harness.Model(openFolder: _ => throw new InvalidOperationException("no explorer"));
        failing.OpenLogs();
        Assert.Equal(UiText.LogsOpenFailed(logs), failing.SettingsMessage);
    }
}
