using System.Net;
using System.Net.Sockets;

namespace Shared.Ssl.Server;

/// <summary>
/// Listens on the loopback address only, so just local processes can connect.
/// </summary>
public class TcpSocketListener : SocketListener
{
    private readonly int _port;

    public TcpSocketListener(int port, string name, bool quitOnConnectionLost = true) : base(name, quitOnConnectionLost)
    {
        _port = port;
    }

    protected override Socket CreateListenerSocket()
    {
        // The dual-mode constructor is not used; the socket takes the OS default address family.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, _port));
        return socket;
    }
}
