using System.Threading.Tasks;
using System;
using System.IO;
using System.IO.Pipes;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    /// <summary>
    /// Server side of a named pipe that maps InvalidOperationException and end of stream to
    /// IOException.
    /// </summary>
    internal class PipeServerCommunication : IPipeStream, IDisposable
    {
        private readonly NamedPipeServerStream _serverStream;

        public PipeServerCommunication(NamedPipeServerStream serverStream)
        {
            _serverStream = serverStream;
        }

        /// <summary>
        /// Only the client is disconnected; the server stream stays open so it can accept again.
        /// A pipe whose client closed its end is broken and no longer connected, and it is
        /// disconnected as well, or the next wait for a connection fails.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _serverStream.Disconnect();
            }
            catch (ObjectDisposedException)
            {
                // The server was stopped and its pipe closed, so there is no client to disconnect.
            }
            catch (InvalidOperationException e)
            {
                Log.Warn($"Disconnecting failed '{e.Message}'");
            }
        }

        public async Task WriteAsync(byte[] data, int offset, int length)
        {
            try
            {
                await _serverStream.WriteAsync(data, offset, length);
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }


        public void Write(byte[] data, int offset, int length)
        {
            try
            {
                _serverStream.Write(data, offset, length);
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }

        public async Task<int> ReadAsync(byte[] buffer, int offset, int length)
        {
            try
            {
                int readBytes = await _serverStream.ReadAsync(buffer, offset, length);
                // A zero-byte read means the client closed its end, and it is reported as a
                // failure rather than returned.
                if (readBytes == 0)
                {
                    throw new IOException("Connection failed.");
                }

                return readBytes;
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            try
            {
                int readBytes = _serverStream.Read(buffer, offset, length);
                if (readBytes == 0)
                {
                    throw new IOException("Connection failed.");
                }

                return readBytes;
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Connection failed.");
            }
        }

        public void Impersonate(ImpersonateScope scope)
        {
            Log.Debug("Running impersonation on client stream");
            // The scope runs under the connected client's identity and blocks until it returns.
            _serverStream.RunAsClient(new PipeStreamImpersonationWorker(scope.Invoke));
        }
    }
}
