/*
 * Holds one remedy as read from a gateway's JSON. Each property is bound to its camelCase JSON key
 * by JsonPropertyName, so System.Text.Json matches the keys whatever the C# names are.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// One remedy a gateway asks for: Type is "display-message", "otp-authentication",
/// "password-authentication" or "reason".
/// </summary>
public class RemedyContract
{
    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string ActionIdentifier { get; set; }

    [JsonPropertyName("claimSuffix")]
    public string ClaimSuffix { get; set; }

    /// <summary>
    /// ProviderId is text here, while OtpContract carries a provider id as a Guid.
    /// </summary>
    [JsonPropertyName("providerId")]
    public string ProviderId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; }
}
