using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A gateway's notice that it removed the client's session.
/// </summary>
public class SessionRemovedContract
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; }
}
