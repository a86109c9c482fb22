namespace Shared.Utility.Version;

/// <summary>
/// Supplies the application version where the entry assembly's metadata does not tell it.
/// </summary>
public interface IAppVersionFetcher
{
    ApplicationVersion Version();
}
