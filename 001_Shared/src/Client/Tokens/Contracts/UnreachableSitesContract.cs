using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// Tells a gateway which sites the client cannot reach.
/// </summary>
public class UnreachableSitesContract : IGatewayContract
{
    [JsonPropertyName("sites")]
    public IEnumerable<string> Sites { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
