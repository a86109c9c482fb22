/*
 * Registry locations the client reads, built once when the class is first used. Most entries
 * append a value name to the prefix from RegistryConstants.GetArpFromArchitecture. The rest give
 * hive, key path and value name separately. A few point at keys owned by Windows rather than by
 * the application.
 */
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Resources;

public static class RegistryQueries
    {
        /// <summary>
        /// A const, so unlike Arp its position among the fields does not matter.
        /// </summary>
        private const string ArpSoftwareShared = "HKLM\\Software\\\\EvsaTix\\\\\\";
        
        /// <summary>
        /// Static fields initialise in textual order, so Arp must stay above every field that uses
        /// it; moved below, those fields would get only the value name.
        /// </summary>
        private static readonly string Arp = RegistryConstants.GetArpFromArchitecture();
        
        public static readonly RegistryQuery RegistryApplicationServiceExecutable = new(Arp + "ExecutableServiceLocation");
        public static readonly RegistryQuery RegistryApplicationUiExecutable = new(Arp + "ExecutableLocation");
        public static readonly RegistryQuery RegistryApplicationInstallationDirectory = new(Arp + "InstallLocation");
        public static readonly RegistryQuery RegistryApplicationNormalDesktop = new("HKLM", "SOFTWARE\\EvsaTix\\Driver", "NormalDesktop");
        public static readonly RegistryQuery RegistryApplicationAlwaysOn = new(Arp + "FlagAlwaysOn");
        public static readonly RegistryQuery RegistryApplicationMultiUser = new(Arp + "FlagMulti");
        public static readonly RegistryQuery RegistryProtectionProfile = new(Arp + "FlagProtectionProfile");
        public static readonly RegistryQuery RegistryApplicationSamlEdge = new("HKLM", "Software\\\\EvsaTix\\\\", "StartSamlOnEdge");

        /// <summary>
        /// Per-user hive, so the result depends on which user's registry the reading process sees.
        /// </summary>
        public static readonly RegistryQuery RegistryDefaultBrowser = new("HKCU", "SOFTWARE\\Microsoft\\Windows\\Shell\\Associations\\URLAssociations\\https\\UserChoice", "ProgId");
        public static readonly RegistryQuery RegistryEdgeLocation = new("HKLM", "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\msedge.exe", "");

        public static readonly RegistryQuery RegistryMachineGuid = new("HKLM", "SOFTWARE\\Microsoft\\Cryptography", "MachineGuid");
        
        public static readonly RegistryQuery RegistryUpdaterIsEnabled = new(Arp + "AutoUpdateEnabled");
        public static readonly RegistryQuery RegistryUpdaterUpgradeLocationQuery = new(Arp + "UpdaterUpgradePath"); 
        public static readonly RegistryQuery RegistryUpdaterUpgradedQuery = new("HKLM", "Software\\\\EvsaTix\\\\Lite", "UpdaterUpgraded");

        public static readonly RegistryQuery RegistryLogLevel = new(ArpSoftwareShared + "LogLevel");
        
        public static readonly RegistryQuery RegistryIsPlap = new(Arp + "FlagPlap");
        public static readonly RegistryQuery RegistryPlapDll = new("HKCR\\CLSID\\{9f8f27ee-8666-487f-9b88-60db141c304a}\\InprocServer32\\");
        
        public static readonly RegistryQuery RegistryAutoUpdateRebootRequiredQuery = new(Arp + "InstallerRebootRequired");
        /// <summary>
        /// Read by PlapApp.StartClientInstallation to find the file that marks a pending update.
        /// </summary>
        public static readonly RegistryQuery RegistryAutoUpdateRebootFileLocationQuery = new(Arp + "RebootFileLocation");
        
    }
