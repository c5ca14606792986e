/*
 * Tests ApiClient's session handling against NorrinixService, along with LocalStore's storage. It
 * covers sign-in and a session file read back, or refused when changed or unwritable, and one
 * refresh shared by two callers. It also covers a refused refresh clearing the session, logout
 * that completes locally when the service fails, and a game session routed through the backup
 * origin. The rest checks display-name status, changes and their error kinds, and the store's
 * fallback folder. SignedIn adds an account and restores tokens with a chosen obtain time, so
 * tests can force expiry.
 */
using Norrinix.Core;
using Norrinix.Stubs;

namespace Norrinix.Tests;

public class SignInTests : IDisposable
{
    private readonly TestFolder folder = new();
    private readonly NorrinixService service = new();

    public void Dispose() => folder.Dispose();

    private ApiClient SignedIn(string account = "a1", string name = "Alpha", DateTimeOffset? obtained = null)
    {
        service.AddAccount(account, name);
        var client = new ApiClient(service);
        // ObtainedAt sets when the tokens count as issued. Two hours ago makes them expired for
        // the refresh tests.
        client.Restore(service.IssueTokens(account) with { ObtainedAt = obtained ?? DateTimeOffset.UtcNow });
        return client;
    }

    [Fact]
    public async Task DiscordSignInGivesASessionThatASecondStoreReadsBack()
    {
        using var client = new ApiClient(service);
        var tokens = await client.LoginAsync(uri => service.Approve(uri, "Alpha"), CancellationToken.None);
        Assert.Equal("Alpha", tokens.User.DisplayName);

        new LocalStore(folder.Path).SaveTokens(tokens);
        var again = new LocalStore(folder.Path).LoadTokens();
        Assert.Equal(tokens.AccessToken, again!.AccessToken);
        Assert.Equal(tokens.User, again.User);

        // A session file changed on disk is refused, not read.
        var path = Path.Combine(folder.Path, "session.dat");
        var bytes = File.ReadAllBytes(path);
        // Flipping one bit in the last byte of session.dat makes a new store reject the file and
        // return null.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Null(new LocalStore(folder.Path).LoadTokens());

        // A session that can't be written is reported to the caller, not taken as saved.
        File.Delete(path);
        // A directory at the file's path makes the write fail, which surfaces as the data-folder
        // message.
        Directory.CreateDirectory(path);
        var error = Assert.Throws<InvalidOperationException>(() => new LocalStore(folder.Path).SaveTokens(tokens));
        Assert.Equal(CoreText.DataFolderUnavailable, error.Message);
    }

    [Fact]
    public async Task ExpiredTokenIsRefreshedOnceForTwoCallers()
    {
        using var client = SignedIn(obtained: DateTimeOffset.UtcNow.AddHours(-2));
        // Both callers ask for an expired token at once. They get the same token, and the service
        // counts one refresh.
        var tokens = await Task.WhenAll(client.AccessTokenAsync(CancellationToken.None), client.AccessTokenAsync(CancellationToken.None));
        Assert.Equal(tokens[0], tokens[1]);
        Assert.Equal(1, service.Refreshes);
    }

    [Fact]
    public async Task RefusedRefreshClearsTheSession()
    {
        using var client = SignedIn(obtained: DateTimeOffset.UtcNow.AddHours(-2));
        // Revoking everything makes the refresh fail, so the client throws SessionExpired, drops
        // its session and raises SessionChanged once with null.
        service.RevokeAll();
        var changes = new List<Tokens?>();
        client.SessionChanged += changes.Add;

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.AccessTokenAsync(CancellationToken.None));

        Assert.Equal(CoreText.SessionExpired, error.Message);
        Assert.Null(client.Session);
        Assert.Equal([null], changes);
    }

    [Fact]
    public async Task LogoutSignsOutLocallyWhenTheServiceFails()
    {
        using var client = SignedIn();
        // Failing the primary host breaks the logout request, yet the client still ends signed
        // out.
        service.FailingHosts.Add(ServiceEndpointHandler.Primary.Host);
        await client.LogoutAsync(CancellationToken.None);
        Assert.Null(client.Session);
    }

    [Fact]
    public async Task GameSessionAfterAPrimaryTransportFailureCarriesTheBackupOrigin()
    {
        service.AddAccount("a1", "Alpha");
        // The flag enables the backup endpoint, so with the primary host failing the session is
        // created through the mirror and records that origin.
        using var client = new ApiClient(service, enableFallbackForTests: true);
        client.Restore(service.IssueTokens("a1"));
        service.FailingHosts.Add(ServiceEndpointHandler.Primary.Host);

        var session = await client.CreateGameSessionAsync(CancellationToken.None);

        Assert.Equal(new Uri("https://launcher-api-mirror.example/"), session.ServiceOrigin);
        Assert.Contains(session.ExchangeCode, service.GameSessions);
    }

    [Fact]
    public async Task DisplayNameStatusIsReadAndAChangeApplied()
    {
        using var client = SignedIn();
        var status = await client.GetDisplayNameStatusAsync(CancellationToken.None);
        Assert.Equal("Alpha", status.DisplayName);
        Assert.True(status.CanChange);

        // The name is trimmed before it is sent, and the reply updates the client's stored
        // session.
        var change = await client.ChangeDisplayNameAsync("  Beta_1 ", CancellationToken.None);

        Assert.Equal("Beta_1", change.User.DisplayName);
        Assert.Equal("Beta_1", client.Session!.User.DisplayName);
        // The next change is more than nine days away, and the status now refuses a change.
        Assert.True(change.NextChangeAt > DateTimeOffset.UtcNow.AddDays(9));
        Assert.False((await client.GetDisplayNameStatusAsync(CancellationToken.None)).CanChange);
    }

    [Fact]
    public async Task ServiceNameErrorsMapToTheirKinds()
    {
        service.AddAccount("other", "Taken1");
        using var client = SignedIn();
        async Task<DisplayNameException> Refused(string name) =>
            await Assert.ThrowsAsync<DisplayNameException>(() => client.ChangeDisplayNameAsync(name, CancellationToken.None));

        // The refusals map to Reserved, to Same for the current name in another case, and to Taken
        // for another account's name in another case.
        Assert.Equal(DisplayNameError.Reserved, (await Refused("admin")).Error);
        Assert.Equal(DisplayNameError.Same, (await Refused("alpha")).Error);
        Assert.Equal(DisplayNameError.Taken, (await Refused("taken1")).Error);
        await client.ChangeDisplayNameAsync("Beta", CancellationToken.None);
        // After one change, the next attempt is Cooldown with its end time, the one after is
        // RateLimited, and once tokens are revoked it is Unauthorized.
        var cooldown = await Refused("Gamma");
        Assert.Equal(DisplayNameError.Cooldown, cooldown.Error);
        Assert.NotNull(cooldown.NextChangeAt);
        Assert.Equal(DisplayNameError.RateLimited, (await Refused("Delta")).Error);
        service.RevokeAll();
        Assert.Equal(DisplayNameError.Unauthorized, (await Refused("Delta")).Error);
    }

    [Fact]
    public async Task InvalidNameIsRefusedBeforeAnyRequest()
    {
        // Without a session any request would fail with SignInFirst; the name is refused first.
        using var client = new ApiClient(service);
        var error = await Assert.ThrowsAsync<DisplayNameException>(() => client.ChangeDisplayNameAsync("a b", CancellationToken.None));
        Assert.Equal(DisplayNameError.Charset, error.Error);
    }

    [Fact]
    public void StoreFallsBackWhenItsFolderCannotBeWrittenAndKeepsSettings()
    {
        var blocked = folder.File("blocked");
        // A file where the store's folder should be makes that folder unusable, so the store
        // switches to the fallback.
        File.WriteAllText(blocked, "a file where the folder should be");
        var fallback = folder.File("fallback");

        var store = new LocalStore(blocked, fallbackDirectory: fallback);
        Assert.True(store.UsingFallback);
        Assert.Equal(fallback, store.DirectoryPath);

        store.SaveSettings(new LauncherSettings { GameRoot = "/games/norrinix" });
        // A store opened on the fallback folder reads back the settings saved there.
        Assert.Equal("/games/norrinix", new LocalStore(fallback).LoadSettings().GameRoot);
    }
}
