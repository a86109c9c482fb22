namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 412.
/// </summary>
public class HttpPreconditionFailedException(string body) : HttpException(412, body, "Precondition failed.");
