namespace Shared.Client.Tokens.Contracts;

/// <summary>
/// A request sent to a gateway; it carries the gateway API version the client speaks.
/// </summary>
public interface IGatewayContract
{
    int Version { get; set; }
}
