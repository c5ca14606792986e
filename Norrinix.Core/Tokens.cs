namespace Norrinix.Core;

/// <summary>Session established through the browser callback flow.</summary>
public sealed record Tokens(
    string AccessToken,
    string RefreshToken,
    int ExpiresIn,
    UserIdentity User)
{
    /// <summary>
    /// Set when the record is created, so a record built from a stored copy counts its lifetime
    /// from that moment unless this is supplied.
    /// </summary>
    public DateTimeOffset ObtainedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Refresh 60 seconds before expiry, but never sooner than 30 seconds after sign-in. With
    /// ExpiresIn 3600 the refresh is due at 3540 seconds; with 60 or less it is due at 30.
    /// </summary>
    public bool NeedsRefresh => DateTimeOffset.UtcNow >= ObtainedAt.AddSeconds(Math.Max(30, ExpiresIn - 60));
}

/// <summary>Browser login flow for a launcher that must not receive the account password.</summary>
public sealed record LoginStart(string FlowId, string PollToken, string AuthorizationUrl);

/// <summary>
/// Every field defaults, so a missing or empty status reads as offline.
/// </summary>
public sealed record ServerStatus(bool Online = false, string? Message = null, int? Players = null);

/// <summary>Short-lived game exchange issued after sign-in. It never contains the account password.</summary>
public sealed record GameSession(
    string GatewayToken,
    string ExchangeCode,
    int ExpiresIn,
    string AccountId,
    string? DisplayName)
{
    /// <summary>
    /// Not serialized, so a deserialized session always takes ApiClient.ServiceUri.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Uri ServiceOrigin { get; init; } = ApiClient.ServiceUri;
}

/// <summary>
/// A whole-client repair artifact, accepted only for a source file with the given hash and size.
/// </summary>
public sealed record BaseGameRepair(
    string AcceptedSourceSha256,
    long SourceSize,
    string Url,
    long Size);

/// <summary>Base client identity and the only patchable executable accepted by the game launcher.</summary>
public sealed record BaseGame(string Exe, string Sha256, BaseGameRepair? Repair = null);

public sealed record ManifestFile(string Path, string Url, string Sha256, long Size);
