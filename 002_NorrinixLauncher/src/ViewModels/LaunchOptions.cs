namespace Norrinix.Launcher.ViewModels;

/// <summary>
/// Command-line switches for the whole app.
/// </summary>
public sealed record LaunchOptions(string? ActivationNonce = null, bool SkipLauncherUpdate = false, bool Probe = false)
{
}

/// <summary>
/// Pending marks a check still in progress, so Ok is only meaningful once it is false.
/// </summary>
public sealed record LocationCheck(string Label, bool Ok, bool Pending = false)
{
}
