using System.Net.NetworkInformation;
using Shared.Base.Types;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// What the platform tells about the device, for the device claims and the Controller.
/// </summary>
public interface ISystemInformationProvider
{
    Os OsInformation { get; }

    DeviceInfo DeviceInfo { get; }

    bool IsAdmin();

    string GetClientVersion();

    string GetLocale();

    ComparableDictionary GetCustomClaims();

    ComparableList GetMacAddresses();

    IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces();

    IEnumerable<string> GetDnsSuffixes();

    bool IsFirewallEnabled();

    /// <summary>
    /// The DNS suffixes without empty entries and repeats.
    /// </summary>
    IEnumerable<string> GetFilteredDnsSuffixes() =>
        GetDnsSuffixes().Where(suffix => !string.IsNullOrWhiteSpace(suffix)).Distinct(StringComparer.OrdinalIgnoreCase);

    bool IsMultiUser() => false;

    string GetCurrentUser() => null;

    /// <summary>
    /// What a web client's browser tells about the device; other clients know it themselves.
    /// </summary>
    void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
    }

    /// <summary>
    /// The log files and folders a log package takes, each with its label.
    /// </summary>
    IEnumerable<(string path, string type)> GetLogPaths() => [];
}
