namespace Norrinix.Core;

public sealed partial class LauncherSelfUpdater
{
    /// <summary>
    /// Under <paramref name="root"/> only: removes staging folders that no run marks in use and that hold nothing
    /// but staging files, and activation receipts older than ReceiptGrace. Links are refused, never followed.
    /// </summary>
    internal static UpdateCleanupResult CleanupStaleUpdates(string root, DateTime now)
    {
        int folders = 0, files = 0, receipts = 0;
        long bytes = 0;
        root = Path.GetFullPath(root);
        if (!Directory.Exists(root)) return new(0, 0, 0, 0);
        LauncherUpdatePaths.RejectLinks(root);
        // Held for the whole pass, so no run can mark a folder in use while it is being removed.
        lock (CleanupGate)
        {
            foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos())
            {
                try
                {
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (entry is FileInfo receipt)
                    {
                        if (receipt.Name.StartsWith("activation-", StringComparison.Ordinal) &&
                            receipt.Name.EndsWith(".ok", StringComparison.Ordinal) &&
                            now - receipt.LastWriteTimeUtc > ReceiptGrace)
                        {
                            receipt.Delete();
                            receipts++;
                        }
                        continue;
                    }
                    var folder = (DirectoryInfo)entry;
                    if (!UpdateEngine.IsHash(folder.Name) || InUse.ContainsKey(folder.FullName)) continue;
                    var content = folder.GetFileSystemInfos();
                    if (content.Any(item => item is not FileInfo || (item.Attributes & FileAttributes.ReparsePoint) != 0 ||
                                            !StagingFileNames.Contains(item.Name, StringComparer.OrdinalIgnoreCase)))
                        continue;
                    foreach (FileInfo file in content)
                    {
                        bytes += file.Length;
                        file.Delete();
                        files++;
                    }
                    folder.Delete();
                    folders++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A file still open elsewhere stays for a later run.
                }
            }
        }
        return new(folders, files, bytes, receipts);
    }
}
