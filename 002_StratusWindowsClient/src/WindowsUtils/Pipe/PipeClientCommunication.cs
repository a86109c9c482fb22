/*
 * Adapts a NamedPipeClientStream to IPipeStream by passing each read and write straight through
 * with the same buffer, offset and length. This lets PipeCommunication drive a client pipe the
 * same way it drives a server pipe, and the instance owns the stream it is given.
 */
using System.Threading.Tasks;
using System.IO.Pipes;
using System;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    public class PipeClientCommunication : IPipeStream, IDisposable
    {
        private readonly NamedPipeClientStream _clientStream;

        public PipeClientCommunication(NamedPipeClientStream clientStream)
        {
            // Pipe client don't support impersonation
            _clientStream = clientStream;
        }

        public void Dispose()
        {
            _clientStream.Dispose();
            _clientStream.Close();
        }

        public void Write(byte[] data, int offset, int length)
        {
            _clientStream.Write(data, offset, length);
        }

        public async Task WriteAsync(byte[] data, int offset, int length)
        {
            await _clientStream.WriteAsync(data, offset, length);
        }


        public int Read(byte[] buffer, int offset, int length)
        {
            return _clientStream.Read(buffer, offset, length);
        }

        public async Task<int> ReadAsync(byte[] buffer, int offset, int length)
        {
            return await _clientStream.ReadAsync(buffer, offset, length);
        }

        /// <summary>
        /// Only the server end of a pipe can run code as its connected client, so this always
        /// throws; PipeCommunication.Impersonate does not catch NotSupportedException, so it
        /// reaches the caller unchanged.
        /// </summary>
        public void Impersonate(ImpersonateScope scope)
        {
            throw new NotSupportedException("Client stream does not support impersonate");
        }
    }
}
