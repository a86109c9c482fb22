namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The peer speaks an API version this client does not.
/// </summary>
public class ApiVersionIncompatibleException(string message, Exception innerException) : Exception(message, innerException);
