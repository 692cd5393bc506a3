using System.Threading;

namespace ProjectB
{
    /// <summary>
    /// Fixed set of LightSpinLocks that background work holds while the load screen loops.
    /// </summary>
    public class LightSpinLockPool
    {
        private readonly LightSpinLock[] m_locks;

        public LightSpinLockPool()
        {
            m_locks = new LightSpinLock[16];
            for (int i = 0; i < m_locks.Length; i++)
            {
                m_locks[i] = new LightSpinLock();
            }
        }

        /// <summary>Takes a free lock and holds it; l is null if none is free.</summary>
        public void AquireLock(out LightSpinLock l)
        {
            for (int i = 0; i < m_locks.Length; i++)
            {
                // l is null when all 16 locks are Held or still Released awaiting acknowledgement.
                if (m_locks[i].TryHold())
                {
                    l = m_locks[i];
                    return;
                }
            }
            l = null;
        }

        public bool IsHeld()
        {
            for (int i = 0; i < m_locks.Length; i++)
            {
                // The volatile read sees the state written by another thread's Interlocked call.
                if (Volatile.Read(ref m_locks[i].m_state) == LightSpinLock.Held)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True if any lock is held; otherwise frees released locks and returns false.</summary>
        public bool IsHeldOrAcknowledge()
        {
            if (IsHeld())
            {
                return true;
            }
            for (int i = 0; i < m_locks.Length; i++)
            {
                // The exchange runs only from Released. A lock a producer took after the IsHeld
                // check stays Held.
                Interlocked.CompareExchange(ref m_locks[i].m_state, LightSpinLock.Free, LightSpinLock.Released);
            }
            return false;
        }
    }
}
