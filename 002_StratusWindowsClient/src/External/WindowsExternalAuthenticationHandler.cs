/*
 * Windows side of external sign-in: supplies a www-form REST server for the provider service and
 * opens the sign-in URL in a browser. OpenBrowserAndNavigate tries, in order, Edge when a registry
 * switch asks for it, then the default URL handler, then the browser registered as the system
 * default, and finally Edge again. It throws a user-facing error only after all of these fail.
 * Edge's path comes from the registry or falls back to the standard Program Files (x86) location.
 * The default browser's executable is read from its shell open command under HKEY_CLASSES_ROOT.
 */
using Microsoft.Win32;
using Shared.Client.Logic;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.Http.Server;
using Shared.Utility;
using Stratus.WindowsClient.Resources;
using System;
using System.IO;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;

namespace Stratus.WindowsClient.External;
public class WindowsExternalAuthenticationHandler : ExternalAuthenticationHandler
{
    private readonly bool _isMultiUser;

    public WindowsExternalAuthenticationHandler(bool isMultiUser)
    {
        _isMultiUser = isMultiUser;
    }

    /// <summary>
    /// A single-user install listens on the fixed port 29001; multi-user mode passes 0 instead.
    /// </summary>
    protected override HttpServer CreateHttpServer(ExternalProviderService service) =>
        RestServerFactory.CreateWwwFormRestServer(_isMultiUser ? 0 : 29001, service);

    public override void OpenBrowserAndNavigate(string url, bool saml = false, bool remedy = false, Guid? _ = null)
    {
        // The remedy flag skips the Edge preference; otherwise any non-zero SamlEdge registry
        // value makes Edge the first choice, started with --start-minimized.
        if (!remedy && RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationSamlEdge) != 0)
        {
            if (OpenUrlInEdge(url, "--start-minimized"))
            {
                return;
            }

            // Falls through to the normal chain, which may try Edge again later without the
            // minimized argument.
            Log.Warn("Failed to open URL with Edge browser. Trying to fallback to Default Browser.");
        }

        if (!ProcessExecution.OpenUrl(url))
        {
            Log.Warn("Failed to open URL with default browser. Trying to read default browser from registry.");
            var defaultBrowser = GetSystemDefaultBrowser();
            // This step is skipped when the registry lookup yields null or empty, which includes
            // the case where reading the key failed.
            if (!string.IsNullOrEmpty(defaultBrowser) && ProcessExecution.OpenUrl(defaultBrowser, url))
            {
                Log.Info("Fallback to default browser from registry successful.");
            }
            else
            {
                Log.Warn("Failed to open URL with default browser. Trying to fallback to Edge browser.");
                if (OpenUrlInEdge(url))
                {
                    Log.Info("Fallback to Edge browser successful.");
                }
                else
                {
                    // Reached only after every attempt has failed; the exception carries a display
                    // message for the user.
                    throw new ErrorMessageException(Shared.Client.Resources.DisplayMessages.ProcessFailedToStart);
                }
            }
        }
    }

    private static bool OpenUrlInEdge(string url, params string[] arguments)
    {
        string defaultEdgeLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                                                  "Microsoft", "Edge", "Application", "msedge.exe");
        // A registry value, when present, overrides the default path; a null read falls back to
        // the Program Files (x86) location.
        var edgeLocation = RegistryManager.ReadRegValue(RegistryQueries.RegistryEdgeLocation) ?? defaultEdgeLocation;

        return !string.IsNullOrEmpty(edgeLocation) && ProcessExecution.OpenUrl(edgeLocation, url, arguments);
    }

    private static string? GetSystemDefaultBrowser()
    {
        RegistryKey? settingKey = null;

        try
        {
            var key = RegistryManager.ReadRegValue(RegistryQueries.RegistryDefaultBrowser);

            // The registry value names a key under HKEY_CLASSES_ROOT whose shell\open\command
            // default value holds the launch command; the key is opened read-only.
            settingKey = Registry.ClassesRoot.OpenSubKey(key + @"\shell\open\command", false);

            // A missing key or value leaves path null, which is returned as is.
            string? path = settingKey?.GetValue(null)?.ToString()?.ToLower().Replace("\"", "");
            // For example, "C:\Apps\B.exe" --url "%1" becomes c:\apps\b.exe --url %1 after
            // lower-casing and quote removal, and is then cut just after the last ".exe" to
            // c:\apps\b.exe.
            if (path?.EndsWith("exe") == false)
                path = path[..(path.LastIndexOf(".exe", StringComparison.Ordinal) + 4)];

            return path;
        }
        catch (Exception ex)
        {
            Log.Warn($"Failed to get system default browser: {ex.Message}");
            return null;
        }
        finally
        {
            // Closes the subkey on every path, including the exception path that returns null.
            settingKey?.Close();
        }
    }
}
