using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// How a profile's user signs in. It is stored with the profile; what proves the user (a password,
/// a SAML response, a token) is not.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "providerType")]
[JsonDerivedType(typeof(CredentialProvider), CredentialProvider.ProviderType)]
[JsonDerivedType(typeof(CertificateIdentityProvider), CertificateIdentityProvider.ProviderType)]
[JsonDerivedType(typeof(SamlProvider), SamlProvider.ProviderType)]
[JsonDerivedType(typeof(OidcProvider), OidcProvider.ProviderType)]
public abstract class IdentityProvider
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// True when renewing the sign-in needs the user (a browser sign-in), false when the client can
    /// do it alone.
    /// </summary>
    [JsonIgnore]
    public abstract bool RequireUiAction { get; }

    [JsonIgnore]
    protected abstract string Type { get; }

    /// <summary>
    /// Forgets what proved the user once it was used; with discardAll, also what would let the
    /// client sign in again without the user.
    /// </summary>
    public abstract void DiscardToken(bool discardAll = false);

    public LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = new LoginContract
        {
            ProviderName = Name,
            ProviderType = Type,
            DeviceId = deviceInfo?.DeviceId,
            MachineName = deviceInfo?.MachineName,
            Platform = deviceInfo?.Platform
        };
        FillAuthenticationContract(contract);
        return contract;
    }

    protected abstract void FillAuthenticationContract(LoginContract contract);

    /// <summary>
    /// The user's part of the on-boarding cookie key; null while the user is not known.
    /// </summary>
    public abstract string CreateDistinguishedOnBoardingCookieKey();

    /// <summary>
    /// The provider of the Controller's description; null for a type the client cannot sign in with.
    /// </summary>
    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        IdentityProvider provider = contract.Type?.ToLowerInvariant() switch
        {
            CredentialProvider.ProviderType or "radius" or "ldap" => new CredentialProvider(),
            CertificateIdentityProvider.ProviderType => new CertificateIdentityProvider(),
            SamlProvider.ProviderType => new SamlProvider { RedirectUrl = contract.RedirectUrl },
            OidcProvider.ProviderType => new OidcProvider { RedirectUrl = contract.RedirectUrl },
            _ => null
        };
        if (provider != null)
        {
            provider.Id = contract.Id;
            provider.Name = contract.Name;
        }

        return provider;
    }

    public override string ToString() => $"{Type} '{Name}'";
}
