/*
 * Answers device-claim checks against the local machine: whether a named Windows service is
 * running, the display names of installed services, and whether a registry path exists or what
 * value it holds. Failures to reach the service controller are turned into false or an empty list
 * instead of exceptions.
 */
using System.ComponentModel;
using System.ServiceProcess;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Implementations;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.SystemInformation;

public class OnDemandClaimProvider : DefaultOnDemandClaimProvider
{
    public override bool ServiceRunning(string serviceName)
    {
        try
        {
            using var service = new ServiceController(serviceName);
            // Any state other than Running, such as StartPending or Paused, counts as not running.
            return service.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            return false; // Unable to retrieve the service or service doesn't exist.
        }
    }

    public override ComparableList ServiceList()
    {
        try
        {
            return new ComparableList(
                ServiceController.GetServices().Select(service => service.DisplayName).ToList());
        }
        catch (Win32Exception)
        {
            return new ComparableList(new List<string>());
        }
    }

    public override bool RegExists(string path)
    {
        var query = new RegistryQuery(path);
        // Both registry lookups use the 64-bit view, so on 64-bit Windows a 32-bit process reads
        // the same keys a 64-bit one would.
        return Stratus.WindowsClient.WindowsUtils.Registry.RegistryManager.RegKeyExists(query,
            Microsoft.Win32.RegistryView.Registry64);
    }
    public override string RegQuery(string path)
    {
        var query = new RegistryQuery(path);
        return Stratus.WindowsClient.WindowsUtils.Registry.RegistryManager.ReadRegValue(query,
            Microsoft.Win32.RegistryView.Registry64);
    }
}
