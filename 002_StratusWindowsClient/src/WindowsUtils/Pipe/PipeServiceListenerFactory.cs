/*
 * Holds listener settings and builds a new PipeServiceListener from them on each
 * CreateServiceListener call.
 */
using Shared.Client.Logic.Factory;
using Shared.Client.Service;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    public class PipeServiceListenerFactory : IServiceListenerFactory
    {
        public PipeServiceListenerFactory(string pipeServerName,
            bool quitOnConnectionLost,
            EmpowerLiveAppFactory empowerLiveAppFactory,
            string debugName = "pipeServiceListener", bool useLimitedRpc = false)
        {
            _pipeServerName = pipeServerName;
            _quitOnConnectionLost = quitOnConnectionLost;
            _empowerLiveAppFactory = empowerLiveAppFactory;
            _debugName = debugName;
            _useLimitedRpc = useLimitedRpc;
        }

        public IServiceListener CreateServiceListener()
        {
            // No allowed user is passed, so these listeners skip the identity check and accept any
            // client that the pipe's interactive-user access rule lets in.
            return new PipeServiceListener(_empowerLiveAppFactory, _pipeServerName, _quitOnConnectionLost, _debugName, _useLimitedRpc);
        }

        private readonly string _pipeServerName;
        private readonly bool _quitOnConnectionLost;
        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
        private readonly string _debugName;
        private readonly bool _useLimitedRpc;
    }
}
