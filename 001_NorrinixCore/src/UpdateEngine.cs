using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Norrinix.Core;

/// <summary>Checks shared by the downloads, the game install and the launcher update.</summary>
public static class UpdateEngine
{
    /// <summary>A SHA-256 written as 64 hexadecimal digits, in either case.</summary>
    public static bool IsHash(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>False when the file is missing; otherwise whether its SHA-256 equals <paramref name="sha256"/>.</summary>
    public static async Task<bool> HashMatchesAsync(string path, string? sha256, CancellationToken ct)
    {
        if (!IsHash(sha256) || !File.Exists(path)) return false;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(digest).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The release's files are unique, safe paths inside the game folder, never the base executable and never
    /// under .norrinix; each one names an HTTPS address, a hash and a size.
    /// </summary>
    public static void ValidateManifest(string gameRoot, LauncherManifest release)
    {
        if (release?.BaseGame is null || release.Files is null || !IsHash(release.BaseGame.Sha256) ||
            release.BaseGame.Exe is null || !GameManifest.IsSafePath(release.BaseGame.Exe.Replace('\\', '/')))
            throw new InvalidDataException(CoreText.UpdateManifestInvalid);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)) + Path.DirectorySeparatorChar;
        var exe = release.BaseGame.Exe.Replace('\\', '/');
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in release.Files)
        {
            if (file?.Path is null || !IsHash(file.Sha256) || file.Size < 0 ||
                !Uri.TryCreate(file.Url, UriKind.Absolute, out var address) || address.Scheme != Uri.UriSchemeHttps)
                throw new InvalidDataException(CoreText.UpdateManifestInvalid);
            var path = file.Path.Replace('\\', '/');
            if (path.Split('/')[0].Equals(".norrinix", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(CoreText.UpdateTouchesReservedFolder);
            if (!GameManifest.IsSafePath(path)) throw new InvalidDataException(CoreText.UpdatePathUnsafe);
            if (path.Equals(exe, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(CoreText.BaseGameNotOverwritable);
            if (!seen.Add(path)) throw new InvalidDataException(CoreText.ManifestDuplicatePaths);
            if (!Path.GetFullPath(Path.Combine(root, path)).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(CoreText.FileOutsideGameFolder);
        }
    }

    /// <summary>Whether the game's executable from this folder is running.</summary>
    public static bool IsGameRunning(string gameRoot)
    {
        var exe = Path.GetFullPath(Path.Combine(gameRoot,
            GameFolderLocator.ExecutableRelativePath.Replace('\\', Path.DirectorySeparatorChar)));
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe)))
        {
            using (process)
            {
                // A process whose image cannot be read (another user's, or one that just ended) is not this copy.
                try
                {
                    if (string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or NotSupportedException) { }
            }
        }
        return false;
    }
}
