namespace Stratus.WindowsClient.SettingsManagement.DpApi;

/// <summary>
/// The content of a <see cref="DpApiKeychain{T}"/> file: its entries by id.
/// </summary>
public interface IDpApiKeychainContract
{
    Dictionary<string, string> Entries { get; }
}
