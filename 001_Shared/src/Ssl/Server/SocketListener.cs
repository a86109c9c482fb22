/*
 * Accepts incoming connections in a background loop and hands each accepted socket, wrapped in a
 * SocketCommunication, to the OnConnectionOpen subscribers. Subclasses supply the bound socket
 * through CreateListenerSocket. Start puts that socket into listening mode and then launches the
 * accept loop, so subscribers should attach before calling Start. Dispose clears the running flag
 * before it closes the listener, so a socket error raised after that ends the loop quietly instead
 * of rebuilding the listener.
 */
using System.Net.Sockets;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Ssl.Server;

public abstract class SocketListener : ICommunicationServer
{ 
    private readonly string _name;
    /// <summary>
    /// When true, the accept loop ends after the first connection is handed out.
    /// </summary>
    private readonly bool _quitOnConnectionLost;
    private Socket _listenerSocket;
    /// <summary>
    /// Shared between the accept task and Dispose; the loop keeps accepting only while this is
    /// true.
    /// </summary>
    private bool _running;

    protected SocketListener(string name, bool quitOnConnectionLost = true)
    {
        _name = name;
        _quitOnConnectionLost = quitOnConnectionLost;
    }

    public event ConnectionOpenDelegate OnConnectionOpen;

    public virtual void Dispose()
    {
        Log.Debug(LogExtensions.CreateCallerLog(_name, "Disposing"));
        _running = false;
        _listenerSocket?.Dispose();
    }

    public void Start()
    {
        StartNewListener();
        StartAcceptTask();
    }

    private void StartAcceptTask()
    {
        _running = true;
        Task.Run(async () =>
        {
            while (_running)
            {
                try
                {
                    var clientSocket = await _listenerSocket.AcceptAsync();
                    if (clientSocket != null)
                    {
                        // The listener keeps no reference to the accepted socket, so the
                        // subscriber owns the wrapper and must dispose it.
                        NotifyOnConnectionOpen(new SocketCommunication(clientSocket, _name));
                        if (_quitOnConnectionLost)
                        {
                            _running = false;
                            break;
                        }
                    }
                }
                catch (SocketException e)
                {
                    // After Dispose this error is expected; continue re-checks _running, which is
                    // now false, so the loop exits.
                    if (!_running)
                    { 
                        continue;
                    }

                    Log.Warn(LogExtensions.CreateCallerLog(_name, $"Listener stopped working unexpectedly: '{e.Message}'."));
                    // An unexpected failure replaces the listening socket, closing the old one so
                    // its port is free again, and the loop keeps accepting.
                    _listenerSocket.Dispose();
                    StartNewListener();
                }
            }
        });
    }

    private void StartNewListener()
    {
        try
        {
            Log.Debug(LogExtensions.CreateCallerLog(_name, "Prepare listening."));
            _listenerSocket = CreateListenerSocket();
            // Requests the largest pending-connection backlog, which the operating system then
            // limits to its own maximum.
            _listenerSocket.Listen(int.MaxValue);
            Log.Info(LogExtensions.CreateCallerLog(_name, $"Started listening on '{_listenerSocket.LocalEndPoint}'."));
        }
        catch (SocketException e)
        {
            Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Couldn't start listening due to '{e.Message}'."));
            // A socket error reaches the caller as a plain IOException without the socket detail,
            // while any other exception is logged and rethrown unchanged.
            throw new System.IO.IOException("Couldn't start listening socket.");
        }
        catch (Exception e)
        {
            Log.Fatal(LogExtensions.CreateCallerLog(_name, $"Error during listener start: '{e.Message}'."));
            throw;
        }
    }

    /// <summary>
    /// Must return a bound socket that is not yet listening; it is called again each time the loop
    /// rebuilds the listener after an error.
    /// </summary>
    protected abstract Socket CreateListenerSocket();

    private void NotifyOnConnectionOpen(ICommunication socket)
    {
        OnConnectionOpen?.Invoke(socket);
    }
}
