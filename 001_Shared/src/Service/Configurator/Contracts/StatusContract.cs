namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// A status request; with ShowDetails the answer lists every site.
/// </summary>
public class StatusContract
{
    public bool ShowDetails { get; set; }
}
