namespace Norrinix.Core;

/// <summary>Checks shared by the downloads, the game install and the launcher update.</summary>
public static class UpdateEngine
{
    public static bool IsHash(string? value) => throw new NotImplementedException();

    public static Task<bool> HashMatchesAsync(string path, string sha256, CancellationToken ct) => throw new NotImplementedException();

    public static void ValidateManifest(string gameRoot, LauncherManifest release) => throw new NotImplementedException();

    public static bool IsGameRunning(string gameRoot) => throw new NotImplementedException();
}
