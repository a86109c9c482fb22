namespace Stratus.WindowsClient.Configurator.Options;

public static class Constants
{
    /// <summary>
    /// The profile link shown in the configurator's help examples.
    /// </summary>
    public const string DefaultProfileUrl = "https://profile.example/profile.zip";
}
