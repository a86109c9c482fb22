namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 401.
/// </summary>
public class HttpUnauthorizedException(string body) : HttpException(401, body, "Unauthorized.");
