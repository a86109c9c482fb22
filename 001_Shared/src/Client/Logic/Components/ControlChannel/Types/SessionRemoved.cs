namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway removed the client's session, for Reason.
/// </summary>
public record SessionRemoved(string Reason);
