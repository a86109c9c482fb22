namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Data signed with the user's certificate to prove a remedy; all values base64.
/// </summary>
public class SignedData
{
    public string Data { get; set; }
    public string Signature { get; set; }
    public string Certificate { get; set; }
}
