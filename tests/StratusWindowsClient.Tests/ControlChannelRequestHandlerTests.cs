/*
 * Tests the handler that turns a control-channel call into a result: its request callback stores
 * the outcome, ResultCollected tells whether it has come, and GetResult returns it or throws its
 * error. The last test links a real ControlChannelClient to a gateway that never answers, through
 * an in-memory duplex stream. It checks that the client's own timeout ends the request with an
 * IOException.
 */
using Nerdbank.Streams;
using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
using StreamJsonRpc;

namespace StratusWindowsClient.Tests;

public class ControlChannelRequestHandlerTests
{
    [Fact]
    public void ResultIsCollectedOnceTheRequestEnds()
    {
        var handler = new ControlChannelRequestHandler("test");
        var request = handler.CreateRequest();
        Assert.False(handler.ResultCollected());

        // Calling the delegate returned by CreateRequest is what ends the request; before that no
        // result is collected.
        request(new AsyncRequestResult<bool>(result: true, error: null), "Login");

        Assert.True(handler.ResultCollected());
        Assert.True(handler.GetResult());
    }

    [Fact]
    public void GetResultThrowsTheGatewayError()
    {
        var handler = new ControlChannelRequestHandler("test");
        handler.CreateRequest()(new AsyncRequestResult<bool>(result: false, error: new SessionNotFoundException()), "Login");

        Assert.Throws<SessionNotFoundException>(() => handler.GetResult());
    }

    [Fact]
    public void ARequestTheGatewayDoesNotAnswerIsCancelledAfterTheTimeout()
    {
        // An in-memory stream pair stands in for the network, so both ends of the JSON-RPC
        // connection run inside the test.
        var (client, gateway) = FullDuplexStream.CreatePair();
        using var gatewayRpc = JsonRpc.Attach(gateway, new SilentGateway());
        var rpc = new JsonRpc(client);
        rpc.StartListening();
        using var channel = new ControlChannelClient(rpc, 1, "test");

        var handler = channel.SendUnreachableSites(["hq"]);

        // The wait is bounded, so a timeout that never fires fails the test instead of hanging it.
        Assert.True(SpinWait.SpinUntil(handler.ResultCollected, TimeSpan.FromSeconds(45)), "The request did not end.");
        // The cancelled call is turned into an IOException, which GetResult throws.
        Assert.Throws<IOException>(() => handler.GetResult());
    }

    /// <summary>
    /// Answers unreachable-sites only when the client cancels it.
    /// </summary>
    private sealed class SilentGateway
    {
        [JsonRpcMethod("unreachable-sites", UseSingleObjectParameterDeserialization = true)]
        public async Task<bool> UnreachableSitesAsync(object sites, CancellationToken cancellationToken)
        {
            // The delay ends only through the token, so the call is answered with a cancellation
            // once the client gives up.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return true;
        }
    }
}
