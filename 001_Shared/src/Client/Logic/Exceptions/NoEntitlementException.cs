namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The Controller authorized the user for no site.
/// </summary>
public class NoEntitlementException() : Exception("No entitlement token was granted.");
