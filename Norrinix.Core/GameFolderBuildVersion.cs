using System.Text.Json;

namespace Norrinix.Core;

public static partial class GameFolderLocator
{
    /// <summary>The relative paths above are written with Windows separators; the file system gets this platform's.</summary>
    private static string OnDisk(string relative) => relative.Replace('\\', Path.DirectorySeparatorChar);

    /// <summary>Where the game's executable lies in this game folder.</summary>
    public static string ExecutablePath(string root) => Path.Combine(root, OnDisk(ExecutableRelativePath));

    /// <summary>
    /// The build's changelist and branch from Build.version, or the reason the file cannot tell them (a missing,
    /// unreadable or versionless file).
    /// </summary>
    private static (long? Changelist, string? Branch, string? Malformed) ReadBuildVersion(string root)
    {
        JsonElement build;
        try
        {
            var file = new FileInfo(Path.Combine(root, OnDisk(BuildVersionRelativePath)));
            if (!file.Exists) return (null, null, CoreText.BuildVersionMissing);
            if (file.Length > 64 * 1024) return (null, null, CoreText.BuildVersionUnreadable);
            using var document = JsonDocument.Parse(File.ReadAllBytes(file.FullName));
            build = document.RootElement.Clone();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return (null, null, CoreText.BuildVersionUnreadable);
        }
        if (build.ValueKind != JsonValueKind.Object) return (null, null, CoreText.BuildVersionUnreadable);
        var branch = build.TryGetProperty("BranchName", out var name) && name.ValueKind == JsonValueKind.String
            && name.GetString() is { Length: > 0 } text ? text : null;
        return build.TryGetProperty("Changelist", out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var changelist) && changelist > 0
            ? (changelist, branch, null)
            : (null, branch, CoreText.BuildVersionNoVersion);
    }

    /// <summary>
    /// A folder near the game (the game folder, its parent, or a folder inside either) that looks like a Shared
    /// cache but is not where SharedLocator looks for one; null when there is none.
    /// </summary>
    public static string? FindMisplacedShared(string gameRoot)
    {
        var root = Normalize(gameRoot);
        var expected = SharedLocator.Candidates(root).Select(location => location.CacheRoot).ToList();
        var near = new List<string> { root };
        var parent = SafeParent(root);
        if (parent is not null) near.Add(parent);
        foreach (var folder in near.ToArray())
        {
            // Listed directly: the locator's own listing skips the very names a Shared cache carries.
            try { near.AddRange(Directory.EnumerateDirectories(folder).Order(StringComparer.OrdinalIgnoreCase).Take(256)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return near.FirstOrDefault(path => !expected.Any(cache => SamePath(cache, path)) && LooksLikeSharedCache(path));
    }
}
