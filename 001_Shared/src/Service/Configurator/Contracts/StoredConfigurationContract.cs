namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// The configuration a service runs with, one line of text each setting.
/// </summary>
public class StoredConfigurationContract
{
    public List<InformationContract> Configs { get; set; } = new();
}
