namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 406.
/// </summary>
public class HttpNotAcceptableException(string body) : HttpException(406, body, "Not acceptable.");
