namespace Shared.Base.Exceptions;

/// <summary>
/// A peer could not carry out a request (a gateway error, or a driver refusing a setting).
/// </summary>
public class OperationFailedException : Exception
{
    public OperationFailedException(string message) : base(message)
    {
    }

    public OperationFailedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
