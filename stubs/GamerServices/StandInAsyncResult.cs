// Stands in for XNA 4.0's Microsoft.Xna.Framework.GamerServices assembly (absent from MonoGame): the
// IAsyncResult its Begin*/End* calls and those of the Net and Storage stand-ins hand out.
using System;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    internal sealed class StandInAsyncResult : IAsyncResult
    {
        private readonly ManualResetEvent m_done = new ManualResetEvent(false);
        private readonly AsyncCallback m_callback;
        private volatile bool m_completed;
        private object m_result;

        public StandInAsyncResult(AsyncCallback callback, object state)
        {
            m_callback = callback;
            AsyncState = state;
        }

        public object AsyncState { get; }
        public WaitHandle AsyncWaitHandle { get { return m_done; } }
        public bool CompletedSynchronously { get; private set; }
        public bool IsCompleted { get { return m_completed; } }

        public void Complete(object result, bool synchronously)
        {
            m_result = result;
            CompletedSynchronously = synchronously;
            m_completed = true;
            m_done.Set();
            if (m_callback != null)
            {
                m_callback(this);
            }
        }

        // End* blocks until the operation is done, then hands back its result.
        public object Wait()
        {
            if (!m_completed)
            {
                m_done.WaitOne();
            }
            return m_result;
        }
    }
}
