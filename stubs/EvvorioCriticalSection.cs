// Stand-in for the SDK's critical section: a re-entrant lock.
using System;

namespace Proxy.Mono.Utility.EvvorioCom
{
    public class EvvorioCriticalSection
    {
        public void Lock(Action action)
        {
            lock (sync)
            {
                action();
            }
        }

        private readonly object sync = new object();
    }
}
