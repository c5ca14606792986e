/*
 * Declares the exception types used for download failures, the fixed constants for one game build
 * and its manifest, and the records a game folder search uses for its candidates, results and
 * options. GameDistribution.IsConfigured checks a URL and hash pair before use.
 * GameLocatorOptions.WithManifest adds a manifest's repair sizes to the set of executable sizes a
 * search recognises.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Quic;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norrinix.Core;

sealed class NetworkTransferException(string message, Exception? inner = null) : IOException(message, inner);

/// <summary>
/// Message and inner exception both come from final, so callers keep the original error while Kind
/// labels the failure; a null RetryAfter means no wait time was supplied.
/// </summary>
public sealed class TransientDownloadException(string kind, Exception final, TimeSpan? retryAfter = null)
    : IOException(final.Message, final)
{
    public string Kind { get; } = kind;
    public Exception Final { get; } = final;
    public TimeSpan? RetryAfter { get; } = retryAfter;
}

/// <summary>
/// Reason holds the same text as the message, exposed as its own property.
/// </summary>
sealed class RangeUnsupportedException(string reason) : Exception(reason)
{
    public string Reason { get; } = reason;
}

public static class GameDistribution
{
    public const string FolderName = "32.11-CL-38202817";
    public const string BuildVersion = "++Fortnite+Release-32.11-CL-38202817";
    public const string CdnBaseUrl = "https://download.launcher-cdn.example/Norrinix/32.11-CL-38202817/";
    public const string BackupCdnBaseUrl = "https://download.launcher-mirror.example/Norrinix/32.11-CL-38202817/";
    public const string ManifestUrl = "https://launcher-cdn.example/downloads/game/32.11-CL-38202817/manifest-63f7120c3b69427b.json.gz";
    public const string BackupManifestUrl = "https://launcher-mirror.example/downloads/game/32.11-CL-38202817/manifest-63f7120c3b69427b.json.gz";
    public const string ManifestSha256 = "63f7120c3b69427bb843d145d4efba5540cd5ed5892f2e78957c8ccdc36ea92a";
    public const long ManifestBytes = 7_924_599;
    /// <summary>
    /// True only if the hash passes UpdateEngine.IsHash and the URL is absolute https with no user
    /// info, query or fragment; for example a URL ending in "?x=1" or using http returns false.
    /// </summary>
    public static bool IsConfigured(string url, string sha256)
        => UpdateEngine.IsHash(sha256) && Uri.TryCreate(url, UriKind.Absolute, out var u)
           && u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0 && u.Query.Length == 0 && u.Fragment.Length == 0;
}

public sealed record GameCandidate(
    string Root, GameCandidateKind Kind, int Depth, string? Branch,
    long? Changelist, long ExecutableSize, bool SharedNextToGame, string? Detail = null)
{
    /// <summary>
    /// Only supported copies, canonical or with an unknown executable, can be launched; other kinds are reported but not used.
    /// </summary>
    public bool IsSupported => Kind is GameCandidateKind.SupportedCanonical or GameCandidateKind.SupportedUnknownExecutable;
}

public sealed record GameLocateResult(
    GameLocateStatus Status, string? Selected, GameCandidate? Game,
    IReadOnlyList<GameCandidate> Candidates, int ScannedDirectories, bool LimitReached,
    string? Message)
{
    /// <summary>
    /// Needs both a Found status and a non-null Game, so GameRoot and Corrected can use Game! only
    /// after this check passes.
    /// </summary>
    public bool IsFound => Status == GameLocateStatus.Found && Game is not null;
    public string? GameRoot => IsFound ? Game!.Root : null;
    /// <summary>
    /// Reports whether the found root differs from the path the user selected, as judged by
    /// GameFolderLocator.SamePath.
    /// </summary>
    public bool Corrected => IsFound && !GameFolderLocator.SamePath(Game!.Root, Selected);
}

public sealed record GameLocatorOptions(
    int MaxAscend = 4, int MaxDepth = 3, int MaxDirectories = 2000,
    TimeSpan? Timeout = null, IReadOnlyCollection<long>? KnownExecutableSizes = null,
    bool SearchSiblings = true)
{
    /// <summary>
    /// A null Timeout means fifteen seconds.
    /// </summary>
    public TimeSpan EffectiveTimeout => Timeout ?? TimeSpan.FromSeconds(15);
    public IReadOnlyCollection<long> EffectiveSizes => KnownExecutableSizes ?? GameFolderLocator.KnownExecutableSizes;
    /// <summary>
    /// Returns this when the manifest, BaseGame or Repair is null. Otherwise the sizes are copied
    /// into a set, and Size and SourceSize are added only when positive, so zero sizes are skipped
    /// and a size already known adds nothing. The with copy keeps every other option.
    /// </summary>
    public GameLocatorOptions WithManifest(LauncherManifest? manifest)
    {
        var repair = manifest?.BaseGame?.Repair;
        if (repair is null) return this;
        var sizes = new HashSet<long>(EffectiveSizes);
        if (repair.Size > 0) sizes.Add(repair.Size);
        if (repair.SourceSize > 0) sizes.Add(repair.SourceSize);
        return this with { KnownExecutableSizes = sizes };
    }
}
