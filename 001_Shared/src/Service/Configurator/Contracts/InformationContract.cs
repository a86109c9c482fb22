/*
 * One line of text in the stored configuration listing.
 */
namespace Shared.Service.Configurator.Contracts;

public class InformationContract
{
    public string Response { get; set; }
}
