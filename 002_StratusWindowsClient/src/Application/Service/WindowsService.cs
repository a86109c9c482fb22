using System.ServiceProcess;
using Shared.Debug;
using Shared.Service.Interfaces;

namespace Stratus.WindowsClient.Application.Service;

/// <summary>
/// A system service hosted by the Windows service control manager: it starts when the Windows
/// service starts and is disposed when it stops. Session changes are delivered, for a service that
/// handles them.
/// </summary>
public class WindowsService : ServiceBase
{
    private readonly ISystemService _systemService;

    public WindowsService(ISystemService systemService)
    {
        _systemService = systemService;
        CanHandleSessionChangeEvents = true;
    }

    /// <summary>
    /// Runs the service until the service control manager stops it.
    /// </summary>
    public static void Start(ISystemService systemService) => Start(new WindowsService(systemService));

    public static void Start(WindowsService service) => Run(service);

    protected override void OnStart(string[] args)
    {
        Log.Info("Service starting.");
        _systemService.StartService();
    }

    protected override void OnStop()
    {
        Log.Info("Service stopping.");
        _systemService.Dispose();
    }
}
