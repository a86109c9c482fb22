namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The outcome of one step of the gateway logic: done, failed, still waiting for an answer, or
/// skipped.
/// </summary>
public enum ProcessResult
{
    Success,
    Failed,
    Continue,
    Aborted
}
