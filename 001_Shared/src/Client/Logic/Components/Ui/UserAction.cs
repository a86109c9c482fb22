using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A prompt shown to the user during a session; Type tells the UI how to show it, GroupId puts
/// prompts of one remedy together. The user's answer is filled in and handed back with Respond.
/// </summary>
public abstract class UserAction(string id, string message = null, string displayName = null, string groupId = null) : IUserAction
{
    public string Id { get; } = id;

    public string Message { get; } = message;

    public string DisplayName { get; } = displayName;

    public string GroupId { get; } = groupId;

    public abstract string Type { get; }

    /// <summary>
    /// The prompt the user picked in its remedy group.
    /// </summary>
    public bool Active { get; set; }

    /// <summary>
    /// Why the last answer was not accepted.
    /// </summary>
    public ErrorMessage ErrorMessage { get; set; }

    public event Action<UserAction> OnResponded;

    public void Respond() => OnResponded?.Invoke(this);
}
