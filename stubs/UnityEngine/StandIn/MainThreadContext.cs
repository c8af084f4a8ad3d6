// Stand-in for the Unity engine: the main-thread SynchronizationContext; continuations of
// `await` on the main thread are queued here and run by the player loop once per frame.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine.StandIn
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly object m_Lock = new object();
        List<(SendOrPostCallback, object)> m_Queue = new List<(SendOrPostCallback, object)>();
        List<(SendOrPostCallback, object)> m_Running = new List<(SendOrPostCallback, object)>();
        internal readonly int ThreadId;

        internal MainThreadContext(int threadId) { ThreadId = threadId; }

        public override SynchronizationContext CreateCopy() => this;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Lock) m_Queue.Add((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == ThreadId) { d(state); return; }
            using (var done = new ManualResetEventSlim(false))
            {
                Exception err = null;
                Post(_ =>
                {
                    try { d(state); } catch (Exception e) { err = e; }
                    finally { done.Set(); }
                }, null);
                done.Wait();
                if (err != null) throw err;
            }
        }

        internal bool HasWork { get { lock (m_Lock) return m_Queue.Count > 0; } }

        // runs what was queued before this call; what the callbacks queue runs next frame
        internal void Pump()
        {
            lock (m_Lock)
            {
                var t = m_Running;
                m_Running = m_Queue;
                m_Queue = t;
            }
            foreach (var (d, state) in m_Running)
            {
                try { d(state); }
                catch (Exception e) { Debug.LogException(e); }
            }
            m_Running.Clear();
        }
    }
}
