using System.Text.Json;

namespace Agent.Services;

/// <summary>
/// Translations of the server's English texts for the brand's locale. The file for a locale is
/// translations/&lt;locale&gt;.json beside the program: one JSON object from English text to its
/// translation. en-US needs no file; a locale without a file keeps the English text.
/// </summary>
public class TranslationService
{
    private static readonly Lazy<TranslationService> _current = new(() => new TranslationService());
    private readonly Dictionary<string, Dictionary<string, string>> _byLocale = new();
    private readonly object _lock = new();

    public static TranslationService Current => _current.Value;

    private static string DefaultLocale => BrandService.Current.CurrentBrand.Locale;

    private static string GetTranslationFilePath(string locale) =>
        Path.Combine(AppContext.BaseDirectory, "translations", locale + ".json");

    public string GetRawTranslationFileContent()
    {
        var path = GetTranslationFilePath(DefaultLocale);
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    public string Translate(string text, string? locale = null)
    {
        locale ??= DefaultLocale;
        if (locale == "en-US") return text;
        return GetTranslations(locale).TryGetValue(text, out var translated) ? translated : text;
    }

    private Dictionary<string, string> GetTranslations(string locale)
    {
        lock (_lock)
        {
            if (!_byLocale.TryGetValue(locale, out var translations))
            {
                var path = GetTranslationFilePath(locale);
                translations = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
                    : new();
                _byLocale[locale] = translations;
            }
            return translations;
        }
    }
}
