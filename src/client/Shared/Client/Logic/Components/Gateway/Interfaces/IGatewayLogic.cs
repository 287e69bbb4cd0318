using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

public interface IGatewayLogic : IDisposable
{
    bool IsConnected { get; }
    bool NeedsUpdate { get; }
    string GatewayName { get; }
    void ChangeTimeoutBehavior(RetryTimer.Behavior behavior);
    void ForceReconnect();
    void NotifySitesUnreachableUpdated(IEnumerable<string> siteNames);
    void Process(Time currentTime);
}
