namespace Shared.Http.Exceptions;

/// <summary>
/// An HTTP answer with an error status; the body is kept for the caller to read.
/// </summary>
public class HttpException(int statusCode, string body, string message = null)
    : Exception(message ?? $"HTTP request failed with status {statusCode}.")
{
    public int StatusCode { get; } = statusCode;

    public string Body { get; } = body;

    /// <summary>
    /// The exception of the family that stands for this status.
    /// </summary>
    public static HttpException FromStatus(int statusCode, string body)
    {
        return statusCode switch
        {
            303 => new HttpSeeOtherException(body),
            401 => new HttpUnauthorizedException(body),
            402 => new HttpLicenseException(body),
            404 => new HttpNotFoundException(body),
            405 => new HttpNotAllowedException(body),
            406 => new HttpNotAcceptableException(body),
            412 => new HttpPreconditionFailedException(body),
            500 => new HttpInternalServerError(body),
            _ => new HttpException(statusCode, body)
        };
    }
}
