using System.Text.Json.Serialization;

namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// The tokens a client shows: to a gateway at login and on token updates, and to the Controller
/// in the authorization header. The names are read by the servers.
/// </summary>
public class AuthTokenContract : IGatewayContract
{
    [JsonPropertyName("claimsToken")]
    public string ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    public string UntrustedClaimsToken { get; set; }

    [JsonPropertyName("entitlementToken")]
    public string EntitlementToken { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }
}
