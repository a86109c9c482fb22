namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The VPN driver does not work as it should.
/// </summary>
public class VpnDriverMalfunctionException(string message) : Exception(message);
