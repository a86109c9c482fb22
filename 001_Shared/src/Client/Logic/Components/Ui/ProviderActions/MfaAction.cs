using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway asks for a second factor: a one-time password, a push approval or a security key, as
/// the seed tells.
/// </summary>
public class MfaAction(string id, string message, RemedyProperties remedyProperties, IOtpSeed seed, string groupId)
    : UserAction(id, message, remedyProperties.DisplayName, groupId: groupId)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public IOtpSeed Seed { get; set; } = seed;
    public string Otp { get; set; }
    public bool Push { get; set; }
    public bool FIDO2 { get; set; } = seed is FIDO2Otp;

    public override string Type => "mfa";
}
