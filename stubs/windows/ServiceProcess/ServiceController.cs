// Stand-in for System.ServiceProcess.ServiceController (the Windows service control manager), which
// throws on a host without one. The services are the file "services.json" in the folder "services" of
// the stand-in state, mapping a service name (compared without case) to its display name and status:
// { "Spooler": { "displayName": "Print Spooler", "status": "Running" } }.
using System.Text.Json;
using StandIn.Windows;

namespace System.ServiceProcess;

public enum ServiceControllerStatus
{
    Stopped = 1,
    StartPending = 2,
    StopPending = 3,
    Running = 4,
    ContinuePending = 5,
    PausePending = 6,
    Paused = 7
}

public class ServiceController : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new Text.Json.Serialization.JsonStringEnumConverter() } };

    public ServiceController(string name)
    {
        ServiceName = name;
    }

    public string ServiceName { get; }

    public string DisplayName => Entry().DisplayName ?? ServiceName;

    public ServiceControllerStatus Status => Entry().Status;

    /// <summary>
    /// Every service of the file.
    /// </summary>
    public static ServiceController[] GetServices() => Read().Keys.Select(name => new ServiceController(name)).ToArray();

    public void Dispose()
    {
    }

    /// <summary>
    /// As on Windows, a service that is not installed fails when it is queried.
    /// </summary>
    private ServiceEntry Entry() => Read().TryGetValue(ServiceName, out var entry)
        ? entry
        : throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");

    private static Dictionary<string, ServiceEntry> Read()
    {
        var path = Path.Combine(StandInState.Folder("services"), "services.json");
        var services = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, ServiceEntry>>(File.ReadAllText(path), Json) : null;
        return new Dictionary<string, ServiceEntry>(services ?? [], StringComparer.OrdinalIgnoreCase);
    }

    private sealed class ServiceEntry
    {
        public string DisplayName { get; set; }
        public ServiceControllerStatus Status { get; set; } = ServiceControllerStatus.Stopped;
    }
}
