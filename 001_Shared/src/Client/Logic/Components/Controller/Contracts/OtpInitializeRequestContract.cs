/*
 * Request body for starting an OTP seed: the user's password and the provider id.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpInitializeRequestContract
{
    public string UserPassword { get; set; }
    public string ProviderId { get; set; }
}
