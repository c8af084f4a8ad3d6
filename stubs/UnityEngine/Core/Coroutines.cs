// Stand-in for the Unity engine: coroutines and the things they can wait on.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
    }

    // base of the engine's asynchronous requests; a coroutine yielding one resumes once isDone
    public class AsyncOperation : YieldInstruction
    {
        internal volatile bool m_IsDone;

        public virtual bool isDone => m_IsDone;
        /// <summary>
        /// Progress is only 0 or 1 in this stub, while Unity's requests report values in between as
        /// they run.
        /// </summary>
        public virtual float progress => m_IsDone ? 1f : 0f;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait;
        int m_WaitFrame;
        float m_WaitUntil;
        internal bool m_Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Root = routine;
            m_Stack.Push(routine);
        }

        internal void Stop()
        {
            m_Done = true;
            m_Stack.Clear();
        }

        // true when the awaited thing allows the next step now
        internal bool Ready()
        {
            if (m_Done) return false;
            switch (m_Wait)
            {
                case WaitForSeconds _:
                    return Time.time >= m_WaitUntil && Time.frameCount > m_WaitFrame;
                case CustomYieldInstruction c:
                    return !c.keepWaiting;
                case AsyncOperation op:
                    return op.isDone;
                case Coroutine co:
                    return co.m_Done;
                default:
                    return Time.frameCount > m_WaitFrame;
            }
        }

        // runs the routine until it yields something to wait for, or ends
        internal void Step()
        {
            while (!m_Done)
            {
                if (m_Stack.Count == 0) { Finish(); return; }
                var top = m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (m_Done) return;
                if (!moved) { m_Stack.Pop(); continue; }
                object cur = top.Current;
                if (cur is IEnumerator nested && !(cur is CustomYieldInstruction))
                {
                    m_Stack.Push(nested);
                    continue;
                }
                m_Wait = cur;
                m_WaitFrame = Time.frameCount;
                if (cur is WaitForSeconds ws) m_WaitUntil = Time.time + ws.m_Seconds;
                if (cur is CustomYieldInstruction c && !c.keepWaiting) { m_Wait = null; }
                return;
            }
        }

        void Finish()
        {
            m_Done = true;
            m_Stack.Clear();
            m_Owner.m_Coroutines.Remove(this);
        }
    }
}
