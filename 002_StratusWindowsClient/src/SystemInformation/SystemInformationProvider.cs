using System.Globalization;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using Optional.Unsafe;
using Shared.Base.Types;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Stratus.WindowsClient.Plap;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.SystemInformation;

/// <summary>
/// What the client tells the Controller about this Windows device: the system, the device id the
/// retriever finds, the network and the firewall; and where its logs are.
/// </summary>
public class SystemInformationProvider(IDeviceIdRetriever deviceIdRetriever) : ISystemInformationProvider
{
    private readonly PlapImpersonator _impersonator;

    /// <summary>
    /// For the pre-logon service: whether the user is an administrator is asked as the user of the
    /// UI connected to it, if any.
    /// </summary>
    public SystemInformationProvider(IDeviceIdRetriever deviceIdRetriever, PlapImpersonator impersonator) : this(deviceIdRetriever)
    {
        _impersonator = impersonator;
    }

    private static readonly RegistryQuery FirewallQuery =
        new("HKLM", "SYSTEM\\CurrentControlSet\\Services\\SharedAccess\\Parameters\\FirewallPolicy\\StandardProfile", "EnableFirewall");

    public Os OsInformation =>
        new("Windows", Environment.OSVersion.Version.ToString(), "Windows", "desktop", RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            Environment.MachineName);

    public DeviceInfo DeviceInfo => new()
    {
        DeviceId = deviceIdRetriever.RetrieveDeviceId().ValueOrDefault(),
        MachineName = Environment.MachineName,
        Platform = "windows"
    };

    public bool IsAdmin() => _impersonator?.ImpersonateOrRun(() => Environment.IsPrivilegedProcess) ?? Environment.IsPrivilegedProcess;

    public string GetClientVersion() => Assembly.GetExecutingAssembly().GetName().Version?.ToString();

    public string GetLocale() => CultureInfo.CurrentUICulture.Name;

    public ComparableDictionary GetCustomClaims() => new(new Dictionary<string, object>());

    public ComparableList GetMacAddresses() =>
        new(GetFilteredNetworkInterfaces().Select(networkInterface => networkInterface.GetPhysicalAddress().ToString())
                                          .Where(address => address.Length > 0).ToList());

    /// <summary>
    /// The interfaces that are up, without the loopback and tunnel interfaces.
    /// </summary>
    public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(networkInterface =>
            networkInterface.OperationalStatus == OperationalStatus.Up &&
            networkInterface.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel));

    public IEnumerable<string> GetDnsSuffixes() =>
        GetFilteredNetworkInterfaces().Select(networkInterface => networkInterface.GetIPProperties().DnsSuffix);

    public bool IsFirewallEnabled() => RegistryManager.ReadRegValueInt(FirewallQuery) == 1;

    public IEnumerable<(string path, string type)> GetLogPaths() => [(ProgramPaths.GetLogsPath(), "client")];
}
