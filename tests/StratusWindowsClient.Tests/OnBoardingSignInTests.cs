using OtpNet;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using StandIn;
using Stratus.WindowsClient.SettingsManagement;
using Stratus.WindowsClient.SettingsManagement.Certificate;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The on-boarding of a device at sign-in: the Controller stand-in answers 412 for a user of onboarding.json
/// marked "totp", the UI gets the secret and answers with a TOTP code, through the client logic as
/// LogicFactory joins it.
/// </summary>
[Collection(nameof(SecureStorage))]
public sealed class OnBoardingSignInTests : IDisposable
{
    private readonly ControllerStandIn _controller = ControllerStandIn.StartAsync(0,
        Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, "controller"), Path.Combine(AppContext.BaseDirectory, "onboarding.json")).Result;
    private readonly SecureStorage _storage = new(new CertificateManager("Evsatix"), new Keychain("Evsatix:"));
    private readonly LogicFactory _factory;
    private readonly BusinessLogic _logic;
    private readonly Task _loop;
    private readonly EmpowerIncomingContractLogic _ui;

    public OnBoardingSignInTests()
    {
        _storage.WipeWithProfiles();
        _factory = LogicFactory.Proxy(new AppConfiguration(new FakeSettingsManager(), _storage), () => null, new NullVersionUpdateLogic());
        _logic = _factory.CreateBusinessLogic(false);
        _loop = Task.Run(_logic.Start);
        _ui = new EmpowerIncomingContractLogic(_factory.StatusProvider, new DummyShortcutHandler());
    }

    public void Dispose()
    {
        _logic.Shutdown();
        _loop.Wait();
        _logic.Dispose();
        _controller.DisposeAsync().AsTask().Wait();
    }

    private T WaitFor<T>(Func<T> read) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        T value;
        while ((value = read()) == null && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(50);
        }

        return value ?? throw new TimeoutException();
    }

    private OnBoardingOtpAction OnBoardingPrompt() => _factory.StatusProvider.GetPendingConsumerActions().OfType<OnBoardingOtpAction>().FirstOrDefault();

    private CredentialsLoginAction CredentialsForm() => _factory.StatusProvider.GetPendingConsumerActions().OfType<CredentialsLoginAction>().FirstOrDefault();

    private void SignIn(string user)
    {
        _ui.ContractResponse(new SetMimeUrlContractLogic(new UrlContract { Url = _controller.ProfileLink }));
        WaitFor(CredentialsForm);
        _ui.ContractResponse(new LoginCredentialsContractLogic(new LoginCredentialsContract { Username = user, Password = user + "-password" }));
    }

    /// <summary>
    /// Signs tom in with his password and answers the on-boarding prompt with the TOTP code of its secret at the time given.
    /// </summary>
    private void AnswerOnBoarding(DateTime codeTime)
    {
        SignIn("tom");
        var secret = WaitFor(() => OnBoardingPrompt()?.Secret);
        _ui.ContractResponse(new LoginMfaCodeContractLogic(new LoginMfaCodeContract { Pin = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp(codeTime) }));
    }

    [Fact]
    public void TheCodeOfTheOnBoardingSecretSignsIn()
    {
        AnswerOnBoarding(DateTime.UtcNow);

        Assert.Equal("tom", WaitFor(() => _factory.StatusProvider.SessionDetailsHandler.SessionDetails.Username));
    }

    [Fact]
    public void AWrongCodeIsShownOnThePrompt()
    {
        AnswerOnBoarding(DateTime.UtcNow.AddMinutes(10));

        Assert.Equal("The one-time password is not valid.", WaitFor(() => OnBoardingPrompt()?.ErrorMessage?.Message));
        Assert.Equal(ConnectionStatus.Idle, _factory.StatusProvider.ConnectionStatus);
    }

    [Fact]
    public void ACancelWhileThePushWaitsGoesBackToTheFormWithoutAnError()
    {
        SignIn("paul");
        WaitFor(OnBoardingPrompt);
        _ui.ContractResponse(new LoginMfaPushContractLogic(new EmptyContract()));
        WaitFor(() => OnBoardingPrompt() is { WaitingPush: true } prompt ? prompt : null);
        _ui.ContractResponse(new CancelLoginContractLogic(new EmptyContract()));

        Assert.Null(WaitFor(CredentialsForm).ErrorMessage);
    }
}
