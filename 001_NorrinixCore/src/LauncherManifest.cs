namespace Norrinix.Core.Resolution;

/// <summary>The release the service describes: the base executable and the patch files laid over the game.</summary>
public sealed record LauncherManifest(BaseGame BaseGame, IReadOnlyList<ManifestFile> Files);
