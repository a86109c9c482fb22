namespace Shared.Service.Exceptions;

/// <summary>
/// A service cannot onboard the device with this kind of identity provider on its own.
/// </summary>
public class OnboardingProviderNotSupportedException(string message) : Exception(message);
