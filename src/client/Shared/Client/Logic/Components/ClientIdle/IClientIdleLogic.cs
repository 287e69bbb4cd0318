using Shared.Base.Types;
using Shared.Client.Logic.Components.Session;

namespace Shared.Client.Logic.Components.ClientIdle;

/// Signs sessions out when the user has been idle longer than their Controller allows.
public interface IClientIdleLogic
{
    void Process(Time currentTime, List<ISessionLogic> sessionLogics);
}
