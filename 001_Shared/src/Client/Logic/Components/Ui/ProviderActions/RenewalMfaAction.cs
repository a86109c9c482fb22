namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Renewing the sign-in needs a second factor from the user.
/// </summary>
public class RenewalMfaAction(string message) : UserAction(FixedId, message)
{
    private const string FixedId = "renewal-mfa";

    public string Otp { get; set; }

    public override string Type => "renewalMfa";
}
