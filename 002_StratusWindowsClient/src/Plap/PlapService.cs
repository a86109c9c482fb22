/*
 * Hosts the service side: a ServiceListener that answers JSON-RPC calls through
 * PlapJsonRpcServiceFactory, and a PlapApp that runs the client logic. StartService first hooks
 * process-wide logging of unhandled exceptions, then starts the listener, and only then runs the
 * app, which may block.
 */
using System;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Factory;
using Shared.Client;
using Shared.Debug;
using Shared.Service;
using Shared.Service.Interfaces;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.Plap.RpcService.Interfaces;
using Shared.Extensions;

namespace Stratus.WindowsClient.Plap;

internal class PlapService : ISystemService, IDisposable
{
    private readonly ServiceListener _plapListener;
    private readonly PlapApp _application;

    public PlapService(StatusProvider statusProvider, IConfiguratorManager configuratorManager,
        IServiceServerCommunicationFactory communicationServerFactory, LogicFactory logicFactory, IPlapSessionConsumer plapSessionConsumer)
    {
        _application = new PlapApp(logicFactory);
        _plapListener = new ServiceListener(
            communicationServerFactory,
            new PlapJsonRpcServiceFactory(statusProvider, configuratorManager, plapSessionConsumer));
    }

    public void Dispose()
    {
        _plapListener?.Dispose();
        _application?.Dispose();
    }

    public void StartService(bool blocking = false)
    {
        // Each call adds another handler, so calling StartService twice logs every unhandled
        // exception twice.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var ex = (Exception)args.ExceptionObject;
            Log.Fatal("SSO service".CreateCallerLog($"Unhandled exception '{ex}'"));
        };
        _plapListener.Start();
        _application.Run(blocking);
    }
}
