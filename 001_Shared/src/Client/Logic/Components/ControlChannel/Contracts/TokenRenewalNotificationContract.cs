using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// A gateway's notice that a token has to be renewed.
/// </summary>
public class TokenRenewalNotificationContract
{
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("timeLeft")]
    public int TimeLeft { get; set; }
}
