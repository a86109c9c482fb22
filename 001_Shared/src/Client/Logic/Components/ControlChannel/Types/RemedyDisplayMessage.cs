namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway asks to show a message; GroupId is set when it is one choice of a one-of group.
/// </summary>
public record RemedyDisplayMessage(string Message, string ActionIdentifier, string GroupId);
