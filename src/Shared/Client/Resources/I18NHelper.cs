/*
 * Resolves display text keys through a language table loaded from embedded JSON resources.
 * Localize tries the current table, then English, then returns the key itself, and
 * SetLanguageFromLocale swaps the current table.
 */
using System.Reflection;
using System.Text.Json;
using Shared.Debug;

namespace Shared.Client.Resources;

/// Looks texts up by key in the DisplayMessages.{language}.json resource of the current language, falling back to English.
public static class I18NHelper
{
    private const string DefaultLanguage = "en";
    private static readonly Dictionary<string, string> DefaultTexts = Load(DefaultLanguage)!;
    private static Dictionary<string, string> _texts = DefaultTexts;

    public static string Localize(string key)
    {
        return _texts.GetValueOrDefault(key) ?? DefaultTexts.GetValueOrDefault(key) ?? key;
    }

    public static void SetLanguageFromLocale(string locale)
    {
        // Only the part before the first '-' or '_' counts, lowercased: 'de-AT' and 'DE_at' both
        // load 'de'.
        var language = locale.Split('-', '_')[0].ToLowerInvariant();
        var texts = Load(language);
        if (texts == null)
        {
            Log.Info($"No texts for locale '{locale}', using '{DefaultLanguage}'.");
        }

        // A language without a resource uses the English table.
        _texts = texts ?? DefaultTexts;
    }

    private static Dictionary<string, string>? Load(string language)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"DisplayMessages.{language}.json");
        return stream == null ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    }
}
