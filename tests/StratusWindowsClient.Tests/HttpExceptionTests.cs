/*
 * Checks that HttpException.FromStatus maps each listed status code to its own exception type and
 * keeps the code and body it was given. None of these types may derive from IOException.
 */
using Shared.Http.Exceptions;

namespace StratusWindowsClient.Tests;

public class HttpExceptionTests
{
    [Theory]
    [InlineData(303, typeof(HttpSeeOtherException))]
    [InlineData(401, typeof(HttpUnauthorizedException))]
    [InlineData(404, typeof(HttpNotFoundException))]
    [InlineData(405, typeof(HttpNotAllowedException))]
    [InlineData(406, typeof(HttpNotAcceptableException))]
    [InlineData(412, typeof(HttpPreconditionFailedException))]
    public void StatusGivesItsException(int status, Type expected)
    {
        // The body is only checked to be kept as given, not parsed.
        var exception = HttpException.FromStatus(status, "{\"message\":\"m\"}");

        Assert.IsType(expected, exception);
        Assert.Equal((status, "{\"message\":\"m\"}"), (exception.StatusCode, exception.Body));
        Assert.IsNotAssignableFrom<IOException>(exception);
    }
}
