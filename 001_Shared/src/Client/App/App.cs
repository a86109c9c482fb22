/*
 * Runs the client's business logic on its own thread and ties it to a service listener made by the
 * injected factory. RunUntilExit starts the logic, then creates and starts a listener whose
 * OnShutdown event stops the logic, and blocks until the logic thread ends. RestartServiceListener
 * unhooks and disposes any current listener before making a new one, and Dispose does the same
 * before the base class shuts the logic down.
 */
using System;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.App
{
    public class App : ApplicationContext
    {
        // relying on Debug alone isn't correct, because during integration tests Debug is set per default.
        private const bool _isDebug = false;

        public const bool DefaultQuitOnConnectionLost = true;

        private readonly IServiceListenerFactory _serviceListenerFactory;

        private IServiceListener _serviceListener;

        public App(LogicFactory logicConfig, IServiceListenerFactory serviceListenerFactory) : base(
            logicConfig)
        {
            _serviceListenerFactory = serviceListenerFactory;
        }

        public static void RegisterAppExceptionHandler()
        {
            // Each call adds another process-wide handler that logs the unhandled exception at
            // fatal level, so calling this twice logs every such exception twice.
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var e = (Exception)args.ExceptionObject;
                Log.Fatal(
                    LogExtensions.CreateCallerLog("App",
                        $"Unhandled exception '{e}"));
            };
        }

        public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
        {
            return func.Invoke();
        }
        
        public override void Dispose()
        {
            if (_serviceListener != null)
            {
                // Unhooking first means the released listener can no longer shut the logic down;
                // setting the field to null makes a second Dispose skip this block.
                _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                _serviceListener.Dispose();
                _serviceListener = null;
            }

            base.Dispose();
        }

        public void RestartServiceListener()
        {
            if (_serviceListener != null)
            {
                _serviceListener.OnShutdown -= ShutdownBusinessLogic;
                _serviceListener.Dispose();
            }

            _serviceListener = _serviceListenerFactory.CreateServiceListener();
            _serviceListener.OnShutdown += ShutdownBusinessLogic;
            _serviceListener.Start();
        }

        public void RunUntilExit()
        {
            // The logic thread must start first, because WaitForBusinessLogicThread waits on the
            // thread handle that StartBusinessLogic creates.
            StartBusinessLogic();

            RestartServiceListener();
            WaitForBusinessLogicThread();
        }
    }
}
