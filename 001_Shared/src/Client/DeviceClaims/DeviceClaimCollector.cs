/*
 * Builds the claim set a client reports about its device and answers on-demand claim queries.
 * GetSystemClaims starts from the provider's custom claims, adds environment-variable claims for
 * service client types, then adds fixed keys for admin status, version, OS, locale, firewall, MAC
 * addresses, DNS suffixes, multi-user, client IPs, client type and, when known, the current user.
 * RenewAndMigrateClaims wraps that result in a new token and copies over the keys listed in
 * MigrateKeys. The managed app config methods parse a flat JSON string map and store it through
 * the settings manager. They take the controller URL from its ag_url key and expose its other keys
 * as claims.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Web;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;

namespace Shared.Client.DeviceClaims
{
    public static class DeviceClaimCollector
    {
        /// <summary>
        /// Environment variables whose names start with this prefix become claims in
        /// GetEnvironmentVariableClaims; the match is case-sensitive and the prefix is cut off
        /// before the name is converted.
        /// </summary>
        public static string ClaimPrefix = "EVSATIX_CLAIM_";  // "EVSATIX_" is reserved
        public static string ManagedAppConfigMainKey = "ag_config";
        /// <summary>
        /// ProcessManagedAppConfig reads the controller URL from this key; since it begins with
        /// "ag_", ManagedAppConfigDeviceClaims never turns it into a claim.
        /// </summary>
        public static string ManagedAppConfigControllerUrl = "ag_url";

        public static string CurrentUser = "currentUser";

        private const string NameAdminClaim = "isUserAdmin";
        private const string NameClientVersion = "clientVersion";
        private const string NameOs = "os";
        private const string NameLocale = "language";
        private const string NameFirewallEnabled = "isFirewallEnabled";
        private const string NameMacAddresses = "macAddresses";
        private const string NameDnsSuffixes = "dnsSuffixes";
        private const string NameClientIps = "clientIPs";
        private const string NameMultiUser = "isMultiUser";
        private const string NameClientType = "clientType";

        /// <summary>
        /// Keys copied from the previous token by RenewAndMigrateClaims; every other claim is
        /// recomputed from the system on renewal.
        /// </summary>
        private static readonly List<string> MigrateKeys = new List<string>()
            {
                "reason"
            };

        /// <summary>
        /// Groups the three service client types; only these receive environment-variable claims in
        /// GetSystemClaims.
        /// </summary>
        public static bool IsServiceType(this ClientType clientType)
        {
            switch (clientType)
            {
                case ClientType.Service:
                case ClientType.ServiceWithoutBundledWGC:
                case ClientType.ServiceWithBundledWGC:
                    return true;
                default:
                    return false;
            }
        }

        public static ComparableDictionary GetSystemClaims(this ISystemInformationProvider systemInformationProvider, ClientType clientType)
        {
            // A null result from the provider is replaced by an empty dictionary so the claims
            // below always have a target.
            var customClaims = systemInformationProvider.GetCustomClaims() ?? new Dictionary<string, object>();

            if (IsServiceType(clientType))
            {
                foreach (var claim in GetEnvironmentVariableClaims())
                {
                    // Trigger exception when value already exists
                    customClaims.Add(claim.Key, claim.Value);
                }
            }

            var isUserAdmin = systemInformationProvider.IsAdmin();
            customClaims.Add(NameAdminClaim, isUserAdmin);

            var clientVersion = systemInformationProvider.GetClientVersion();
            customClaims.Add(NameClientVersion, clientVersion);

            var os = systemInformationProvider.OsInformation;
            customClaims.Add(NameOs, os);

            var locale = systemInformationProvider.GetLocale();
            customClaims.Add(NameLocale, locale);

            var firewallEnabled = systemInformationProvider.IsFirewallEnabled();
            customClaims.Add(NameFirewallEnabled, firewallEnabled);

            // Trigger exception when value already exists
            var macAddresses = systemInformationProvider.GetMacAddresses();
            customClaims.Add(NameMacAddresses, macAddresses);

            // Trigger exception when value already exists
            try
            {
                // The catch covers both the provider call and the Add, so a failure here only
                // drops the dnsSuffixes claim with a warning while the remaining claims are still
                // collected.
                var dnsSuffixes = new ComparableList(systemInformationProvider.GetFilteredDnsSuffixes());
                customClaims.Add(NameDnsSuffixes, dnsSuffixes);
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to collect DNS suffixes: {e.Message}");
            }

            // Trigger exception when value already exists
            customClaims.Add(NameMultiUser, systemInformationProvider.IsMultiUser());

            // Trigger exception when value already exists
            var clientIps = (clientType == ClientType.AppContainer02 || clientType == ClientType.GnomeOnDemand) ? new ComparableList() : GetClientIps();
            // The two client types tested above get an empty list without enumerating network
            // interfaces; every other type collects addresses through GetClientIps.
            customClaims.Add(NameClientIps, clientIps);

            // Trigger exception when value already exists
            customClaims.Add(NameClientType, clientType.ToString().ToLower());

            // Trigger exception when value already exists
            var currentUser = systemInformationProvider.GetCurrentUser();
            // The currentUser claim is added only when the provider returns a non-empty name;
            // otherwise the key is absent rather than empty.
            if (!string.IsNullOrEmpty(currentUser))
            {
                customClaims.Add(CurrentUser, currentUser);
            }

            return new ComparableDictionary(customClaims);
        }

        /// <summary>
        /// Evaluates one on-demand claim by mapping its Command to the matching provider call,
        /// passing the "path" or "name" parameter as the command requires. An unknown command
        /// yields null, and so does any exception from the parameter lookup or provider call; such
        /// exceptions are logged with the claim name rather than rethrown.
        /// </summary>
        public static object GetOnDemandClaimValue(this IOnDemandClaimProvider onDemandClaimProvider, Logic.Components.Controller.Contracts.OnDemandClaimContract onDemandClaim)
        {
            try
            {
                switch (onDemandClaim.Command)
                {
                    case "fileExists":
                        return onDemandClaimProvider.FileExists(onDemandClaim.Parameters["path"]);
                    case "fileSize":
                        return onDemandClaimProvider.FileSize(onDemandClaim.Parameters["path"]);
                    case "fileCreated":
                        return onDemandClaimProvider.FileCreated(onDemandClaim.Parameters["path"]);
                    case "fileUpdated":
                        return onDemandClaimProvider.FileUpdated(onDemandClaim.Parameters["path"]);
                    case "fileVersion":
                        return onDemandClaimProvider.FileVersion(onDemandClaim.Parameters["path"]);
                    case "fileSha512":
                        return onDemandClaimProvider.FileSHA512(onDemandClaim.Parameters["path"]);
                    case "processRunning":
                        return onDemandClaimProvider.ProcessRunning(onDemandClaim.Parameters["name"]);
                    case "processList":
                        // Duplicate process names are removed before the list is wrapped, so each
                        // name appears once.
                        return new ComparableList(onDemandClaimProvider.ProcessList().Distinct().ToList());
                    case "serviceRunning":
                        return onDemandClaimProvider.ServiceRunning(onDemandClaim.Parameters["name"]);
                    case "serviceList":
                        return onDemandClaimProvider.ServiceList();
                    case "regExists":
                        return onDemandClaimProvider.RegExists(onDemandClaim.Parameters["path"]);
                    case "regQuery":
                        return onDemandClaimProvider.RegQuery(onDemandClaim.Parameters["path"]);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"On-demand claim '{onDemandClaim.ClaimName}' retrieval failed with error. Reason: {e.Message}");
            }

            return null;
        }

        /// <summary>
        /// Builds a fresh token from current system claims, then copies only those MigrateKeys
        /// entries that exist in the old token's plain claims, so old values of recomputed claims
        /// are not carried over.
        /// </summary>
        public static DeviceClaimsToken RenewAndMigrateClaims(this ISystemInformationProvider systemInformationProvider, DeviceClaimsToken oldToken, ClientType clientType)
        {
            // First create a new token from system information
            var updatedToken = new DeviceClaimsToken();

            var systemClaims = GetSystemClaims(systemInformationProvider, clientType);
            updatedToken.AddClaims(systemClaims);

            foreach (var migrateKey in MigrateKeys)
            {
                // Migrate claims from old token
                if (oldToken.Plain.TryGetValue(migrateKey, out var value))
                {
                    updatedToken.AddClaim(migrateKey, value);
                }
            }

            return updatedToken;
        }

        /// <summary>
        /// Collects unicast addresses of interfaces that are up and whose name does not contain
        /// "teredo" in any case. It drops IPv6 link-local, loopback and IPv4 addresses beginning
        /// 169.254., and removes duplicates across interfaces. If enumeration throws
        /// NetworkInformationException, the addresses gathered before the failure are still
        /// returned.
        /// </summary>
        private static ComparableList GetClientIps()
        {
            // https://stackoverflow.com/questions/6803073/get-local-ip-address
            var ipAddresses = new List<string>();

            try
            {
                foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces().Where(i => i.OperationalStatus == OperationalStatus.Up && !i.Name.ToLower().Contains("teredo")))
                {
                    ipAddresses.AddRange(networkInterface.GetIPProperties().UnicastAddresses.Where(
                        ipInfo => !ipInfo.Address.IsIPv6LinkLocal &&
                                  !IPAddress.IsLoopback(ipInfo.Address) &&
                                  !ipInfo.Address.ToString().StartsWith("169.254.")).Select(ipInfo => ipInfo.Address.ToString()));
                }
            }
            catch (NetworkInformationException e)
            {
                Log.Warn($@"Unable to get client IPs for device claims: {e.GetMessage()}");
            }
            return new ComparableList(ipAddresses.Distinct().ToList());

        }

        /// <summary>
        /// Returns the distinct hardware addresses of non-loopback interfaces as
        /// PhysicalAddress.ToString gives them (hex digits without separators); interfaces with an
        /// empty physical address are skipped, and a NetworkInformationException gives an empty
        /// list.
        /// </summary>
        public static ComparableList GetMacAddresses()
        {
            // https://stackoverflow.com/questions/850781/get-mac-address-using-net-c-sharp
            try
            {
                return new ComparableList(NetworkInterface.GetAllNetworkInterfaces()
                    .Where(
                        nic => !String.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()) &&
                               nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(nic => nic.GetPhysicalAddress().ToString()).Distinct());
            }
            catch (NetworkInformationException e)
            {
                Log.Warn($"Unable to collect Mac address for device claims: {e.GetMessage()}");
            }

            return new ComparableList();
        }

        /// <summary>
        /// Parses managedAppConfig and fills the Dictionary
        /// Format: {	"ag_config": { "USER": "jdoe" } }
        ///
        /// Keys, which start with "ag_" are used by EvsaTix internally and are filtered.
        /// </summary>
        public static Dictionary<string, object> ManagedAppConfigDeviceClaims(this ISettingsManager settingsManager)
        {
            var claims = new Dictionary<string, object>();

            var provisionedConfig = settingsManager.ManagedAppConfig;

            if (!string.IsNullOrEmpty(provisionedConfig))
            {
                try
                {
                    // The config is parsed as a flat string-to-string JSON object; only
                    // FormatException is caught here, so other parsing errors reach the caller.
                    var map = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig, null);
                    foreach (var key in map.Keys)
                    {
                        // Keys with the "ag_" prefix, such as ag_url, are settings rather than
                        // claims; the comparison is case-sensitive, so a key like "AG_X" would
                        // still become a claim.
                        if (!key.StartsWith("ag_", StringComparison.InvariantCulture))
                        {
                            claims.Add(key, map[key]);
                        }
                    }
                }
                catch (FormatException ex)
                {
                    Log.Error($"Error while loading managed app config: {ex}");
                }
            }

            return claims;
        }

        /// <summary>
        /// Reads all environment variables and turns each one carrying ClaimPrefix into a
        /// camel-case claim name mapped to the variable's value. Two variables that reduce to the
        /// same name, such as suffixes A_B and A__B, which both give "aB", make Add throw
        /// ArgumentException.
        /// </summary>
        public static IDictionary<string, string> GetEnvironmentVariableClaims()
        {
            TextInfo textInfo = System.Globalization.CultureInfo.CurrentCulture.TextInfo;

            var customClaims = new Dictionary<string, string>();

            var variables = Environment.GetEnvironmentVariables();
            foreach (var variable in variables.Keys)
            {
                if (((string)variable).StartsWith(ClaimPrefix))
                {
                    // Example: EVSATIX_CLAIM_DEVICE_OWNER becomes "device owner", then
                    // "DeviceOwner", then "deviceOwner".
                    var claimName = ((string)variable)[ClaimPrefix.Length..].ToLower().Replace("_", " ");
                    // ToTitleCase uses the current culture, so casing of non-ASCII letters can
                    // depend on the machine's culture; for suffix SITE_ID the steps give "site
                    // id", "Site Id", "SiteId" and finally "siteId".
                    var valueCamelCase = textInfo.ToTitleCase(claimName).Replace(" ","");
                    var firstLetterToLower = valueCamelCase[0].ToString().ToLower();
                    var valueCamelCaseFirstLetterLowerCase = firstLetterToLower + valueCamelCase[1..];
                    customClaims.Add(valueCamelCaseFirstLetterLowerCase, Environment.GetEnvironmentVariable((string)variable));
                }
            }

            return customClaims;
        }

        /// <summary>
        /// Loads the ManagedAppConfig and if different stores it.
        /// May also update the Controller URL.
        /// </summary>
        public static void ProcessManagedAppConfig(this ISettingsManager settingsManager, string provisionedConfig, bool enforced)
        {
            try
            {
                if (string.IsNullOrEmpty(provisionedConfig))
                {
                    Log.Info("No managed app config found.");
                    return;
                }

                Log.Info("Loading managed app config: " + provisionedConfig);

                if (!enforced && (provisionedConfig == settingsManager.ManagedAppConfig))
                {
                    return;
                }

                // Parsing happens before anything is stored, so a config that fails to parse, or
                // whose ag_url is not a valid absolute URI (new Uri throws), is logged by the
                // outer catch and the previous config stays in place.
                var config = Serializer.ToObject<Dictionary<string, string>>(provisionedConfig, null);
                var groupUrl = config.TryGetValue(ManagedAppConfigControllerUrl, out var configuredUrl) ? configuredUrl : null;
                if (!string.IsNullOrEmpty(groupUrl))
                {
                    Log.Info("Loading managed controller url: " + groupUrl);

                    var controllerUrl = new Uri(groupUrl);
                    // The URL is written only when it is well formed and differs from the current
                    // controller URL.
                    if (controllerUrl.IsWellFormedOriginalString() && (settingsManager.ControllerUrl != controllerUrl))
                    {
                        settingsManager.ControllerUrl = controllerUrl;
                    }
                    else
                    {
                        Log.Error("Invalid controller url in app config: " + groupUrl);
                    }
                }

                if (settingsManager.ManagedAppConfig != provisionedConfig)
                {
                    settingsManager.ManagedAppConfig = provisionedConfig;
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Invalid managed app config: {ex}");
            }
        }
    }
}
