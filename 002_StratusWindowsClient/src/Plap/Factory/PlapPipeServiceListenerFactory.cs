/*
 * Builds pipe listeners for the PLAP service. Each listener is restricted to one allowed user and
 * pipe name and registered with the shared PlapImpersonator before being returned.
 */
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Stratus.WindowsClient.Plap.Factory;

public class PlapPipeServiceListenerFactory : IServiceListenerFactory
{
    private readonly bool _quitOnConnectionLost;
    private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
    private readonly PlapImpersonator _plapImpersonator;
    private readonly string _debugName;

    public PlapPipeServiceListenerFactory(bool quitOnConnectionLost, 
        EmpowerLiveAppFactory empowerLiveAppFactory, 
        PlapImpersonator plapImpersonator,
        string debugName = "plapPipeServiceListener")
    {
        _quitOnConnectionLost = quitOnConnectionLost;
        _empowerLiveAppFactory = empowerLiveAppFactory;
        _plapImpersonator = plapImpersonator;
        _debugName = debugName;
    }

    public IServiceListener CreateServiceListener()
    {
        // The parameterless overload always throws, so callers in this mode must supply a user and
        // a pipe name.
        throw new NotSupportedException("Restart of pipe not supported in SSO mode");
    }
    
    public IServiceListener CreateServiceListener(string allowedUser, string pipeName)
    {
        // Full RPC is enabled, and quitOnConnectionLost and the debug name are the same for every
        // listener this factory makes.
        var pipeServiceListener = new PipeServiceListener(_empowerLiveAppFactory, pipeName, _quitOnConnectionLost, _debugName, useLimitedRpc: false, allowedUser: allowedUser);
        _plapImpersonator.AddStreamListener(pipeServiceListener);
        return pipeServiceListener;
    }
}
