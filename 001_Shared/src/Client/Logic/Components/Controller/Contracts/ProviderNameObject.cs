namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// An identity provider as the Controller describes it; for SAML and OpenID Connect, RedirectUrl
/// is where the browser starts the sign-in.
/// </summary>
public class ProviderNameObject
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string DisplayName { get; set; }
    public string Type { get; set; }
    public string RedirectUrl { get; set; }
}
