namespace Shared.Base.Types;

/// <summary>
/// Whether a logic still has work to do (Working) or has settled (Idle).
/// </summary>
public enum LogicStatus
{
    Working,
    Idle
}
