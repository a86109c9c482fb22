namespace Shared.Service.Configurator.Contracts;

/// <summary>
/// The outcome of a request without data: success, or the error with an optional message.
/// </summary>
public class GenericContract
{
    public bool Success { get; set; }
    public string Error { get; set; }
    public string Message { get; set; }
}
