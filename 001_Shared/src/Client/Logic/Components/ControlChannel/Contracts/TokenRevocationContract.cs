using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A gateway's notice that a token is revoked.
/// </summary>
public class TokenRevocationContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; }

    [JsonPropertyName("timeLeft")]
    public int TimeLeft { get; set; }
}
