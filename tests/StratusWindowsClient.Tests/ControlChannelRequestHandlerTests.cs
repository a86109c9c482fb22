using Shared.Base.Exceptions;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace StratusWindowsClient.Tests;

public class ControlChannelRequestHandlerTests
{
    [Fact]
    public void ResultIsCollectedOnceTheRequestEnds()
    {
        var handler = new ControlChannelRequestHandler("test");
        var request = handler.CreateRequest();
        Assert.False(handler.ResultCollected());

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
}
