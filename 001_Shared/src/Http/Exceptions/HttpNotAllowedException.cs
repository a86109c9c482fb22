namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 405.
/// </summary>
public class HttpNotAllowedException(string body) : HttpException(405, body, "Method not allowed.");
