using System.Text.Json;

namespace Shared.Client.Resources;

/// <summary>
/// Looks up the texts shown to the user by key, in Messages.json, the one language there is.
/// </summary>
public static class I18NHelper
{
    private static readonly Dictionary<string, string> Texts = Load();

    /// <summary>
    /// The text for the key, or the key itself when there is none.
    /// </summary>
    public static string Localize(string key)
    {
        return Texts.TryGetValue(key, out var text) ? text : key;
    }

    /// <summary>
    /// The UI's locale changes nothing while Messages.json is the only language.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
    }

    private static Dictionary<string, string> Load()
    {
        using var stream = typeof(I18NHelper).Assembly.GetManifestResourceStream("Shared.Client.Resources.Messages.json");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    }
}
