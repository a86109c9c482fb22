using System.Web;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Service;
using Shared.Communication.Rest.Server.Factory;
using Shared.Http.Server;

namespace StratusWindowsClient.Tests;

public class BrowserSignInTests
{
    /// <summary>
    /// The browser is the test: it only notes where it was sent.
    /// </summary>
    private class TestExternalAuthenticationHandler : ExternalAuthenticationHandler
    {
        public string OpenedUrl { get; private set; }

        protected override HttpServer CreateHttpServer(ExternalProviderService service) =>
            RestServerFactory.CreateWwwFormRestServer(0, service);

        public override void OpenBrowserAndNavigate(string url, bool saml = false, bool remedy = false, Guid? id = null) => OpenedUrl = url;
    }

    [Fact]
    public async Task SamlResponsePostedToTheCallbackSignsTheWaitingHandlerIn()
    {
        var browser = new TestExternalAuthenticationHandler();
        var controller = new FakeControllerLoginApi { AcceptedSamlResponse = "PHNhbWxwOlJlc3BvbnNlLz4=" };
        controller.InitializeController(null, null, null, null, out _, out _, out _);
        var provider = new SamlProvider { Name = "idp" };
        var actionCenter = new FakeActionCenter();
        var loginData = new LoginData { ControllerUrl = new ControllerUrl(new Uri("https://controller.test"), null), IdentityProvider = provider };
        var handler = new ConnectSamlLoginHandler(actionCenter, FakeControllerLoginApi.AppSettings(), controller,
            new ProviderHandlerFactory(browser, new FakeSecureStorage()), loginData, provider);

        var started = handler.StartAsync();
        Assert.IsType<ExternalLoginAction>(actionCenter.LastRequest).SubmitWithProcessing();
        Assert.Equal(LoginState.NeedsProcessing, (await started).LoginState);

        var waiting = handler.ProcessAsync();
        Assert.False(waiting.IsCompleted);
        Assert.StartsWith("https://idp.test/sso?app=1&callback=", browser.OpenedUrl);
        string callback = HttpUtility.ParseQueryString(new Uri(browser.OpenedUrl).Query)[ExternalProviderService.CallbackParameter];
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/saml$", callback);

        using var client = new HttpClient();
        var wrongPath = await client.PostAsync(callback.Replace("/saml", "/other"), new FormUrlEncodedContent([]));
        Assert.Equal(404, (int)wrongPath.StatusCode);
        var answer = await client.PostAsync(callback, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["SAMLResponse"] = controller.AcceptedSamlResponse, ["RelayState"] = "x"
        }));
        Assert.Equal(200, (int)answer.StatusCode);

        Assert.Equal(LoginState.NeedsProcessing, (await waiting.WaitAsync(TimeSpan.FromSeconds(5))).LoginState);
        Assert.Equal(controller.AcceptedSamlResponse, provider.Token);
        Assert.Equal(LoginState.LoggingIn, (await handler.ProcessAsync()).LoginState);
        await Assert.ThrowsAsync<HttpRequestException>(() => client.PostAsync(callback, new FormUrlEncodedContent([])));
    }

    /// <summary>
    /// A session renews its token with one provider handler, through the browser each time.
    /// </summary>
    [Fact]
    public async Task EachRenewalOfAHandlerTakesItsOwnAnswer()
    {
        var browser = new TestExternalAuthenticationHandler();
        var provider = new SamlProvider { Name = "idp", RedirectUrl = "https://idp.test/sso" };
        var handler = new ProviderHandlerFactory(browser, new FakeSecureStorage()).CreateProviderHandler(provider);
        using var client = new HttpClient();

        foreach (var response in new[] { "Zmlyc3Q=", "c2Vjb25k" })
        {
            var renewed = new TaskCompletionSource();
            Assert.False(handler.RenewToken(renewed.SetResult, null, false, false));
            string callback = HttpUtility.ParseQueryString(new Uri(browser.OpenedUrl).Query)[ExternalProviderService.CallbackParameter];

            var answer = await client.PostAsync(callback, new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = response }));

            Assert.Equal(200, (int)answer.StatusCode);
            await renewed.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(response, provider.Token);
        }
    }
}
