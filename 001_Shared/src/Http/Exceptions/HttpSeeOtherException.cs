namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 303.
/// </summary>
public class HttpSeeOtherException(string body) : HttpException(303, body, "See other: the answer is elsewhere.");
