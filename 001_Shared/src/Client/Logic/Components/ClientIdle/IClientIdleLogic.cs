using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// Signs sessions out when the user has been idle for longer than their policy allows.
/// </summary>
public interface IClientIdleLogic
{
    void Process(Time currentTime, List<ISessionLogic> sessionLogics);
}
