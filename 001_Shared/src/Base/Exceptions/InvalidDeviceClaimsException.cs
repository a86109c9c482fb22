namespace Shared.Base.Exceptions;

/// <summary>
/// A gateway did not accept the device claims.
/// </summary>
public class InvalidDeviceClaimsException(string message, Exception innerException) : Exception(message, innerException);
