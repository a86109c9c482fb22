using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a certificate of the user or the computer, by data signed with its key.
/// </summary>
public class CertificateIdentityProvider : IdentityProvider, IRememberMe
{
    public const string ProviderType = "certificate";

    [JsonIgnore]
    public SecureCertificate SecureCertificate { get; set; }

    /// <summary>
    /// The signed sign-in challenge, set for the next sign-in.
    /// </summary>
    [JsonIgnore]
    public SignedData SignedData { get; set; }

    public bool RememberMe { get; set; }

    public override bool RequireUiAction => false;

    protected override string Type => ProviderType;

    public override void DiscardToken(bool discardAll = false)
    {
        SignedData = null;
        if (discardAll)
        {
            SecureCertificate = null;
        }
    }

    protected override void FillAuthenticationContract(LoginContract contract)
    {
        contract.SignedData = SignedData;
    }

    public override string CreateDistinguishedOnBoardingCookieKey() => SecureCertificate?.Id?.ToLowerInvariant();
}
