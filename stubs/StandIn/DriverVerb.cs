// Stand-in (Linux host) for the Windows VPN driver that the services reach on the pipe evsatixdriver
// (a Unix socket here): JSON-RPC 2.0, one message per line. For each deployed site it opens the
// tunnel to the site's gateway (TLS with the deployed client certificate, the gateway's certificate
// checked against the deployed CA, the control-packet framing of the client's own tunnels), reports
// the sites' status with the allocated addresses, and carries the control channel (send-to) both
// ways. It does not route IP packets.
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIn;

/// <summary>
/// The VPN driver: answers hello, setloglevel (0), deploy, undeploy, disconnect, log-extra-info and
/// send-to of the service; sends it status, send-to and send-to-error. One service at a time.
/// </summary>
public sealed class DriverStandIn : IAsyncDisposable
{
    private const byte Pong = 3;
    private const int BadServerCertificate = 2;
    private const int ConnectionFailed = 8;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _pipeWriteLock = new(1, 1);
    private readonly ConcurrentDictionary<string, (SslStream tls, SemaphoreSlim writeLock)> _tunnels = new();
    private readonly ConcurrentDictionary<string, JsonObject> _statuses = new();
    private Task _serving;
    private StreamWriter _service;
    private CancellationTokenSource _deployment;
    private (string ip4, string ip6) _addresses;

    private DriverStandIn(string pipeName)
    {
        _pipeName = pipeName;
    }

    /// <summary>
    /// Each deployment (site configuration) it was given.
    /// </summary>
    public ConcurrentQueue<JsonObject> Deployments { get; } = new();

    /// <summary>
    /// How many times the service told it to undeploy.
    /// </summary>
    public int Undeployments { get; private set; }

    /// <summary>
    /// StandIn driver [--pipe &lt;name&gt;]: serves the pipe (evsatixdriver) until Ctrl-C or SIGTERM.
    /// </summary>
    public static async Task<int> Run(string[] args)
    {
        await using var driver = Start(args.SkipWhile(arg => arg != "--pipe").Skip(1).FirstOrDefault() ?? "evsatixdriver");
        Console.WriteLine($"driver: pipe {driver._pipeName}");
        await ControllerVerb.WaitForStop();
        return 0;
    }

    public static DriverStandIn Start(string pipeName)
    {
        var driver = new DriverStandIn(pipeName);
        driver._serving = driver.ServeAsync();
        return driver;
    }

    /// <summary>
    /// The next pipe instance listens before the last one goes, so a service that reconnects at
    /// once is not refused.
    /// </summary>
    private async Task ServeAsync()
    {
        var next = NewPipe();
        while (!_stop.IsCancellationRequested)
        {
            await using var pipe = next;
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token);
                next = NewPipe();
                Console.WriteLine("driver: service connected");
                _service = new StreamWriter(pipe, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                using var reader = new StreamReader(pipe, new UTF8Encoding(false));
                while (await reader.ReadLineAsync(_stop.Token) is { } line)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        await HandleAsync(JsonNode.Parse(line)!.AsObject());
                    }
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException or JsonException)
            {
                if (_stop.IsCancellationRequested)
                {
                    break;
                }

                Console.WriteLine($"driver: {e.GetType().Name}: {e.Message}");
            }

            _service = null;
            Undeploy();
            Console.WriteLine("driver: service gone");
        }

        await next.DisposeAsync();
    }

    private NamedPipeServerStream NewPipe() =>
        new(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task HandleAsync(JsonObject message)
    {
        var method = message["method"]?.GetValue<string>();
        var parameters = message["params"];
        JsonNode result = null;
        var found = true;
        switch (method)
        {
            case "hello":
                Console.WriteLine("driver: hello");
                break;
            case "setloglevel":
                Console.WriteLine($"driver: setloglevel {parameters?[0]}");
                result = 0;
                break;
            case "deploy":
                Deploy(parameters!.AsObject());
                result = 0;
                break;
            case "undeploy":
                Undeployments++;
                Console.WriteLine("driver: undeploy");
                Undeploy();
                break;
            case "disconnect":
                Console.WriteLine($"driver: disconnect {parameters?.ToJsonString()}");
                break;
            case "log-extra-info":
                Console.WriteLine($"driver: log-extra-info: tunnels up: {string.Join(", ", _tunnels.Keys)}");
                break;
            case "send-to":
                await SendToGatewayAsync(parameters!["site-id"]!.GetValue<string>(), parameters["message"]);
                break;
            default:
                found = false;
                Console.WriteLine($"driver: unknown method {method}");
                break;
        }

        if (message["id"] is { } id)
        {
            var response = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
            response[found ? "result" : "error"] = found ? result : new JsonObject { ["code"] = -32601, ["message"] = "Method not found: " + method };
            await SendToServiceAsync(response);
        }
    }

    /// <summary>
    /// A new deployment replaces the tunnels of the one before.
    /// </summary>
    private void Deploy(JsonObject siteConfig)
    {
        Undeploy();
        Deployments.Enqueue(siteConfig);
        var sites = siteConfig["sites"]!.AsArray().Select(site => site!.AsObject()).ToList();
        Console.WriteLine($"driver: deploy {string.Join(", ", sites.Select(site => site["name"]))}");
        var first = sites.FirstOrDefault(site => site["ip4"] != null || site["ip6"] != null);
        _addresses = (first?["ip4"]?.GetValue<string>(), first?["ip6"]?.GetValue<string>());
        _deployment = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var ca = siteConfig["caCertificate"]?.GetValue<string>() is { Length: > 0 } der ? X509CertificateLoader.LoadCertificate(Convert.FromBase64String(der)) : null;
        var client = siteConfig["clientCertificate"]?.GetValue<string>() is { Length: > 0 } p12 ? LoadPkcs12(Convert.FromBase64String(p12)) : null;
        foreach (var site in sites)
        {
            _ = KeepTunnelAsync(site, ca, client, _deployment.Token);
        }
    }

    private void Undeploy()
    {
        _deployment?.Cancel();
        _deployment = null;
        _statuses.Clear();
    }

    private static X509Certificate2 LoadPkcs12(byte[] p12)
    {
        try
        {
            return X509CertificateLoader.LoadPkcs12(p12, "");
        }
        catch (CryptographicException)
        {
            return X509CertificateLoader.LoadPkcs12(p12, null);
        }
    }

    /// <summary>
    /// The site's tunnel to its first gateway that answers, opened again 2 s after it fails, until
    /// the deployment ends.
    /// </summary>
    private async Task KeepTunnelAsync(JsonObject site, X509Certificate2 ca, X509Certificate2 client, CancellationToken token)
    {
        var name = site["name"]!.GetValue<string>();
        var gateways = site["gateways"]!.AsArray().Select(gateway => gateway!["address"]!.GetValue<string>()).ToList();
        for (var attempt = 0; !token.IsCancellationRequested; attempt++)
        {
            var address = gateways[attempt % gateways.Count];
            var error = await TunnelAsync(name, address, ca, client, token);
            if (token.IsCancellationRequested)
            {
                return;
            }

            await ReportAsync(name, address, null, "disconnected", error);
            await Task.Delay(RetryDelay, token).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// One tunnel until it closes; the error code (VpnErrorCode) it closed with.
    /// </summary>
    private async Task<int> TunnelAsync(string site, string address, X509Certificate2 ca, X509Certificate2 client, CancellationToken token)
    {
        var separator = address.LastIndexOf(':');
        var (host, port) = (address[..separator].Trim('[', ']'), int.Parse(address[(separator + 1)..]));
        var validated = true;
        try
        {
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(host, port, token);
            var ip = ((System.Net.IPEndPoint)tcp.Client.RemoteEndPoint!).Address.ToString();
            await using var tls = new SslStream(tcp.GetStream(), false, (_, certificate, _, errors) =>
                validated = (errors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None && IssuedBy(certificate, ca));
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = host,
                ClientCertificates = client == null ? null : [client]
            }, token);
            Console.WriteLine($"driver: {site}: tunnel to {address} open");
            var writeLock = new SemaphoreSlim(1, 1);
            _tunnels[site] = (tls, writeLock);
            try
            {
                await ReportAsync(site, address, ip, "connected", 0);
                while (await GatewayStandIn.ReadPacketAsync(tls, token) is { } packet)
                {
                    if (packet[0] != GatewayStandIn.Control)
                    {
                        continue;
                    }

                    switch (packet[1])
                    {
                        case GatewayStandIn.Ready:
                            Console.WriteLine($"driver: {site}: READY");
                            await ReportAsync(site, address, ip, "up", 0);
                            break;
                        case GatewayStandIn.Ping:
                            await GatewayStandIn.SendAsync(tls, writeLock, Pong, packet[4..], token);
                            break;
                        case GatewayStandIn.JsonRpc when packet.Length > 4 && GatewayStandIn.Decode(packet) is { } message:
                            await SendToServiceAsync(new JsonObject
                            {
                                ["jsonrpc"] = "2.0", ["method"] = "send-to",
                                ["params"] = new JsonObject { ["id"] = "staticid", ["site-id"] = site, ["message"] = message }
                            });
                            break;
                    }
                }
            }
            finally
            {
                _tunnels.TryRemove(site, out _);
            }

            Console.WriteLine($"driver: {site}: tunnel to {address} closed by the gateway");
            return ConnectionFailed;
        }
        catch (Exception e) when (e is IOException or SocketException or AuthenticationException or OperationCanceledException or InvalidDataException)
        {
            if (!token.IsCancellationRequested)
            {
                Console.WriteLine($"driver: {site}: tunnel to {address}: {e.GetType().Name}: {e.Message}");
            }

            return validated ? ConnectionFailed : BadServerCertificate;
        }
    }

    private static bool IssuedBy(X509Certificate certificate, X509Certificate2 ca)
    {
        if (certificate == null || ca == null)
        {
            return false;
        }

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.CustomTrustStore.Add(ca);
        return chain.Build(new X509Certificate2(certificate));
    }

    /// <summary>
    /// The status of every site of the deployment, with the addresses allocated to the client.
    /// </summary>
    private async Task ReportAsync(string site, string host, string ip, string status, int error)
    {
        _statuses[site] = new JsonObject { ["host"] = host, ["ip"] = ip, ["status"] = status, ["error"] = error };
        Console.WriteLine($"driver: status {site}: {status}{(error == 0 ? "" : $" (error {error})")}");
        var sites = new JsonObject(_statuses.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode)pair.Value.DeepClone())));
        await SendToServiceAsync(new JsonObject
        {
            ["jsonrpc"] = "2.0", ["method"] = "status",
            ["params"] = new JsonObject { ["sites"] = sites, ["ip4"] = _addresses.ip4, ["ip6"] = _addresses.ip6 }
        });
    }

    private async Task SendToGatewayAsync(string site, JsonNode message)
    {
        if (!_tunnels.TryGetValue(site, out var tunnel))
        {
            Console.WriteLine($"driver: send-to {site}: no tunnel");
            await SendToServiceAsync(new JsonObject
            {
                ["jsonrpc"] = "2.0", ["method"] = "send-to-error", ["params"] = new JsonObject { ["id"] = "staticid", ["site-id"] = site }
            });
            return;
        }

        try
        {
            await GatewayStandIn.SendAsync(tunnel.tls, tunnel.writeLock, GatewayStandIn.JsonRpc, [0, .. Encoding.UTF8.GetBytes(message!.ToJsonString())], _stop.Token);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or OperationCanceledException)
        {
            Console.WriteLine($"driver: send-to {site}: {e.Message}");
        }
    }

    private async Task SendToServiceAsync(JsonObject message)
    {
        await _pipeWriteLock.WaitAsync();
        try
        {
            if (_service is { } service)
            {
                await service.WriteLineAsync(message.ToJsonString());
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            Console.WriteLine($"driver: to the service: {e.Message}");
        }
        finally
        {
            _pipeWriteLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        await _serving;
        _stop.Dispose();
    }
}
