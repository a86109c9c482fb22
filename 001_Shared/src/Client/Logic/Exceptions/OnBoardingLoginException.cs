namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The sign-in was refused because the device is not onboarded.
/// </summary>
public class OnBoardingLoginException() : Exception("The device must be onboarded before signing in.");
