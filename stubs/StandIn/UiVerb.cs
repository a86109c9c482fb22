// Stand-in (Linux host) for the UI on the client's UI connection: JSON-RPC 2.0 over the pipe
// evsatix.ui.<name> (one message per line) or the local websocket (one message per text message).
// Calls one method, prints its result and the notifications the client pushes.
// With --updater progress it is the updater's progress window instead: it serves the pipe evsatix.updater.ui.
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

/// <summary>
/// StandIn ui [--name &lt;name&gt; | --pipe &lt;pipe&gt; | --websocket &lt;port&gt;] [--wait &lt;notification&gt;]
/// [--seconds &lt;n&gt;] [--params object] &lt;method&gt; [&lt;arg&gt; ...] [--then [--after &lt;text&gt;] &lt;method&gt; [&lt;arg&gt; ...] ...]
/// | --updater progress [true|false ...]
/// </summary>
internal static class UiVerb
{
    private const string Usage = "usage: StandIn ui [--name <name> | --pipe <pipe> | --websocket <port>] [--wait <notification>] [--seconds <n>] [--params object] <method> [<arg> ...] [--then [--after <text>] <method> [<arg> ...] ...] | StandIn ui --updater progress [true|false ...]";

    public static async Task<int> Run(string[] args)
    {
        if (args is ["--updater", _, ..])
        {
            return await ServeUpdaterProgress(args[2..].Select(bool.Parse));
        }

        var pipe = "evsatix.ui.global";
        int? port = null;
        string wait = null;
        var seconds = 3;
        var paramsObject = false; // "--params object": the one argument is the params object (named parameters)
        var i = 0;
        for (; i < args.Length - 1 && args[i].StartsWith("--"); i += 2)
        {
            switch (args[i])
            {
                case "--name": pipe = "evsatix.ui." + args[i + 1]; break;
                case "--pipe": pipe = args[i + 1]; break;
                case "--websocket": port = int.Parse(args[i + 1]); break;
                case "--wait": wait = args[i + 1]; break;
                case "--seconds": seconds = int.Parse(args[i + 1]); break;
                case "--params": paramsObject = args[i + 1] == "object"; break;
                default: Console.Error.WriteLine(Usage); return 1;
            }
        }

        if (i >= args.Length || args[i].StartsWith("--"))
        {
            Console.Error.WriteLine(Usage);
            return 1;
        }

        // Several calls go over the one connection, separated by --then (the client quits when its UI goes).
        // "--then --after <text> <method> …" sends the call once a notification holding the text came.
        var calls = new List<JsonObject>();
        var afters = new List<string>();
        foreach (var call in string.Join('\0', args[i..]).Split("\0--then\0"))
        {
            var parts = call.Split('\0');
            afters.Add(parts[0] == "--after" ? parts[1] : null);
            parts = parts[0] == "--after" ? parts[2..] : parts;
            JsonNode parameters = paramsObject ? ParseArg(parts[1]) : new JsonArray(parts[1..].Select(ParseArg).ToArray());
            calls.Add(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = calls.Count + 1, ["method"] = parts[0], ["params"] = parameters });
        }

        var connection = port is { } p ? await WebSocketConnection.Connect(p) : await PipeConnection.Connect(pipe);
        if (connection == null)
        {
            Console.Error.WriteLine("cannot connect to " + (port is { } q ? "ws://127.0.0.1:" + q + "/" : "pipe " + pipe));
            return 1;
        }

        await connection.Send(calls[0].ToJsonString());

        var answered = 0;
        var heard = new StringBuilder();
        string pendingAfter = null;
        int? exitCode = null;
        var waited = false;
        DateTime? deadline = null;
        var read = connection.Receive();
        while (answered < calls.Count || !waited)
        {
            if (deadline is { } end)
            {
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || await Task.WhenAny(read, Task.Delay(left)) != read)
                {
                    break;
                }
            }

            var line = await read;
            if (line == null)
            {
                Console.WriteLine("closed");
                return exitCode ?? 1;
            }

            read = connection.Receive();
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            using var message = JsonDocument.Parse(line);
            var root = message.RootElement;
            var hasId = root.TryGetProperty("id", out var id);
            var method = root.TryGetProperty("method", out var m) ? m.GetString() : null;
            var paramsText = root.TryGetProperty("params", out var ps) ? ps.GetRawText() : "null";
            if (method == null)
            {
                if (root.TryGetProperty("error", out var error))
                {
                    Console.WriteLine($"error {error.GetProperty("code").GetRawText()}: {error.GetProperty("message").GetString()}");
                    exitCode = 2;
                }
                else
                {
                    Console.WriteLine("result: " + (root.TryGetProperty("result", out var result) ? result.GetRawText() : "null"));
                    exitCode ??= 0;
                }

                if (++answered < calls.Count)
                {
                    pendingAfter = afters[answered];
                    if (pendingAfter == null || heard.ToString().Contains(pendingAfter))
                    {
                        (pendingAfter, heard) = (null, new StringBuilder());
                        await connection.Send(calls[answered].ToJsonString());
                    }

                    continue;
                }

                deadline = DateTime.UtcNow.AddSeconds(seconds);
            }
            else if (hasId)
            {
                // A request from the client: this UI serves no methods.
                Console.WriteLine($"request {method}: {paramsText}");
                await connection.Send($"{{\"jsonrpc\":\"2.0\",\"id\":{id.GetRawText()},\"error\":{{\"code\":-32601,\"message\":\"Method not found\"}}}}");
            }
            else
            {
                Console.WriteLine($"{method}: {paramsText}");
                waited |= method == wait;
                heard.Append(paramsText);
                if (pendingAfter != null && paramsText.Contains(pendingAfter))
                {
                    (pendingAfter, heard) = (null, new StringBuilder());
                    await connection.Send(calls[answered].ToJsonString());
                }
            }
        }

        return exitCode ?? 1;
    }

    /// <summary>
    /// The updater service's progress window: prints each call of the service (show, progress, retry_with_input,
    /// exit), answers retry_with_input with the next answer given (false when there is none) and ends at exit.
    /// </summary>
    private static async Task<int> ServeUpdaterProgress(IEnumerable<bool> retryAnswers)
    {
        var answers = new Queue<bool>(retryAnswers);
        await using var pipe = new NamedPipeServerStream("evsatix.updater.ui", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await pipe.WaitForConnectionAsync();
        using var reader = new StreamReader(pipe, new UTF8Encoding(false));
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
        while (await reader.ReadLineAsync() is { } line)
        {
            var message = JsonNode.Parse(line)!;
            var method = message["method"]?.GetValue<string>();
            if (method == "retry_with_input")
            {
                var retry = answers.TryDequeue(out var answer) && answer;
                Console.WriteLine($"{method}: {retry}");
                await writer.WriteLineAsync(new JsonObject { ["jsonrpc"] = "2.0", ["id"] = message["id"]!.DeepClone(), ["result"] = retry }.ToJsonString());
                continue;
            }

            Console.WriteLine(method);
            if (method == "exit")
            {
                return 0;
            }
        }

        Console.WriteLine("closed");
        return 1;
    }

    /// <summary>
    /// An argument is a JSON value; one that is not valid JSON is a string.
    /// </summary>
    private static JsonNode ParseArg(string arg)
    {
        try
        {
            return JsonNode.Parse(arg);
        }
        catch (JsonException)
        {
            return JsonValue.Create(arg);
        }
    }

    private interface IConnection
    {
        Task Send(string message);

        /// <summary>
        /// The next message, or null when the connection is closed.
        /// </summary>
        Task<string> Receive();
    }

    private class PipeConnection(NamedPipeClientStream stream) : IConnection
    {
        private readonly StreamReader _reader = new(stream, new UTF8Encoding(false));
        private readonly StreamWriter _writer = new(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };

        public static async Task<IConnection> Connect(string name)
        {
            var stream = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await stream.ConnectAsync(5000);
                return new PipeConnection(stream);
            }
            catch (TimeoutException)
            {
                return null;
            }
        }

        public Task Send(string message) => _writer.WriteLineAsync(message);

        public async Task<string> Receive()
        {
            try
            {
                return await _reader.ReadLineAsync();
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    private class WebSocketConnection(ClientWebSocket socket) : IConnection
    {
        public static async Task<IConnection> Connect(int port)
        {
            var end = DateTime.UtcNow.AddSeconds(5);
            while (true)
            {
                var left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    return null;
                }

                var socket = new ClientWebSocket();
                try
                {
                    using var timeout = new CancellationTokenSource(left);
                    await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), timeout.Token);
                    return new WebSocketConnection(socket);
                }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException)
                {
                    socket.Dispose();
                    await Task.Delay(200);
                }
            }
        }

        public Task Send(string message) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

        public async Task<string> Receive()
        {
            var buffer = new byte[8192];
            using var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        return null;
                    }

                    text.Write(buffer, 0, received.Count);
                    if (received.EndOfMessage)
                    {
                        return Encoding.UTF8.GetString(text.ToArray());
                    }
                }
            }
            catch (WebSocketException)
            {
                return null;
            }
        }
    }
}
