using OtpNet;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Stratus.WindowsClient.SettingsManagement;
using static StratusWindowsClient.Tests.StandInSetup;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The on-boarding of a device at sign-in: the Controller stand-in answers 412 for a user of onboarding.json
/// marked "totp", the UI gets the secret and answers with a TOTP code, through the client logic as
/// LogicFactory joins it.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class OnBoardingSignInTests : ControllerClientTest
{
    public OnBoardingSignInTests()
        : base("controller", Path.Combine(AppContext.BaseDirectory, "onboarding.json"))
    {
    }

    private OnBoardingOtpAction OnBoardingPrompt() => Factory.StatusProvider.GetPendingConsumerActions().OfType<OnBoardingOtpAction>().FirstOrDefault();

    private CredentialsLoginAction CredentialsForm() => Factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault();

    private void SignIn(string user)
    {
        Ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = Controller.ProfileLink }));
        WaitFor(CredentialsForm);
        Ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = user, Password = user + "-password" }));
    }

    /// <summary>
    /// Signs tom in with his password and answers the on-boarding prompt with the TOTP code of its secret at the time given.
    /// </summary>
    private void AnswerOnBoarding(DateTime codeTime)
    {
        SignIn("tom");
        var secret = WaitFor(() => OnBoardingPrompt()?.Secret);
        Ui.ContractResponse(new LoginMfaCodeContractLogic(new LoginMfaCodeContract { Pin = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp(codeTime) }));
    }

    [Fact]
    public void TheCodeOfTheOnBoardingSecretSignsIn()
    {
        AnswerOnBoarding(DateTime.UtcNow);

        Assert.Equal("tom", WaitFor(() => Factory.StatusProvider.SessionDetailsHandler.SessionDetails.Username));
    }

    [Fact]
    public void AWrongCodeIsShownOnThePrompt()
    {
        AnswerOnBoarding(DateTime.UtcNow.AddMinutes(10));

        Assert.Equal("The one-time password is not valid.", WaitFor(() => OnBoardingPrompt()?.ErrorMessage?.Message));
        Assert.Equal(ConnectionStatus.Idle, Factory.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public void ACancelWhileThePushWaitsGoesBackToTheFormWithoutAnError()
    {
        SignIn("paul");
        WaitFor(OnBoardingPrompt);
        Ui.ContractResponse(new LoginMfaPushContractLogic(new EmptyContract()));
        WaitFor(() => OnBoardingPrompt() is { WaitingPush: true } prompt ? prompt : null);
        Ui.ContractResponse(new CancelLoginContractLogic(new EmptyContract()));

        Assert.Null(WaitFor(CredentialsForm).ErrorMessage);
    }
}
