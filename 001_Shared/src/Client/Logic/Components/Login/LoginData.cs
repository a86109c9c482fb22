using Shared.Client.App;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What one sign-in to a Controller works with, and what it leaves for the user to see afterwards.
/// </summary>
public class LoginData
{
    public ControllerUrl ControllerUrl { get; set; }

    public IdentityProvider IdentityProvider { get; set; }

    public List<IConsumable> Consumables { get; set; } = new();

    public Toggle? ForceKeepMeSignedIn { get; set; }

    public IOtpSeed OnBoardingOtpSeed { get; set; }

    public string OnBoardingOtpMessage { get; set; }
}
