using System.Text.Json;

namespace Shared.Client.Resources;

/// <summary>
/// Looks up the texts shown to the user by key: from Messages.&lt;language&gt;.json for the
/// language set, else from Messages.json.
/// </summary>
public static class I18NHelper
{
    private static readonly Dictionary<string, string> Default = Load("Shared.Client.Resources.Messages.json");
    private static Dictionary<string, string> _language = new();

    /// <summary>
    /// The text for the key, or the key itself when there is none.
    /// </summary>
    public static string Localize(string key)
    {
        return _language.TryGetValue(key, out var text) || Default.TryGetValue(key, out text) ? text : key;
    }

    /// <summary>
    /// Uses the texts of the locale's language ("de_DE", "de-DE" or "de"), where there are any.
    /// </summary>
    public static void SetLanguageFromLocale(string locale)
    {
        var language = locale?.Split('_', '-')[0].ToLowerInvariant();
        _language = string.IsNullOrEmpty(language) ? new Dictionary<string, string>() : Load($"Shared.Client.Resources.Messages.{language}.json");
    }

    private static Dictionary<string, string> Load(string resourceName)
    {
        using var stream = typeof(I18NHelper).Assembly.GetManifestResourceStream(resourceName);
        return stream == null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    }
}
