namespace Norrinix.Core;

using System.IO;

/// <summary>
/// Replaces the installed, user-writable Launcher file with a verified update. The old file stays
/// recoverable until the replacement proves it can start.
/// </summary>
public static class LauncherUpdateInstaller
{
    public static async Task<bool> ApplyAsync(
        string target, string staged, LauncherUpdateManifest update,
        Func<Task<bool>> activate, CancellationToken ct)
    {
        // Paths are made absolute first so link checks and the sibling file names below all work
        // from one resolved location.
        target = Path.GetFullPath(target);
        staged = Path.GetFullPath(staged);
        LauncherUpdatePaths.RejectLinks(target);
        LauncherUpdatePaths.RejectLinks(staged);
        if (!File.Exists(target))
        {
            throw new FileNotFoundException(CoreText.LauncherToUpdateMissing);
        }
        // Size is compared before hashing so a wrong-length file is turned away without reading it
        // all.
        bool stageValid = File.Exists(staged) && new FileInfo(staged).Length == update.Size
            && await UpdateEngine.HashMatchesAsync(staged, update.Sha256, ct).ConfigureAwait(false);
        if (!stageValid)
        {
            throw new InvalidDataException(CoreText.DownloadedUpdateFailedCheck);
        }
        string directory = Path.GetDirectoryName(target)!;
        string nonce = Guid.NewGuid().ToString("N");
        // Temporary names share the target's folder so File.Replace stays a same-volume swap; the
        // nonce keeps concurrent or leftover runs apart.
        string prepared = Path.Combine(directory, $".norrinix-new-{nonce}.exe");
        string backup = Path.Combine(directory, $".norrinix-previous-{nonce}.exe");
        string rejected = Path.Combine(directory, $".norrinix-rejected-{nonce}.exe");
        bool replaced = false;
        try
        {
            // The signed bytes are copied and verified again so a writable staging file cannot be
            // changed between hashing and installation; a fresh name avoids clobbering a file that
            // merely followed the expected one by name.
            await using (FileStream source = new(staged, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true))
            await using (FileStream destination = new(prepared, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, useAsync: true))
            {
                await source.CopyToAsync(destination, ct).ConfigureAwait(false);
                await destination.FlushAsync(ct).ConfigureAwait(false);
            }
            if (!await UpdateEngine.HashMatchesAsync(prepared, update.Sha256, ct).ConfigureAwait(false))
            {
                throw new InvalidDataException(CoreText.UpdateCopyDamaged);
            }
            // Last chance to cancel before the installed file changes; after the swap,
            // cancellation has to go through the restore path.
            ct.ThrowIfCancellationRequested();
            // The current Launcher is moved to the backup name in the same step, so a copy of it
            // exists from here on.
            File.Replace(prepared, target, backup);
            // Only set after the swap succeeds, so the catch block never restores over a file that
            // was never replaced.
            replaced = true;
            bool activated;
            try
            {
                // An exception from activation counts as a failed start, so it leads to a rollback
                // instead of escaping with the new file in place.
                activated = await activate().ConfigureAwait(false);
            }
            catch
            {
                activated = false;
            }
            if (activated)
            {
                TryDelete(backup);
                return true;
            }
            // Swaps the previous file back in and parks the failed one under the rejected name
            // before deleting it.
            File.Replace(backup, target, rejected);
            replaced = false;
            TryDelete(rejected);
            return false;
        }
        catch
        {
            // Never leave the installation without a working file after a failed or cancelled install.
            if (replaced && File.Exists(backup))
            {
                File.Replace(backup, target, rejected);
                TryDelete(rejected);
            }
            throw;
        }
        finally
        {
            // Runs on every path; once File.Replace has consumed the prepared file this finds
            // nothing to delete.
            TryDelete(prepared);
        }
    }

    /// <summary>
    /// Best effort: a leftover temporary file must not turn a finished install or rollback into an
    /// error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
