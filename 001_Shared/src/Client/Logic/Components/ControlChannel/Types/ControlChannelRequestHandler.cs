using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// Holds the outcome of one request: the callback from <see cref="CreateRequest"/> stores it on a
/// pool thread, and the logic thread polls it.
/// </summary>
public class ControlChannelRequestHandler(string debugName) : IControlChannelRequestHandler
{
    private volatile AsyncRequestResult<bool> _result;

    public Action<AsyncRequestResult<bool>, string> CreateRequest()
    {
        return (result, requesterName) =>
        {
            Log.Debug(debugName.CreateCallerLog($"{requesterName} request ended with '{result.Error?.GetType().Name ?? result.Result.ToString()}'."));
            _result = result;
        };
    }

    public bool ResultCollected() => _result != null;

    public bool GetResult()
    {
        var result = _result ?? throw new InvalidOperationException("The request has not ended yet.");
        if (result.Error != null)
        {
            throw result.Error;
        }

        return result.Result;
    }
}
