using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class OnBoardingOtpAction : OnboardingLoginAction
{
    public string Message { get; set; }
    public string Secret { get; set; }
    public string Barcode { get; set; }
    public string OtpAuthUrl { get; set; }

    public string InputType { get; set; }

    public bool Push { get; set; }

    public bool FIDO2 { get; set; }

    // True value indicates that a user has to register a security key
    public bool FIDO2PinRequired { get; set; }

    // Indicates that the service is waiting for the user to approve the push notification
    public bool WaitingPush { get; set; }

    /// <summary>
    /// Checked with HasError, so an empty message is not treated as an error.
    /// </summary>
    public ErrorMessage ExtraErrorMessage { get; set; }

    public string Otp { get; set; }
    public string Fido2Pin { get; set; }
}
