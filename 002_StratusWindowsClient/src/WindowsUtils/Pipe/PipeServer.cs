/*
 * Runs a background accept loop on one NamedPipeServerStream and raises OnConnectionOpen with a
 * PipeCommunication for each accepted client. The same stream serves every client in turn: while a
 * client is connected the loop only polls once a second, and when that PipeCommunication is
 * disposed its PipeServerCommunication disconnects the client, so the loop goes back to waiting.
 * With an allowed user set, each client's identity is checked by impersonation before it is handed
 * on. Dispose cancels the loop and closes the stream.
 */
using System.IO.Pipes;
using Microsoft;
using System.Security.Principal;
using Shared.Debug;
using System.Security;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using System;
using System.Threading;
using Shared.Extensions;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    class PipeServer : ICommunicationServer, IDisposableObservable
    {
        public PipeServer(NamedPipeServerStream serverStream, string debugName, string allowedUser = null)
        {
            Log.Debug($"Creating pipe server '{debugName}'.");
            _debugName = debugName;
            _allowedUser = allowedUser;
            _pipeServer = serverStream;
        }

        public bool IsDisposed { get; private set; }

        public event ConnectionOpenDelegate OnConnectionOpen;

        /// <summary>
        /// Shared by Dispose and the loop; cancelling it ends the waits and the loop condition
        /// together.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            Log.Debug(_debugName.CreateCallerLog("Stopping."));
            _cancellationTokenSource.Cancel();
            _pipeServer.Dispose();
            Log.Trace(_debugName.CreateCallerLog("Waiting for worker thread to end."));
            Log.Debug(_debugName.CreateCallerLog("Stopped."));
        }

        public void Start()
        {
            Log.Info(_debugName.CreateCallerLog("Starting."));
            // The loop runs on the thread pool, so Start returns at once and errors inside the
            // loop never reach its caller.
            Task.Run(async () =>
            {
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    if (_pipeServer.IsConnected)
                    {
                        Log.Trace(_debugName.CreateCallerLog("Connected, will try again in 1sec."));
                        // This delay is outside the try, so cancelling during it ends the task
                        // through the cancellation exception rather than through the break below.
                        await Task.Delay(1000, _cancellationTokenSource.Token);
                        continue;
                    }

                    try
                    {
                        Log.Debug(_debugName.CreateCallerLog("Wait for new connection."));
                        await _pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);
                        Log.Debug(_debugName.CreateCallerLog("Got connection."));

                        if (CheckIfValidUser(_allowedUser, out byte? firstByte) == false)
                        {
                            // Disconnecting frees the single pipe instance so that the next
                            // WaitForConnectionAsync can succeed, also when the client has
                            // already dropped and the pipe is broken.
                            _pipeServer?.Disconnect();
                            // Thrown only to reach the catch below, which logs it and loops back
                            // to wait for the next client.
                            throw new SecurityException("User not allowed to connect to pipe");
                        }

                        var pipeCommunication = new PipeCommunication(new PipeServerCommunication(_pipeServer), _debugName, firstByte);

                        OnConnectionOpen?.Invoke(pipeCommunication);

                        firstByte = null;
                    }
                    catch (Exception e)
                    {
                        // Errors after Dispose come from the closed stream or the cancelled wait
                        // and end the loop silently; any other error is logged and the loop keeps
                        // accepting.
                        if (!IsDisposed)
                        {
                            Log.Warn(_debugName.CreateCallerLog($"Pipe error occurred. Error: {e.GetType().Name} - '{e.Message}'"));
                        }
                        else
                        {
                            // server disposed, leave the loop
                            break;
                        }
                    }
                }
                Log.Debug(_debugName.CreateCallerLog("Connection thread ending."));
            }, _cancellationTokenSource.Token);
        }

        private bool CheckIfValidUser(string allowedUser, out byte? firstReadByte)
        {
            if (allowedUser == null)
            {
                // No filter
                firstReadByte = null;
                return true;
            }

            // read first to make sure we are connected
            var readByte = _pipeServer.ReadByte();
            // End of stream: the client closed before sending anything, so there is no user to allow.
            if (readByte == -1)
            {
                firstReadByte = null;
                return false;
            }
            firstReadByte = (byte)readByte;

            WindowsIdentity identity = null;
            using var resetEvent = new AutoResetEvent(false);
            _pipeServer.RunAsClient(new PipeStreamImpersonationWorker(() =>
            {
                identity = WindowsIdentity.GetCurrent();
                resetEvent.Set();
            }));
            resetEvent.WaitOne(CheckUserTimeout);
            return String.Equals(allowedUser, identity?.Name, StringComparison.CurrentCultureIgnoreCase);
        }

        private readonly string _debugName;
        private readonly string _allowedUser;
        private readonly NamedPipeServerStream _pipeServer;
        private const int CheckUserTimeout = 5000;
    }
}
