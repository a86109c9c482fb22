namespace Shared.Service.Configurator;

/// <summary>
/// Whether a part of a service's configuration is set.
/// </summary>
public class ConfiguredResponse(bool configured)
{
    public bool Configured { get; } = configured;
}
