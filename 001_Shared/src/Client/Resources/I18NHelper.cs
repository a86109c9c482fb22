using System.Text.Json;

namespace Shared.Client.Resources;

/// <summary>
/// Looks up the texts shown to the user by key, from the Messages.json resource.
/// </summary>
public static class I18NHelper
{
    private static readonly Lazy<Dictionary<string, string>> Messages = new(() =>
    {
        using var stream = typeof(I18NHelper).Assembly.GetManifestResourceStream("Shared.Client.Resources.Messages.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
    });

    /// <summary>
    /// The text for the key, or the key itself when there is none.
    /// </summary>
    public static string Localize(string key)
    {
        return Messages.Value.TryGetValue(key, out var text) ? text : key;
    }
}
