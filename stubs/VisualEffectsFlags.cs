// Stand-in for the SDK's flags of the host's visual effects.
using System;

namespace Proxy.Mono.Common.Host
{
    [Flags]
    public enum VisualEffectsFlags
    {
        All = 0xFF
    }
}
