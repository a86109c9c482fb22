/*
 * Signs in with a username and password that the user does not need to re-enter. It fills the
 * login contract from Credentials and derives a per-user key from the username.
 */
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with a username and password; the client can renew the sign-in alone.
/// </summary>
public class CredentialProvider : IdentityProvider, IRememberMe
{
    public const string ProviderType = "credentials";

    /// <summary>
    /// The credentials are left out when the provider is serialized with System.Text.Json.
    /// </summary>
    [JsonIgnore]
    public Credentials Credentials { get; set; }

    public bool RememberMe { get; set; }

    public override bool RequireUiAction => false;

    protected override string Type => ProviderType;

    /// <summary>
    /// Only a full discard drops the credentials. A partial discard keeps them, so the next sign-in
    /// can reuse them.
    /// </summary>
    public override void DiscardToken(bool discardAll = false)
    {
        if (discardAll)
        {
            Credentials = null;
        }
    }

    /// <summary>
    /// With no credentials set, both contract fields stay null.
    /// </summary>
    protected override void FillAuthenticationContract(LoginContract contract)
    {
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
    }

    /// <summary>
    /// The username is lowercased so the key does not depend on how the user typed it. The result
    /// is null when no credentials are set.
    /// </summary>
    public override string CreateDistinguishedOnBoardingCookieKey() => Credentials?.Username?.ToLowerInvariant();
}
