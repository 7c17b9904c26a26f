/*
 * Picks the string table for a language's resolved code and looks up a UI text key in it,
 * returning the key itself when the key is missing.
 */
namespace TordaTix.UI.Localization;

internal static partial class UiTextCatalog
{
    internal static string Get(string language, string key)
    {
        // Any resolved code other than the eight listed selects the Russian table.
        var localization = UiLanguageCatalog.ResolveSupportedCode(language) switch
        {
            "de-DE" => German,
            "en-US" => English,
            "es-ES" => Spanish,
            "fr-FR" => French,
            "id-ID" => Indonesian,
            "pt-BR" => PortugueseBrazil,
            "tr-TR" => Turkish,
            "vi-VN" => Vietnamese,
            _ => Russian
        };

        // A missing key shows as its own key text instead of throwing.
        return localization.TryGetValue(key, out var value)
            ? value
            : key;
    }
}
