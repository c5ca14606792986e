using System.Globalization;

namespace Norrinix.Core;

/// <summary>Launcher text language — the single runtime knob shared by every screen.</summary>
public static class Lang {
  public const string EnvironmentVariable = "NORRINIX_LANG";

  // Shared launcher language. Volatile because it may be switched while other threads read it.
  private static volatile int current = (int)Detect(CultureInfo.CurrentUICulture);

  private static readonly CultureInfo EnglishCulture = CultureInfo.GetCultureInfo("en-US");
  private static readonly CultureInfo ItalianCulture = CultureInfo.GetCultureInfo("it-IT");

  public static UiLanguage Current {
    get => (UiLanguage)current;
    // Anything other than Italian is stored as English, so the field only ever holds two states.
    set => current = value == UiLanguage.Italian ? 1 : 0;
  }

  public static bool IsItalian => Current == UiLanguage.Italian;

  /// <summary>Culture used for all local formatting; fixes dates, numbers and ordering per language.</summary>
  public static CultureInfo Culture => IsItalian ? ItalianCulture : EnglishCulture;

  /// <summary>Launcher language code.</summary>
  public static string Code => IsItalian ? "it" : "en";

  /// <summary>Maps the operating system UI language; anything other than Italian means English.</summary>
  public static UiLanguage Detect(CultureInfo ui) {
    // Walks from the specific culture to its parents ("it-CH" then "it"); the invariant culture
    // has an empty name and ends the walk.
    for (CultureInfo? c = ui; c is not null && c.Name.Length > 0; c = c.Parent) {
      if (string.Equals(c.TwoLetterISOLanguageName, "it", StringComparison.OrdinalIgnoreCase))
        return UiLanguage.Italian;
      // Stops if a culture is its own parent, so the loop cannot spin forever.
      if (ReferenceEquals(c, c.Parent))
        break;
    }
    return UiLanguage.English;
  }

  /// <summary>
  /// Trims and ignores case, so " IT " selects Italian; null or any other value gives null, letting
  /// Resolve fall through to the next source.
  /// </summary>
  public static UiLanguage? Parse(string? value) => value?.Trim().ToLowerInvariant() switch {
    "it" => UiLanguage.Italian,
    "en" => UiLanguage.English,
    _ => null
  };

  /// <summary>Explicit argument overrides the environment, which overrides the system language.</summary>
  public static UiLanguage Resolve(string? explicitValue, string? environmentValue, CultureInfo ui)
    => Parse(explicitValue) ?? Parse(environmentValue) ?? Detect(ui);

  /// <summary>Selects the Italian text when the launcher language is Italian, English otherwise.</summary>
  public static string T(string en, string it) => IsItalian ? it : en;
}

/// <summary>Numbers, dates, times and status fragments rendered for the selected launcher culture.</summary>
public static class LocalFormat {
  /// <summary>
  /// Grouping follows the culture: 1234567 becomes "1,234,567" in English and "1.234.567" in
  /// Italian.
  /// </summary>
  public static string Number(long value) => value.ToString("N0", Lang.Culture);

  /// <summary>Nonbreaking spaces keep d MMMM yyyy together when an adaptive button or narrow pane wraps.</summary>
  public static string Date(DateTimeOffset value) => value.ToLocalTime()
    .ToString("d MMMM yyyy", Lang.Culture).Replace(' ', '\u00A0');
  /// <summary>
  /// Some short time patterns use a narrow no-break space; it is normalized too, so every time uses
  /// one kind of nonbreaking space.
  /// </summary>
  public static string Time(DateTimeOffset value) => value.ToLocalTime()
    .ToString(Lang.Culture.DateTimeFormat.ShortTimePattern, Lang.Culture).Replace(' ', '\u00A0').Replace('\u202F', '\u00A0');
  /// <summary>Status protocol values stay language-neutral.</summary>
  public static string Status(int status) => status.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
