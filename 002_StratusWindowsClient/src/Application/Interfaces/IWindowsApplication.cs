using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;

namespace Stratus.WindowsClient.Application.Interfaces;

/// <summary>
/// One run mode of the program. Program.Main calls SetupLog, Migrate when UpgradeRequired,
/// CreateConfiguration, CheckRequirements, CheckUpdateAvailable and Start, in that order.
/// </summary>
public interface IWindowsApplication
{
    void SetupLog(LogLevel parsedLogLevel);

    bool UpgradeRequired();

    void Migrate();

    WindowsLogicConfiguration CreateConfiguration();

    int CheckRequirements(WindowsLogicConfiguration configuration);

    bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic);

    int Start(WindowsLogicConfiguration windowsConfig);
}
