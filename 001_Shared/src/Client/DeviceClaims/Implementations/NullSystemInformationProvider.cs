/*
 * Reports fixed device details: the OS name and version are the same string from
 * PlatformInformation.PrintOs, and every other answer is a constant or an empty collection.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class NullSystemInformationProvider : ISystemInformationProvider
    {
        public Os OsInformation
        {
            get
            {
                string version;
                var name = version = PlatformInformation.PrintOs();
                var arch = "x64";
                // DeviceInfo here is a fresh object whose MachineName is null, so the Os is built
                // with a null machine name.
                return new Os(name, version, "x", "desktop", arch, DeviceInfo.MachineName);
            }
        }

        /// <summary>
        /// Each read builds a new DeviceInfo with a new random GUID, so two reads of DeviceId never
        /// match.
        /// </summary>
        public DeviceInfo DeviceInfo => new DeviceInfo()
        {
            DeviceId = System.Guid.NewGuid().ToString(),
            MachineName = null,
            Platform = "all"
        };

        public bool IsAdmin() => false;
        public string GetClientVersion() => "1.0";
        public string GetLocale() => "en_us";

        public ComparableDictionary GetCustomClaims() =>
            new ComparableDictionary(new Dictionary<string, object> { { "custom", "custom1" } });

        public ComparableList GetMacAddresses() => new ComparableList();
        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => Array.Empty<NetworkInterface>();
        public IEnumerable<string> GetDnsSuffixes() => Array.Empty<string>();
        public bool IsFirewallEnabled() => false;
    }
}
