using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// The profile configurations waiting to be created, by configuring collective identifier.
/// </summary>
public class ProfileConfigurationsContract : IDpApiKeychainContract
{
    [JsonPropertyName("profileConfigurations")]
    public Dictionary<string, string> ProfileConfigurations { get; set; } = new();

    Dictionary<string, string> IDpApiKeychainContract.Entries => ProfileConfigurations;
}
