/*
 * Reads and writes the current user's WinInet proxy settings in the registry. SetOsProxyConfig
 * writes string values under Internet Settings and edits flag bits in byte 8 of the
 * DefaultConnectionSettings blob under Connections, then signals WinInet. GetOsProxyConfig reads
 * the same places back into an OsProxyConfig, parsing both the single host:port form and the
 * per-protocol form of ProxyServer. Both methods catch every exception and only log it.
 * SaveCurrentInternetConfiguration snapshots the current settings into AppDomain data and is the
 * only place that registers UnhandledException, which writes the snapshot back.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Shared.Debug;
using Shared.Proxy;

namespace Stratus.WindowsClient.Proxy;

public class WindowsProxyAutoConfig : IProxyAutoConfig
{
    /// <summary>
    /// Called here with a zero handle and no buffer, only to signal option changes; the return
    /// value is ignored.
    /// </summary>
    [DllImport("wininet.dll", EntryPoint = "InternetSetOption")]
    public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

    // Necesario para hacer refresh en aplicaciones que usan tecnología WinInet
    public const int INTERNET_OPTION_SETTINGS_CHANGED = 39;

    public const int INTERNET_OPTION_REFRESH = 37;

    // Informacion de la configuracion actual de internet para restaurar al desconectar de Evsatix.
    public const string _currentInternetConfiguration = "7D75AFAB-832C-4A55-AAE6-0EF634A6586F";

    /// <summary>
    /// Masks for bits in byte 8 of DefaultConnectionSettings; every set, clear and test below
    /// touches only its own bit and leaves the others as they were.
    /// </summary>
    static byte USE_PROXY_ENABLED_MASK = 0x02;
    static byte PAC_URL_ENABLED_MASK = 0x04;
    static byte AUTO_DETECT_SETTINGS_ENABLED_MASK = 0x08;

    public void SetOsProxyConfig(OsProxyConfig config)
    {
        // A null config is ignored without logging or touching the registry.
        if (config == null)
        {
            return;
        }

        try
        {
            string proxyRegKeyValue = "";

            if (config.TotalProxies == 1 && !string.IsNullOrEmpty(config.HttpProxy.Server))
            {
                proxyRegKeyValue = config.HttpProxy.Server + ":" + config.HttpProxy.Port;
            }
            else if (config.TotalProxies > 1)
            {
                if(!string.IsNullOrEmpty(config.HttpProxy.Server))
                {
                    proxyRegKeyValue += "http=" + config.HttpProxy.Server + ":" + config.HttpProxy.Port + ";";
                }

                if(!string.IsNullOrEmpty(config.HttpsProxy.Server))
                {
                    proxyRegKeyValue += "https=" + config.HttpsProxy.Server + ":" + config.HttpsProxy.Port + ";";
                }

                if(!string.IsNullOrEmpty(config.FtpProxy.Server))
                {
                    proxyRegKeyValue += "ftp=" + config.FtpProxy.Server + ":" + config.FtpProxy.Port + ";";
                }

                if(!string.IsNullOrEmpty(config.SocksProxy.Server))
                {
                    proxyRegKeyValue += "socks=" + config.SocksProxy.Server + ":" + config.SocksProxy.Port + ";";
                }
            }


            using RegistryKey internetSettings = Registry.CurrentUser
                    .OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);

            using RegistryKey connectionSettings = Registry.CurrentUser
                    .OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Connections", true);
            // Taken from byte 8 of the blob below and later ORed into the ProxyEnable state.
            bool useProxyWasEnabled = false;

            // A null key throws here; this and any other exception land in the catch at the end,
            // which only logs.
            if (internetSettings == null || connectionSettings == null)
            {
                throw new Exception("The current user doesn't have enough permissions to change proxy settings.");
            }

            Log.Info("Set AutoConfigURL: " + config.AutoConfigUrl);
            if(string.IsNullOrEmpty(config.AutoConfigUrl))
            {
                // Deleting only when the value exists avoids the exception DeleteValue throws for
                // a missing name; the same guard is used for ProxyServer and ProxyOverride.
                if (internetSettings.GetValue("AutoConfigURL") != null)
                {
                    Log.Info("Deleting AutoConfigURL");
                    internetSettings.DeleteValue("AutoConfigURL");
                }
            }
            else
            {
                internetSettings.SetValue("AutoConfigURL", config.AutoConfigUrl, RegistryValueKind.String);
                internetSettings.SetValue("EnableAutoProxyResultCache", 5, RegistryValueKind.DWord);
                internetSettings.SetValue("BadProxyExpiresTime", 5, RegistryValueKind.DWord);
            }

            // When changes are done with the regedit app, this flags are only saved in DefaultConnectionSettings binary key
            // That is the reason for extra code that preserves this flags (8 byte of that key).
            if(connectionSettings != null)
            {
                byte[] binaryConnectionSettings = (byte[])connectionSettings.GetValue("DefaultConnectionSettings");
                // Bit flags sit in byte 8, so the blob must be longer than 8 bytes before it is
                // edited. A blob that exists is written back even when it was not edited.
                if (binaryConnectionSettings != null && binaryConnectionSettings.Length > 8)
                {
                    // The proxy bit is captured before the edits. Example: byte 0x03 with PAC on
                    // and auto-detect off becomes 0x03 | 0x04 = 0x07, then 0x07 & 0xF7 = 0x07.
                    useProxyWasEnabled = (binaryConnectionSettings[8] & USE_PROXY_ENABLED_MASK) != 0;
                    if(config.IsAutoConfigUrlEnabled)
                    {
                        binaryConnectionSettings[8] = (byte)(binaryConnectionSettings[8] | PAC_URL_ENABLED_MASK);
                    }
                    else
                    {
                        // 0xFF ^ mask is the inverse mask, e.g. 0xFF ^ 0x04 = 0xFB, which clears
                        // just that bit.
                        binaryConnectionSettings[8] = (byte)(binaryConnectionSettings[8] & (0xFF ^ PAC_URL_ENABLED_MASK));
                    }

                    if(config.IsAutoDetectSettingsEnabled)
                    {
                        binaryConnectionSettings[8] = (byte)(binaryConnectionSettings[8] | AUTO_DETECT_SETTINGS_ENABLED_MASK);
                    }
                    else
                    {
                        binaryConnectionSettings[8] = (byte)(binaryConnectionSettings[8] &
                                                            (0xFF ^ AUTO_DETECT_SETTINGS_ENABLED_MASK));
                    }
                }

                if (binaryConnectionSettings != null)
                {
                    connectionSettings.SetValue("DefaultConnectionSettings", binaryConnectionSettings, RegistryValueKind.Binary);
                }
            }

            bool proxyEnabled = false;

            // If ProxyEnable is absent the blob bit is not consulted and proxyEnabled stays false;
            // when it is present, either source being on counts as enabled.
            if (internetSettings.GetValue("ProxyEnable") != null)
            {
                proxyEnabled = Convert.ToBoolean(internetSettings.GetValue("ProxyEnable")) || useProxyWasEnabled;
            }

            // ProxyEnable and the blob's proxy bit are rewritten only when the computed state
            // differs from the request; otherwise both stay as they are.
            if(proxyEnabled != config.HttpProxy.IsEnabled )
            {
                internetSettings.SetValue("ProxyEnable", config.HttpProxy.IsEnabled, RegistryValueKind.DWord);

               if (connectionSettings != null)
               {
                    // Read again so the PAC and auto-detect edits written above are kept in this
                    // second write.
                    byte[] binaryConnectionSettings = (byte[])connectionSettings.GetValue("DefaultConnectionSettings");
                    // Must be longer than 12 because byte 12 is also written when disabling.
                    if (binaryConnectionSettings != null && binaryConnectionSettings.Length > 12)
                    {
                        // The bit follows the requested state, config.HttpProxy.IsEnabled.
                        if (config.HttpProxy.IsEnabled)
                        {
                            binaryConnectionSettings[8] = (byte)(binaryConnectionSettings[8] | USE_PROXY_ENABLED_MASK);
                        }
                        else
                        {
                            binaryConnectionSettings[8] = (byte)(binaryConnectionSettings[8] & (0xFF ^ USE_PROXY_ENABLED_MASK));
                            binaryConnectionSettings[12] = 0;
                        }
                    }

                    if (binaryConnectionSettings != null)
                    {
                        connectionSettings.SetValue("DefaultConnectionSettings", binaryConnectionSettings, RegistryValueKind.Binary);
                    }
               }

            }


            // ProxyServer and ProxyOverride are written only when the HTTP proxy is enabled;
            // disabling leaves any existing values in the registry.
            if (config.HttpProxy.IsEnabled)
            {
                Log.Info("Set ProxyServer: " + proxyRegKeyValue);
                // An empty list, from the cases at the top of the method, removes ProxyServer
                // instead of storing an empty string.
                if(string.IsNullOrEmpty(proxyRegKeyValue))
                {
                    if (internetSettings.GetValue("ProxyServer") != null)
                    {
                        Log.Info("Deleting ProxyServer");
                        internetSettings.DeleteValue("ProxyServer");
                    }
                }
                else
                {
                    internetSettings.SetValue("ProxyServer", proxyRegKeyValue);
                    internetSettings.SetValue("BadProxyExpiresTime", 5, RegistryValueKind.DWord);
                }

                Log.Info("Set ProxyOverride: " + config.ProxyOverride);
                if(string.IsNullOrEmpty(config.ProxyOverride))
                {
                    if (internetSettings.GetValue("ProxyOverride") != null)
                    {
                        Log.Info("Deleting ProxyOverride");
                        internetSettings.DeleteValue("ProxyOverride");
                    }
                }
                else
                {
                    internetSettings.SetValue("ProxyOverride", config.ProxyOverride);
                }
            }


            // Both calls run only after every registry write, and are skipped if any earlier step
            // threw.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
        catch (Exception e)
        {
            // Failures are only logged, so callers cannot tell whether anything changed, and
            // values written before the failure stay written.
            Log.Error("The proxy settings couldn't be updated. " + e.Message);
        }
    }

    /// <summary>
    /// Keys are opened read-only here. On any exception a new OsProxyConfig is returned, so the
    /// result is never null.
    /// </summary>
    public OsProxyConfig GetOsProxyConfig()
    {
        OsProxyConfig proxyConfig;
        try
        {
            using RegistryKey internetSettings = Registry.CurrentUser
                    .OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings");

            using RegistryKey connectionSettings = Registry.CurrentUser
                    .OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\Connections");

            if (internetSettings == null || connectionSettings == null)
            {
                throw new Exception("The current user doesn't have enough permissions to query proxy settings.");
            }

            // Missing string values read as empty strings; a missing blob reads as null.
            string autoConfigUrl = (string)internetSettings.GetValue("AutoConfigURL", "");
            string proxyOverride = (string)internetSettings.GetValue("ProxyOverride", "");
            byte[] connectionBinaryValue = (byte[])connectionSettings.GetValue("DefaultConnectionSettings", null);

            bool useProxyWasEnabled = false;
            if (internetSettings.GetValue("ProxyEnable") != null)
            {
                useProxyWasEnabled = Convert.ToBoolean(internetSettings.GetValue("ProxyEnable"));
            }

            string proxyServer = (string)internetSettings.GetValue("ProxyServer", "");

            // AutoConfigUrl is always copied. Proxies and ProxyOverride are filled only when
            // ProxyEnable is on and ProxyServer is non-empty.
            proxyConfig = new OsProxyConfig
            {
                AutoConfigUrl = autoConfigUrl
            };

            Log.Info(
                $@"Current Windows Proxy Settings: AutoConfigUrl: {autoConfigUrl} - ProxyEnable: {
                    useProxyWasEnabled} - ProxyServer: {proxyServer} - ProxyOverride: {proxyOverride}");

            // We ignore the proxy configuration if there is none
            // Configure the proxy
            if (useProxyWasEnabled && !string.IsNullOrEmpty(proxyServer))
            {
                var proxies = proxyServer.Split(';');

                // Some proxies should have the following configuration
                // http=proxy.company.com:666;https=proxy.company:444 ECT
                if (proxies.Length > 1 || proxyServer.Contains('='))
                {
                    foreach (var fullProxy in proxies)
                    {
                        var partProxy = fullProxy.Split('=');

                        // An entry must split on '=' into exactly two parts; anything else is
                        // logged and skipped.
                        if (partProxy.Length == 2)
                        {
                            var proxyProtocol = partProxy[0];

                            var fullHost = partProxy[1];

                            // The last ':' splits host from port, so in a:b:80 the host is a:b and
                            // the port 80. The port stays a string and is not checked.
                            var index = fullHost.LastIndexOf(':');

                            if (index != -1)
                            {
                                var host = fullHost.Substring(0, index);

                                var port = fullHost.Substring(index + 1);

                                // Matching is case-sensitive, and a later entry for the same
                                // protocol replaces an earlier one.
                                switch (proxyProtocol)
                                {
                                    case "http":
                                        proxyConfig.HttpProxy = new ProxyProperties(host, port, useProxyWasEnabled);
                                        break;
                                    case "https":
                                        proxyConfig.HttpsProxy = new ProxyProperties(host, port, useProxyWasEnabled);
                                        break;
                                    case "ftp":
                                        proxyConfig.FtpProxy = new ProxyProperties(host, port, useProxyWasEnabled);
                                        break;
                                    case "socks":
                                        proxyConfig.SocksProxy = new ProxyProperties(host, port, useProxyWasEnabled);
                                        break;
                                    default:
                                        Log.Warn("Invalid proxy type (" + proxyProtocol + ") found in proxy configuration.");
                                        break;
                                }
                            }
                            else
                            {
                                Log.Warn($"Invalid current {proxyProtocol} Proxy configuration: {fullHost}. No port specified");
                            }

                        }
                        else
                        {
                            Log.Warn("Invalid proxy configuration. " + fullProxy);
                        }
                    }
                }
                else
                {
                    var fullHost = proxies[0];

                    var index = fullHost.LastIndexOf(':');
                    if (index != -1)
                    {
                        var host = fullHost.Substring(0, index);

                        var port = fullHost.Substring(index + 1);

                        // The single form only ever fills HttpProxy, e.g. proxy:8080 gives host
                        // proxy and port 8080.
                        proxyConfig.HttpProxy = new ProxyProperties(host, port, useProxyWasEnabled);
                    }
                    else
                    {
                        Log.Warn("Invalid current Proxy configuration: " + fullHost + ". No port specified");
                    }
                }

                proxyConfig.ProxyOverride = proxyOverride;
            }

            // Flags are read even when ProxyEnable is off; a blob of 8 bytes or fewer leaves them
            // at the values a new OsProxyConfig holds.
            if(connectionBinaryValue != null && connectionBinaryValue.Length > 8)
            {
                proxyConfig.IsAutoConfigUrlEnabled = (connectionBinaryValue[8] & PAC_URL_ENABLED_MASK) != 0;
                proxyConfig.IsAutoDetectSettingsEnabled = (connectionBinaryValue[8] & AUTO_DETECT_SETTINGS_ENABLED_MASK) != 0;
            }
        }
        catch (Exception e)
        {
            Log.Error("Error when trying to get current proxy configuration on user machine. " + e.Message);
            proxyConfig = new OsProxyConfig();
        }

        return proxyConfig;
    }

    public static void SaveCurrentInternetConfiguration()
    {
        // Reads the registry now; a failed read stores a newly constructed OsProxyConfig.
        var windowsProxyAutoConfig = new WindowsProxyAutoConfig();
        OsProxyConfig config = windowsProxyAutoConfig.GetOsProxyConfig();

        AppDomain adomain = AppDomain.CurrentDomain;
        // The snapshot lives in an AppDomain data slot named by the constant string, which
        // UnhandledException reads back.
        adomain.SetData(_currentInternetConfiguration, config);

        // Each call overwrites the snapshot and adds the handler once more, so after two calls the
        // latest snapshot is written twice on a crash.
        adomain.UnhandledException += UnhandledException;
    }

    public static void UnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
        AppDomain adomain = AppDomain.CurrentDomain;
        var config = (OsProxyConfig)adomain.GetData(_currentInternetConfiguration);

        var windowsProxyAutoConfig = new WindowsProxyAutoConfig();
        // With no snapshot stored, a newly constructed OsProxyConfig is passed instead, so
        // SetOsProxyConfig still runs.
        windowsProxyAutoConfig.SetOsProxyConfig(config ?? new OsProxyConfig());
    }
}
