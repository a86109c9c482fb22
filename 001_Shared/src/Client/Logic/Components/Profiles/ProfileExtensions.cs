using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Url;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Compares what a collective configures with the profiles the client has.
/// </summary>
public static class ProfileExtensions
{
    /// <summary>
    /// The configured profiles with their links taken apart; throws ArgumentException for a link
    /// that is not a profile link.
    /// </summary>
    public static List<ProfileConfiguration> ToProfileConfigurations(this List<ProfileContract> profiles)
    {
        return (profiles ?? []).Select(profile =>
        {
            try
            {
                var uri = UrlFormatter.ValidateControllerUrl(profile.Url, null, out var contract);
                return new ProfileConfiguration
                {
                    Name = profile.Name ?? contract.ProfileName ?? uri.Host,
                    ControllerUrl = new ControllerUrl(uri, contract.Spa),
                    CaFingerprint = contract.CaFingerprint,
                    IdentityProviderName = contract.IdentityProviderName
                };
            }
            catch (UrlException e)
            {
                throw new ArgumentException(e.Message, e);
            }
        }).ToList();
    }

    /// <summary>
    /// The configured profiles the client does not have yet.
    /// </summary>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this List<ProfileConfiguration> configured, IEnumerable<Profile> applied)
    {
        return configured.Where(configuration => !applied.Any(configuration.IsSameProfileAs));
    }

    /// <summary>
    /// The profiles of this collective whose configuration changed, as they are to be stored.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this List<ProfileConfiguration> configured, IEnumerable<Profile> applied,
                                                                string caFingerprint)
    {
        foreach (var profile in applied.Where(profile => profile.ConfiguringCollective == caFingerprint))
        {
            var configuration = configured.FirstOrDefault(configuration => configuration.IsSameProfileAs(profile));
            if (configuration != null && (configuration.Name != profile.Name || configuration.CaFingerprint != profile.CaFingerprint
                                          || !string.Equals(configuration.IdentityProviderName, profile.IdentityProvider?.Name,
                                                            StringComparison.OrdinalIgnoreCase)))
            {
                yield return new Profile(configuration, profile.IdentityProvider, caFingerprint);
            }
        }
    }

    /// <summary>
    /// The profiles the user added to a Controller of this collective.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesAddedByUser(this IEnumerable<Profile> applied, ConfiguringCollectiveIdentifier collective)
    {
        return applied.Where(profile => profile.ConfiguringCollective == null
                                        && (string.Equals(profile.CaFingerprint, collective.CaFingerprint, StringComparison.OrdinalIgnoreCase)
                                            || string.Equals(profile.ControllerUrl?.Url?.Host, collective.ControllerHost,
                                                             StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The profiles of this collective that it no longer configures.
    /// </summary>
    public static IEnumerable<Profile> SelectRemovedProfiles(this IEnumerable<Profile> applied, List<ProfileConfiguration> configured,
                                                             string caFingerprint)
    {
        return applied.Where(profile => profile.ConfiguringCollective == caFingerprint
                                        && !configured.Any(configuration => configuration.IsSameProfileAs(profile)));
    }
}
