/*
 * Wraps the device script files of a response in a Data list that starts empty.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts;

public class DeviceScriptFilesContract
{
    public List<DeviceScriptFileContract> Data { get; set; } = new();
}
