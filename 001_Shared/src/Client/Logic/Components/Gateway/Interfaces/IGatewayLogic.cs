namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// The session logic of one gateway of a site, as its factories hand it out.
/// </summary>
public interface IGatewayLogic
{
}
