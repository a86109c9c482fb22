// Stand-in (Linux host) for the Controller of the network: HTTPS on 127.0.0.1 with a certificate from
// its own CA, and the endpoints the client uses to fetch and pin the CA, look up an identity provider,
// sign in with a password, refresh the claims token, get a VPN client certificate and get the
// entitlement tokens of its sites. Users, identity providers and sites come from a JSON file
// (controller.json beside the program unless --config names another). The verb also starts the
// Gateway stand-in (GatewayVerb.cs) on the port of the file's first gateway unless --gateway says otherwise.
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;

namespace StandIn;

/// <summary>
/// StandIn controller [--port &lt;port&gt;] --folder &lt;dir&gt; [--config &lt;file&gt;] [--gateway &lt;port&gt;]:
/// prints the profile link, the Controller URL and the gateway address, then serves until Ctrl-C or
/// SIGTERM. The gateway port defaults to the port of the file's first gateway host; 0: no gateway.
/// </summary>
internal static class ControllerVerb
{
    private const string Usage = "usage: StandIn controller [--port <port>] --folder <dir> [--config <file>] [--gateway <port>]";

    public static async Task<int> Run(string[] args)
    {
        var port = 0;
        string folder = null;
        string config = null;
        int? gatewayPort = null;
        for (var i = 0; i < args.Length; i += 2)
        {
            switch (i + 1 < args.Length ? args[i] : null)
            {
                case "--port": port = int.Parse(args[i + 1]); break;
                case "--folder": folder = args[i + 1]; break;
                case "--config": config = args[i + 1]; break;
                case "--gateway": gatewayPort = int.Parse(args[i + 1]); break;
                default: Console.Error.WriteLine(Usage); return 1;
            }
        }

        if (folder == null)
        {
            Console.Error.WriteLine(Usage);
            return 1;
        }

        await using var controller = await ControllerStandIn.StartAsync(port, folder, config);
        Console.WriteLine("profile link: " + controller.ProfileLink);
        Console.WriteLine("controller: " + controller.ControllerUrl);
        gatewayPort ??= controller.ConfiguredGatewayPort;
        await using var gateway = gatewayPort is > 0 ? await GatewayStandIn.StartAsync(controller.Ca, gatewayPort.Value) : null;
        if (gateway != null)
        {
            Console.WriteLine($"gateway: 127.0.0.1:{gateway.Port}");
        }

        await WaitForStop();
        return 0;
    }

    /// <summary>
    /// Until Ctrl-C or SIGTERM.
    /// </summary>
    internal static async Task WaitForStop()
    {
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.TrySetResult();
        };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
        {
            context.Cancel = true;
            stop.TrySetResult();
        });
        await stop.Task;
    }
}

/// <summary>
/// The Controller stand-in, started in-process by the verb or by tests. Claims tokens it issued are
/// kept in memory; a restart forgets them.
/// </summary>
public sealed partial class ControllerStandIn : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    private readonly ControllerConfig _config;
    private readonly string _folder;
    private readonly ConcurrentDictionary<string, IssuedClaims> _claimsTokens = new();
    private WebApplication _app;

    private ControllerStandIn(ControllerConfig config, ControllerCa ca, string folder)
    {
        _config = config;
        _folder = folder;
        Ca = ca;
    }

    /// <summary>
    /// controller.json beside the program.
    /// </summary>
    public static string DefaultConfigPath => Path.Combine(AppContext.BaseDirectory, "controller.json");

    public ControllerCa Ca { get; }

    /// <summary>
    /// The JSON file as read; a change applies to the next answers.
    /// </summary>
    public ControllerConfig Config => _config;
    public int Port { get; private set; }
    public string CaFingerprint => Ca.Fingerprint;
    public string ControllerUrl => $"https://127.0.0.1:{Port}/";

    /// <summary>
    /// The port of the first gateway host ("address:port") of the file's sites; 0 when there is none.
    /// </summary>
    public int ConfiguredGatewayPort => _config.Sites.SelectMany(s => s.Gateways).Select(g => g.Host).FirstOrDefault() is { } host
                                        && int.TryParse(host[(host.LastIndexOf(':') + 1)..], out var port) ? port : 0;

    /// <summary>
    /// The link a user adds the profile with, for the first identity provider of the file.
    /// </summary>
    public string ProfileLink => ControllerUrl + "?ca=" + CaFingerprint + "&idp=" + Uri.EscapeDataString(_config.IdentityProviders[0].Name)
                                 + (string.IsNullOrEmpty(_config.ProfileName) ? "" : "&name=" + Uri.EscapeDataString(_config.ProfileName));

    /// <summary>
    /// Port 0 picks a free port; the CA is created in folder unless it is there already.
    /// </summary>
    public static async Task<ControllerStandIn> StartAsync(int port, string folder, string configPath = null)
    {
        var config = JsonSerializer.Deserialize<ControllerConfig>(await File.ReadAllTextAsync(configPath ?? DefaultConfigPath), Json);
        var controller = new ControllerStandIn(config, ControllerCa.LoadOrCreate(folder), folder);
        await controller.Start(port);
        return controller;
    }

    private async Task Start(int port)
    {
        var serverCertificate = Ca.IssueServerCertificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            listen.Protocols = HttpProtocols.Http1;
            listen.UseHttps(https =>
            {
                https.ServerCertificate = serverCertificate;
                https.ServerCertificateChain = [Ca.Certificate];
            });
        }));
        _app = builder.Build();
        _app.Use(async (context, next) =>
        {
            await next(context);
            Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
        });
        MapEndpoints(_app);
        await _app.StartAsync();
        Port = new Uri(_app.Urls.First()).Port;
    }

    private void MapEndpoints(WebApplication app)
    {
        // E1, E2: the CA (base64 DER); there is never a next CA.
        app.MapGet("/certificate-authority/ca/", () => Results.Json(new { certificate = Ca.Base64Der }));
        app.MapGet("/certificate-authority/ca/next", (HttpRequest request) => Claims(request) == null ? Results.Unauthorized() : Results.NotFound());

        // E4, E5: an identity provider by name or id.
        app.MapGet("/identity-providers/by-id/{id}", (string id) => Provider(_config.IdentityProviders.Find(p => p.Id.ToString().Equals(id, StringComparison.OrdinalIgnoreCase))));
        app.MapGet("/identity-providers/{name}", (string name) => Provider(_config.IdentityProviders.Find(p => p.Name == name)));

        // E6: a sign-in, as its provider's type proves the user; E7: a new claims token for the same user.
        app.MapPost("/authentication/", (LoginRequest login) =>
        {
            var provider = _config.IdentityProviders.Find(p => p.Name == login.ProviderName);
            return provider?.Type switch
            {
                "Credentials" => OnBoardingSignIn(login, _config.Users.Find(u => u.Name == login.Username && u.Password == login.Password), provider),
                "Certificate" => CertificateSignIn(login.SignedData, provider),
                "Saml" => SamlSignIn(login, provider),
                "Oidc" => OidcSignIn(login, provider),
                _ => Results.Unauthorized()
            };
        });
        app.MapGet("/authentication/refresh-token", (HttpRequest request) => Claims(request) is { } claims
            ? Results.Json(new { claimsToken = IssueClaimsToken(claims.Username, claims.DistinguishedName) })
            : Results.Unauthorized());

        // E8: the second factor needs no seed here: the user types the code; a FIDO2 user's key answers a challenge.
        app.MapPost("/authentication/otp/initialize/", (HttpRequest request) => Claims(request) is { } claims
            ? Fido2Seed(claims.Username, request.Host.Host) ?? Results.Json(new { inputType = "numeric" })
            : Results.Unauthorized());

        // E10: a gateway's second factor (the user's fixed code or security key), or the reason the user gave; E13: the password again.
        // A refusal carries the error body the client reads.
        app.MapPost("/authentication/otp/", (HttpRequest request, OtpRequest body) =>
            Claims(request) is { } claims && (body.ClaimSuffix == "reason" || body.Otp == _config.Users.Find(u => u.Name == claims.Username)?.Otp
                                              || Fido2Verified(claims.Username, body.Otp))
                ? Results.Json(new { claimsToken = IssueClaimsToken(claims.Username, claims.DistinguishedName) })
                : Results.Json(new { message = "The code is not valid." }, statusCode: StatusCodes.Status401Unauthorized));
        app.MapPost("/authentication/enter-password", (HttpRequest request, EnterPasswordRequest body) =>
            Claims(request) is { } claims && body.Password == _config.Users.Find(u => u.Name == claims.Username)?.Password
                ? Results.Json(new { claimsToken = IssueClaimsToken(claims.Username, claims.DistinguishedName) })
                : Results.Json(new { message = "The password is not valid." }, statusCode: StatusCodes.Status401Unauthorized));

        // E3: a VPN client certificate (PEM) for the public key (PEM SubjectPublicKeyInfo, or base64 DER).
        app.MapPost("/certificate-authority/csr/client/", (HttpRequest request, PublicKeyRequest body) =>
        {
            if (Claims(request) is not { } claims)
            {
                return Results.Unauthorized();
            }

            using var key = RSA.Create();
            try
            {
                if (body.PublicKey.Contains("-----BEGIN"))
                {
                    key.ImportFromPem(body.PublicKey);
                }
                else
                {
                    key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(body.PublicKey), out _);
                }
            }
            catch (Exception e) when (e is ArgumentException or FormatException or CryptographicException or NullReferenceException)
            {
                return Results.BadRequest();
            }

            using var certificate = Ca.IssueClientCertificate(claims.DistinguishedName, key);
            return Results.Json(new { certificate = certificate.ExportCertificatePem() });
        });

        // E14: one entitlement token per site the user has entitlements on, and the policy.
        app.MapGet("/authorization/", (HttpRequest request) => Claims(request) is { } claims
            ? Results.Json(new
            {
                entitlementTokens = EntitlementTokens(claims.Username),
                trustedNetworkCheckDnsSuffix = _config.TrustedNetworkCheckDnsSuffix,
                messageOfTheDay = _config.MessageOfTheDay,
                clientUpdateUrl = _config.ClientUpdate == null ? null : $"{ControllerUrl}downloads/{_config.ClientUpdate}",
                profileSettings = _config.ProfileSettings,
                clientSettings = _config.ClientSettings
            })
            : Results.Unauthorized());
        app.MapGet("/downloads/{name}", (string name) => File.Exists(Path.Combine(_folder, "downloads", name))
            ? Results.File(Path.Combine(_folder, "downloads", name), "application/octet-stream")
            : Results.NotFound());

        // E15: the device scripts asked for by name, from the folder "scripts"; E16: a log package, kept in the folder "logs".
        app.MapGet("/device-scripts/download", (HttpRequest request) => Claims(request) is null
            ? Results.Unauthorized()
            : Results.Json(new
            {
                data = _config.DeviceScripts.Where(file => request.Query["name"].Contains(Path.GetFileNameWithoutExtension(file)))
                    .Select(file => new { name = Path.GetFileNameWithoutExtension(file), filename = file, file = File.ReadAllBytes(ScriptPath(file)) })
            }));
        app.MapPost("/logs/{id}", async (HttpRequest request, string id) =>
        {
            if (Claims(request) is null)
            {
                return Results.Unauthorized();
            }

            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(_folder, "logs")).FullName, Path.GetFileName(id) + ".zip");
            await using (var file = File.Create(path + ".part"))
            {
                await request.Body.CopyToAsync(file);
            }

            File.Move(path + ".part", path, true);

            Console.WriteLine($"log package of {request.Query["hostname"]} kept as {path}");
            return Results.Ok();
        });
        MapCertificatesEndpoints(app);
        MapBrowserSignInEndpoints(app);
        MapOnBoardingStepsEndpoints(app);
    }

    private string ScriptPath(string file) => Path.Combine(_folder, "scripts", file);

    /// <summary>
    /// The sign-in's answer for the user the provider proved, with a new on-boarding cookie if given; 401 for none.
    /// </summary>
    private IResult SignIn(ControllerUser user, ControllerIdentityProvider provider, string onBoardingCookie = null) => user == null
        ? Results.Unauthorized()
        : Results.Json(new
        {
            claimsToken = IssueClaimsToken(user.Name, $"CN={user.Name},OU={provider.Name}"),
            inactivityTimeoutMinutes = _config.InactivityTimeoutMinutes,
            onDemandClaims = _config.OnDemandClaims,
            deviceScriptChecksums = _config.DeviceScripts.Select(file => new
            {
                name = Path.GetFileNameWithoutExtension(file),
                filename = file,
                checksumSha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(ScriptPath(file))))
            }),
            passwordWarning = user.PasswordWarning,
            onBoardingCookie
        });

    private IResult Provider(ControllerIdentityProvider provider) => provider == null
        ? Results.NotFound()
        : Results.Json(new { id = provider.Id, name = provider.Name, displayName = provider.Name, type = provider.Type, redirectUrl = RedirectUrl(provider) });

    private string IssueClaimsToken(string username, string distinguishedName)
    {
        var expirationTime = DateTime.UtcNow.Add(TokenLifetime);
        var token = Ca.CreateToken(new { tokenId = Guid.NewGuid().ToString(), username, distinguishedName, expirationTime });
        _claimsTokens[token] = new IssuedClaims(username, distinguishedName, expirationTime);
        return token;
    }

    private List<string> EntitlementTokens(string username)
    {
        var expirationTime = DateTime.UtcNow.Add(TokenLifetime);
        var entitlements = _config.Users.Find(u => u.Name == username)?.Entitlements ?? [];
        return _config.Sites
            .Select(site => (Site: site, Entitlements: entitlements.Where(e => e.Site == site.Name).ToList()))
            .Where(s => s.Entitlements.Count > 0)
            .Select(s => Ca.CreateToken(new
            {
                tokenInfo = new { tokenId = Guid.NewGuid().ToString(), allocatedIpv4 = s.Site.AllocatedIpv4, expirationTime },
                siteInfo = new { s.Site.Id, s.Site.Name, s.Site.ShortName, s.Site.Routes, s.Site.Gateways, s.Site.ApiVersion, s.Site.EntitlementBasedRouting },
                siteEntitlements = new
                {
                    siteName = s.Site.Name,
                    entitlements = s.Entitlements.Select(e => new
                    {
                        e.Name,
                        appShortcuts = e.AppShortcuts.Select(a => new { a.Id, a.Name, a.Url, siteName = s.Site.Name })
                    })
                }
            }))
            .ToList();
    }

    /// <summary>
    /// The claims of "Authorization: Bearer &lt;base64 of {"claimsToken": ...}&gt;" when this stand-in
    /// issued the token and it has not expired; else null.
    /// </summary>
    private IssuedClaims Claims(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
        {
            return null;
        }

        try
        {
            var contract = JsonSerializer.Deserialize<AuthTokenRequest>(Convert.FromBase64String(header[7..]), Json);
            return contract?.ClaimsToken != null && _claimsTokens.TryGetValue(contract.ClaimsToken, out var claims) && claims.ExpirationTime > DateTime.UtcNow
                ? claims
                : null;
        }
        catch (Exception e) when (e is FormatException or JsonException)
        {
            return null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }

        Ca.Dispose();
    }

    private sealed record IssuedClaims(string Username, string DistinguishedName, DateTime ExpirationTime);

    /// <summary>
    /// The client's LoginContract: the provider, what proves the user, and the on-boarding step.
    /// </summary>
    public sealed record LoginRequest(string ProviderName, string ProviderType, string Username, string Password, string SamlResponse, string IdToken,
                                      string RefreshToken, JsonObject SignedData, string OnBoardingCookie, JsonObject Otp);

    public sealed record PublicKeyRequest(string PublicKey);

    public sealed record OtpRequest(string ClaimSuffix, string Otp);

    public sealed record EnterPasswordRequest(string Password);

    /// <summary>
    /// The JSON in the Bearer header (the client's AuthTokenContract).
    /// </summary>
    public sealed record AuthTokenRequest(string ClaimsToken, string UntrustedClaimsToken);
}
