/*
 * Checks and explains user display names. Normalize strips surrounding space, tab and line-break
 * characters. Validate runs the normalized name through an ordered series of checks and returns
 * the first failure, and FromReason turns a lowercase reason string into the same error codes.
 * Message maps any error to user text. The records and exception carry a name's change status, a
 * completed change, and a failed change with its error and optional next allowed time.
 */
namespace Norrinix.Core;

public static class DisplayNameRules
{
    public const int MinLength = 3;
    public const int MaxLength = 16;
    public const int CooldownDays = 10;

    public static string Normalize(string raw)
    {
        // A null input is treated as empty, so Validate reports Length rather than throwing.
        raw ??= "";
        var start = 0;
        var end = raw.Length;
        while (start < end && IsBlank(raw[start])) start++;
        while (end > start && IsBlank(raw[end - 1])) end--;
        // Only the four characters in IsBlank are trimmed; other whitespace stays in the name and
        // later fails the Charset check.
        return raw[start..end];
    }

    public static DisplayNameError Validate(string raw)
    {
        // The checks run in a fixed order and the first failure wins, so a 20-character name
        // containing '!' reports Charset, not Length.
        var name = Normalize(raw);
        if (name.Length == 0) return DisplayNameError.Length;
        foreach (var c in name) if (!IsAllowed(c)) return DisplayNameError.Charset;
        if (name.Length is < MinLength or > MaxLength) return DisplayNameError.Length;
        if (IsSymbol(name[0])) return DisplayNameError.Start;
        // For example, "  a--b " normalizes to "a--b", passes the length and start checks, then
        // fails here on the adjacent '-' '-' pair.
        for (var i = 1; i < name.Length; i++)
            if (IsSymbol(name[i]) && IsSymbol(name[i - 1]))
                return DisplayNameError.Separators;
        // A name made only of digits and symbols, such as "12_3", passes every earlier check and
        // fails here with Letter.
        return name.Any(char.IsAsciiLetter) ? DisplayNameError.None : DisplayNameError.Letter;
    }

    public static bool IsSymbol(char c) => c is '-' or '.' or '_';

    static bool IsBlank(char c) =>
        c is ' ' or '\t' or '\n' or '\r';

    static bool IsAllowed(char c) => char.IsAsciiLetterOrDigit(c) || IsSymbol(c);

    /// <summary>
    /// Unrecognized reasons, including differently cased ones like "Length", fall to Invalid;
    /// Taken, Same, Cooldown and the request errors have no reason string here.
    /// </summary>
    public static DisplayNameError FromReason(string reason) => reason switch
    {
        "length" => DisplayNameError.Length,
        "charset" => DisplayNameError.Charset,
        "start" => DisplayNameError.Start,
        "separators" => DisplayNameError.Separators,
        "letter" => DisplayNameError.Letter,
        "reserved" => DisplayNameError.Reserved,
        _ => DisplayNameError.Invalid
    };

    /// <summary>
    /// Cooldown uses the time-specific text only when nextChangeAt is supplied; None, Invalid and
    /// any unlisted value fall to the generic refusal text.
    /// </summary>
    public static string Message(DisplayNameError error, DateTimeOffset? nextChangeAt = null) =>
        error switch
        {
            DisplayNameError.Length => CoreText.NameLength,
            DisplayNameError.Charset => CoreText.NameCharset,
            DisplayNameError.Start => CoreText.NameStart,
            DisplayNameError.Separators => CoreText.NameSeparators,
            DisplayNameError.Letter => CoreText.NameLetter,
            DisplayNameError.Reserved => CoreText.NameReserved,
            DisplayNameError.Taken => CoreText.NameTaken,
            DisplayNameError.Same => CoreText.NameSame,
            DisplayNameError.Cooldown => nextChangeAt is { } at
                ? CoreText.NameCooldown(at)
                : CoreText.NameCooldownUnknown,
            DisplayNameError.RateLimited => CoreText.NameRateLimited,
            DisplayNameError.Unauthorized => CoreText.SignInAgain,
            DisplayNameError.InvalidRequest => CoreText.NameUnavailableNow,
            _ => CoreText.NameRefused
        };
}

public sealed record DisplayNameStatus(
    string DisplayName,
    bool CanChange,
    DateTimeOffset? NextChangeAt,
    int CooldownDays,
    bool? ChangedBefore = null);

public sealed record DisplayNameChange(UserIdentity User, DateTimeOffset? NextChangeAt);

/// <summary>
/// The exception message is just the enum name, so callers read Error and NextChangeAt for detail.
/// </summary>
public sealed class DisplayNameException(DisplayNameError error, DateTimeOffset? nextChangeAt)
    : Exception(error.ToString())
{
    public DisplayNameError Error { get; } = error;
    public DateTimeOffset? NextChangeAt { get; } = nextChangeAt;
}
