namespace Shared.Base.Types;

/// <summary>
/// The outcome of an asynchronous request: its result, or the error it ended with.
/// </summary>
public class AsyncRequestResult<T>
{
    public AsyncRequestResult(T result, Exception error)
    {
        Result = result;
        Error = error;
    }

    public T Result { get; }

    public Exception Error { get; }
}
