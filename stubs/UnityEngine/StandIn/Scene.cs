// Stand-in for the Unity engine: the one scene of the stand-in — the registry of live game objects,
// component creation, activation bookkeeping (Awake/OnEnable/OnDisable) and destruction.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal static class Scene
    {
        static readonly List<GameObject> s_Objects = new List<GameObject>();
        static readonly HashSet<GameObject> s_Suspended = new HashSet<GameObject>();
        static int s_Seq;
        static int s_DeadCount;

        internal static int NextSeq() => ++s_Seq;

        internal static void Register(GameObject go) => s_Objects.Add(go);

        internal static List<GameObject> Snapshot()
        {
            if (s_DeadCount > 0) { s_Objects.RemoveAll(g => g.m_Destroyed); s_DeadCount = 0; }
            return new List<GameObject>(s_Objects);
        }

        internal static void Suspend(GameObject go) => s_Suspended.Add(go);
        internal static void Resume(GameObject go) => s_Suspended.Remove(go);
        internal static bool Suspended(GameObject go) => s_Suspended.Count > 0 && s_Suspended.Contains(go);

        internal static Component CreateComponent(Type type, GameObject go)
        {
            var prev = Component.s_Constructing;
            Component.s_Constructing = go;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, nonPublic: true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                Component.s_Constructing = prev;
            }
            c.m_GameObject = go;
            go.m_Components.Add(c);
            return c;
        }

        // brings every component of the subtree in line with its active/enabled state
        internal static void Reconcile(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (go.m_Destroyed) return;
                if (!c.m_Destroyed) c.Reconcile();
            }
            foreach (var ch in go.m_Transform.m_Children.ToArray())
                Reconcile(ch.m_GameObject);
        }

        internal static void Reconcile(Component c)
        {
            if (!c.m_Destroyed) c.Reconcile();
        }

        static void Subtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var ch in go.m_Transform.m_Children) Subtree(ch.m_GameObject, into);
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            var all = new List<GameObject>();
            Subtree(go, all);
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_OnEnableCalled && !mb.m_Destroyed)
                    {
                        mb.m_OnEnableCalled = false;
                        PlayerLoop.Invoke(mb, mb.m_Cb.OnDisable);
                    }
            foreach (var g in all)
                foreach (var c in g.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                        PlayerLoop.Invoke(mb, mb.m_Cb.OnDestroy);
            // children created by OnDestroy handlers are destroyed too
            all.Clear();
            Subtree(go, all);
            var t = go.m_Transform;
            t.m_Parent?.m_Children.Remove(t);
            foreach (var g in all)
            {
                foreach (var c in g.m_Components)
                {
                    if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); PlayerLoop.Unregister(mb); }
                    c.m_Destroyed = true;
                }
                g.m_Destroyed = true;
                s_DeadCount++;
            }
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (mb.m_OnEnableCalled) { mb.m_OnEnableCalled = false; PlayerLoop.Invoke(mb, mb.m_Cb.OnDisable); }
                if (mb.m_Awoken) PlayerLoop.Invoke(mb, mb.m_Cb.OnDestroy);
                mb.StopAllCoroutines();
                PlayerLoop.Unregister(mb);
            }
            c.m_Destroyed = true;
            c.m_GameObject.m_Components.Remove(c);
        }

        internal static IEnumerable<Object> EnumerateObjects(Type type, bool includeInactive)
        {
            foreach (var go in Snapshot())
            {
                if (go.m_Destroyed) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (var c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        // every live object goes away (end of the player)
        internal static void DestroyAll()
        {
            foreach (var go in Snapshot())
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null) DestroyGameObject(go);
        }
    }
}
