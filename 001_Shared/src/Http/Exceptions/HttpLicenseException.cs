namespace Shared.Http.Exceptions;

/// <summary>
/// HTTP 402.
/// </summary>
public class HttpLicenseException(string body) : HttpException(402, body, "No license is available.");
