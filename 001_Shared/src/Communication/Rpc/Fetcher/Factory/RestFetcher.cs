using System.Globalization;
using System.IO;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Communication.Rpc;
using Shared.Client.Logic.Components.Controller;
using Shared.Debug;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// HTTP/1.1 over one kept-alive ICommunication (for the Controller an SslSocket, which does the
/// TLS). Every request carries Host, the Accept value given at construction and, when a header is
/// given, "Authorization: &lt;AuthorizationHeader.Authorization&gt;". Bodies are JSON with camelCase
/// names, read case-insensitively (Shared.Utility.Json.Serializer); a server must use the same
/// names. Answers may be sized by Content-Length, chunked, or end with the connection. A status
/// outside 2xx throws HttpException.FromStatus(status, body); an empty 2xx body gives new TOut(),
/// unreadable JSON a FormatException, a transport failure an IOException. Upload POSTs the file as
/// application/octet-stream and reads only the status. A request that finds its
/// kept-alive connection closed before any answer byte arrives is sent once more on a new one.
/// </summary>
public class RestFetcher : IRestFetcher
{
    private const string JsonContentType = "application/json; charset=utf-8";

    private readonly ICommunication _communication;
    private readonly string _host;
    private readonly string _accept;
    private readonly object _lock = new();
    private volatile bool _connected;

    /// <summary>
    /// Bytes read for the current answer; _offset is how far they are consumed.
    /// </summary>
    private byte[] _received = [];
    private int _offset;

    public RestFetcher(ICommunication communication, string host, string accept)
    {
        _communication = communication;
        _host = host;
        _accept = accept;
    }

    public void Connect()
    {
        lock (_lock)
        {
            if (!_connected)
            {
                Open();
            }
        }
    }

    /// <summary>
    /// Not under the lock: closing wakes a request waiting on the old connection, which then goes
    /// again on a new one.
    /// </summary>
    public void ResetConnection()
    {
        Close();
    }

    public void Dispose()
    {
        Close();
    }

    public TOut Fetch<TOut, TIn>(string location, TIn data, AuthorizationHeader header, int extraTimeout) where TOut : new()
    {
        var separator = location.IndexOf(':');
        var body = data == null ? null : Encoding.UTF8.GetBytes(data.ToJson());
        var answer = Exchange(location[..separator], location[(separator + 1)..], JsonContentType, body, header, extraTimeout);
        return answer.Length == 0 ? new TOut() : answer.ToObject<TOut>();
    }

    public void Upload(string url, string filePath, AuthorizationHeader header)
    {
        Exchange("POST", url, "application/octet-stream", File.ReadAllBytes(filePath), header, 0);
    }

    private void Open()
    {
        _communication.Connect();
        _connected = true;
    }

    private void Close()
    {
        _connected = false;
        _communication.Dispose();
    }

    private string Exchange(string method, string path, string contentType, byte[] body, AuthorizationHeader header, int extraTimeout)
    {
        lock (_lock)
        {
            while (true)
            {
                var reused = _connected;
                if (!reused)
                {
                    Open();
                }

                _received = [];
                _offset = 0;
                try
                {
                    // Built for each attempt: SslSocket wipes what it sends.
                    _communication.Send(CreateRequest(method, path, contentType, body, header));
                    var (status, answer, close) = ReadResponse(extraTimeout);
                    if (close)
                    {
                        Close();
                    }

                    Log.Debug($"{method} {path}: HTTP {status}, {answer.Length} characters.");
                    if (status is < 200 or > 299)
                    {
                        throw HttpException.FromStatus(status, answer);
                    }

                    return answer;
                }
                catch (IOException e)
                {
                    Close();
                    if (!reused || _received.Length > 0)
                    {
                        throw;
                    }

                    Log.Debug($"{method} {path}: kept-alive connection lost ({e.Message}); connecting again.");
                }
            }
        }
    }

    private byte[] CreateRequest(string method, string path, string contentType, byte[] body, AuthorizationHeader header)
    {
        var head = new StringBuilder($"{method} {path} HTTP/1.1\r\nHost: {_host}\r\nAccept: {_accept}\r\n");
        if (header?.Authorization != null)
        {
            head.Append($"Authorization: {header.Authorization}\r\n");
        }

        if (body != null)
        {
            head.Append($"Content-Type: {contentType}\r\nContent-Length: {body.Length}\r\n");
        }

        head.Append("\r\n");
        return [.. Encoding.UTF8.GetBytes(head.ToString()), .. body ?? []];
    }

    private (int Status, string Body, bool Close) ReadResponse(int extraTimeout)
    {
        var statusLine = ReadLine(extraTimeout);
        var parts = statusLine.Split(' ', 3);
        if (parts.Length < 2 || !parts[0].StartsWith("HTTP/1.") || !int.TryParse(parts[1], out var status))
        {
            throw new IOException($"Not an HTTP answer: '{statusLine}'.");
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var line = ReadLine(extraTimeout); line.Length > 0; line = ReadLine(extraTimeout))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        var close = parts[0] == "HTTP/1.0" || string.Equals(headers.GetValueOrDefault("Connection"), "close", StringComparison.OrdinalIgnoreCase);
        byte[] body;
        if (headers.GetValueOrDefault("Transfer-Encoding")?.Contains("chunked", StringComparison.OrdinalIgnoreCase) == true)
        {
            body = ReadChunked(extraTimeout);
        }
        else if (headers.TryGetValue("Content-Length", out var length))
        {
            body = int.TryParse(length, out var count) && count >= 0
                ? ReadBytes(count, extraTimeout)
                : throw new IOException($"Bad Content-Length '{length}'.");
        }
        else if (status is 204 or 304)
        {
            body = [];
        }
        else
        {
            // Neither length nor chunks: the body ends when the server closes the connection.
            try
            {
                while (true)
                {
                    Receive(extraTimeout);
                }
            }
            catch (IOException)
            {
                body = ReadBytes(_received.Length - _offset, extraTimeout);
                close = true;
            }
        }

        return (status, Encoding.UTF8.GetString(body), close);
    }

    private byte[] ReadChunked(int extraTimeout)
    {
        var body = new MemoryStream();
        while (true)
        {
            var sizeText = ReadLine(extraTimeout).Split(';')[0].Trim();
            if (!int.TryParse(sizeText, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var size) || size < 0)
            {
                throw new IOException($"Bad chunk size '{sizeText}'.");
            }

            if (size == 0)
            {
                break;
            }

            body.Write(ReadBytes(size, extraTimeout));
            ReadLine(extraTimeout);
        }

        // Trailer fields, if any, end with an empty line.
        while (ReadLine(extraTimeout).Length > 0)
        {
        }

        return body.ToArray();
    }

    private string ReadLine(int extraTimeout)
    {
        int end;
        while ((end = Array.IndexOf(_received, (byte)'\n', _offset)) < 0)
        {
            Receive(extraTimeout);
        }

        var line = Encoding.UTF8.GetString(_received, _offset, end - _offset).TrimEnd('\r');
        _offset = end + 1;
        return line;
    }

    private byte[] ReadBytes(int count, int extraTimeout)
    {
        while (_received.Length - _offset < count)
        {
            Receive(extraTimeout);
        }

        var bytes = _received[_offset..(_offset + count)];
        _offset += count;
        return bytes;
    }

    private void Receive(int extraTimeout)
    {
        _received = [.. _received.AsSpan(_offset), .. _communication.Read(extraTimeout)];
        _offset = 0;
    }
}
