namespace Shared.Client.Spa;

/// <summary>
/// A site's SPA configuration with the mode the gateways expect it in.
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    public string Mode { get; set; }
}
