using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway asks the user why they need access.
/// </summary>
public class ReasonAction(string id, string message, RemedyProperties remedyProperties, string groupId)
    : UserAction(id, message, remedyProperties.DisplayName, groupId: groupId)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string Reason { get; set; }

    public override string Type => "reason";
}
