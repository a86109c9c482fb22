using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions;

/// <summary>
/// The Controller does not speak the client's API version; MaxVersion is the highest it does.
/// </summary>
public class ControllerApiVersionIncompatibleException(string message, Exception innerException, NotAcceptableRestErrorContract body)
    : ApiVersionIncompatibleException(message, innerException)
{
    public int MaxVersion { get; } = body?.MaxSupportedVersion ?? 0;
}
