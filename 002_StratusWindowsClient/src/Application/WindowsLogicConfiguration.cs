using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Factory;
using Stratus.WindowsClient.SystemInformation.DeviceId.Interfaces;

namespace Stratus.WindowsClient.Application;

/// <summary>
/// What CreateConfiguration builds and Start runs on; an application leaves unset what it does not use.
/// </summary>
public class WindowsLogicConfiguration
{
    public AppConfiguration AppConfiguration { get; set; }

    public LogicFactory LogicFactory { get; set; }

    public IConfiguratorManager ConfiguratorManager { get; set; }

    public ISecureStorage SecureStorage { get; set; }

    public IDeviceIdRetriever DeviceIdRetriever { get; set; }

    public IVersionUpdateLogic VersionUpdateLogic { get; set; }
}
