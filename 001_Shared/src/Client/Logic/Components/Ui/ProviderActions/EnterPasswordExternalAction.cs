/*
 * A user action for an external password prompt. It keeps the remedy properties and a name, and
 * takes its title from the remedy's display name.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

public class EnterPasswordExternalAction(
    string id,
    string name,
    string message,
    RemedyProperties remedyProperties,
    string groupId)
    : UserAction(id, message, remedyProperties.DisplayName, groupId: groupId)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string Name { get; } = name;

    public override string Type => "enterPasswordExternal";
}
