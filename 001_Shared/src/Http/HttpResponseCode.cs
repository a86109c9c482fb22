namespace Shared.Http;

public static class HttpResponseCode
{
    /// <summary>
    /// True for the statuses that say the user's input was refused (400, 401, 403), not the server.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is 400 or 401 or 403;
}
