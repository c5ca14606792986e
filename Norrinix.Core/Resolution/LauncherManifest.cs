namespace Norrinix.Core.Resolution;

/// <summary>The release the service describes: its version, the base executable and the patch files laid over the game.</summary>
public sealed record LauncherManifest(string Version, BaseGame BaseGame, IReadOnlyList<ManifestFile> Files);
