using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

/// <summary>
/// The Controller's answer to a request in an API version it does not speak: the highest version
/// it does.
/// </summary>
public class NotAcceptableRestErrorContract
{
    public int MaxSupportedVersion { get; set; }

    /// <summary>
    /// An empty or unreadable body gives version 0.
    /// </summary>
    public static NotAcceptableRestErrorContract FromBody(string body)
    {
        try
        {
            return string.IsNullOrEmpty(body) ? new NotAcceptableRestErrorContract() : body.ToObject<NotAcceptableRestErrorContract>();
        }
        catch (FormatException)
        {
            return new NotAcceptableRestErrorContract();
        }
    }
}
