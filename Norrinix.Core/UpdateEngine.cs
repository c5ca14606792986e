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
        return (await HashAsync(path, ct).ConfigureAwait(false)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The release's files are unique, safe paths inside the game folder, never the base executable and never
    /// under .norrinix; each one names an HTTPS address, a hash and a size.
    /// </summary>
    public static void ValidateManifest(string gameRoot, LauncherManifest release)
    {
        var exe = release?.BaseGame?.Exe?.Replace('\\', '/');
        if (exe is null || release!.Files is null || !IsHash(release.BaseGame.Sha256) || !GameManifest.IsSafePath(exe))
            throw new InvalidDataException(CoreText.UpdateManifestInvalid);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot)) + Path.DirectorySeparatorChar;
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

    /// <summary>
    /// Makes the game folder match the release before a game: every patch file checked by hash, what differs
    /// downloaded and verified into a staging folder under .norrinix, the base executable repaired when it is the
    /// accepted source, and only then everything moved into the game, so a failed preparation changes nothing.
    /// </summary>
    public static async Task<GamePreparationResult> PrepareGameAsync(string gameRoot, LauncherManifest release,
        Downloader downloads, IProgress<TransferProgress>? progress, CancellationToken ct,
        Func<string, bool>? gameRunning = null)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(gameRoot));
        ValidateManifest(root, release);
        gameRunning ??= IsGameRunning;
        if (gameRunning(root)) throw new InvalidOperationException(CoreText.CloseFortniteBeforeVerify);
        string OnDisk(string path) => Path.Combine(root, path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));

        progress?.Report(new(CoreText.CheckingFortniteVersion, 0, 0, null, ProgressStep.GamePreparationCheck));
        var exe = OnDisk(release.BaseGame.Exe);
        var exeHash = File.Exists(exe) ? await HashAsync(exe, ct).ConfigureAwait(false) : null;
        var repair = release.BaseGame.Repair;
        var needsRepair = !release.BaseGame.Sha256.Equals(exeHash, StringComparison.OrdinalIgnoreCase);
        if (needsRepair && (repair is null || exeHash is null || new FileInfo(exe).Length != repair.SourceSize ||
                            !repair.AcceptedSourceSha256.Equals(exeHash, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException(CoreText.CopyNotSupportedRepair);

        progress?.Report(new(CoreText.CheckingGamePatch, 0, release.Files.Count, null, ProgressStep.GamePreparationCheck));
        var changed = new List<(string Target, string Url, string Sha256, long Size, string Name)>();
        foreach (var (file, index) in release.Files.Select((file, index) => (file, index)))
        {
            var target = OnDisk(file.Path);
            progress?.Report(new(CoreText.Verifying(Path.GetFileName(target)), index, release.Files.Count, null,
                ProgressStep.GamePreparationCheck));
            if (!File.Exists(target) || new FileInfo(target).Length != file.Size || !await HashMatchesAsync(target, file.Sha256, ct).ConfigureAwait(false))
                changed.Add((target, file.Url, file.Sha256, file.Size, Path.GetFileName(target)));
        }
        if (needsRepair) changed.Add((exe, repair!.Url, release.BaseGame.Sha256, repair.Size, Path.GetFileName(exe)));
        if (changed.Count == 0) return new(GamePreparationState.Ready, release.Version, 0, false, Reused: true);

        var staging = Path.Combine(root, ".norrinix", "prepare");
        LauncherUpdatePaths.RejectLinks(staging);
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        try
        {
            string Staged(int index) => Path.Combine(staging, index + ".file");
            foreach (var (item, index) in changed.Select((item, index) => (item, index)))
            {
                // Only the repair names the executable: ValidateManifest keeps patch files off it.
                var message = item.Target == exe ? CoreText.PreparingOriginalBuild : CoreText.Downloading(item.Name);
                await TrustedDownloadMirror.DownloadAsync(downloads,
                    new DownloadRequest(item.Url, Path.Combine(staging, index + ".partial"), Staged(index), item.Sha256, item.Size, item.Name),
                    written => progress?.Report(new(message, written, item.Size, downloads.Meter.BytesPerSecond, ProgressStep.GamePreparationDownload)),
                    ct).ConfigureAwait(false);
            }
            if (gameRunning(root)) throw new InvalidOperationException(CoreText.FortniteOpenedDuringDownload);
            progress?.Report(new(CoreText.ApplyingVerifiedFiles, changed.Count, changed.Count, null, ProgressStep.GamePreparationDownload));
            for (var index = 0; index < changed.Count; index++)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(changed[index].Target)!);
                File.Move(Staged(index), changed[index].Target, overwrite: true);
            }
        }
        finally
        {
            try { Directory.Delete(staging, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return new(GamePreparationState.Updated, release.Version, changed.Count, needsRepair);
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false));
    }

    /// <summary>Whether the game's executable from this folder is running.</summary>
    public static bool IsGameRunning(string gameRoot)
    {
        var exe = Path.GetFullPath(GameFolderLocator.ExecutablePath(gameRoot));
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
