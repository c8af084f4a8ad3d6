// Stand-in for the Unity engine: Component, Behaviour and MonoBehaviour (lifecycle driven by
// UnityEngine.StandIn.PlayerLoop; callbacks are found by name like the engine does).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] internal static GameObject s_Constructing;
        internal GameObject m_GameObject;

        public Component() { m_GameObject = s_Constructing; }

        public GameObject gameObject { get { ThrowIfDestroyed(); return m_GameObject; } }
        public Transform transform { get { ThrowIfDestroyed(); return m_GameObject.m_Transform; } }

        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void DestroyNow() => Scene.DestroyComponent(this);

        // enabled/active bookkeeping; Behaviours override
        internal virtual void Reconcile() { }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Destroyed) Reconcile();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly int m_Seq = Scene.NextSeq();
        internal readonly Callbacks m_Cb;
        internal bool m_Awoken;
        internal bool m_OnEnableCalled;
        internal bool m_Started;
        internal bool m_StartQueued;
        internal int m_GuiDepth;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public MonoBehaviour() { m_Cb = Callbacks.For(GetType()); }

        internal override void Reconcile()
        {
            if (m_Destroyed || Scene.Suspended(m_GameObject)) return;
            bool goActive = m_GameObject.activeInHierarchy;
            if (goActive && !m_Awoken)
            {
                m_Awoken = true;
                PlayerLoop.Register(this);
                PlayerLoop.Invoke(this, m_Cb.Awake);
                if (m_Destroyed) return;
                goActive = m_GameObject.activeInHierarchy;
            }
            bool want = goActive && m_Enabled;
            if (want && !m_OnEnableCalled)
            {
                m_OnEnableCalled = true;
                if (!m_Started) PlayerLoop.QueueStart(this);
                PlayerLoop.Invoke(this, m_Cb.OnEnable);
            }
            else if (!want && m_OnEnableCalled)
            {
                m_OnEnableCalled = false;
                PlayerLoop.Invoke(this, m_Cb.OnDisable);
                if (!m_GameObject.activeInHierarchy) StopAllCoroutines();
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + (m_Destroyed ? "null" : name) + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.Stop();
            m_Coroutines.Remove(routine);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (var co in m_Coroutines.ToArray())
                if (co.m_Root == routine) StopCoroutine(co);
        }

        public void StopAllCoroutines()
        {
            foreach (var co in m_Coroutines.ToArray()) co.Stop();
            m_Coroutines.Clear();
        }
    }
}
