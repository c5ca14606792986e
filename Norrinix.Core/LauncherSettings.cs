namespace Norrinix.Core;

/// <summary>What the launcher keeps between runs, in settings.json.</summary>
public sealed record LauncherSettings
{
    /// <summary>The game folder the player chose or that was found; null until there is one.</summary>
    public string? GameRoot { get; init; }

    /// <summary>The download speed limit in bytes per second; 0 for none.</summary>
    public long DownloadLimitBytesPerSecond { get; init; }

    /// <summary>The release whose files the last preparation put in the game folder.</summary>
    public string? PreparedVersion { get; init; }
}
