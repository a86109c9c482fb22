namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// Why an authentication was refused; FailureType "Login" means the first sign-in has expired.
/// </summary>
public class AuthenticationErrorContract
{
    public string FailureType { get; set; }
    public string Message { get; set; }
}
