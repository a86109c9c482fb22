/*
 * Supplies device information for a browser client: most answers are fixed or empty, while locale,
 * OS name, device ID and browser details arrive through SetWebInformation. Until that call, locale
 * and OS name are null and OsInformation reports an empty family. Log paths are two subfolders of
 * the directory given at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using JetBrains.Annotations;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Debug;
using Shared.Utility.Version;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class WebSystemInformationProvider : ISystemInformationProvider
    {
        private readonly string _logDirectory;
        private string _locale;
        private string _osName;
        private BrowserInformation _browser;

        public WebSystemInformationProvider(string logDirectory)
        {
            _logDirectory = logDirectory;
        }

        public Os OsInformation
        {
            get
            {
                var family = ParseFamily(_osName);
                // For _osName "Ubuntu 22.04" this gives family "linux"; version and architecture
                // are always "unknown", and the device type is null until browser details are set.
                return new Os(_osName, "unknown", family, _browser?.DeviceType, "unknown", DeviceInfo.MachineName);
            }
        }

        /// <summary>
        /// Created once, so the DeviceId set later persists; MachineName is that of the machine
        /// running this process, not the browser's.
        /// </summary>
        public DeviceInfo DeviceInfo { get; } =
            new DeviceInfo() { MachineName = System.Environment.MachineName, Platform = "web" };

        public ComparableList GetMacAddresses() => new ComparableList();
        public IEnumerable<NetworkInterface> GetFilteredNetworkInterfaces() => Array.Empty<NetworkInterface>();
        public IEnumerable<string> GetDnsSuffixes() => Array.Empty<string>();

        public string GetClientVersion() => ApplicationVersion.Current().Version;

        public ComparableDictionary GetCustomClaims()
        {
            // The browser object itself is the claim value, null before SetWebInformation or when
            // none was passed.
            return new ComparableDictionary((new Dictionary<string, object>
            {
                { "browser", _browser }
            }));
        }

        private static string ParseFamily(string osName)
        {
            var name = osName?.ToLower();
            if (name == null) return "";

            // Checks run in this order on the lower-cased name: "macOS 14" gives "macOS", while
            // "Mac OS X" matches nothing and comes back as "mac os x".
            if (name.Contains("ubuntu") || name.Contains("fedora") || name.Contains("centos"))
                return "linux";
            if (name.Contains("macos"))
                return "macOS";
            if (name.Contains("windows"))
                return "windows";
            return name;
        }

        public string GetLocale() => _locale;
        public bool IsAdmin() => false;
        public bool IsFirewallEnabled() => false;

        /**
         * Set information from the front-end, collected with JavaScript 
         */
        public void SetWebInformation(string locale, string osName, string deviceId, [CanBeNull] object browser)
        {
            // locale must not be null, or ToLower throws; browser must be a BrowserInformation or
            // null, or the cast throws.
            _locale = locale.ToLower();
            _osName = osName;
            DeviceInfo.DeviceId = deviceId;
            _browser = (BrowserInformation)browser;
            if (_browser != null)
            {
                Log.Info($"Browser: {_browser.Name} {_browser.Version}, " +
                         $"Web Engine: {_browser.Engine}, " +
                         $"TimeZone: {_browser.TimeZone}, " +
                         $"DeviceType: {_browser.DeviceType}, " +
                         $"CPUArch: {_browser.CpuArch}, " +
                         $"IsJavaEnabled: {_browser.IsJavaEnabled}, " +
                         $"ScreenResolution: {_browser.ScreenWidth}x{_browser.ScreenHeight}, " +
                         $"Nr. of Plugins: {_browser.Plugins?.Length}");
            }
        }

        public IEnumerable<(string path, string type)> GetLogPaths()
        {
            // _logDirectory must not be null here, or Path.Combine throws.
            return new[]
            {
                (Path.Combine(_logDirectory, "application"), "application"),
                (Path.Combine(_logDirectory, "driver"), "driver")
            };
        }
    }
}
