/*
 * Runs the updater as a Windows service. Logging is set up through the shared service log helper
 * under the name "updater", and Start hands an UpdateService to the Windows service host and
 * returns 0.
 */
using System.Security.Principal;
using Shared.Client.App;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Application.Service;
using Stratus.WindowsClient.Updater.Service;
using System.ServiceProcess;
using Shared.Debug;
using Stratus.WindowsClient.Application.Logging.Settings.Logging;
using Stratus.WindowsClient.Resources;
using Shared.Debug.Interfaces;

namespace Stratus.WindowsClient.Application
{
    public class UpdaterApplication : BaseEmptyApplication
    {
        public override void SetupLog(LogLevel parsedLogLevel)
        {
            BaseHeadlessApplication.SetupServiceLog(parsedLogLevel, "updater");
        }

        public override int Start(WindowsLogicConfiguration windowsConfig)
        {
            WindowsService.Start(new UpdateService());
            return 0;
        }
    }
}
