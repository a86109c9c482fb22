using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui;

/// <summary>
/// A prompt shown to the user during a session; Type tells the UI how to show it, GroupId puts
/// prompts of one remedy together.
/// </summary>
public abstract class UserAction(string id, string message = null, string displayName = null, string groupId = null) : IUserAction
{
    public string Id { get; } = id;

    public string Message { get; } = message;

    public string DisplayName { get; } = displayName;

    public string GroupId { get; } = groupId;

    public abstract string Type { get; }
}
