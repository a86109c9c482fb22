/*
 * A user action that asks for a password, titled by the remedy's display name. It stores the
 * answer in Password, and its ToString never shows that answer.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

// Aka ChallengeResponse
public class EnterPasswordCredentialsAction(
    string id,
    string message,
    RemedyProperties remedyProperties,
    string groupId)
    : UserAction(id, message, remedyProperties.DisplayName, groupId: groupId)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;
    public string Password { get; set; }

    public override string ToString()
    {
        // A null or empty password prints as empty and any other value as ***, so logs show only
        // whether a password is set.
        return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
    }

    public override string Type => "enterPasswordCredentials";
}
