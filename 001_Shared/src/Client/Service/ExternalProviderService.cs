namespace Shared.Client.Service;

/// <summary>
/// Receives the answers of identity providers that a browser sign-in sends back to the client.
/// </summary>
public class ExternalProviderService
{
}
