using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway asks for the password again; GroupId is set when it is one choice of a one-of group.
/// </summary>
public record RemedyEnterPassword(string Message, RemedyProperties RemedyProperties, string ActionIdentifier, string GroupId);
