/*
 * Accepts websocket connections from the UI on an HttpListener bound to 127.0.0.1. Start opens the
 * listener and runs AcceptAsync in the background. AcceptAsync upgrades each websocket request and
 * gives it, wrapped as WebSocketCommunication, to LiveAppHandler, which owns the resulting UI
 * connection. The handler's shutdown callback is surfaced as OnShutdown. Dispose closes the
 * listener first, which ends the accept loop, and then disposes the live apps.
 */
using System.Net;
using Shared.Client.App.Connection;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;

namespace Stratus.WindowsClient.Service.Websocket;

/// <summary>
/// Serves the UI over websockets on 127.0.0.1 at the port: each websocket is a UI connection of
/// its own, one JSON-RPC message per text message.
/// </summary>
public class LocalServiceListener : IServiceListener
{
    private readonly HttpListener _httpListener = new();
    private readonly LiveAppHandler _liveAppHandler;

    public LocalServiceListener(int port, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory)
    {
        _httpListener.Prefixes.Add($"http://127.0.0.1:{port}/");
        // The lambda reads OnShutdown when it fires, so a subscriber added after construction is
        // still called, and none is fine.
        _liveAppHandler = new LiveAppHandler(empowerLiveAppFactory, quitOnConnectionLost, () => OnShutdown?.Invoke(), false);
    }

    public event Action OnShutdown;

    public void Start()
    {
        _httpListener.Start();
        Log.Info($"Serving the UI on {string.Join(", ", _httpListener.Prefixes)}.");
        Task.Run(AcceptAsync);
    }

    public void Dispose()
    {
        _httpListener.Close();
        _liveAppHandler.Dispose(true);
    }

    private async Task AcceptAsync()
    {
        while (_httpListener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _httpListener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                // Closing the listener makes GetContextAsync throw one of these, which ends the
                // loop.
                return;
            }

            // Plain HTTP requests are refused with 400 and the loop waits for the next request.
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                context.Response.Close();
                continue;
            }

            var webSocket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            // Null means no live app was made for this socket, so it is aborted instead of being
            // left open with nothing reading it.
            if (_liveAppHandler.CreateLiveApp(new WebSocketCommunication(webSocket)) == null)
            {
                webSocket.Abort();
            }
        }
    }
}
