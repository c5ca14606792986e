namespace Norrinix.Core;

using System.Globalization;

public static class LauncherTrust
{
    // ECDSA P-256 public key pinned in the Launcher. The private half never belongs in source code.
    public const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE4TPwaPYzYXgrYy82V2t0hVRFC21kIWX3owiWyr9CQE9n33VUCNBKQM9GM8rRRF9eFIMQkKysmPWGX4QhwXiTbQ==";
    /// <summary>
    /// ValidateUrl accepts only downloads from this same host and the /downloads/ path.
    /// </summary>
    public const string UpdateUrl = "https://launcher-host.example/downloads/launcher-update.json";
    public const string ManualDownloadUrl = "https://launcher-mirror.example/downloads/Norrinix.exe";

    /// <summary>
    /// Version is reduced to three parts to match SemanticVersion's format; the literal applies
    /// when there is no entry assembly.
    /// </summary>
    public static string CurrentVersion
        => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version is { } version
            ? string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{version.Build}")
            : "0.3.2";
}
