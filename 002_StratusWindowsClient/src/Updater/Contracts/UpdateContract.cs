/*
 * Maps a JSON object's "path" property onto a nullable string.
 */
using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.Updater.Contracts;

public class UpdateContract
{
    [JsonPropertyName("path")] public string? Path { get; set; }
}
