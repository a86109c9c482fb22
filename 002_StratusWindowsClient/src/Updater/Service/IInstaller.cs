namespace Stratus.WindowsClient.Updater.Service;

/// <summary>
/// Installs the client from an installer file the user's session hands over.
/// </summary>
public interface IInstaller
{
    /// <summary>
    /// False when the installer was refused (another install running, not verified).
    /// </summary>
    bool RunFromPath(string path);
}
