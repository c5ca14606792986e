namespace Norrinix.Core;

/// <summary>What the launcher keeps between runs, in settings.json.</summary>
public sealed record LauncherSettings;
