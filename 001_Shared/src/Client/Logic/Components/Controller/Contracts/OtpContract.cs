namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A one-time password answering a remedy of the identity provider.
/// </summary>
public class OtpContract
{
    public string ClaimSuffix { get; set; }
    public string Otp { get; set; }
    public Guid ProviderId { get; set; }
}
