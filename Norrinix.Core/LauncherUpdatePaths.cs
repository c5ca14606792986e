/*
 * Resolves and guards the file paths used by the update flow, rooted in a per-user local
 * application data folder. SafeChild and InsideUpdates both normalise a path, require it to start
 * with a root that ends in one separator, then pass it to RejectLinks, which walks every existing
 * ancestor and refuses reparse points. WriteActivationReceipt builds on SafeChild to write an
 * empty marker file named after a nonce.
 */
namespace Norrinix.Core;

using System.IO;

public static class LauncherUpdatePaths
{
    public static string UpdatesRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norrinix", "updates");

    /// <summary>
    /// Bad relative paths are refused before joining: empty, rooted, containing a colon, or with an
    /// empty, "." or ".." segment; e.g. "a//b" splits into an empty segment and fails.
    /// </summary>
    public static string SafeChild(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Contains(':',StringComparison.Ordinal) || relative.Split('\\', '/')
            .Any(p => p is "" or "." or ".."))
        {
            throw new InvalidDataException(CoreText.UpdatePathInvalid);
        }
        string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(CoreText.UpdatePathInvalid);
        }
        RejectLinks(path);
        return path;
    }

    public static void RejectLinks(string path)
    {
        // Checks the path and each parent up to the drive root; parts that do not exist yet are
        // skipped, so a file about to be created still passes.
        for (string? current = Path.GetFullPath(path); current is not null;
            current = Path.GetDirectoryName(current))
        {
            if ((File.Exists(current) || Directory.Exists(current))
                && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(CoreText.FolderLinksNotSupported);
            }
        }
    }

    public static bool CanStart(bool busy, bool playing, bool runtimeRunning, bool gameRunning)
        => !busy && !playing && !runtimeRunning && !gameRunning;

    /// <summary>
    /// Returns false when the path lies outside the updates folder, but can still throw through
    /// RejectLinks when it lies inside.
    /// </summary>
    public static bool InsideUpdates(string path)
    {
        string root = Path.GetFullPath(UpdatesRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        RejectLinks(full);
        return true;
    }

    public static string WriteActivationReceipt(string nonce) => WriteActivationReceipt(UpdatesRoot, nonce);

    internal static string WriteActivationReceipt(string root, string nonce)
    {
        // Only 32 hex digits in Guid "N" form are accepted, so the receipt name cannot hold
        // separators or dots.
        if (nonce?.Length != 32 || !Guid.TryParseExact(nonce, "N", out _))
        {
            throw new InvalidDataException(CoreText.UpdateConfirmationInvalid);
        }
        // The root is checked for links before it is created, and the file name then goes through
        // SafeChild.
        RejectLinks(root);
        Directory.CreateDirectory(root);
        string path = SafeChild(root, $"activation-{nonce}.ok");
        LocalStore.AtomicWrite(path, []);
        return path;
    }
}
