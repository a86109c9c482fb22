namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway tells that the token with Id is revoked, for Reason, after TimeLeft.
/// </summary>
public record TokenRevocation(string Id, string Reason, int TimeLeft);
