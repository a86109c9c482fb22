using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A gateway's request to collect the client's logs for the log request Id.
/// </summary>
public class SendLogsContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; }
}
