using System.Collections.Generic;
using System.Threading;

namespace ProjectB
{
    /// <summary>
    /// Fork/join helper: hands out reset events for workers to set, then waits for all of them.
    /// Used from one owner thread.
    /// </summary>
    public class EventPool
    {
        private readonly List<ManualResetEvent> m_free = new List<ManualResetEvent>();
        private readonly List<ManualResetEvent> m_pending = new List<ManualResetEvent>();

        public EventPool()
        {
        }

        /// <summary>Assigns a reset event to ev; the next Wait() waits for it to be set.</summary>
        public void NextEventWait(ref ManualResetEvent ev)
        {
            ManualResetEvent e;
            if (m_free.Count > 0)
            {
                e = m_free[m_free.Count - 1];
                m_free.RemoveAt(m_free.Count - 1);
            }
            else
            {
                e = new ManualResetEvent(false);
            }
            // Recycled events were set in the previous round; without Reset the next Wait would
            // return at once.
            e.Reset();
            m_pending.Add(e);
            ev = e;
        }

        /// <summary>Blocks until every event handed out since the last Wait has been set.</summary>
        public void Wait()
        {
            // An event goes back to the free list only after it has been set, so it is never
            // handed out while still pending. With nothing pending, Wait returns immediately.
            for (int i = 0; i < m_pending.Count; i++)
            {
                m_pending[i].WaitOne();
                m_free.Add(m_pending[i]);
            }
            m_pending.Clear();
        }
    }
}
