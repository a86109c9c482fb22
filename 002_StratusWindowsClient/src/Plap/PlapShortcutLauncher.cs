/*
 * Handles URLs by starting the service executable in the current user's session with a utility
 * command line and waiting for it. Weblink subscriptions are dropped because the event's accessors
 * do nothing.
 */
using System;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;
using Stratus.WindowsClient.WindowsUtils;

namespace Stratus.WindowsClient.Plap;

public class PlapShortcutLauncher : IShortcutHandler
{
    private readonly string _servicePath;

    public event WeblinkActivatedDelegate WeblinkActivated
    {
        add { }
        remove { }
    }

    public PlapShortcutLauncher(string servicePath)
    {
        _servicePath = servicePath;
    }

    public bool HandleUrl(string url)
    {
        try
        {
            var processInformation = ProcessExtensions.StartProcessAsCurrentUser(_servicePath, GetLaunchString(url));
            // Waits up to 60000 ms, that is 60 seconds; any exception from starting or waiting is
            // reported as false.
            ProcessExtensions.WaitForProcess(processInformation, 60000);
            return true;
        }
        catch (Exception error)
        {
            Log.Error("Failed to launch application as user $" + error.Message);
            return false;
        }
    }

    /// <summary>
    /// Quotes become %22 so the URL stays one quoted argument: a"b gives  utility -o "a%22b"; a
    /// null URL gives an empty quoted argument.
    /// </summary>
    private static string GetLaunchString(string url)
        => " utility -o \"" + url?.Replace("\"", "%22") + "\"";
}
