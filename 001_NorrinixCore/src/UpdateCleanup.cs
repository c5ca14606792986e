namespace Norrinix.Core;

public sealed partial class LauncherSelfUpdater
{
    internal static UpdateCleanupResult CleanupStaleUpdates(string root, DateTime now) => throw new NotImplementedException();
}
