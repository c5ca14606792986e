namespace Norrinix.Core;

/// <summary>Why an in-game name was refused, locally by DisplayNameRules or by the service.</summary>
public enum DisplayNameError
{
    None, Length, Charset, Start, Separators, Letter, Reserved, Taken, Same, Cooldown,
    RateLimited, Unauthorized, InvalidRequest, Invalid
}
