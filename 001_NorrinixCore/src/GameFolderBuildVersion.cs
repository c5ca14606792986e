namespace Norrinix.Core;

public static partial class GameFolderLocator
{
    private static (long? Changelist, string? Branch, string? Malformed) ReadBuildVersion(string root)
        => throw new NotImplementedException();
}
