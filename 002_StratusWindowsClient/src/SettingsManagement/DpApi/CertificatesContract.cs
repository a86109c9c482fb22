using System.Text.Json.Serialization;

namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// The certificates that CertificateManager stores by name, base64 encoded.
/// </summary>
public class CertificatesContract : IDpApiKeychainContract
{
    [JsonPropertyName("certificates")]
    public Dictionary<string, string> Certificates { get; set; } = new();

    Dictionary<string, string> IDpApiKeychainContract.Entries => Certificates;
}
