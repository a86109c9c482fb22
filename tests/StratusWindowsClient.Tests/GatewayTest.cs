using StandIn;

namespace StratusWindowsClient.Tests;

/// <summary>
/// The Controller and Gateway stand-ins on one folder of the stand-in folder: the Controller's JSON
/// file, made from the default one, names the Gateway's port.
/// </summary>
public abstract class GatewayTest : IDisposable
{
    protected readonly string Folder;
    protected readonly ControllerStandIn Controller;
    protected readonly GatewayStandIn Gateway;

    /// <param name="folderName">the stand-ins' folder in the stand-in folder</param>
    /// <param name="config">the Controller stand-in's JSON file from the default one, which names the gateway's port</param>
    protected GatewayTest(string folderName, Func<string, string> config)
    {
        Folder = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STANDIN_DIR")!, folderName);
        Directory.CreateDirectory(Folder);
        Gateway = GatewayStandIn.StartAsync(ControllerCa.LoadOrCreate(Folder), 0).Result;
        File.WriteAllText(Path.Combine(Folder, "controller.json"),
                          config(File.ReadAllText(ControllerStandIn.DefaultConfigPath).Replace("127.0.0.1:8443", $"127.0.0.1:{Gateway.Port}")));
        Controller = ControllerStandIn.StartAsync(0, Folder, Path.Combine(Folder, "controller.json")).Result;
    }

    public virtual void Dispose()
    {
        Gateway.DisposeAsync().AsTask().Wait();
        Controller.DisposeAsync().AsTask().Wait();
    }
}
