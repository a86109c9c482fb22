namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 500.
/// </summary>
public class HttpInternalServerError(string body) : HttpException(500, body, "Internal server error.");
