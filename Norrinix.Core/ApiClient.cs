/*
 * Talks to the launcher's web service over one HttpClient, covering Discord sign-in with a
 * PKCE-style challenge and polling, bearer-token refresh, game-session creation, and reading or
 * changing the display name. The current Tokens live in Session, which changes only through
 * SetSession (raising SessionChanged) or Restore. Every authenticated call goes through
 * AccessTokenAsync, so Session must first be filled by LoginAsync or Restore. refreshGate
 * serializes token refresh, logout and the post-rename session update, so none of them sees a
 * half-replaced session. Responses are accepted only with a JSON media type, and malformed bodies
 * surface as HttpRequestException carrying the status code.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Norrinix.Core;

public sealed class ApiClient : IDisposable {
    public static readonly Uri ServiceUri = ServiceEndpointHandler.Primary;
    public static string UnexpectedResponseMessage => CoreText.UnexpectedResponse;

    /// <summary>
    /// Byte cap for display-name response bodies. It is checked against the declared Content-Length
    /// and again while streaming, so 16384 bytes pass and 16385 are rejected.
    /// </summary>
    private const int NameBodyLimit = 16384;

    private readonly HttpClient client;
    /// <summary>
    /// Count of one makes this an async mutex. It is not reentrant, so code already holding it must
    /// not wait on it again.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);

    public Tokens? Session { get; private set; }
    public event Action<Tokens?>? SessionChanged;

    /// <summary>
    /// Without a handler, redirects are disabled and the handler is wrapped in
    /// ServiceEndpointHandler. A supplied handler is used bare unless enableFallbackForTests asks
    /// for the wrapper. The 25-second timeout applies to each request separately, including each
    /// login poll.
    /// </summary>
    public ApiClient(HttpMessageHandler? handler = null, bool enableFallbackForTests = false) {
        var innerHandler = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        var guarded = handler is null || enableFallbackForTests
            ? new ServiceEndpointHandler(innerHandler)
            : innerHandler;
        client = new HttpClient(guarded) {
            BaseAddress = ServiceUri,
            Timeout = TimeSpan.FromSeconds(25)
        };
        // The same version string goes out twice, once inside the User-Agent and once as a bare
        // custom header.
        var launcherVersion = LauncherTrust.CurrentVersion;
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"Norrinix-Launcher/{launcherVersion}");
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Norrinix-Launcher", launcherVersion);
    }

    /// <summary>
    /// Assigns directly, so SessionChanged is not raised and the tokens are not validated.
    /// </summary>
    public void Restore(Tokens tokens) => Session = tokens;

    // The launcher holds the verifier; the service can claim a token only
    // with a matching flow, which prevents fixation of a foreign session.
    public async Task<Tokens> LoginAsync(Action<Uri> openBrowser, CancellationToken ct) {
        // 32 random bytes encode to a 43-character verifier. Its SHA-256 digest, also base64url,
        // is the challenge sent to start; the verifier itself is only sent on complete.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        using var started = await client.PostAsJsonAsync("v1/auth/discord/start", new { codeChallenge = challenge}, ct).ConfigureAwait(false);
        EnsureSuccess(started);
        var flow = await ReadJsonAsync<LoginStart>(started, ct).ConfigureAwait(false);
        // The start call already succeeded, so a missing flow id or poll token is reported against
        // 200.
        if (string.IsNullOrEmpty(flow.FlowId) || string.IsNullOrEmpty(flow.PollToken)) throw Unexpected(HttpStatusCode.OK);
        // The host must equal discord.com exactly over https, so any other host, including a
        // subdomain, is refused before the browser opens.
        if (!Uri.TryCreate(flow.AuthorizationUrl, UriKind.Absolute, out var browserUri) || browserUri.Scheme != Uri.UriSchemeHttps || browserUri.Host != "discord.com") {
            throw new InvalidOperationException(CoreText.DiscordAddressInvalid);
        }
        openBrowser(browserUri);
        // The delay runs before each poll, so with a 2-second interval and a 5-minute deadline
        // there are at most about 150 polls. Cancelling ct ends the wait with a cancellation
        // exception.
        var deadline = DateTimeOffset.UtcNow.AddMinutes(5);
        while (DateTimeOffset.UtcNow < deadline) {
            await Task.Delay(2000, ct).ConfigureAwait(false);
            using var polled = await client.PostAsJsonAsync("v1/auth/discord/complete",
                new { flowId = flow.FlowId, pollToken = flow.PollToken, codeVerifier = verifier}, ct).ConfigureAwait(false);
            // 202 means the user has not finished yet. Any other non-success status ends the login
            // through EnsureSuccess.
            if (polled.StatusCode == HttpStatusCode.Accepted) continue;
            EnsureSuccess(polled);
            var received = ValidTokens(await ReadJsonAsync<Tokens>(polled, ct).ConfigureAwait(false), polled.StatusCode);
            // ObtainedAt is overwritten with the local clock, whatever the service sent.
            SetSession(received with { ObtainedAt = DateTimeOffset.UtcNow });
            return Session;
        }
        throw new TimeoutException(CoreText.LoginTimedOut);
    }
    /// <summary>
    /// path is relative to ServiceUri. When authenticated is set, AccessTokenAsync may refresh the
    /// tokens before the request is sent.
    /// </summary>
    public async Task<T> GetAsync<T>(string path, bool authenticated, CancellationToken ct) {
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (authenticated) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessTokenAsync(ct).ConfigureAwait(false));
        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        EnsureSuccess(response);
        return await ReadJsonAsync<T>(response, ct).ConfigureAwait(false);
    }

    public async Task<GameSession> CreateGameSessionAsync(CancellationToken ct) {
        using var request = new HttpRequestMessage(HttpMethod.Post, "v1/game/session");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccessTokenAsync(ct).ConfigureAwait(false));
        request.Content = JsonContent.Create(new { });
        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        EnsureSuccess(response);
        var session = await ReadJsonAsync<GameSession>(response, ct).ConfigureAwait(false);
        // Both fields are required; an empty one fails the call even though the status was a
        // success.
        if (string.IsNullOrEmpty(session.GatewayToken) || string.IsNullOrEmpty(session.ExchangeCode)) throw Unexpected(response.StatusCode);
        // Follow back-ups only through this request. Falling back to a
        // constant here would pair an updated token with the old endpoint.
        var returnedOrigin = request.RequestUri is { IsAbsoluteUri: true } absolute
            ? new Uri(absolute.GetLeftPart(UriPartial.Authority) + "/")
            : ServiceUri;
        // The derived origin must pass ServiceEndpointHandler's allow check before it is attached
        // to the returned session.
        if (!ServiceEndpointHandler.IsAllowedOrigin(returnedOrigin)) throw Unexpected(response.StatusCode);
        return session with { ServiceOrigin = returnedOrigin };
    }

    public async Task<DisplayNameStatus> GetDisplayNameStatusAsync(CancellationToken ct) {
        using var request = new HttpRequestMessage(HttpMethod.Get, "v1/account/display-name");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
            await AccessTokenAsync(ct).ConfigureAwait(false));
        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read before the status check so failures can carry the service's error code.
        // It is null when the body is not JSON or does not parse.
        using var body = await ReadNameBodyAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw NameFailure(response, body);
        if (body is null) throw Unexpected(response.StatusCode);
        var root = body.RootElement;
        // Requires an object with a non-blank displayName of at most 256 characters and a boolean
        // canChange; anything else is an unexpected response.
        if (root.ValueKind != JsonValueKind.Object ||
            !TryString(root, "displayName", out var displayName) || string.IsNullOrWhiteSpace(displayName) ||
            !root.TryGetProperty("canChange", out var canChange) ||
            (canChange.ValueKind is not JsonValueKind.True and not JsonValueKind.False)) {
            throw Unexpected(response.StatusCode);
        }
        // Only an integer from 1 to 365 is taken. For example 0, 400 or 3.5 all fall back to
        // DisplayNameRules.CooldownDays.
        var days = root.TryGetProperty("cooldownDays", out var value) &&
            value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) &&
            parsed is > 0 and <= 365 ? parsed : DisplayNameRules.CooldownDays;
        // Left null when the field is missing or not a boolean, so callers can tell "unknown" from
        // false.
        bool? changedBefore = root.TryGetProperty("changedBefore", out var flag) &&
            flag.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? flag.ValueKind == JsonValueKind.True
                : null;
        return new DisplayNameStatus(displayName!, canChange.ValueKind == JsonValueKind.True,
            ReadDate(root, "nextChangeAt"), days, changedBefore);
    }

    public async Task<DisplayNameChange> ChangeDisplayNameAsync(string displayName, CancellationToken ct) {
        // Local normalization and validation run before any token refresh or network call. A
        // rejected name throws with no next-change date.
        var normalized = DisplayNameRules.Normalize(displayName);
        var invalid = DisplayNameRules.Validate(normalized);
        if (invalid != DisplayNameError.None) throw new DisplayNameException(invalid, null);
        using var request = new HttpRequestMessage(HttpMethod.Post, "v1/account/display-name");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
            await AccessTokenAsync(ct).ConfigureAwait(false));
        request.Content = JsonContent.Create(new { displayName = normalized });
        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        using var body = await ReadNameBodyAsync(response, ct).ConfigureAwait(false);
        // A non-success response cannot update the session, even when its
        // body contains a plausible-looking user object.
        if (!response.IsSuccessStatusCode) throw NameFailure(response, body);
        // A success status with a non-JSON or unparsable body is still treated as unexpected.
        var root = body?.RootElement ?? throw Unexpected(response.StatusCode);
        UserIdentity? user = null;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("user", out var userElement) &&
            userElement.ValueKind == JsonValueKind.Object) {
            // A user object of the wrong shape becomes null and then fails the identity check
            // below instead of escaping as a JSON error.
            try { user = JsonSerializer.Deserialize<UserIdentity>(userElement, JsonDefaults.Web); }
            catch (Exception error) when (error is JsonException or NotSupportedException) { user = null; }
        }
        if (user is null || string.IsNullOrEmpty(user.Id) || string.IsNullOrWhiteSpace(user.DisplayName)) {
            throw Unexpected(response.StatusCode);
        }
        var result = new DisplayNameChange(user, ReadDate(root, "nextChangeAt"));
        // The wait uses CancellationToken.None so that, once the service has accepted the rename,
        // a cancelled ct cannot skip the local update. Holding the gate keeps a concurrent refresh
        // from overwriting the session in between.
        await refreshGate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try {
            // Updates only when still signed in as the same user id. After logout or an account
            // switch, the result is returned and Session is left alone.
            if (Session is { } current && current.User.Id == user.Id) {
                SetSession(current with { User = user });
            }
        }
        finally { refreshGate.Release(); }
        return result;
    }

    /// <summary>
    /// Returns null for a non-JSON media type or invalid JSON, and throws only when the size cap is
    /// exceeded.
    /// </summary>
    private static async Task<JsonDocument?> ReadNameBodyAsync(HttpResponseMessage response, CancellationToken ct) {
        if (!IsJson(response.Content.Headers.ContentType)) return null;
        if (response.Content.Headers.ContentLength > NameBodyLimit) throw Unexpected(response.StatusCode);
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using var copy = new MemoryStream();
        var buffer = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0) {
            // The running count also covers responses with no or understated Content-Length.
            if (copy.Length + read > NameBodyLimit) throw Unexpected(response.StatusCode);
            copy.Write(buffer, 0, read);
        }
        // Depth is limited to 16 levels; too-deep or malformed input throws JsonException and
        // yields null.
        try { return JsonDocument.Parse(copy.ToArray(), new JsonDocumentOptions { MaxDepth = 16 }); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The error field in the body wins over the status code. For example, 409 with
    /// name_change_cooldown maps to Cooldown, while 409 with an unknown error maps to Taken. The
    /// next-change date is kept only for Cooldown.
    /// </summary>
    private static Exception NameFailure(HttpResponseMessage response, JsonDocument? body) {
        string? error = null, reason = null; DateTimeOffset? next = null;
        if (body?.RootElement is { ValueKind: JsonValueKind.Object } root) {
            TryString(root, "error", out error); TryString(root, "reason", out reason);
            next = ReadDate(root, "nextChangeAt");
        }
        DisplayNameError? mapped = error switch {
            "invalid_name" => DisplayNameRules.FromReason(reason),
            "same_name" => DisplayNameError.Same,
            "name_taken" => DisplayNameError.Taken,
            "name_change_cooldown" => DisplayNameError.Cooldown,
            "rate_limited" => DisplayNameError.RateLimited,
            "unauthorized" => DisplayNameError.Unauthorized,
            "invalid_request" => DisplayNameError.InvalidRequest,
            _ => response.StatusCode switch {
                HttpStatusCode.Unauthorized => DisplayNameError.Unauthorized,
                HttpStatusCode.TooManyRequests => DisplayNameError.RateLimited,
                HttpStatusCode.UnprocessableEntity => DisplayNameError.Invalid,
                HttpStatusCode.Conflict => DisplayNameError.Taken,
                HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge => DisplayNameError.InvalidRequest,
                _ => (DisplayNameError?)null
            }
        };
        if (mapped is not null) return new DisplayNameException(mapped.Value,
            mapped == DisplayNameError.Cooldown ? next : null);
        // For statuses with no mapping, the HttpRequestException built by EnsureSuccess is caught
        // and returned, so the caller throws it with its status-specific message.
        try { EnsureSuccess(response); } catch (HttpRequestException ordinary) { return ordinary; }
        return Unexpected(response.StatusCode);
    }

    /// <summary>
    /// Strings longer than 256 characters count as absent, the same as a missing or non-string
    /// property.
    /// </summary>
    private static bool TryString(JsonElement root, string name, out string? value) {
        value = root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString() : null;
        if (value is not null && value.Length > 256) value = null;
        return value is not null;
    }

    /// <summary>
    /// A timestamp without an offset is taken as UTC, and any offset is converted to UTC.
    /// Unparsable text yields null.
    /// </summary>
    private static DateTimeOffset? ReadDate(JsonElement root, string name) =>
        TryString(root, name, out var raw) && DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed : null;

    /// <summary>
    /// The whole check-and-refresh runs inside the gate, so concurrent callers refresh once. A
    /// waiter re-reads the session that the previous holder left.
    /// </summary>
    public async Task<string> AccessTokenAsync(CancellationToken ct) {
        await refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try {
            if (Session is null) throw new InvalidOperationException(CoreText.SignInFirst);
            if (!Session.NeedsRefresh) return Session.AccessToken;
            using var response = await client.PostAsJsonAsync("v1/auth/refresh", new { refreshToken = Session.RefreshToken}, ct).ConfigureAwait(false);
            // Only 401 and 403 clear the session. Other failures throw but keep the tokens, so a
            // later call can retry the refresh.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) {
                SetSession(null);
                throw new InvalidOperationException(CoreText.SessionExpired);
            }
            EnsureSuccess(response);
            var tokens = ValidTokens(await ReadJsonAsync<Tokens>(response, ct).ConfigureAwait(false), response.StatusCode);
            SetSession(tokens with { ObtainedAt = DateTimeOffset.UtcNow });
            return Session!.AccessToken;
        }
        finally { refreshGate.Release(); }
    }

    /// <summary>
    /// The session is cleared locally before the network call, so the client is signed out even if
    /// revocation fails. Cancelling ct before the gate is acquired throws and leaves the session in
    /// place.
    /// </summary>
    public async Task LogoutAsync(CancellationToken ct) {
        // Read the exact refresh token inside the same gate that refreshes it.
        // An older caller can no longer send a rotated token that has been
        // marked used, which otherwise retires the whole token family.
        await refreshGate.WaitAsync(ct).ConfigureAwait(false);
        Tokens? tokens;
        try {
            tokens = Session;
            SetSession(null);
        }
        finally { refreshGate.Release(); }
        // Revocation is best-effort: the response status is ignored, and transport errors and
        // timeouts are swallowed.
        if (tokens is null) return;
        try {
            using var response = await client.PostAsJsonAsync("v1/auth/logout", new { refreshToken = tokens.RefreshToken}, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) { }
    }
    /// <summary>
    /// Handlers run synchronously on the calling thread, and from refresh, logout and rename this
    /// happens while refreshGate is held.
    /// </summary>
    private void SetSession(Tokens? value) { Session = value; SessionChanged?.Invoke(value); }
    /// <summary>
    /// Converts standard base64 to the URL-safe alphabet without padding, as required for the PKCE
    /// verifier and challenge.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Maps a failure status to a user-facing message and keeps the status code on the thrown
    /// exception for callers to inspect.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response) {
        if (response.IsSuccessStatusCode) return;
        var message = response.StatusCode switch {
            HttpStatusCode.Unauthorized => CoreText.SignInAgain,
            HttpStatusCode.ServiceUnavailable => CoreText.ServiceStarting,
            HttpStatusCode.TooManyRequests => CoreText.TooManyRequests,
            _ => CoreText.ServiceUnavailable((int)response.StatusCode)
        };
        throw new HttpRequestException(message, null, response.StatusCode);
    }

    // A non-JSON accepted response is not a confirmation. It can contain a
    // convincing class/type string and short-circuit the weaker field checks.
    private static async Task<T> ReadJsonAsync<T>(HttpResponseMessage response, CancellationToken ct) {
        if (!IsJson(response.Content.Headers.ContentType)) throw Unexpected(response.StatusCode);
        try { return await response.Content.ReadFromJsonAsync<T>(JsonDefaults.Web, ct).ConfigureAwait(false) ?? throw Unexpected(response.StatusCode); }
        catch (Exception error) when (error is JsonException or NotSupportedException or InvalidOperationException or DecoderFallbackException)
        { throw Unexpected(response.StatusCode); }
    }

    // Parameters and vendor subtypes such as "application/json; charset=utf-8"
    // and "application/problem+json" are equivalent for this wire contract.
    internal static bool IsJson(MediaTypeHeaderValue? contentType) {
        var media = contentType?.MediaType;
        return media is not null && (media.Equals("application/json", StringComparison.OrdinalIgnoreCase) ||
            media.StartsWith("application/", StringComparison.OrdinalIgnoreCase) &&
            media.EndsWith("+json", StringComparison.OrdinalIgnoreCase));
    }

    private static HttpRequestException Unexpected(HttpStatusCode status) =>
        new(UnexpectedResponseMessage, null, status);

    /// <summary>
    /// Both tokens must be non-empty and the user must be present; otherwise the response is
    /// rejected with its status.
    /// </summary>
    private static Tokens ValidTokens(Tokens tokens, HttpStatusCode status) {
        if (!string.IsNullOrEmpty(tokens.AccessToken) && !string.IsNullOrEmpty(tokens.RefreshToken) && tokens.User is not null)
            return tokens;
        throw Unexpected(status);
    }
    /// <summary>
    /// Disposes the HttpClient, which was built to dispose its handler chain as well.
    /// </summary>
    public void Dispose() => client.Dispose();
}
