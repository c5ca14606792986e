namespace Norrinix.Core;

public enum SharedInstallState { Missing, Partial, Installed }

/// <summary>InGame keeps the cache inside the game folder; Legacy keeps it beside it.</summary>
public enum SharedLayout { InGame, Legacy }

/// <summary>What SharedInstallVerifier found in one Shared cache.</summary>
public sealed record SharedInstallStatus(
    SharedInstallState State,
    string CacheRoot,
    int ExpectedFiles,
    int PresentFiles,
    int InvalidFiles,
    long ExpectedBytes,
    long PresentBytes,
    bool DownloaderReceipt,
    bool PreviousReceipt,
    string? Detail,
    SharedLayout Layout)
{
    public bool IsInstalled => State == SharedInstallState.Installed;
}
