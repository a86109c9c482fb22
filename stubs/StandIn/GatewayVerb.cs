// Stand-in (Linux host) for the Gateway of a site: TLS on 127.0.0.1 with a certificate from the
// Controller stand-in's CA, speaking the tunnel framing of control packets (READY, PING, JSONRPC)
// so the client's tunnel to the site comes Up and its login/update-tokens calls are answered.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

/// <summary>
/// The Gateway stand-in, started with the controller verb or by tests. Per connection it sends
/// READY after the handshake and PING every 10 s, and answers the JSON-RPC requests login (with a
/// claims token signed by the CA and not expired), update-tokens and unreachable-sites with true.
/// It never fragments and never compresses; IP packets from the client are skipped.
/// </summary>
public sealed class GatewayStandIn : IAsyncDisposable
{
    internal const byte Control = 0xFA;
    internal const byte Ready = 0;
    internal const byte Ping = 2;
    private const byte RoutesSubtype = 5;
    internal const byte JsonRpc = 7;
    private const int ClaimsTokenInvalid = 3;
    private const int ClaimsTokenExpired = 5;
    private const int MethodNotFound = -32601;
    private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);

    private readonly ControllerCa _ca;
    private readonly SslStreamCertificateContext _certificate;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private Task _accepting;

    private GatewayStandIn(ControllerCa ca, int port)
    {
        _ca = ca;
        _certificate = SslStreamCertificateContext.Create(ca.IssueServerCertificate(), [ca.Certificate], offline: true);
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port { get; private set; }

    /// <summary>
    /// The users whose login it accepted, one per login.
    /// </summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> Logins { get; } = new();

    /// <summary>
    /// How many of the next logins it answers with false, as a gateway that refuses the session.
    /// </summary>
    public int LoginsToRefuse { get; set; }

    /// <summary>
    /// The device claims of each login and update-tokens (the untrusted claims token's payload).
    /// </summary>
    public System.Collections.Concurrent.ConcurrentQueue<JsonObject> DeviceClaims { get; } = new();

    /// <summary>
    /// The routes (CIDR, IPv4) it pushes after READY, for a site with entitlement-based routing.
    /// </summary>
    public List<string> Routes { get; } = [];

    private readonly System.Collections.Concurrent.ConcurrentDictionary<SslStream, SemaphoreSlim> _tunnels = new();

    /// <summary>
    /// Sends a JSON-RPC message of the gateway (a request such as display-message) to every client
    /// connected; the client's answer is logged.
    /// </summary>
    public async Task SendToClientsAsync(string message)
    {
        foreach (var (tls, writeLock) in _tunnels)
        {
            try
            {
                await SendAsync(tls, writeLock, JsonRpc, [0, .. Encoding.UTF8.GetBytes(message)], _stop.Token);
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
            {
                Console.WriteLine($"gateway: not sent: {e.Message}");
            }
        }
    }

    /// <summary>
    /// StandIn gateway --folder &lt;the controller's folder&gt; [--port &lt;port&gt;] [--route &lt;cidr&gt; ...] [--commands &lt;folder&gt;]: the Gateway alone (8443 by
    /// default), with the CA of the controller that keeps it in that folder, until Ctrl-C or SIGTERM.
    /// </summary>
    public static async Task<int> Run(string[] args)
    {
        var folder = args.SkipWhile(arg => arg != "--folder").Skip(1).FirstOrDefault();
        var port = int.Parse(args.SkipWhile(arg => arg != "--port").Skip(1).FirstOrDefault() ?? "8443");
        if (folder == null)
        {
            Console.Error.WriteLine("usage: StandIn gateway --folder <controller folder> [--port <port>] [--route <cidr> ...] [--commands <folder>]");
            return 1;
        }

        using var ca = ControllerCa.LoadOrCreate(folder);
        await using var gateway = await StartAsync(ca, port);
        gateway.Routes.AddRange(args.Where((_, i) => i > 0 && args[i - 1] == "--route"));
        Console.WriteLine($"gateway: 127.0.0.1:{gateway.Port}");
        if (args.SkipWhile(arg => arg != "--commands").Skip(1).FirstOrDefault() is { } commands)
        {
            _ = SendCommandsAsync(gateway, commands);
        }

        await ControllerVerb.WaitForStop();
        return 0;
    }

    /// <summary>
    /// Each *.json file put into the folder is one JSON-RPC message the gateway sends to its clients
    /// (display-message, otp-authentication, …); the file goes once it is sent.
    /// </summary>
    private static async Task SendCommandsAsync(GatewayStandIn gateway, string folder)
    {
        Directory.CreateDirectory(folder);
        while (true)
        {
            foreach (var file in Directory.GetFiles(folder, "*.json").Order())
            {
                var message = await File.ReadAllTextAsync(file);
                File.Delete(file);
                Console.WriteLine($"gateway: sending {Path.GetFileName(file)}");
                await gateway.SendToClientsAsync(message.Trim());
            }

            await Task.Delay(500);
        }
    }

    /// <summary>
    /// Listens on 127.0.0.1:port (0: any free port).
    /// </summary>
    public static Task<GatewayStandIn> StartAsync(ControllerCa ca, int port)
    {
        var gateway = new GatewayStandIn(ca, port);
        gateway._listener.Start();
        gateway.Port = ((IPEndPoint)gateway._listener.LocalEndpoint).Port;
        gateway._accepting = gateway.AcceptAsync();
        return Task.FromResult(gateway);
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
            catch (Exception e) when (e is OperationCanceledException or ObjectDisposedException or SocketException)
            {
                return;
            }

            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var peer = client.Client.RemoteEndPoint?.ToString();
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var writeLock = new SemaphoreSlim(1, 1);
        SslStream tunnel = null;
        try
        {
            using (client)
            await using (var tls = tunnel = new SslStream(client.GetStream(), false, (_, _, _, _) => true))
            {
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificateContext = _certificate,
                    ClientCertificateRequired = true
                }, connection.Token);
                Console.WriteLine($"gateway: connection from {peer}, client certificate {tls.RemoteCertificate?.Subject ?? "none"}");
                await SendAsync(tls, writeLock, Ready, [], connection.Token);
                if (Routes.Count > 0)
                {
                    // ROUTES: uncompressed, then per route its family (4), mask length and address.
                    var routes = Routes.Select(IPNetwork.Parse).SelectMany(route => new[] { (byte)4, (byte)route.PrefixLength }
                                                                                        .Concat(route.BaseAddress.GetAddressBytes()));
                    await SendAsync(tls, writeLock, RoutesSubtype, [0, .. routes], connection.Token);
                }

                _tunnels[tls] = writeLock;
                _ = PingAsync(tls, writeLock, connection.Token);
                while (await ReadPacketAsync(tls, connection.Token) is { } packet)
                {
                    if (packet[0] != Control || packet[1] != JsonRpc || packet.Length <= 4 || Decode(packet) is not { } message)
                    {
                        continue;
                    }

                    if (message is JsonObject { } reply && reply["method"] == null)
                    {
                        Console.WriteLine($"gateway: {peer}: answer {reply.ToJsonString()}");
                    }
                    else if (Answer(message, peer) is { } answer)
                    {
                        await SendAsync(tls, writeLock, JsonRpc, [0, .. Encoding.UTF8.GetBytes(answer.ToJsonString())], connection.Token);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException or System.Security.Authentication.AuthenticationException or InvalidDataException or SocketException)
        {
            Console.WriteLine($"gateway: {peer}: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            if (tunnel != null)
            {
                _tunnels.TryRemove(tunnel, out _);
            }

            await connection.CancelAsync();
            Console.WriteLine($"gateway: connection from {peer} closed");
        }
    }

    private static async Task PingAsync(SslStream tls, SemaphoreSlim writeLock, CancellationToken token)
    {
        try
        {
            using var timer = new PeriodicTimer(PingInterval);
            while (await timer.WaitForNextTickAsync(token))
            {
                await SendAsync(tls, writeLock, Ping, [], token);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException)
        {
        }
    }

    internal static async Task SendAsync(SslStream tls, SemaphoreSlim writeLock, byte subtype, byte[] body, CancellationToken token)
    {
        var packet = new byte[4 + body.Length];
        packet[0] = Control;
        packet[1] = subtype;
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), checked((ushort)body.Length));
        body.CopyTo(packet, 4);
        await writeLock.WaitAsync(token);
        try
        {
            await tls.WriteAsync(packet, token);
            await tls.FlushAsync(token);
        }
        finally
        {
            writeLock.Release();
        }
    }

    /// <summary>
    /// One packet: control 4+N bytes, IPv4 by its total length, IPv6 40+payload length; null at the end.
    /// </summary>
    internal static async Task<byte[]> ReadPacketAsync(Stream stream, CancellationToken token)
    {
        var first = new byte[6];
        if (await stream.ReadAtLeastAsync(first.AsMemory(0, 1), 1, false, token) == 0)
        {
            return null;
        }

        int headerLength, length;
        switch (first[0] >> 4)
        {
            case 0xF when first[0] == Control:
                await stream.ReadExactlyAsync(first.AsMemory(1, 3), token);
                (headerLength, length) = (4, 4 + BinaryPrimitives.ReadUInt16BigEndian(first.AsSpan(2)));
                break;
            case 4:
                await stream.ReadExactlyAsync(first.AsMemory(1, 3), token);
                (headerLength, length) = (4, BinaryPrimitives.ReadUInt16BigEndian(first.AsSpan(2)));
                break;
            case 6:
                await stream.ReadExactlyAsync(first.AsMemory(1, 5), token);
                (headerLength, length) = (6, 40 + BinaryPrimitives.ReadUInt16BigEndian(first.AsSpan(4)));
                break;
            default:
                throw new InvalidDataException($"unknown packet starting with 0x{first[0]:X2}");
        }

        if (length < headerLength)
        {
            throw new InvalidDataException($"packet length {length}");
        }

        var packet = new byte[length];
        first.AsSpan(0, headerLength).CopyTo(packet);
        await stream.ReadExactlyAsync(packet.AsMemory(headerLength), token);
        return packet;
    }

    /// <summary>
    /// The JSON-RPC message of a JSONRPC packet: [4]=compression (0, or 2 for zlib), then UTF-8 JSON.
    /// </summary>
    internal static JsonNode Decode(byte[] packet)
    {
        var body = packet.AsSpan(5).ToArray();
        if (packet[4] == 2)
        {
            using var zlib = new ZLibStream(new MemoryStream(body), CompressionMode.Decompress);
            using var plain = new MemoryStream();
            zlib.CopyTo(plain);
            body = plain.ToArray();
        }

        try
        {
            return JsonNode.Parse(body);
        }
        catch (JsonException)
        {
            throw new InvalidDataException("a JSONRPC packet that is not JSON");
        }
    }

    /// <summary>
    /// The response to a request; null for notifications and responses.
    /// </summary>
    private JsonObject Answer(JsonNode message, string peer)
    {
        if (message is not JsonObject request || request["method"]?.GetValue<string>() is not { } method || request["id"] is not { } id)
        {
            return null;
        }

        var parameters = request["params"] is JsonArray array ? array.FirstOrDefault() as JsonObject : request["params"] as JsonObject;
        if (method is "login" or "update-tokens" && parameters?["untrustedClaimsToken"]?.GetValue<string>()?.Split('.') is [_, var payload, _])
        {
            var claims = JsonNode.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(payload)) as JsonObject;
            DeviceClaims.Enqueue(claims);
            Console.WriteLine($"gateway: {peer}: {method} device claims {claims?.ToJsonString()}");
        }

        if (method is "login" or "update-tokens" && _ca.ReadVerifiedToken(parameters?["entitlementToken"]?.GetValue<string>()) is { } entitlement)
        {
            Console.WriteLine($"gateway: {peer}: {method} entitlement token {entitlement["tokenInfo"]?["tokenId"]}");
        }

        int? error = method switch
        {
            "login" => CheckClaimsToken(parameters?["claimsToken"]?.GetValue<string>(), peer),
            "update-tokens" or "unreachable-sites" => null,
            _ => MethodNotFound
        };
        if (method != "login")
        {
            var claimsTokenId = _ca.ReadVerifiedToken(parameters?["claimsToken"]?.GetValue<string>())?["tokenId"];
            Console.WriteLine($"gateway: {peer}: {method}{(claimsTokenId == null ? "" : $" (claims token {claimsTokenId})")} -> {(error == null ? "true" : error.ToString())}");
        }

        var response = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
        if (error is { } code)
        {
            response["error"] = new JsonObject { ["code"] = code, ["message"] = code == MethodNotFound ? "Method not found: " + method : "Claims token refused" };
        }
        else
        {
            response["result"] = method != "login" || LoginsToRefuse-- <= 0;
        }

        return response;
    }

    private int? CheckClaimsToken(string claimsToken, string peer)
    {
        var claims = _ca.ReadVerifiedToken(claimsToken);
        var user = claims?["username"]?.ToString() ?? "?";
        int? error = claims == null ? ClaimsTokenInvalid
            : claims["expirationTime"] is JsonValue expiration && expiration.TryGetValue(out DateTime expires) && expires.ToUniversalTime() > DateTime.UtcNow ? null
            : ClaimsTokenExpired;
        if (error == null && LoginsToRefuse <= 0)
        {
            Logins.Enqueue(user);
        }

        Console.WriteLine($"gateway: {peer}: login {user} (claims token {claims?["tokenId"]}) -> {error switch { null => LoginsToRefuse <= 0 ? "true" : "false", ClaimsTokenInvalid => "error 3 (claims token invalid)", _ => "error 5 (claims token expired)" }}");
        return error;
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _listener.Stop();
        if (_accepting != null)
        {
            await _accepting;
        }

        _stop.Dispose();
    }
}
