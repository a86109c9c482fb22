using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A profile as an administrator configured it: a profile link taken apart.
/// </summary>
public class ProfileConfiguration
{
    public string Name { get; set; }

    public ControllerUrl ControllerUrl { get; set; }

    public string CaFingerprint { get; set; }

    public string IdentityProviderName { get; set; }

    /// <summary>
    /// Same Controller (host and port) as the profile.
    /// </summary>
    public bool IsSameProfileAs(Profile profile) => Uri.Compare(ControllerUrl?.Url, profile.ControllerUrl?.Url, UriComponents.HostAndPort,
                                                                 UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    public string ToLogString() => $"profile configuration '{Name}' ({ControllerUrl}, {IdentityProviderName})";
}
