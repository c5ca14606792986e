/*
 * Checks three parts of launcher presentation: the dock model for a signed-out user, the order in
 * which the UI language is chosen, and number and duration formatting in each language. The
 * formatting test changes the process-wide Lang.Current, so it restores the earlier value in a
 * finally block.
 */
using System.Globalization;
using Norrinix.Core;
using Norrinix.Launcher.Localization;
using Norrinix.Launcher.ViewModels;

namespace Norrinix.Tests;

public class DockAndTextTests
{
    [Fact]
    public void SignedOutDockOffersDiscordSignInAndCancelWhileItRuns()
    {
        var signedOut = DockPresenter.For(new DockInput(LauncherState.SignedOut, LauncherPage.Play));
        Assert.Equal(DockButtonKind.Discord, signedOut.Kind);
        Assert.Equal(DockAction.Login, signedOut.Action);
        Assert.True(signedOut.ButtonEnabled);

        // Only the in-progress flag differs from the first input, so the switch to Cancel comes
        // from that flag alone.
        var inBrowser = DockPresenter.For(new DockInput(LauncherState.SignedOut, LauncherPage.Play, LoginInProgress: true));
        Assert.Equal(DockAction.Cancel, inBrowser.Action);
        Assert.Equal(UiText.Cancel, inBrowser.ButtonText);
    }

    [Fact]
    public void LanguageComesFromArgumentThenEnvironmentThenSystem()
    {
        var italian = CultureInfo.GetCultureInfo("it-CH");
        // The argument wins even when padded and upper-case: " EN " gives English although the
        // environment says it and the culture is it-CH.
        Assert.Equal(UiLanguage.English, Lang.Resolve(" EN ", "it", italian));
        Assert.Equal(UiLanguage.Italian, Lang.Resolve(null, "it", CultureInfo.InvariantCulture));
        // An unrecognised argument with no environment value falls through to the system culture,
        // it-CH here, giving Italian. The next case shows that when no source names a supported
        // language the result is English.
        Assert.Equal(UiLanguage.Italian, Lang.Resolve("xx", null, italian));
        Assert.Equal(UiLanguage.English, Lang.Resolve(null, "fr", CultureInfo.GetCultureInfo("de-DE")));
    }

    [Fact]
    public void SentencesWithFiguresFollowTheCurrentLanguage()
    {
        var before = Lang.Current;
        try
        {
            Lang.Current = UiLanguage.English;
            // In English, 2,345,678 bytes show as 2.3 MB with a point, and 1234 shows as 1,234
            // with a comma. The Italian case swaps both separators.
            Assert.Equal("2.3 MB missing · 1,234 files", UiText.DockMissing(2_345_678, 1234));
            Assert.Equal("about 2 h 15 min", Formatting.Remaining(TimeSpan.FromMinutes(135)));
            Lang.Current = UiLanguage.Italian;
            Assert.Equal("Mancano 2,3 MB · 1.234 file", UiText.DockMissing(2_345_678, 1234));
            Assert.Equal("circa 2 h 15 min", Formatting.Remaining(TimeSpan.FromMinutes(135)));
        }
        finally { Lang.Current = before; }
    }
}
