/*
 * Turns an IPipeStream into byte-message communication: each read returns a fresh array holding
 * exactly the bytes one pipe read delivered, and each send writes a whole array. A lost connection
 * on the read side, whether an exception or a zero-byte read, disposes the object, which disposes
 * the stream and raises OnDisconnected. Send failures are only reported as IOException and leave
 * disposal to the caller. An optional first byte, already taken off the pipe by the server's user
 * check, is replayed as the first read so the byte stream stays whole.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    public class PipeCommunication : ICommunication, IDisposableObservable
    {
        public delegate void DisconnectedDelegate();

        public event DisconnectedDelegate OnDisconnected;

        public PipeCommunication(IPipeStream pipeStream, string debugName = "pipeCommunication", byte? firstReadByte = null)
        {
            _pipeStream = pipeStream;
            _debugName = debugName;
            _firstReadByte = firstReadByte;
        }

        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            // A zero-byte read disposes in HandleReadBytes and again in the read's catch; only the
            // first call releases the stream.
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            _pipeStream.Dispose();
            // Every read failure goes through Dispose, so OnDisconnected fires once for each lost
            // connection.
            OnDisconnected?.Invoke();
        }

        public void Send(byte[] data)
        {
            try
            {
                _pipeStream.Write(data, 0, data.Length);
            }
            catch (Exception e) when (e is ObjectDisposedException or IOException)
            {
                // Once disposed, failed writes are expected and not logged; either way the caller
                // sees the same IOException.
                if (!IsDisposed)
                {
                    Log.Error(_debugName.CreateCallerLog($"Connection failed with reason {e.Message}"));
                }

                throw new IOException("Connection lost.");
            }
        }

        public async Task SendAsync(byte[] data)
        {
            try
            {
                await _pipeStream.WriteAsync(data, 0, data.Length);
            }
            catch (Exception e) when (e is ObjectDisposedException or IOException)
            {
                if (!IsDisposed)
                {
                    Log.Error(_debugName.CreateCallerLog($"Connection failed with reason {e.Message}"));
                }
                throw new IOException("Connection lost.");
            }
        }

        public async Task<byte[]> ReadAsync()
        {
            // The saved byte goes out alone as a one-byte array; only the next call reads from the
            // pipe.
            if (_firstReadByte.HasValue)
            {
                var firstByte = _firstReadByte.Value;
                _firstReadByte = null;
                return [firstByte];
            }
            byte[] buffer = new byte[PipeStreamBufferSize];
            try
            {
                // Reads at most 16384 bytes, which may be part of a message; no message boundaries
                // are kept at this level.
                int readBytes = await _pipeStream.ReadAsync(buffer, 0, buffer.Length);
                return HandleReadBytes(buffer, readBytes);
            }
            catch (Exception e) when (e is ObjectDisposedException or IOException)
            {
                Dispose();
                throw new IOException("Connection lost.");
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            if (_firstReadByte.HasValue)
            {
                var firstByte = _firstReadByte.Value;
                _firstReadByte = null;
                return [firstByte];
            }
            byte[] buffer = new byte[PipeStreamBufferSize];
            try
            {
                int readBytes = _pipeStream.Read(buffer, 0, buffer.Length);
                return HandleReadBytes(buffer, readBytes);
            }
            catch (Exception e) when (e is ObjectDisposedException or IOException)
            {
                Dispose();
                throw new IOException("Connection lost.");
            }
        }

        private byte[] HandleReadBytes(byte[] buffer, int readBytes)
        {
            if (readBytes == 0)
            {
                Log.Debug(_debugName.CreateCallerLog($"octetsRead '{readBytes}' is 0."));
                Dispose();
                throw new IOException("Connection lost.");
            }

            // Copies only the filled part, e.g. 300 bytes read into the 16384-byte buffer give a
            // 300-byte array, so callers never see the unused tail.
            byte[] result = new byte[readBytes];
            Array.Copy(buffer, result, readBytes);
            return result;
        }

        public void Connect(string ipAddress = null)
        {
            // Server does nothing
        }

        /**
         * Impersonate a client and run the supplied function
         */
        public void Impersonate(ImpersonateScope scope)
        {
            // Failures from the stream are rethrown as InvalidOperationException carrying the
            // original message; the NotSupportedException from a client stream is not caught and
            // passes through as is.
            try
            {
                _pipeStream.Impersonate(scope);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                Log.Error(_debugName.CreateCallerLog($"Unable to impersonate on pipe with reason '{e.Message}'."));
                throw new InvalidOperationException(e.Message);
            }
        }

        private readonly IPipeStream _pipeStream;
        private readonly string _debugName;

        /// <summary>
        /// Set only through the constructor and cleared on the first read, so it is replayed at
        /// most once.
        /// </summary>
        private byte? _firstReadByte;
        private const int PipeStreamBufferSize = 16384;
    }
}
