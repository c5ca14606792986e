namespace Norrinix.Core;

/// <summary>What the launcher keeps between runs, in settings.json.</summary>
public sealed record LauncherSettings
{
    /// <summary>The game folder the player chose or that was found; null until there is one.</summary>
    public string? GameRoot { get; init; }
}
