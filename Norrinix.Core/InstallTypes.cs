using System;
using System.Collections.Generic;
using Norrinix.Core.Resolution;

namespace Norrinix.Core;

/// <summary>
/// What one install wants done. Snapshot-shaped on purpose: target release,
/// game root, and whether the shared store satisfies matches — all decided
/// before the call, never from live singletons mid-flight.
/// </summary>
/// <param name="SharedCacheRoot">
/// The user's chosen cache root (null = auto).
/// </param>
public sealed record InstallRequest(
    string GameRoot,
    GameManifest Manifest,
    LauncherManifest Release,
    bool SkipShared,
    bool Deep,
    string? SharedCacheRoot = null);

/// <summary>
/// One reducer step of an install's progress.
/// </summary>
public sealed record InstallProgress(
    InstallPhase Phase,
    long BytesDone,
    long BytesTotal,
    int FilesDone,
    int FilesTotal,
    double BytesPerSecond,
    TimeSpan? Remaining,
    LaneProgress Bulk,
    LaneProgress Small,
    int FailedFiles);

/// <summary>
/// Outcome of one install. Failed is a separate count from FailedSample, so read totals from Failed
/// rather than from the list's length.
/// </summary>
public sealed record InstallResult(
    bool Complete,
    int Downloaded,
    long DownloadedBytes,
    int Failed,
    IReadOnlyList<string> FailedSample);

/// <summary>
/// Verify's missing-file scan: what the game folder needs and does not have.
/// Asked BEFORE confirming a repair so the prompt can say how much it downloads.
/// </summary>
public sealed record InstallPlan(
    int MissingFiles,
    long MissingBytes,
    int PresentFiles,
    long PresentBytes,
    bool ExeNeedsRepair,
    IReadOnlyList<string> SampleMissing)
{
    /// <summary>
    /// Declared outside the positional parameters, so the constructor and Deconstruct leave it out;
    /// it stays 0 unless set with an object initializer or a with-expression.
    /// </summary>
    public int VerifiedFiles { get; init; }
}
