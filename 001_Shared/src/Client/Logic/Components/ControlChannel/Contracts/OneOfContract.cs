using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A group of remedies of which the user completes one.
/// </summary>
public class OneOfContract
{
    [JsonPropertyName("groupId")]
    public string GroupId { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }

    [JsonPropertyName("actions")]
    public List<RemedyContract> Actions { get; set; }
}
