// Stand-in for the Norrinix service: an HttpMessageHandler answering the paths ApiClient calls (Discord sign-in
// flow, token refresh and logout, game session, in-game name) and the server status and release description the
// launcher reads. Discord itself is not rebuilt: a test approves a sign-in flow with its own call (Approve).
// Each host in FailingHosts fails as a transport failure, so the service's backup origin can be tried.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Norrinix.Core;
using Norrinix.Core.Resolution;

namespace Norrinix.Stubs;

public sealed class NorrinixService : HttpMessageHandler
{
    public const string StatusPath = Norrinix.Launcher.ViewModels.MainViewModel.StatusPath;
    public const string ReleasePath = Norrinix.Launcher.ViewModels.MainViewModel.ReleasePath;
    public static readonly string[] ReservedNames = ["norrinix", "admin", "moderator", "support"];
    private const int NameChangesPerMinute = 5;

    private sealed record Flow(string Challenge, string PollToken)
    {
        public string? ApprovedUser;
    }

    private sealed class Account(string id, string discordId, string name)
    {
        public readonly string Id = id, DiscordId = discordId;
        public string Name = name;
        public bool ChangedBefore;
        public DateTimeOffset? NextChangeAt;
        public readonly Queue<DateTimeOffset> Attempts = new();
        public UserIdentity Identity => new(Id, DiscordId, Name, null);
    }

    private readonly object gate = new();
    private readonly Dictionary<string, Flow> flows = new();
    private readonly Dictionary<string, Account> accounts = new();
    private readonly Dictionary<string, string> accessTokens = new();
    private readonly Dictionary<string, string> refreshTokens = new();
    private readonly HashSet<string> usedRefreshTokens = new();

    public ConcurrentBag<string> FailingHosts { get; } = [];
    /// <summary>Lifetime in seconds of the tokens this service issues.</summary>
    public int TokenLifetime { get; set; } = 3600;
    public int Refreshes { get; private set; }
    public int Logouts { get; private set; }
    public ServerStatus Status { get; set; } = new(true, null, 12);
    public LauncherManifest? Release { get; set; }
    public ConcurrentQueue<string> GameSessions { get; } = new();

    /// <summary>The player finished the Discord page for the flow named in this authorization address.</summary>
    public void Approve(Uri authorization, string discordName = "Player")
    {
        var flowId = System.Web.HttpUtility.ParseQueryString(authorization.Query)["state"]!;
        lock (gate)
        {
            var discordId = "discord-" + discordName.ToLowerInvariant();
            var account = accounts.Values.FirstOrDefault(a => a.DiscordId == discordId);
            if (account is null)
            {
                account = new Account("acct-" + (accounts.Count + 1), discordId, discordName);
                accounts[account.Id] = account;
            }
            flows[flowId].ApprovedUser = account.Id;
        }
    }

    /// <summary>An account that already carries a name, so that name is taken for everybody else.</summary>
    public void AddAccount(string id, string name) { lock (gate) accounts[id] = new Account(id, "discord-" + id, name); }

    /// <summary>Tokens for an account, as if it had signed in earlier.</summary>
    public Tokens IssueTokens(string accountId) { lock (gate) return Issue(accounts[accountId]); }

    public void RevokeAll() { lock (gate) { accessTokens.Clear(); refreshTokens.Clear(); } }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var uri = request.RequestUri!;
        if (FailingHosts.Contains(uri.Host))
            throw new HttpRequestException(HttpRequestError.ConnectionError, "connection refused by the stand-in");
        JsonObject? body = null;
        if (request.Content is not null)
        {
            try { body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct))?.AsObject(); }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        }
        var bearer = request.Headers.Authorization is { Scheme: "Bearer" } auth ? auth.Parameter : null;
        var route = request.Method.Method + " " + uri.AbsolutePath.TrimStart('/');
        var response = route switch
        {
            "POST v1/auth/discord/start" => Start(body),
            "POST v1/auth/discord/complete" => Complete(body),
            "POST v1/auth/refresh" => Refresh(body),
            "POST v1/auth/logout" => Logout(body),
            "POST v1/game/session" => GameSession(bearer),
            "GET v1/account/display-name" => NameStatus(bearer),
            "POST v1/account/display-name" => ChangeName(bearer, body),
            "GET " + StatusPath => Json(HttpStatusCode.OK, Status),
            "GET " + ReleasePath when Release is not null => Json(HttpStatusCode.OK, Release),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        };
        response.RequestMessage = request;
        return response;
    }

    private HttpResponseMessage Start(JsonObject? body)
    {
        var challenge = Text(body, "codeChallenge");
        if (challenge is null) return Error(HttpStatusCode.BadRequest, "invalid_request");
        var flowId = Guid.NewGuid().ToString("N");
        var poll = Base64Url(RandomNumberGenerator.GetBytes(24));
        lock (gate) flows[flowId] = new Flow(challenge, poll);
        return Json(HttpStatusCode.OK, new
        {
            flowId, pollToken = poll,
            authorizationUrl = "https://discord.com/oauth2/authorize?client_id=norrinix&state=" + flowId
        });
    }

    private HttpResponseMessage Complete(JsonObject? body)
    {
        var (flowId, poll, verifier) = (Text(body, "flowId"), Text(body, "pollToken"), Text(body, "codeVerifier"));
        lock (gate)
        {
            if (flowId is null || !flows.TryGetValue(flowId, out var flow) || flow.PollToken != poll)
                return Error(HttpStatusCode.NotFound, "unknown_flow");
            if (flow.ApprovedUser is null) return new HttpResponseMessage(HttpStatusCode.Accepted);
            // Only the holder of the verifier whose SHA-256 is the challenge gets the session.
            if (verifier is null || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != flow.Challenge)
                return Error(HttpStatusCode.Forbidden, "verifier_mismatch");
            flows.Remove(flowId);
            return Json(HttpStatusCode.OK, Issue(accounts[flow.ApprovedUser]));
        }
    }

    private HttpResponseMessage Refresh(JsonObject? body)
    {
        var token = Text(body, "refreshToken");
        lock (gate)
        {
            if (token is null || usedRefreshTokens.Contains(token) || !refreshTokens.Remove(token, out var accountId))
                return Error(HttpStatusCode.Unauthorized, "unauthorized");
            usedRefreshTokens.Add(token);
            Refreshes++;
            return Json(HttpStatusCode.OK, Issue(accounts[accountId]));
        }
    }

    private HttpResponseMessage Logout(JsonObject? body)
    {
        lock (gate)
        {
            if (Text(body, "refreshToken") is { } token && refreshTokens.Remove(token, out var accountId))
                foreach (var access in accessTokens.Where(pair => pair.Value == accountId).ToList())
                    accessTokens.Remove(access.Key);
            Logouts++;
        }
        return new HttpResponseMessage(HttpStatusCode.NoContent);
    }

    private HttpResponseMessage GameSession(string? bearer)
    {
        lock (gate)
        {
            if (Signed(bearer) is not { } account) return Error(HttpStatusCode.Unauthorized, "unauthorized");
            var code = Base64Url(RandomNumberGenerator.GetBytes(16));
            GameSessions.Enqueue(code);
            return Json(HttpStatusCode.OK, new GameSession(Base64Url(RandomNumberGenerator.GetBytes(24)), code, 300,
                account.Id, account.Name));
        }
    }

    private HttpResponseMessage NameStatus(string? bearer)
    {
        lock (gate)
        {
            if (Signed(bearer) is not { } account) return Error(HttpStatusCode.Unauthorized, "unauthorized");
            var next = account.NextChangeAt > DateTimeOffset.UtcNow ? account.NextChangeAt : null;
            return Json(HttpStatusCode.OK, new
            {
                displayName = account.Name, canChange = next is null, nextChangeAt = next?.ToString("O"),
                cooldownDays = DisplayNameRules.CooldownDays, changedBefore = account.ChangedBefore
            });
        }
    }

    private HttpResponseMessage ChangeName(string? bearer, JsonObject? body)
    {
        lock (gate)
        {
            if (Signed(bearer) is not { } account) return Error(HttpStatusCode.Unauthorized, "unauthorized");
            var now = DateTimeOffset.UtcNow;
            while (account.Attempts.TryPeek(out var at) && now - at > TimeSpan.FromMinutes(1)) account.Attempts.Dequeue();
            if (account.Attempts.Count >= NameChangesPerMinute) return Error((HttpStatusCode)429, "rate_limited");
            account.Attempts.Enqueue(now);
            if (Text(body, "displayName") is not { } raw) return Error(HttpStatusCode.BadRequest, "invalid_request");
            var name = DisplayNameRules.Normalize(raw);
            var invalid = DisplayNameRules.Validate(name);
            if (invalid == DisplayNameError.None && ReservedNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                invalid = DisplayNameError.Reserved;
            if (invalid != DisplayNameError.None)
                return Error(HttpStatusCode.UnprocessableEntity, "invalid_name", invalid.ToString().ToLowerInvariant());
            if (string.Equals(name, account.Name, StringComparison.OrdinalIgnoreCase))
                return Error(HttpStatusCode.Conflict, "same_name");
            if (accounts.Values.Any(other => other != account && string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)))
                return Error(HttpStatusCode.Conflict, "name_taken");
            if (account.NextChangeAt > now)
                return Error(HttpStatusCode.Conflict, "name_change_cooldown", next: account.NextChangeAt);
            account.Name = name;
            // Every change starts the cooldown.
            account.NextChangeAt = now.AddDays(DisplayNameRules.CooldownDays);
            account.ChangedBefore = true;
            return Json(HttpStatusCode.OK, new { user = account.Identity, nextChangeAt = account.NextChangeAt?.ToString("O") });
        }
    }

    private Account? Signed(string? bearer) =>
        bearer is not null && accessTokens.TryGetValue(bearer, out var id) ? accounts[id] : null;

    private Tokens Issue(Account account)
    {
        var access = Base64Url(RandomNumberGenerator.GetBytes(24));
        var refresh = Base64Url(RandomNumberGenerator.GetBytes(24));
        accessTokens[access] = account.Id;
        refreshTokens[refresh] = account.Id;
        return new Tokens(access, refresh, TokenLifetime, account.Identity);
    }

    private static string? Text(JsonObject? body, string name) =>
        body?[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static HttpResponseMessage Json(HttpStatusCode status, object value) =>
        new(status) { Content = JsonContent.Create(value, value.GetType(), options: JsonDefaults.Web) };

    private static HttpResponseMessage Error(HttpStatusCode status, string error, string? reason = null, DateTimeOffset? next = null) =>
        Json(status, new { error, reason, nextChangeAt = next?.ToString("O") });

    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
