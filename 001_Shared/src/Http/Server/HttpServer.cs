namespace Shared.Http.Server;

/// <summary>
/// A small HTTP server on the loopback address.
/// </summary>
public class HttpServer
{
}
