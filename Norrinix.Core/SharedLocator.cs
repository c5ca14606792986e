namespace Norrinix.Core;

/// <summary>
/// The in-game layout keeps state in a separate subfolder; the legacy layout uses the cache root
/// for both.
/// </summary>
public sealed record SharedLocation(SharedLayout Layout, string CacheRoot, string StateDirectory)
{
    /// <summary>Location of the IAS folder.</summary>
    public string IasRoot => Path.Combine(CacheRoot, "ias", "fortnite");
    /// <summary>Location of the chunk store.</summary>
    public string ChunksRoot => Path.Combine(IasRoot, "chunks");
}

public static class SharedLocator
{
    public const string LegacyFolderName = "asset-cache-32.11";

    public static SharedLocation InGame(string gameRoot)
    {
        var root = Normalize(gameRoot);
        return new(SharedLayout.InGame, root, Path.Combine(root, ".norrinix", "shared"));
    }

    public static SharedLocation Legacy(string gameRoot)
    {
        var root = Normalize(gameRoot);
        // A root with no parent, such as a drive root, puts the legacy folder inside the root
        // itself.
        var parent = Directory.GetParent(root)?.FullName ?? root;
        var cache = Path.Combine(parent, LegacyFolderName);
        // The legacy layout keeps private state inside the shared cache.
        return new(SharedLayout.Legacy, cache, cache);
    }

    /// <summary>Candidates in priority order for reuse. New downloads are written to candidate[0].</summary>
    public static IReadOnlyList<SharedLocation> Candidates(string gameRoot) =>
        [InGame(gameRoot), Legacy(gameRoot)];

    public static SharedLocation PreferredForNewDownload(string gameRoot) => InGame(gameRoot);

    /// <summary>
    /// Returns false instead of throwing when the path cannot be checked.
    /// </summary>
    public static bool HasIasFolder(SharedLocation location)
    {
        try { return Directory.Exists(location.IasRoot); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // A bad candidate can be skipped without claiming the whole tree is unusable.
            return false;
        }
    }

    /// <summary>
    /// Trimming the trailing separator makes "C:\Game\" and "C:\Game" produce the same parent and
    /// paths.
    /// </summary>
    private static string Normalize(string path) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
