using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// The OIDC refresh tokens, by id.
/// </summary>
public class RefreshTokensContract : IDpApiKeychainContract
{
    [JsonPropertyName("refreshTokens")]
    public Dictionary<string, string> RefreshTokens { get; set; } = new();

    Dictionary<string, string> IDpApiKeychainContract.Entries => RefreshTokens;
}
