/*
 * An empty settings class, and a change notice serialized as type and value. Either field is left
 * out of the JSON when it holds 0 or false.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types;

public class UiSettings
{
}

public class UiSettingsChanged
{
    // One of Enums.UiSettingsChanged
    [JsonPropertyName("type")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Type;

    [JsonPropertyName("value")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool Value;
}
