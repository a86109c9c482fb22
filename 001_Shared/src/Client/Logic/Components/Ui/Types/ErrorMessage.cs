using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Ui.Types;

public class ErrorMessage(string message)
{
    public string Message { get; } = message;

    /// <summary>
    /// A null message shows as an empty string, never as null.
    /// </summary>
    public override string ToString()
    {
        if (!string.IsNullOrEmpty(Message))
        {
            return Message;
        }

        return "";
    }
}

public static class ErrorMessageExtensions
{
    // Checks the contents of <c>ErrorMessage</c>, rather than checking for the null value,
    // because progress messages are now expected from the service.
    public static bool HasError(this ErrorMessage errorMessage) => !string.IsNullOrEmpty(errorMessage?.Message);
}
