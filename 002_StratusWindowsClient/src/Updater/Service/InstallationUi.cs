/*
 * Launches a separate progress UI process as the current user and drives it over a named-pipe
 * JSON-RPC link. Start must run first: it reads the UI executable path from the registry, starts
 * the process, then connects as the pipe client. The show, progress and retry calls throw
 * IOException if that connection was never made, and the retry call blocks until the UI answers
 * with a boolean. Dispose sends an exit notification, waits for the process, kills it if it
 * lingers, and only then releases the RPC link.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using StreamJsonRpc;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using static Stratus.WindowsClient.WindowsUtils.ProcessExtensions;

namespace Stratus.WindowsClient.Updater.Service;

public class InstallationUi : IDisposable
{
    // Arguments to start the update UI.
    private const string UiParams = " --updater progress";
    private const string PipeName = "evsatix.updater.ui";

    private const int UiConnectionTimeout = 10; // seconds wait for UI to connect to this service.

    // Time to wait for UI to exit after receiving close command.
    private const int ExitTimeout = 5; // seconds

    private readonly PipeClientFactory _clientPipeFactory;

    private JsonRpc? _jsonRpc;

    // Present if installation UI start was successful.
    private ProcessInformation? _process;

    public InstallationUi()
    {
        _clientPipeFactory = new PipeClientFactory(PipeName, UiConnectionTimeout);
    }

    public void Dispose()
    {
        Log.Debug("Dispose installer UI");
        try
        {
            Exit();
        }
        catch (IOException e)
        {
            Log.Warn(e.Message);
        }
        try
        {
            var process = _process.GetProcess();
            // Waits up to 5 s (ExitTimeout × 1000 ms) for the UI to close after the exit
            // notification before killing it.
            if (!process.WaitForExit(ExitTimeout * 1000))
            {
                Log.Debug("Terminate installer UI");
                _process.TerminateProcess();
            }
        }
        catch (Exception e)
        {
            Log.Warn(e.Message);
        }
        _process = null;
        // Released after the UI has gone, so the exit notification is sent first.
        _jsonRpc?.Dispose();
        _jsonRpc = null;
    }

    public bool Start()
    {
        var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (assemblyDir is null)
        {
            Log.Error("Could not get assembly path for updater ui");
            return false;
        }

        var path = Stratus.WindowsClient.WindowsUtils.Registry.RegistryManager.ReadRegValue(
            RegistryQueries.RegistryApplicationUiExecutable);

        // This runs before the empty check; for a null or empty path GetDirectoryName returns
        // null, so nothing fails before the check below returns false.
        var workingDir = Path.GetDirectoryName(path);

        Log.Debug($"$Start update UI - Path: '{path}', WorkingDir: '{workingDir}'");

        if (string.IsNullOrEmpty(path))
        {
            Log.Error($"Could not locate update UI path: '{path}'");
            return false;
        }

        _process = ProcessExtensions.StartProcessAsCurrentUser(path, UiParams, workingDir, true);

        if (_process is null)
        {
            Log.Error("Ui process handle is invalid");
            return false;
        }

        Log.Debug("Starting client connection");
        // A failed pipe connection is only logged, so Start still returns true; later UI calls
        // then throw IOException because _jsonRpc stays null.
        StartClientConnection();
        return true;
    }

    private void StartClientConnection()
    {
        try
        {
            ITextMessageCommunication channel = _clientPipeFactory.Create();
            _jsonRpc = JsonRpcFactory.CreateJsonRpc(channel, "InstallationUiRpc");
            _jsonRpc.StartListening();
        }
        catch (Exception e)
        {
            Log.Warn("Could not start installation UI pipe connection due to " + e.Message);
        }
    }

    public void Show()
    {
        SendRpcNotification("show");
    }

    public void ShowProgress()
    {
        SendRpcNotification("progress");
    }

    /// <summary>
    /// True means retry and false means cancel, which is how InstallClient treats the answer.
    /// </summary>
    public bool ShowRetryAndGetInput()
    {
        return SendRpcCommand("retry_with_input");
    }

    private void Exit()
    {
        SendRpcNotification("exit");
    }

    private void SendRpcNotification(string api)
    {
        Log.Debug("Sending client ui command " + api);

        if (_jsonRpc is null)
        {
            throw new IOException("Could not send command, connection doesn't exist");
        }

        using var confirmationCts = CommunicationHelper.GetTimeoutTokenSource(null);

        // The returned task is not awaited, so this call does not wait for the notification to be
        // delivered.
        _jsonRpc.NotifyAsync(api).WithCancellation(confirmationCts.Token);
    }

    private bool SendRpcCommand(string api)
    {
        Log.Debug("Sending client ui command " + api);

        if (_jsonRpc is null)
        {
            throw new IOException("Could not send command, connection doesn't exist");
        }

        using var confirmationCts = CommunicationHelper.GetTimeoutTokenSource(-1);

        // Blocks the calling thread on Result until the UI replies with the user's choice; a
        // failed or cancelled call surfaces as an AggregateException.
        return _jsonRpc.InvokeWithParameterObjectAsync<bool>(api, null, confirmationCts.Token).Result;
    }
}
