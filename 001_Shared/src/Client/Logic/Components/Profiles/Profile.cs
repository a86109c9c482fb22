using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile: a Controller, trusted by its CA fingerprint, and how the user signs in to it.
/// ConfiguringCollective is the CA fingerprint of the collective that configured it, null when the
/// user added it.
/// </summary>
public class Profile
{
    public Profile()
    {
    }

    public Profile(string name, ControllerUrl controllerUrl, string caFingerprint, IdentityProvider identityProvider)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
    }

    public Profile(ProfileConfiguration configuration, IdentityProvider identityProvider, string configuringCollective)
        : this(configuration.Name, configuration.ControllerUrl, configuration.CaFingerprint, identityProvider)
    {
        ConfiguringCollective = configuringCollective;
        Grouping = configuringCollective;
    }

    public string Name { get; set; }

    public ControllerUrl ControllerUrl { get; set; }

    public string CaFingerprint { get; set; }

    public IdentityProvider IdentityProvider { get; set; }

    public string ConfiguringCollective { get; set; }

    /// <summary>
    /// The profiles configured together by one collective share it; null for a profile the user
    /// added.
    /// </summary>
    public string Grouping { get; set; }

    /// <summary>
    /// The id of the profile: its Controller and identity provider.
    /// </summary>
    public string ExtractedId => $"{ControllerUrl?.Url?.Authority.ToLowerInvariant()}/{IdentityProvider?.Name}";

    public string ToLogString() => $"profile '{Name}' ({ExtractedId})";
}
