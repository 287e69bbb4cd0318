/*
 * Holds an override source IP and raises OnOverrideSrcUpdated only when an assignment changes the
 * value, compared by string equality.
 */
using System;

namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    public event Action OnOverrideSrcUpdated;

    private string _overrideSrcIp;
    public string OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            var prev = _overrideSrcIp;
            _overrideSrcIp = value;
            if (_overrideSrcIp != prev)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
