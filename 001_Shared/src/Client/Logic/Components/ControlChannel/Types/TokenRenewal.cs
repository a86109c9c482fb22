namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// A gateway tells that the token with Id has to be renewed within TimeLeft.
/// </summary>
public record TokenRenewal(string Id, int TimeLeft);
