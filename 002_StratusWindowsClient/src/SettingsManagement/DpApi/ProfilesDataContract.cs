using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// The profiles of the user, by profile id.
/// </summary>
public class ProfilesDataContract : IDpApiKeychainContract
{
    [JsonPropertyName("profiles")]
    public Dictionary<string, string> Profiles { get; set; } = new();

    Dictionary<string, string> IDpApiKeychainContract.Entries => Profiles;
}
