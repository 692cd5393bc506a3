using System.Threading;

namespace ProjectB
{
    /// <summary>
    /// Lock-free flag: Free, Held by a producer, then Released until acknowledged.
    /// </summary>
    public class LightSpinLock
    {
        internal const int Free = 0;
        internal const int Held = 1;
        internal const int Released = 2;

        internal int m_state = Free;

        internal bool TryHold()
        {
            // Only a Free lock can be held. A Released one stays unavailable until the pool
            // acknowledges it.
            return Interlocked.CompareExchange(ref m_state, Held, Free) == Free;
        }

        public void ReleaseHoldAndReset()
        {
            // This does nothing unless the lock is Held.
            Interlocked.CompareExchange(ref m_state, Released, Held);
        }
    }
}
