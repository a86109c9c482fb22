/*
 * Connects the pipe server to the live app layer: each accepted pipe connection is wrapped as a
 * line-based text channel and given to LiveAppHandler, and the raw PipeCommunication is also
 * announced through OnPipeStreamOpen. The server is created unstarted so the handler is attached
 * first, and Start then begins accepting.
 */
using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    public class PipeServiceListener : IServiceListener, IDisposable, IPipeStreamTransceiver
    {
        public PipeServiceListener(EmpowerLiveAppFactory empowerLiveAppFactory,
            string pipeServerName,
            bool quitOnConnectionLost,
            string debugName, bool useLimitedRpc, string allowedUser = null)
        {
            _liveAppHandler =
                new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost, () => OnShutdown?.Invoke(),
                    useLimitedRpc);
            _pipeServer =
                new PipeServerFactory(pipeServerName, PipeServerFactory.UserAccessRule, debugName, allowedUser).Create(null, false);
            _pipeServer.OnConnectionOpen += Listener_OnConnectionOpen;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        public void Dispose(bool killConnections)
        {
            // Stops accepting connections first, then disposes the live apps.
            _pipeServer.Dispose();
            _liveAppHandler.Dispose(killConnections);
        }

        public void Start()
        {
            _pipeServer.Start();
        }

        private void Listener_OnConnectionOpen(ICommunication octetCommunication)
        {
            var pipeCommunication = new TextLineStreamToMessageCommunication(octetCommunication);
            var liveApp = _liveAppHandler.CreateLiveApp(pipeCommunication);
            // A null app means the connection goes unused, so disposing it disconnects the client
            // and frees the single pipe instance for the next one.
            if (liveApp == null)
            {
                octetCommunication.Dispose();
            }

            // Raised whether or not a live app was created, including for a connection just
            // disposed above.
            if (octetCommunication is PipeCommunication pipe)
            {
                OnPipeStreamOpen?.Invoke(pipe);
            }
        }

        private readonly ICommunicationServer _pipeServer;
        private readonly LiveAppHandler _liveAppHandler;
        public event PipeStreamOpenDelegate OnPipeStreamOpen;
        public event Action OnShutdown;
    }
}
