/*
 * A loopback HTTP/1.1 server that answers each connection through one handler delegate. Start
 * binds the listener and runs AcceptAsync in the background, and AcceptAsync hands every accepted
 * client to Serve on the thread pool. Serve calls ReadRequestAndHandle, which gathers bytes until
 * IndexOfHeaderEnd finds the blank line, parses the request line and headers, reads the body and
 * calls the handler. Serve then writes the answer and closes the connection. Stop and the accept
 * loop share the _stop token: once it is cancelled, the loop returns and no more clients are
 * taken.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Debug;

namespace Shared.Http.Server;

/// <summary>
/// A small HTTP/1.1 server on the loopback address: one request per connection, the body read by
/// Content-Length (no chunked bodies), answered by the request handler and then closed. Port 0
/// takes a free port, which Port tells once the server is started.
/// The handler gets (method, request target, content type, body) and returns the status code,
/// content type and body of the answer.
/// </summary>
public class HttpServer : IDisposable
{
    /// <summary>
    /// Limit on everything read before the blank line; a request whose headers grow past it is
    /// answered 400.
    /// </summary>
    private const int MaxHeaderBytes = 64 * 1024;
    /// <summary>
    /// Checked against Content-Length before any body byte is read or the body array is allocated,
    /// so a larger request gets 413 at once.
    /// </summary>
    private const int MaxBodyBytes = 4 * 1024 * 1024;
    /// <summary>
    /// A client that stalls longer than this on a read or write raises IOException, which Serve
    /// catches and logs.
    /// </summary>
    private const int ReadWriteTimeoutMilliseconds = 10000;

    private readonly TcpListener _listener;
    private readonly Func<string, string, string, string, (int StatusCode, string ContentType, string Body)> _handleRequest;
    private readonly CancellationTokenSource _stop = new();

    public HttpServer(int port, Func<string, string, string, string, (int StatusCode, string ContentType, string Body)> handleRequest)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _handleRequest = handleRequest;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Throws SocketException when the port cannot be bound.
    /// </summary>
    public void Start()
    {
        _listener.Start();
        Log.Debug($"HTTP server listening on 127.0.0.1:{Port}");
        // Not awaited: the accept loop runs on its own and ends by returning when Stop cancels the
        // token or stops the listener.
        _ = AcceptAsync();
    }

    /// <summary>
    /// Stops accepting connections; a request being answered is still answered. It may be called
    /// from inside the request handler.
    /// </summary>
    public void Stop()
    {
        // Makes Stop idempotent, so Dispose after Stop, or a second Stop from a handler, does
        // nothing more.
        if (!_stop.IsCancellationRequested)
        {
            _stop.Cancel();
            // Stopping the listener also makes a pending AcceptTcpClientAsync fail, which the loop
            // treats as the end.
            _listener.Stop();
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(_stop.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            // Each connection is served on the thread pool, so a slow client never holds up
            // accepting the next one.
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        // Disposing the client after the answer closes the connection, matching the "Connection:
        // close" header sent.
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                stream.ReadTimeout = ReadWriteTimeoutMilliseconds;
                stream.WriteTimeout = ReadWriteTimeoutMilliseconds;
                var response = ReadRequestAndHandle(stream);
                var body = Encoding.UTF8.GetBytes(response.Body ?? "");
                // The reason phrase is the HttpStatusCode enum name, e.g. 404 gives "HTTP/1.1 404
                // NotFound"; a code with no enum member prints its number twice.
                var head = $"HTTP/1.1 {response.StatusCode} {(HttpStatusCode)response.StatusCode}\r\n" +
                           $"Content-Type: {response.ContentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                stream.Write(Encoding.ASCII.GetBytes(head));
                stream.Write(body);
            }
            catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
            {
                Log.Debug($"HTTP connection ended early: {ex.Message}");
            }
        }
    }

    private (int StatusCode, string ContentType, string Body) ReadRequestAndHandle(NetworkStream stream)
    {
        var buffer = new byte[8192];
        var received = new MemoryStream();
        int headerEnd;
        // Each pass rescans the whole buffer for CRLF CRLF, so a blank line split across two reads
        // is still found.
        while ((headerEnd = IndexOfHeaderEnd(received)) < 0)
        {
            int read = stream.Read(buffer, 0, buffer.Length);
            // Zero bytes means the client closed before finishing its headers. Example of the
            // limit: 60000 bytes held plus a read of 8192 makes 68192, which is over 65536, so the
            // answer is 400.
            if (read == 0 || received.Length + read > MaxHeaderBytes)
            {
                return (400, "text/plain", "Bad request");
            }

            received.Write(buffer, 0, read);
        }

        // GetBuffer returns the stream's backing array, which can be longer than its data;
        // headerEnd bounds the decoded text to the header lines.
        var lines = Encoding.ASCII.GetString(received.GetBuffer(), 0, headerEnd).Split("\r\n");
        // A valid line such as "POST /config HTTP/1.1" splits into exactly three parts: method,
        // target and version.
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/1."))
        {
            return (400, "text/plain", "Bad request");
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
            {
                // Lines without a colon are skipped, and a repeated header keeps only its last
                // value.
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        int contentLength = 0;
        // With no Content-Length the body is empty (0); a value that is not a number, or is
        // negative, gives 400.
        if (headers.TryGetValue("Content-Length", out var lengthText) && (!int.TryParse(lengthText, out contentLength) || contentLength < 0))
        {
            return (400, "text/plain", "Bad request");
        }

        if (contentLength > MaxBodyBytes)
        {
            return (413, "text/plain", "Request too large");
        }

        // Sent only after the size checks, so a client waiting to send a too-large body gets 413
        // instead of being asked to continue.
        if (headers.TryGetValue("Expect", out var expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
        {
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
        }

        var body = new byte[contentLength];
        // Skips the four bytes of CRLF CRLF to reach the first body byte.
        int bodyStart = headerEnd + 4;
        // Body bytes that arrived with the headers. Example: 100 bytes received, headerEnd 60, so
        // bodyStart is 64 and 36 bytes are here; with Content-Length 20, only 20 are taken and the
        // rest are dropped.
        int have = Math.Min((int)received.Length - bodyStart, contentLength);
        Array.Copy(received.GetBuffer(), bodyStart, body, 0, have);
        while (have < contentLength)
        {
            int read = stream.Read(body, have, contentLength - have);
            if (read == 0)
            {
                return (400, "text/plain", "Bad request");
            }

            have += read;
        }

        try
        {
            // The content type is null when the request has no Content-Type header.
            return _handleRequest(requestLine[0], requestLine[1], headers.GetValueOrDefault("Content-Type"), Encoding.UTF8.GetString(body));
        }
        catch (Exception ex)
        {
            Log.Warn($"HTTP request '{requestLine[0]} {requestLine[1]}' failed: {ex.Message}");
            return (500, "text/plain", "Internal server error");
        }
    }

    private static int IndexOfHeaderEnd(MemoryStream received)
    {
        var bytes = received.GetBuffer();
        // Stops while four bytes remain to compare, so a buffer shorter than four bytes yields -1.
        for (int i = 0; i + 3 < received.Length; i++)
        {
            if (bytes[i] == '\r' && bytes[i + 1] == '\n' && bytes[i + 2] == '\r' && bytes[i + 3] == '\n')
            {
                return i;
            }
        }

        return -1;
    }
}
