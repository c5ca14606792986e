/*
 * Parses launcher command-line switches into an immutable LaunchOptions record.
 */
namespace Norrinix.Launcher.ViewModels;

/// <summary>
/// Command-line switches for the whole app.
/// </summary>
public sealed record LaunchOptions(string? ActivationNonce = null, bool SkipLauncherUpdate = false, bool Probe = false)
{
    /// <summary>Reads --activation &lt;nonce&gt;, --skip-launcher-update and --probe; anything else is ignored.</summary>
    public static LaunchOptions Parse(IReadOnlyList<string> args)
    {
        var options = new LaunchOptions();
        for (var i = 0; i < args.Count; i++)
        {
            // "--activation" takes the following argument as the nonce and skips past it. When it
            // is the last argument, it falls through and is ignored. A switch given twice keeps
            // its last value.
            options = args[i] switch
            {
                "--activation" when i + 1 < args.Count => options with { ActivationNonce = args[++i] },
                "--skip-launcher-update" => options with { SkipLauncherUpdate = true },
                "--probe" => options with { Probe = true },
                _ => options
            };
        }
        return options;
    }
}

public sealed record LocationCheck(string Label, bool Ok, bool Pending = false)
{
}
