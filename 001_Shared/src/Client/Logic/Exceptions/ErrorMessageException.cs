using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// A failure whose message is meant for the user; extra detail, when given, only goes into the
/// exception's own message.
/// </summary>
public class ErrorMessageException(string message, string extraMessage = null)
    : Exception(string.IsNullOrEmpty(extraMessage) ? message : $"{message} {extraMessage}")
{
    public ErrorMessage ErrorMessage { get; } = new(message);
}
