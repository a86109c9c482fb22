using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// The settings that the configurator's set command sends; a field left null is not changed.
/// </summary>
public class ConfigurationContract
{
    public string ProfileLink { get; set; }
    public string Password { get; set; }
    public string Username { get; set; }
    public string AuthenticationCertificatePath { get; set; }
    public string AuthenticationCertificatePassword { get; set; }
    public string LocalComputerCertificateName { get; set; }
    public string LogLevel { get; set; }

    [JsonIgnore]
    public bool IsEmpty => new[]
    {
        ProfileLink, Password, Username, AuthenticationCertificatePath, AuthenticationCertificatePassword,
        LocalComputerCertificateName, LogLevel
    }.All(string.IsNullOrEmpty);
}
