namespace Shared.Service;

/// <summary>
/// The last error of a service, of a kind the service names, with its message.
/// </summary>
public class ServiceError<T>(T errorType, string errorMessage)
{
    public T ErrorType { get; } = errorType;
    public string ErrorMessage { get; } = errorMessage;
}
