// Stand-in (Linux host) for the client's peers: the first argument picks the peer it plays
// (`controller`: the Controller over HTTPS, with the Gateway; `gateway`: the Gateway alone; `driver`: the
// VPN driver of the services; `ui`: the UI on the client's UI connection; `import-pfx`: Windows' import of a
// PKCS#12 into the user's store).
namespace StandIn;

/// <summary>
/// Picks the verb.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        switch (args.FirstOrDefault())
        {
            case "controller":
                return await ControllerVerb.Run(args[1..]);
            case "gateway":
                return await GatewayStandIn.Run(args[1..]);
            case "driver":
                return await DriverStandIn.Run(args[1..]);
            case "ui":
                return await UiVerb.Run(args[1..]);
            case "import-pfx":
                return ImportPfxVerb.Run(args[1..]);
            default:
                Console.Error.WriteLine("usage: StandIn <verb> [options]   verbs: controller, gateway, driver, ui, import-pfx");
                return 1;
        }
    }
}
