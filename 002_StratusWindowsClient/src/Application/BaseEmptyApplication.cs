/*
 * Base for Windows applications that have no client logic. Every step before Start has a
 * do-nothing default: no upgrade, no migration, an empty configuration, requirement check result 0
 * and no update available. A subclass must supply SetupLog and Start and may override any of the
 * others.
 */
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Debug;
using Stratus.WindowsClient.Application.Interfaces;

namespace Stratus.WindowsClient.Application;

/// <summary>
/// An application without client logic: no configuration, requirements, migration or update check.
/// </summary>
public abstract class BaseEmptyApplication : IWindowsApplication
{
    public abstract void SetupLog(LogLevel parsedLogLevel);

    public virtual bool UpgradeRequired() => false;

    public virtual void Migrate()
    {
    }

    public virtual WindowsLogicConfiguration CreateConfiguration() => new();

    public virtual int CheckRequirements(WindowsLogicConfiguration configuration) => 0;

    public virtual bool CheckUpdateAvailable(IVersionUpdateLogic updateLogic) => false;

    public abstract int Start(WindowsLogicConfiguration windowsConfig);
}
