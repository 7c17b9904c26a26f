/*
 * Holds the fixed table of supported UI languages, each with a display name, flag asset, short
 * label, slider label column width and release date format, and maps any incoming language code
 * onto one of them. ResolveSupportedCode is the single funnel: an exact case-insensitive match
 * comes first, then a language with the same two-letter ISO name, then ru-RU. Culture, width and
 * format lookups all pass through it, so they only ever see a code that is in the table.
 */
using TordaTix.UI.ViewModels;

namespace TordaTix.UI.Localization;

public static class UiLanguageCatalog
{
    public const string DefaultLanguageCode = "ru-RU";

    private static readonly UiLanguageDefinition[] Definitions =
    [
        new("ru-RU", "Русский", "avares://TordaTix.UI/Localization/Flags/Russia.png", "RU", 180, "d MMMM yyyy"),
        new("en-US", "English", "avares://TordaTix.UI/Localization/Flags/UnitedStates.png", "EN", 150, "MMMM d, yyyy"),
        new("es-ES", "Español", "avares://TordaTix.UI/Localization/Flags/Spain.png", "ES", 220, "d 'de' MMMM 'de' yyyy"),
        new("pt-BR", "Português (Brasil)", "avares://TordaTix.UI/Localization/Flags/Brazil.png", "PT", 250, "d 'de' MMMM 'de' yyyy"),
        new("fr-FR", "Français", "avares://TordaTix.UI/Localization/Flags/France.png", "FR", 230, "d MMMM yyyy"),
        new("de-DE", "Deutsch", "avares://TordaTix.UI/Localization/Flags/Germany.png", "DE", 220, "d. MMMM yyyy"),
        new("tr-TR", "Türkçe", "avares://TordaTix.UI/Localization/Flags/Turkey.png", "TR", 220, "d MMMM yyyy"),
        new("vi-VN", "Tiếng Việt", "avares://TordaTix.UI/Localization/Flags/Vietnam.png", "VI", 220, "'ngày' d 'tháng' M 'năm' yyyy"),
        new("id-ID", "Bahasa Indonesia", "avares://TordaTix.UI/Localization/Flags/Indonesia.png", "ID", 250, "d MMMM yyyy")
    ];

    /// <summary>
    /// Matching ignores case. ToDictionary throws during type initialization if two entries share a
    /// code, so every code must be unique.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, UiLanguageDefinition> DefinitionsByCode =
        Definitions.ToDictionary(item => item.Code, StringComparer.OrdinalIgnoreCase);

    internal static IReadOnlyList<LanguageOption> CreateLanguageOptions()
        => Definitions
            .Select(item => new LanguageOption(item.Code, item.DisplayName, item.FlagAssetPath, item.ShortDisplayName))
            .ToArray();

    internal static string ResolveSupportedCode(string? languageCode)
    {
        if (!string.IsNullOrWhiteSpace(languageCode) && DefinitionsByCode.TryGetValue(languageCode, out var definition))
        {
            // Returns the table's own casing, so "EN-us" becomes "en-US".
            return definition.Code;
        }

        if (!string.IsNullOrWhiteSpace(languageCode))
        {
            try
            {
                // Example: "pt-PT" is not in the table, but its two-letter name "pt" matches
                // pt-BR, so pt-BR is returned. If several entries share a language, the first in
                // array order wins. An unknown culture name throws CultureNotFoundException, which
                // falls through to the default.
                var culture = System.Globalization.CultureInfo.GetCultureInfo(languageCode);
                var fallback = Definitions.FirstOrDefault(item => string.Equals(
                    System.Globalization.CultureInfo.GetCultureInfo(item.Code).TwoLetterISOLanguageName,
                    culture.TwoLetterISOLanguageName,
                    StringComparison.OrdinalIgnoreCase));
                if (fallback is not null)
                {
                    return fallback.Code;
                }
            }
            catch (System.Globalization.CultureNotFoundException)
            {
            }
        }

        // Reached for null, blank or unknown names, or for a language with no entry.
        return DefaultLanguageCode;
    }

    /// <summary>
    /// Uses the culture's Name. The invariant culture has an empty Name and therefore resolves to
    /// the default.
    /// </summary>
    public static string DetectInitialLanguageCode(System.Globalization.CultureInfo? culture = null)
        => ResolveSupportedCode((culture ?? System.Globalization.CultureInfo.CurrentUICulture).Name);

    internal static System.Globalization.CultureInfo GetCultureInfo(string? languageCode)
        => System.Globalization.CultureInfo.GetCultureInfo(ResolveSupportedCode(languageCode));

    internal static double GetSliderLabelColumnWidth(string? languageCode)
        => GetDefinition(languageCode).SliderLabelColumnWidth;

    internal static string GetSettingsReleaseDateFormat(string? languageCode)
        => GetDefinition(languageCode).SettingsReleaseDateFormat;

    private static UiLanguageDefinition GetDefinition(string? languageCode)
    {
        var resolved = ResolveSupportedCode(languageCode);
        // Cannot miss, because ResolveSupportedCode only returns codes taken from Definitions.
        return DefinitionsByCode[resolved];
    }
}

internal sealed record UiLanguageDefinition(
    string Code,
    string DisplayName,
    string FlagAssetPath,
    string ShortDisplayName,
    double SliderLabelColumnWidth,
    string SettingsReleaseDateFormat);
