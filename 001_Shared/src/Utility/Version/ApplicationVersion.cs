/*
 * Holds an application name and version string and supplies the current one. Current uses
 * VersionFetcher when one is set, otherwise the entry assembly's name and informational version,
 * with a fixed default when there is no entry assembly.
 */
using System.Reflection;

namespace Shared.Utility.Version;

public class ApplicationVersion
{
    public ApplicationVersion(string name, string? version)
    {
        Name = name;
        Version = version;
    }

    public string Name { get; private set; }
    public string? Version { get; private set; }

    public static IAppVersionFetcher? VersionFetcher { get; set; } = null;

    public override string ToString()
    {
        return Name + " " + Version;
    }

    public static ApplicationVersion Current()
    {
        if (VersionFetcher != null)
        {
            return VersionFetcher.Version();
        }

        var assembly = Assembly.GetEntryAssembly();
        if (assembly == null)
        {
            return new ApplicationVersion("Evsatix SDP Service", "0.0.0");
        }

        var versionAttribute = (AssemblyInformationalVersionAttribute?)assembly.GetCustomAttribute(
            typeof(AssemblyInformationalVersionAttribute));
        // Version is null when the assembly has no informational version attribute, and ToString
        // then ends with a trailing space.
        return new ApplicationVersion(assembly.GetName().Name, versionAttribute?.InformationalVersion);
    }
}
