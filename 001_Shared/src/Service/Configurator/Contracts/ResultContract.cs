/*
 * Outcome of applying one setting: success flag and message.
 */
namespace Shared.Service.Configurator.Contracts;

public class ResultContract
{
    public bool Success { get; set; }
    public string Response { get; set; }
}
