using Shared.Client.Spa;

namespace Shared.Client.Logic.Provider.Contracts;

/// <summary>
/// What a profile link says besides the Controller's address: the CA fingerprints it trusts, the
/// identity provider, the profile's name and the SPA configuration.
/// </summary>
public class ProfileUrlContract
{
    public string CaFingerprint { get; set; }
    public string NextCaFingerprint { get; set; }
    public string IdentityProviderName { get; set; }
    public string ProfileName { get; set; }
    public SpaConfig Spa { get; set; }
}
