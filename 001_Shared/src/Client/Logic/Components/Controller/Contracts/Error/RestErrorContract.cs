/*
 * Carries the message text of an error body that a REST call returns.
 */
namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class RestErrorContract
{
    public string Message { get; set; }
}
