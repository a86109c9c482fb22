/*
 * Checks that one SAML provider handler can renew its token again and again through the browser,
 * each time taking the answer posted to the callback it handed out. The fake handler does not open
 * a browser: it keeps the URL it was given. The test reads the callback address from that URL's
 * query and posts a form-encoded SAMLResponse there. It then waits for the renewal callback and
 * compares the provider's token with what was posted.
 */
using System.Web;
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
            // The renewal is not finished when RenewToken returns; renewed completes only once the
            // posted answer reaches the handler.
            Assert.False(handler.RenewToken(renewed.SetResult, null, false, false));
            // The callback address is taken afresh on each pass, because each renewal sends the
            // browser to a new URL.
            string callback = HttpUtility.ParseQueryString(new Uri(browser.OpenedUrl).Query)[ExternalProviderService.CallbackParameter];

            var answer = await client.PostAsync(callback, new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = response }));

            Assert.Equal(200, (int)answer.StatusCode);
            // WaitAsync throws after five seconds, so a renewal that never completes fails the
            // test instead of hanging it.
            await renewed.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(response, provider.Token);
        }
    }
}
