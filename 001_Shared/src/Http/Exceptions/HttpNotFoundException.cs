namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 404.
/// </summary>
public class HttpNotFoundException(string body) : HttpException(404, body, "Not found.");
