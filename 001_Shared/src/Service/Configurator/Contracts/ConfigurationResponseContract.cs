namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// One result for each setting of a <see cref="ConfigurationContract"/> that was applied or refused.
/// </summary>
public class ConfigurationResponseContract
{
    public List<ResultContract> Results { get; set; } = new();
}
