/*
 * Opens a connection to a named pipe on the local machine and returns it as a line-based text
 * channel, with the raw pipe wrapped in PipeClientCommunication, then PipeCommunication, then
 * TextLineStreamToMessageCommunication. Each Create call opens a new pipe.
 */
using System;
using System.IO.Pipes;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{

    public class PipeClientFactory : ITextCommunicationFactory
    {
        private readonly string _pipeName;
        private readonly int _connectTimeout;

        public PipeClientFactory(string pipeName, int connectTimeout)
        {
            _pipeName = pipeName;
            // The timeout is given in seconds and stored in milliseconds for Connect, e.g. 5
            // becomes 5000.
            _connectTimeout = connectTimeout * 1000;
        }

        public ITextMessageCommunication Create()
        {
            var clientStream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            try
            {
                var pipeCommunication = new PipeCommunication(new PipeClientCommunication(clientStream));
                clientStream.Connect(_connectTimeout);
                return new TextLineStreamToMessageCommunication(pipeCommunication);
            }
            catch (Exception e)
            {
                // On any failure, such as Connect timing out, the stream is disposed here before
                // the exception is rethrown, because no caller holds it yet.
                Log.Debug($"Failed to create PipeClient with reason: '{e.Message}'.");
                clientStream.Dispose();
                throw;
            }
        }
    }
}
