/*
 * Finds the folder that holds the supported game executable, starting from a folder the user
 * picked. Locate first inspects the selection itself, then walks up a bounded number of parents,
 * then runs a time- and count-limited breadth-first search downward, and finally lists the
 * selection's siblings once. Every folder is judged by Inspect, which classifies it by build
 * version and executable size. Decide ranks the candidates and builds the message. Candidate
 * depths are 0 for the selection, negative for ancestors, positive for descendants and 1 for
 * siblings.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Norrinix.Core;

/// <summary>
/// Fortnite game-folder detection. Given a folder the user points at, finds the folder that
/// really holds the supported game: a bounded walk upward (the first folder up that holds the
/// game), a bounded breadth-first search down, and finally the folders beside the selection.
/// Pure logic and filesystem reads only: no process calls, no network.
/// </summary>
public static partial class GameFolderLocator
{
    public const string ExecutableRelativePath = @"FortniteGame\Binaries\Win64\FortniteClient-Win64-Shipping.exe";
    public const string BuildVersionRelativePath = @"Engine\Build\Build.version";

    /// <summary>
    /// Inspect compares the changelist read from the build version against this value; any other
    /// changelist makes a WrongVersion candidate.
    /// </summary>
    public const long SupportedChangelist = 38_202_817;
    public const string SupportedBranch = "++Fortnite+Release-32.11";
    /// <summary>
    /// Composes the branch and changelist, giving "++Fortnite+Release-32.11-CL-38202817".
    /// </summary>
    public static string SupportedBuild => $"{SupportedBranch}-CL-{SupportedChangelist}";

    /// <summary>A Win64 executable size known to be canonical. Legacy transition fact, not proof.</summary>
    public const long PreparedExecutableSize = 345_440_256;
    public const long OriginalExecutableSize = 345_607_536;

    /// <summary>
    /// Inspect uses this set when the caller passes no sizes; a size in it makes a candidate
    /// SupportedCanonical, any other size makes it SupportedUnknownExecutable.
    /// </summary>
    public static readonly IReadOnlyCollection<long> KnownExecutableSizes =
        [PreparedExecutableSize, OriginalExecutableSize];

    /// <summary>The folder added by <c>norrinix-setup</c>. A clue for finding folders, never a place to derive a path from.</summary>
    public const string SharedFolderName = "asset-cache-32.11";

    /// <summary>
    /// Children matches these case-insensitively against child folder names and drops them without
    /// counting them against the directory budget, so the descent never enters system folders,
    /// package trees or the shared cache folder itself.
    /// </summary>
    private static readonly HashSet<string> SkippedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "$Recycle.Bin", "System Volume Information", "$WinREAgent", "$SysReset",
        "$Windows.~BT", "$Windows.~WS", "Recovery", "PerfLogs", "ProgramData", "Config.Msi",
        "WindowsApps", "AppData", "node_modules", ".git", SharedFolderName, ".norrinix", "ias",
    };

    /// <summary>
    /// Lists one level at a time and skips unreadable entries instead of throwing; links and system
    /// folders are excluded so the search cannot loop through junctions.
    /// </summary>
    private static readonly EnumerationOptions ChildEnumeration = new()
    {
        IgnoreInaccessible = true, RecurseSubdirectories = false,
        ReturnSpecialDirectories = false, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
    };

    /// <summary>Background-thread entry: the whole scan runs off any UI thread.</summary>
    public static Task<GameLocateResult> LocateAsync(
        string selected, GameLocatorOptions? options = null, CancellationToken ct = default)
        => Task.Run(() => Locate(selected, options ?? new GameLocatorOptions(), ct), ct);

    /// <summary>
    /// Self-healing for a saved game folder that moved: re-read folders around where it used
    /// to be. Never touches the old folder, never asks for elevation, null when it cannot help.
    /// </summary>
    public static async Task<GameLocateResult?> RelocateSavedAsync(
        string saved, GameLocatorOptions? options = null, CancellationToken ct = default)
    {
        // A saved folder that still holds the executable has not moved, so there is nothing to
        // relocate.
        if (string.IsNullOrWhiteSpace(saved) || ContainsExecutable(saved))
            return null;
        // Climbs at most two levels from the old path to the first folder that still exists.
        var nearest = NearestExistingDirectory(saved, 2);
        // Siblings are turned off here, so the search only covers the old area's ancestors and
        // descendants.
        return nearest is null
            ? null
            : await LocateAsync(nearest,
                (options ?? new GameLocatorOptions()) with { SearchSiblings = false }, ct).ConfigureAwait(false);
    }

    public static bool ContainsExecutable(string directory)
    {
        // Any path error counts as "no executable" rather than propagating.
        try { return !string.IsNullOrWhiteSpace(directory) && File.Exists(ExecutablePath(directory)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException) { return false; }
    }

    /// <summary>The nearest existing folder at or above <paramref name="path"/>, at most <paramref name="maxLevels"/> above it.</summary>
    public static string? NearestExistingDirectory(string path, int maxLevels)
    {
        try
        {
            // Relative paths and UNC-style paths starting with two slashes are refused outright.
            if (!Path.IsPathFullyQualified(path) || IsNetworkPath(path)) return null;
            var current = new DirectoryInfo(Normalize(path));
            // Checks the path itself plus up to maxLevels ancestors. With maxLevels 2 and C:\A\B\C
            // missing, it tries C, then B, then A. The first one that exists ends the walk, and a
            // drive root is answered with null, not returned.
            for (int level = 0; current is not null && level <= maxLevels; level++, current = current.Parent)
                if (current.Exists) return current.Parent is null ? null : current.FullName;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException
            or IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // Reached when nothing within the limit exists or the path could not be parsed.
        return null;
    }

    /// <summary>
    /// Paths are compared after full-path resolution and trailing-separator trimming, ignoring
    /// case, so "C:\Games\" equals "c:\games".
    /// </summary>
    public static bool SamePath(string a, string b)
        => string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));

    private static bool IsNetworkPath(string path) => path.StartsWith(@"\\", StringComparison.Ordinal)
                                                    || path.StartsWith("//", StringComparison.Ordinal);

    /// <summary>First look at exactly this folder, no walk.</summary>
    public static GameCandidate? Inspect(string directory, int depth = 0,
        IReadOnlyCollection<long>? knownSizes = null)
    {
        // Normalizing first makes Root comparable with SamePath and keeps ranking by root name
        // consistent.
        var root = Normalize(directory);
        long size;
        try
        {
            var executable = new FileInfo(ExecutablePath(root));
            // Without the executable the folder is not a candidate at all; every other outcome
            // below yields a candidate.
            if (!executable.Exists) return null;
            size = executable.Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        { return null; }

        // Computed before classification so every candidate kind carries it; Decide prefers
        // supported copies that have it.
        bool shared = SharedNextTo(root);
        var (changelist, branch, malformed) = ReadBuildVersion(root);

        if (changelist is long cl)
        {
            // A known changelist that differs, or a branch that is present and differs, marks the
            // copy as the wrong version. A missing branch alone does not.
            if (cl != SupportedChangelist || (branch is not null && !branch.Equals(SupportedBranch, StringComparison.OrdinalIgnoreCase)))
                return new GameCandidate(root, GameCandidateKind.WrongVersion, depth, branch, cl, size, shared);
        }

        // Only reached when the version matched or no changelist was read; malformed version data
        // then outranks any size check.
        if (malformed is not null)
            return new GameCandidate(root, GameCandidateKind.Incomplete, depth, branch, changelist, size, shared, malformed);

        var sizes = knownSizes ?? KnownExecutableSizes;
        // Size decides only between the two supported kinds; an unknown size is still accepted as
        // supported.
        var kind = sizes.Contains(size) ? GameCandidateKind.SupportedCanonical
                                        : GameCandidateKind.SupportedUnknownExecutable;
        return new GameCandidate(root, kind, depth, branch, changelist, size, shared);
    }

    private static bool SharedNextTo(string root)
    {
        try
        {
            // Either the in-game layout or the legacy layout counts; any path error reads as
            // absent.
            return Directory.Exists(SharedLocator.InGame(root).IasRoot)
                || Directory.Exists(SharedLocator.Legacy(root).CacheRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }

    private static GameLocateResult Locate(string selected, GameLocatorOptions options, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        string start;
        try
        {
            // Each early exit returns an empty result with a status and message instead of
            // throwing, except cancellation.
            if (string.IsNullOrWhiteSpace(selected) || !Path.IsPathFullyQualified(selected))
                return Empty(GameLocateStatus.Unsupported, selected ?? "", CoreText.LocateNeedFullPath);
            if (IsNetworkPath(selected))
                return Empty(GameLocateStatus.Unsupported, selected, CoreText.LocateNetworkPath);
            start = Normalize(selected);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return Empty(GameLocateStatus.Unsupported, selected, CoreText.LocateInvalidPath); }

        // From here on start is a normalized, existing, local, fully qualified folder.
        if (!Directory.Exists(start))
            return Empty(GameLocateStatus.SelectionMissing, start, CoreText.LocateSelectionMissing);

        var sizes = options.EffectiveSizes;
        var found = new List<GameCandidate>();

        // A hit on the selection itself returns at once, whatever its kind.
        var exact = Inspect(start, 0, sizes);
        if (exact is not null)
            return Decide(start, [exact], 0, limitReached: false);

        var current = SafeParent(start);
        // The upward walk stops at the first ancestor with the executable, even a wrong or
        // incomplete one; its depth is recorded as -step.
        for (int step = 1; current is not null && step <= options.MaxAscend; step++, current = SafeParent(current))
        {
            ct.ThrowIfCancellationRequested();
            var candidate = Inspect(current, -step, sizes);
            if (candidate is not null) return Decide(start, [candidate], 0, limitReached: false);
        }

        // One clock for the downward search and the sibling pass: the sibling pass never
        // starts with a reset clock.
        var clock = Stopwatch.StartNew();
        // TimedOut is shared with Children so a listing stops mid-folder when time runs out.
        bool TimedOut() => clock.Elapsed >= options.EffectiveTimeout;

        // Bounded BFS below the selection. The first supported copy ends the descent; copies
        // at the same depth are still reported and the best one wins.
        var queue = new Queue<(string Directory, int Depth)>();
        // The selection enters the queue at depth 0; it was already inspected above, so it is only
        // expanded.
        queue.Enqueue((start, 0));
        int scanned = 0;
        bool limitReached = false;
        int? supportedAt = null;

        while (queue.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            // A timeout keeps what was found so far and marks the result as limited.
            if (TimedOut()) { limitReached = true; break; }
            var (directory, depth) = queue.Dequeue();
            // Queue order is by depth, so once a supported copy exists, the first deeper entry
            // means every copy at that depth has been seen.
            if (supportedAt is not null && depth > supportedAt.Value) break;

            if (depth > 0)
            {
                // A folder that holds the executable is recorded and never expanded, so copies
                // nested inside a game folder are not searched.
                var candidate = Inspect(directory, depth, sizes);
                if (candidate is not null)
                {
                    found.Add(candidate);
                    if (candidate.IsSupported && supportedAt is null) supportedAt = depth;
                    continue;
                }
            }

            // After the budget is hit or a supported copy is found, remaining queued folders are
            // still inspected but no new ones are added.
            if (depth >= options.MaxDepth || supportedAt is not null || limitReached) continue;

            // The remaining budget is MaxDirectories minus what was already listed; with 500
            // allowed and 480 listed, this folder may add at most 20 children.
            var children = Children(directory, options.MaxDirectories - scanned, TimedOut, ct, out var truncated);
            if (truncated) limitReached = true;
            scanned += children.Count;
            foreach (var child in children) queue.Enqueue((child, depth + 1));
        }

        var result = Decide(start, found, scanned, limitReached);
        // The sibling pass runs only when the descent found nothing at all, hit no limit and
        // siblings are allowed.
        bool resolved = result.Status != GameLocateStatus.NotFound || found.Count > 0;
        if (resolved || limitReached || !options.SearchSiblings) return result;
        var parent = SafeParent(start);
        if (parent is null) return result;

        // Folders beside the selection: one extra listing, never recursive.
        var siblings = Children(parent, 256, TimedOut, ct, out _)
            .Where(path => !SamePath(path, start)).ToList();
        var beside = new List<GameCandidate>();
        foreach (var sibling in siblings)
        {
            ct.ThrowIfCancellationRequested();
            var candidate = Inspect(sibling, 1, sizes);
            // Only supported siblings count; a wrong-version sibling does not replace the NotFound
            // result.
            if (candidate is not null && candidate.IsSupported) beside.Add(candidate);
        }
        // Scanned then includes the sibling count, and limitReached is reported as false.
        if (beside.Count > 0)
            return Decide(start, beside, scanned + siblings.Count, limitReached: false, besideSelection: true);
        return result;
    }

    /// <summary>
    /// Subdirectories, stopping at a count or once the time has run out; the time is checked
    /// between entries.
    /// </summary>
    private static List<string> Children(string directory, int maxCount, Func<bool> expired,
        CancellationToken ct, out bool truncated)
    {
        // Anything read before an error is kept, so a folder that fails partway still yields a
        // partial list.
        truncated = false;
        var found = new List<string>();
        try
        {
            foreach (var child in new DirectoryInfo(directory).EnumerateDirectories("*", ChildEnumeration))
            {
                ct.ThrowIfCancellationRequested();
                if (expired()) { truncated = true; break; }
                // Each entry is also rechecked for system and link attributes after enumeration.
                if ((child.Attributes & (FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                if (SkippedNames.Contains(child.Name)) continue;
                // The count limit is checked after the skips, so skipped names never use the
                // budget.
                if (found.Count >= maxCount) { truncated = true; break; }
                found.Add(child.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { }
        // Sorting makes the queue order, and therefore tie-breaking, independent of the
        // filesystem's listing order.
        found.Sort(StringComparer.OrdinalIgnoreCase);
        return found;
    }

    /// <summary>Parent folder, or null when there is none or the path cannot be read.</summary>
    private static string? SafeParent(string path)
    {
        try { return Directory.GetParent(path)?.FullName; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    private static GameLocateResult Empty(GameLocateStatus status, string selected, string message)
        => new(status, selected, null, Array.Empty<GameCandidate>(), 0, false, message);

    private static GameLocateResult Decide(string selected, List<GameCandidate> candidates, int scanned,
        bool limitReached, bool besideSelection = false)
    {
        // Supported copies are ranked by: canonical size first, then shared cache present, then
        // the prepared size, then nearest by absolute depth, then root name. An ancestor at -1 and
        // a child at 1 tie on depth.
        var supported = candidates.Where(c => c.IsSupported)
            .OrderBy(c => c.Kind == GameCandidateKind.SupportedCanonical ? 0 : 1)
            .ThenBy(c => c.SharedNextToGame ? 0 : 1)
            .ThenBy(c => c.ExecutableSize == PreparedExecutableSize ? 0 : 1)
            .ThenBy(c => Math.Abs(c.Depth))
            .ThenBy(c => c.Root, StringComparer.OrdinalIgnoreCase).ToList();

        if (supported.Count > 0)
        {
            var best = supported[0];
            // Message order: the selection itself, then a sibling, then an ancestor, then a copy
            // found below.
            string message = SamePath(best.Root, selected)
                    ? CoreText.LocateRecognised(best.Root, SupportedChangelist)
                    : besideSelection ? CoreText.LocateBeside(best.Root)
                    : best.Depth < 0 ? CoreText.LocateFromSubfolder(best.Root)
                    : CoreText.LocateFound(best.Root);
            // The count of extra copies is appended to whichever message was chosen.
            if (supported.Count > 1) message += CoreText.LocateCopies(supported.Count);
            if (best.Kind == GameCandidateKind.SupportedUnknownExecutable)
                message += CoreText.LocateUnknownExecutable;
            return new GameLocateResult(GameLocateStatus.Found, selected, best, candidates, scanned, limitReached, message);
        }

        // With no supported copy, the nearest wrong-version copy is reported ahead of any
        // incomplete one.
        var wrong = candidates.Where(c => c.Kind == GameCandidateKind.WrongVersion)
            .OrderBy(c => Math.Abs(c.Depth)).FirstOrDefault();
        var incomplete = candidates.Where(c => c.Kind == GameCandidateKind.Incomplete)
            .OrderBy(c => Math.Abs(c.Depth)).FirstOrDefault();
        if (wrong is not null)
        {
            // With branch "X" and changelist 5 this reads "X CL 5"; without a branch, "CL 5".
            var build = wrong.Branch is null ? $"CL {wrong.Changelist}" : $"{wrong.Branch} CL {wrong.Changelist}";
            return new GameLocateResult(GameLocateStatus.WrongVersion, selected, null, candidates, scanned, limitReached,
                CoreText.LocateWrongVersion(SupportedChangelist, wrong.Root, build));
        }
        if (incomplete is not null)
            return new GameLocateResult(GameLocateStatus.Incomplete, selected, null, candidates, scanned, limitReached,
                CoreText.LocateIncomplete(incomplete.Root, incomplete.Detail ?? ""));
        // The message tells a search that hit its limit apart from one that simply found nothing.
        return new GameLocateResult(GameLocateStatus.NotFound, selected, null, candidates, scanned, limitReached,
            limitReached ? CoreText.LocateScanLimit(scanned) : CoreText.LocateNotFound);
    }

    /// <summary>A real folder (not a link) that holds <c>ias\fortnite</c>, as a shared cache does.</summary>
    private static bool LooksLikeSharedCache(string path)
    {
        // Requires an existing real folder, not a link, that contains ias\fortnite.
        var directory = new DirectoryInfo(path);
        return directory.Exists
            && (directory.Attributes & FileAttributes.ReparsePoint) == 0
            && Directory.Exists(Path.Combine(path, "ias", "fortnite"));
    }

    public static string MisplacedSharedMessage(string gameRoot, string misplaced)
    {
        var root = Normalize(gameRoot);
        var expected = SharedInstallVerifier.CachePathForGame(root);
        // Falls back to the expected path itself when it has no parent, as for a drive root.
        var parent = Path.GetDirectoryName(expected) ?? expected;
        return CoreText.MisplacedShared(misplaced, Path.Combine(SharedLocator.InGame(root).CacheRoot, "ias"),
            SharedFolderName, parent, expected, Directory.Exists(expected));
    }
}
