namespace Shared.Service.Exceptions;

/// <summary>
/// A service cannot sign in with this kind of identity provider on its own.
/// </summary>
public class ProviderNotSupportedException(string message) : Exception(message);
