using System.Security.Cryptography;

namespace Norrinix.Core;

/// <summary>Checks shared by the downloads, the game install and the launcher update.</summary>
public static class UpdateEngine
{
    /// <summary>A SHA-256 written as 64 hexadecimal digits, in either case.</summary>
    public static bool IsHash(string? value) => value is { Length: 64 } && value.All(char.IsAsciiHexDigit);

    /// <summary>False when the file is missing; otherwise whether its SHA-256 equals <paramref name="sha256"/>.</summary>
    public static async Task<bool> HashMatchesAsync(string path, string? sha256, CancellationToken ct)
    {
        if (!IsHash(sha256) || !File.Exists(path)) return false;
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(digest).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    public static void ValidateManifest(string gameRoot, LauncherManifest release) => throw new NotImplementedException();

    public static bool IsGameRunning(string gameRoot) => throw new NotImplementedException();
}
