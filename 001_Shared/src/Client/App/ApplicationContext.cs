/*
 * Base for client hosts: it creates the business logic from the factory and runs it on one
 * long-lived thread. Subclasses call StartBusinessLogic, which logs process, host and runtime
 * details, routes the SSL and FIDO2 shim logs into the debug log when tracing, and starts the
 * thread. ShutdownBusinessLogic asks the logic to stop, and WaitForBusinessLogicThread joins the
 * thread, so it must follow StartBusinessLogic.
 */
using System;
using System.Net;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Ssl;
using Shared.Utility.Thread;
using Shared.Utility.Version;

namespace Shared.Client.App
{
    public class ApplicationContext : IDisposable
    {
        /// <summary>
        /// Static fields keep both callback delegates reachable for as long as native code may call
        /// them; a delegate collected by the garbage collector would leave the shims with a
        /// dangling pointer.
        /// </summary>
        private static readonly SslWrapper.LogCallback ShimLogCallback = new SslWrapper.LogCallback(LogFunction);
        private static readonly Fido2Wrapper.LogCallback ShimFido2LogCallback = new Fido2Wrapper.LogCallback(LogFunction);

        private readonly BusinessLogic _businessLogic;

        private readonly Os _osInformation;
        private LongThreadHandle _businessLogicThread;

        protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true)
        {
            _businessLogic = logicFactory.CreateBusinessLogic(waitForReady);
            _osInformation = logicFactory.OsInformation;
        }

        public virtual void Dispose()
        {
            // Shutdown comes before Dispose; this method does not wait for the logic thread, which
            // ServiceApp does itself before calling it.
            if (_businessLogic == null) return;
            _businessLogic.Shutdown();
            _businessLogic.Dispose();
        }

        protected void ShutdownBusinessLogic()
        {
            Log.Debug("Shutdown business logic");
            _businessLogic?.Shutdown();
        }

        protected void StartBusinessLogic()
        {
            Log.Info("Process starting.");
            Log.Info("Running as user \'" + Environment.UserName + "\'.");
            Log.Info("Client Version: " + ApplicationVersion.Current()?.Version);
            Log.Info("OS Information: " + _osInformation.Name + " " + _osInformation.Version);
            Log.Info($"Runtime Version: {Environment.Version}");
            Log.Info("Hostname: " + Environment.MachineName);
            Log.Info("DNS Hostname: " + Dns.GetHostName());

            SetShimLogging();
            Log.Info($"Using: {SslWrapper.shim_get_ssl_version()}");

            // The thread body returns when Start returns, and that is the moment
            // WaitForBusinessLogicThread waits for.
            _businessLogicThread = LongThread.Run(() =>
            {
                _businessLogic.Start();
                Log.Debug("BusinessLogic Thread ended");
            }, "Business Logic");
        }

        private static void SetShimLogging()
        {
            // Callbacks are registered only at trace level or lower; at any other level no
            // callback is set here.
            if (Log.Level <= LogLevel.Trace)
            {
                SslWrapper.shim_set_log_callback(ShimLogCallback, SslWrapper.ShimLogLevel.Level2);
                Fido2Wrapper.shim_fido2_set_log_callback(ShimFido2LogCallback, Fido2Wrapper.Fido2ShimLogLevel.Level2);
            }
        }

        private static void LogFunction(string text)
        {
            Log.Debug($"SHIM: \'{text}\'");
        }

        protected void WaitForBusinessLogicThread()
        {
            Log.Debug("Waiting for logic thread to end");
            _businessLogicThread.Wait();
            Log.Debug("Logic thread ended");
        }
    }
}
