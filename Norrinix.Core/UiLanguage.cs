namespace Norrinix.Core;

/// <summary>The two languages the launcher speaks; Lang.Current holds one of them.</summary>
public enum UiLanguage { English, Italian }
