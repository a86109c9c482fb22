/*
 * Provides System.Text.Json helpers. ToJson and ToObject default to camelCase property names with
 * case-insensitive reading, while ToObjectFromType, ToTypeFromObject and ToArray use the library's
 * default options.
 */
using System.Text.Json;

namespace Shared.Utility.Json;

public static class Serializer
{
    static readonly JsonSerializerOptions DefaultSettings = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Differs from the library defaults only in indentation; passing it as customOptions gives
    /// indented output without camelCase names.
    /// </summary>
    public static readonly JsonSerializerOptions IndentedJson = new()
    {
        WriteIndented = true
    };

    public static string ToJson(this object data, JsonSerializerOptions customOptions = null)
    {
        return JsonSerializer.Serialize(data, customOptions ?? DefaultSettings);
    }

    public static T ToObject<T>(this string jsonString, JsonSerializerOptions customOptions = null)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(jsonString, customOptions ?? DefaultSettings);
        }
        catch (JsonException e)
        {
            // Parse errors are rethrown as FormatException, and the message includes the whole
            // input text.
            throw new FormatException("Json not formatted correctly '" + jsonString + "'", e);
        }
    }

    public static object ToObjectFromType(string jsonString, Type type)
    {
        return JsonSerializer.Deserialize(jsonString, type);
    }

    public static T ToTypeFromObject<T>(System.Text.Json.Nodes.JsonNode container)
    {
        return JsonSerializer.Deserialize<T>(container);
    }

    public static List<T> ToArray<T>(string jsonString)
    {
        return JsonSerializer.Deserialize<List<T>>(jsonString);
    }
}
