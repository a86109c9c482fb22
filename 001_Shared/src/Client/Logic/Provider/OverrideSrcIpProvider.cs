/*
 * Holds an override source IP and raises OnOverrideSrcUpdated only when an assignment changes the
 * value by string equality.
 */
using System;

namespace Shared.Client.Logic.Provider
{
    public class OverrideSrcIpProvider
    {
        private string _overrideSrcIp;

        public event Action OnOverrideSrcUpdated;

        public string OverrideSrcIp
        {
            get { return _overrideSrcIp; }
            set
            {
                string oldOverrideSrcIp = _overrideSrcIp;
                _overrideSrcIp = value;

                if (_overrideSrcIp != oldOverrideSrcIp)
                {
                    OnOverrideSrcUpdated?.Invoke();
                }
            }
        }
    }
}
