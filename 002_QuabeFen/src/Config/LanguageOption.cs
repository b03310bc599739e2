namespace QuabeFen.Config;

/// <summary>
/// A language the settings panel offers, by its LocalizationHelper code (pt, en, es)
/// </summary>
public record LanguageOption(string Code);
