/*
 * Turns a configurator request into changes on IConfiguratorManager. Each setting present in the
 * contract is applied and reported as one ResultContract, so a single request can partly succeed.
 * It also answers which settings are configured, and builds the readable listing of the stored
 * configuration, with the profile names taken from Setup. Failures in a setting are caught and
 * become results with Success false rather than exceptions.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using System.Web;

namespace Shared.Service.Configurator;

/// <summary>
/// Applies what the configurator sends to a service's configuration, one result for each
/// setting, and tells what is configured.
/// </summary>
public class ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
{
    /// <summary>
    /// Configured as soon as any profile link is stored.
    /// </summary>
    public ConfiguredResponse GetControllerUrlResponse() => new(configuratorManager.ControllerUrl != null);

    /// <summary>
    /// Whether the profile link names the identity provider to sign in with.
    /// </summary>
    public ConfiguredResponse GetProviderResponse() =>
        new(!string.IsNullOrEmpty(HttpUtility.ParseQueryString(configuratorManager.ControllerUrl?.Query ?? "")["idp"]));

    /// <summary>
    /// With ignoreAuthenticationParameters, credentials and certificates are left alone (the user
    /// signs in instead).
    /// </summary>
    public ConfigurationResponseContract Apply(ConfigurationContract contract, bool ignoreAuthenticationParameters)
    {
        var response = new ConfigurationResponseContract();
        // Settings are applied only when given: an empty field adds no result and keeps the stored
        // value.
        if (!string.IsNullOrEmpty(contract.ProfileLink))
        {
            response.Results.Add(ApplyProfileLink(contract.ProfileLink));
        }

        if (!ignoreAuthenticationParameters)
        {
            // Either field alone triggers the credential step, which then fails because it needs
            // both.
            if (!string.IsNullOrEmpty(contract.Username) || !string.IsNullOrEmpty(contract.Password))
            {
                response.Results.Add(ApplyCredentials(contract.Username, contract.Password));
            }

            if (!string.IsNullOrEmpty(contract.AuthenticationCertificatePath))
            {
                response.Results.Add(ApplyCertificate(contract.AuthenticationCertificatePath, contract.AuthenticationCertificatePassword));
            }

            if (!string.IsNullOrEmpty(contract.LocalComputerCertificateName))
            {
                // The name is stored without any check, so this step always reports success.
                configuratorManager.LocalComputerCertificateName = contract.LocalComputerCertificateName;
                response.Results.Add(Result(true, $"Certificate '{contract.LocalComputerCertificateName}' of the computer's store will be used."));
            }
        }

        // The log level is applied whether or not authentication parameters are ignored.
        if (!string.IsNullOrEmpty(contract.LogLevel))
        {
            response.Results.Add(ApplyLogLevel(contract.LogLevel));
        }

        return response;
    }

    public void RemoveConfiguration() => configuratorManager.Wipe();

    /// <summary>
    /// The configuration the service runs with, one line a setting.
    /// </summary>
    public StoredConfigurationContract GetStoredConfiguration()
    {
        // Missing values show as "-"; the log level falls back to the level currently in force.
        var configs = new List<InformationContract>
        {
            new() { Response = $"Profile: {configuratorManager.ControllerUrl?.ToString() ?? "-"}" },
            new() { Response = $"Username: {configuratorManager.GetCredentials()?.Username ?? "-"}" },
            new() { Response = $"Local computer certificate: {configuratorManager.LocalComputerCertificateName ?? "-"}" },
            new() { Response = $"Log level: {configuratorManager.LogLevel ?? Log.Level.ToString()}" },
            new() { Response = $"Profiles: {string.Join(", ", setup.FetchAllProfiles().Select(profile => profile.Name))}" }
        };
        return new StoredConfigurationContract { Configs = configs };
    }

    private ResultContract ApplyProfileLink(string profileLink)
    {
        try
        {
            // Throws UrlException for a link it rejects, so ControllerUrl is only replaced by a
            // valid link.
            UrlFormatter.ValidateControllerUrl(profileLink, null, out _);
            configuratorManager.ControllerUrl = new Uri(profileLink);
            return Result(true, "Profile link set.");
        }
        catch (UrlException e)
        {
            Log.Warn(e.Message);
            return Result(false, $"Profile link not set: {e.UserFriendlyError}");
        }
    }

    private ResultContract ApplyCredentials(string username, string password)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return Result(false, "Credentials not set: both username and password are needed.");
        }

        configuratorManager.StoreCredentials(new Credentials(username, password));
        return Result(true, $"Credentials of '{username}' set.");
    }

    private ResultContract ApplyCertificate(string path, string password)
    {
        try
        {
            // The file is read from the given path by this process; a read or certificate error is
            // caught below and becomes a failed result, and the name is stored only after the
            // certificate was.
            var name = configuratorManager.StoreAuthenticationCertificate(File.ReadAllBytes(path), password);
            configuratorManager.AuthenticationCertificateName = name;
            return Result(true, $"Authentication certificate '{name}' set.");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Log.Warn($"Authentication certificate not set: {e.Message}");
            return Result(false, $"Authentication certificate not set: {e.Message}");
        }
    }

    private ResultContract ApplyLogLevel(string logLevel)
    {
        // Null for any text ToLogLevel does not recognize, which fails the step with the allowed
        // names.
        var level = logLevel.ToLogLevel();
        if (level == null)
        {
            return Result(false, $"Log level '{logLevel}' is not one of info, debug, trace.");
        }

        // The lowercased text is stored and the level takes effect at once, without waiting for a
        // reload.
        configuratorManager.LogLevel = logLevel.ToLowerInvariant();
        Log.Level = level.Value;
        return Result(true, $"Log level set to '{logLevel}'.");
    }

    private static ResultContract Result(bool success, string response) => new() { Success = success, Response = response };
}
