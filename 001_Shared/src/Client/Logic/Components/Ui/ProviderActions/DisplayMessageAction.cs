/*
 * A user action that only shows a message within a group. Its type tag is displayMessage, and
 * ToString reports only the message.
 */
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class DisplayMessageAction(
    string id,
    string message,
    string groupId)
    : UserAction(id, message, groupId: groupId)
{
    public override string ToString()
    {
        return $"Message: {Message}";
    }

    public override string Type => "displayMessage";
}
