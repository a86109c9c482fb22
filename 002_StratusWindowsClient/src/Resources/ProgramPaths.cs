namespace Stratus.WindowsClient.Resources;

/// <summary>
/// Folders and files where the client keeps its logs, profiles, secrets and temporary files.
/// </summary>
public static class ProgramPaths
{
    private const string ProductFolder = "EvsaTix";

    public static readonly string TempEvsaTixPath = Path.Combine(Path.GetTempPath(), ProductFolder);

    public static string GetLogsPath()
    {
        return Path.Combine(GetLocalFolder(), "Logs");
    }

    /// <summary>
    /// The DPAPI file of the profiles of the account the process runs as.
    /// </summary>
    public static string GetLocalProfilePath()
    {
        return Path.Combine(GetLocalFolder(), "Profiles.dat");
    }

    /// <summary>
    /// The DPAPI file of the profiles of a service (the headless service's), apart from a user's.
    /// </summary>
    public static string GetLocalServiceProfilePath()
    {
        return Path.Combine(GetLocalFolder(), "ServiceProfiles.dat");
    }

    /// <summary>
    /// The DPAPI file of the profile configurations waiting to be created.
    /// </summary>
    public static string GetLocalProfileConfigurationsPath()
    {
        return Path.Combine(GetLocalFolder(), "ProfileConfigurations.dat");
    }

    /// <summary>
    /// The DPAPI file of the OIDC refresh tokens.
    /// </summary>
    public static string GetRefreshTokensPath()
    {
        return Path.Combine(GetLocalFolder(), "RefreshTokens.dat");
    }

    /// <summary>
    /// The DPAPI file of the certificates that the certificate manager of that name stores by name.
    /// </summary>
    public static string GetCertificatesPath(string name)
    {
        return Path.Combine(GetLocalFolder(), name + "Certificates.dat");
    }

    /// <summary>
    /// The profile folder of the account the process runs as (the user's, or the service account's);
    /// created if missing, as a missing one would give a path relative to the working folder.
    /// </summary>
    private static string GetLocalFolder()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), ProductFolder);
    }
}
