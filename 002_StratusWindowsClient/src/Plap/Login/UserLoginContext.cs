/*
 * Launches the login UI for one Windows user and tears it down again. RunAsync first starts the
 * service utility and waits for it to exit, then opens a pipe listener for this context and starts
 * the UI hidden as the current user. The UI is passed the same GUID that the pipe name is built
 * from. Dispose cancels any step not yet started, disposes the listener and terminates the UI
 * process if one was started.
 */
using System.Security.Principal;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Service;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Utility;
using Stratus.WindowsClient.WindowsUtils;
using static Stratus.WindowsClient.WindowsUtils.ProcessExtensions;
using Log = Shared.Debug.Log;

namespace Stratus.WindowsClient.Plap.Login;

public class UserLoginContext : IDisposable
{
    /// <summary>
    /// The placeholder receives _uiUuid, so the UI gets an argument such as
    /// --pipeArgs="&lt;guid&gt;" naming its pipe.
    /// </summary>
    private const string UiParams = " --plap --pipeArgs=\"{0}\"";
    private const string ServiceParams = " utility -w";

    private readonly PlapPipeServiceListenerFactory _serviceListenerFactory;
    private readonly string _uiPath;
    private readonly string _uiUuid;
    private readonly string _servicePath;
    private readonly WindowsUser _user;
    /// <summary>
    /// Passed to both Task.Run calls; if Dispose cancels before a step starts, awaiting that step
    /// throws and RunAsync returns false.
    /// </summary>
    private readonly CancellationTokenSource _clientCancellationToken = new CancellationTokenSource();
    private IServiceListener _serviceListener;

    /// <summary>
    /// Stays null until StartClient gets a handle back; while it is null, Dispose skips
    /// termination.
    /// </summary>
    private ProcessInformation? _process;

    public UserLoginContext(PlapPipeServiceListenerFactory serviceListenerFactory,
        string uiPath, string servicePath, WindowsUser user)
    {
        _serviceListenerFactory = serviceListenerFactory;
        _uiPath = uiPath;
        _servicePath = servicePath;
        _user = user;
        // Generated once per context, so repeated StartClient calls reuse the same pipe name and
        // UI argument.
        _uiUuid = Guid.NewGuid().ToString();
    }

    public void Dispose()
    {
        // Cancelling comes first so that a RunAsync step still queued cannot start a process after
        // teardown has begun.
        _clientCancellationToken.Cancel();
        try
        {
            _serviceListener?.Dispose();
        }
        catch (Exception e)
        {
            Log.Trace("Service listener threw error '" + e.Message + "'");
        }

        // This is a separate try block, so the process is still terminated when disposing the
        // listener throws.
        try
        {
            TerminateProcess(_process);
        }
        catch (Exception e)
        {
            Log.Trace("Failed to terminate process '" + e.Message + "'");
        }
    }

    private void TerminateProcess(ProcessInformation? processHandle)
    {
        if (_process == null)
        {
            return;
        }

        Log.Info("Terminating Evsatix process");
        ProcessExtensions.TerminateProcess(processHandle.GetValueOrDefault());
        return;
    }

    /// <summary>
    /// Runs the two steps in order and returns false if either throws or the client does not
    /// start; a false result from waiting for Windows does not stop the sequence.
    /// </summary>
    public async Task<bool> RunAsync()
    {
        try
        {
            await Task.Run(WaitForWindows, _clientCancellationToken.Token);
        }
        catch (Exception e)
        {
            Log.Error("Error occurred when waiting for tray '" + e.Message + "'");
            return false;
        }

        try
        {
            return await Task.Run(StartClient, _clientCancellationToken.Token);
        }
        catch (Exception e)
        {
            Log.Error("Error occurred when starting client process '" + e.Message + "'");
            return false;
        }
    }

    /// Starts the service utility and waits for it to report that Windows is ready.
    private bool WaitForWindows()
    {
        try
        {
            Log.Info("Waiting for Windows to boot '" + _servicePath + "'");
            var instance = ProcessExtensions.StartProcessAsCurrentUser(_servicePath, ServiceParams);
            // Blocks the worker thread until the utility exits or the 60000 limit passes; the
            // outcome is not checked, and only an exception turns the result into false.
            ProcessExtensions.WaitForProcess(instance, 60000);
        }
        catch (Exception e)
        {
            Log.Error("Waiting for Windows failed with '" + e.Message + "'");
            return false;
        }

        return true;
    }

    private bool StartClient()
    {
        var pipeName = $"evsatix.plap.ui.{_uiUuid}";
        Log.Debug("Start listener using pipe '" + pipeName + "'");
        
        // Disposes any earlier listener so that a second StartClient call does not leave two
        // listeners on the same pipe name.
        _serviceListener?.Dispose();

        // The listener is created and started before the UI is launched, so the pipe is already
        // listening when the UI receives its name.
        _serviceListener = _serviceListenerFactory.CreateServiceListener(CreateUserId(_user), pipeName);
        _serviceListener.Start();
        Log.Info($"Start new Ui process using path '{_uiPath}' for '{_user.Name}'");

        try
        {
            var uiParams = string.Format(UiParams, _uiUuid);
            Log.Debug("Process UI params '" + uiParams + "'");
            _process = ProcessExtensions.StartProcessAsCurrentUser(_uiPath, uiParams, hidden: true);

            // A null handle counts as failure; the listener stays open until Dispose.
            if (_process == null)
            {
                Log.Error("Invalid process handle returned when starting UI for PLAP");
                return false;
            }
        }
        catch (Exception e)
        {
            Log.Error("Could not start process '" + e.Message + "'");
            return false;
        }

        return true;
    }

    private static string CreateUserId(WindowsUser user)
    {
        return user.Domain + "\\" + user.Name;
    }
}
