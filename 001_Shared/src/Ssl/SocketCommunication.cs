/*
 * Wraps a plain TCP Socket as an ICommunication. The socket is either one that is already
 * connected, as the listener passes in, or a new IPv4 socket that Connect opens to a URL. Send and
 * Read first require a connected socket. They treat a short write, a zero-byte read or any
 * SocketException as a lost connection: ConnectionLost disposes the socket and returns an
 * IOException for the caller to throw. Once the socket is gone, every further call fails, so an
 * instance cannot be reused after its connection drops.
 */
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;

namespace Shared.Ssl;

public class SocketCommunication : ICommunication
{
    /// <summary>
    /// Upper bound for one read: each Read or ReadAsync returns at most 16384 bytes, so a larger
    /// message arrives across several reads.
    /// </summary>
    private const int BufferSize = 16384;
    private readonly string _debugName;
    /// <summary>
    /// Set only by the URL constructor; Connect(string) takes the port from it, and the host too
    /// unless an address is given.
    /// </summary>
    private readonly Uri _url;
    /// <summary>
    /// In milliseconds. The constructors that take a timeout convert it from seconds; the
    /// two-argument constructor leaves it at 0.
    /// </summary>
    private readonly int _timeout;
    private Socket _socket;

    public SocketCommunication(Socket socket, string debugName)
    {
        _socket = socket;
        _debugName = debugName;
    }

    public SocketCommunication(Socket socket, int? timeout, string debugName) : this(socket, debugName)
    {
        // Lifted int? arithmetic: null times 1000 stays null, so a null timeout gives 10000 ms and
        // a timeout of 5 gives 5000 ms.
        _timeout = timeout * 1000 ?? 10000;
    }

    public SocketCommunication(Uri url, int? timeout, string debugName)
    {
        _url = url;
        _timeout = timeout * 1000 ?? 10000;
        // SendTimeout governs only the synchronous Send; the same value also bounds the connect
        // wait in Connect.
        _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
            SendTimeout = _timeout
        };
        _debugName = debugName;
    }

    public void Connect(string ipAddress = null)
    {
        // An explicit address replaces the URL's host, but the URL's port is kept; a DnsEndPoint
        // lets a host name be resolved during the connect.
        Connect(new System.Net.DnsEndPoint(ipAddress ?? _url.Host, _url.Port));
    }

    public void Connect(System.Net.EndPoint endPoint)
    {
        if (_socket == null)
        {
            throw new System.IO.IOException("No socket?");
        }
        if (_socket.Connected)
        {
            throw new System.InvalidOperationException("There is already existing handle.");
        }
        IAsyncResult connectionResult;
        // A DnsEndPoint uses the host-and-port overload so that the name is resolved as part of
        // the connect.
        if (endPoint is System.Net.DnsEndPoint dns)
        {
            connectionResult = _socket.BeginConnect(dns.Host, dns.Port, null, null);
        }
        else
        {
            connectionResult = _socket.BeginConnect(endPoint, null, null);
        }
        // Waits at most _timeout milliseconds; success is false if the connect had not completed
        // by then.
        var success = connectionResult.AsyncWaitHandle.WaitOne(_timeout);
        // A refused or failed connect throws from EndConnect; a timed-out one is reported by the
        // wait below.
        try
        {
            _socket.EndConnect(connectionResult);
        }
        catch (SocketException e)
        {
            Log.Debug($"Connect [{_debugName}] Exception: " + e.Message);
            throw new System.IO.IOException("Connection failed.", e);
        }
        if (!success)
        {
            Log.Debug($"Connect [{_debugName}]: Connection failed.");
            throw new System.IO.IOException("Connection failed.");
        }
    }

    public void Dispose()
    {
        if (_socket != null)
        {
            try
            {
                _socket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
                // ignored: a socket that never connected cannot be shut down, but is still closed
            }
            _socket.Close();
            _socket = null;
        }
    }

    private void CheckConnected()
    {
        // The property pattern matches only a non-null socket whose Connected is true, so a
        // disposed (null) socket fails here as well.
        if (_socket is not { Connected: true })
        {
            throw new System.IO.IOException("Socket is not connected.");
        }
    }

    /// <summary>
    /// Disposes before returning so that the connection is closed even though only the exception
    /// reaches the caller.
    /// </summary>
    private System.IO.IOException ConnectionLost(string message)
    {
        Dispose();
        Log.Debug($"Send [{_debugName}]: Connection died. {message}");
        return new System.IO.IOException("Connection lost.");
    }

    public async Task SendAsync(byte[] data)
    {
        CheckConnected();
        try
        {
            var octetsWritten = await _socket.SendAsync(new ArraySegment<byte>(data), SocketFlags.None);
            // A partial write is treated as a broken connection, not retried.
            if (octetsWritten != data.Length)
            {
                throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
            }
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }

    public void Send(byte[] data)
    {
        CheckConnected();
        try
        {
            var octetsWritten = _socket.Send(data);
            if (octetsWritten != data.Length)
            {
                throw ConnectionLost($"octetsWritten '{octetsWritten}' not equal to data.Length '{data.Length}'");
            }
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }

    public async Task<byte[]> ReadAsync()
    {
        CheckConnected();
        try
        {
            var buffer = new byte[BufferSize];
            var bufferSegment = new ArraySegment<byte>(buffer);
            var octetsRead = await _socket.ReceiveAsync(bufferSegment, SocketFlags.None);
            // A receive of zero bytes means the peer closed the connection.
            if (octetsRead == 0)
            {
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
            }
            // Copies only the received bytes; e.g. 300 bytes read into the 16384-byte buffer give
            // a 300-byte array.
            var intermediateResult = bufferSegment.Slice(0, octetsRead);
            return intermediateResult.ToArray();
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }

    public byte[] Read(int extraTimeout = 0)
    {
        CheckConnected();
        var buffer = new byte[BufferSize];
        var bufferSegment = new ArraySegment<byte>(buffer);
        try
        {
            var octetsRead = _socket.Receive(bufferSegment);
            if (octetsRead == 0)
            {
                throw ConnectionLost($"octetsRead '{octetsRead}' is 0.");
            }
            var intermediateResult = bufferSegment.Slice(0, octetsRead);
            return intermediateResult.ToArray();
        }
        catch (SocketException e)
        {
            throw ConnectionLost(e.Message);
        }
    }
}
