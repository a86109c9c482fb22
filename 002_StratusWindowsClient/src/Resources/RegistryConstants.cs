namespace Stratus.WindowsClient.Resources;

public static class RegistryConstants
{
    private const string UninstallKey = "Microsoft\\Windows\\CurrentVersion\\Uninstall\\EvsaTix\\";

    /// <summary>
    /// The product's Add/Remove Programs key, ending with a backslash so that a value name can be
    /// appended. The installer is a 32-bit program, so on a 64-bit system its key lies under
    /// WOW6432Node.
    /// </summary>
    public static string GetArpFromArchitecture()
    {
        return Environment.Is64BitOperatingSystem
                   ? "HKLM\\SOFTWARE\\WOW6432Node\\" + UninstallKey
                   : "HKLM\\SOFTWARE\\" + UninstallKey;
    }
}
