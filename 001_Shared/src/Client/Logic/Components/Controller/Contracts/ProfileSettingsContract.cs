namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Profiles that an administrator configures for the client through the Controller's policy.
/// </summary>
public class ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }
    public bool Force { get; set; }
    public bool Silent { get; set; }
    public List<ProfileContract> Profiles { get; set; } = new();

    public override string ToString() =>
        $"{nameof(ControlledByAdmin)}: {ControlledByAdmin}, {nameof(Force)}: {Force}, {nameof(Silent)}: {Silent}, {nameof(Profiles)}: {Profiles.Count}";
}
