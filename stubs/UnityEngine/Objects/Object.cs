// Stand-in for the Unity engine: base of every engine object. A destroyed object compares equal
// to null ("fake null"); Destroy takes effect at the end of the frame.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        int m_InstanceID;
        string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;

        public Object() { m_InstanceID = System.Threading.Interlocked.Decrement(ref s_NextId); }

        public virtual string name
        {
            get { ThrowIfDestroyed(); return m_Name; }
            set { ThrowIfDestroyed(); m_Name = value ?? ""; }
        }

        public int GetInstanceID() => m_InstanceID;

        internal void ThrowIfDestroyed()
        {
            if (m_Destroyed) throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        internal static bool IsAlive(Object o) => !(o is null) && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xn = !IsAlive(x), yn = !IsAlive(y);
            if (xn && yn) return true;
            if (xn || yn) return false;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && !IsAlive(this);
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => IsAlive(this) ? m_Name + " (" + GetType().FullName + ")" : "null";

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            PlayerLoop.QueueDestroy(obj, t);
        }

        // runs the object's teardown (OnDisable/OnDestroy for scene objects) and turns it into fake null
        internal virtual void DestroyNow() { m_Destroyed = true; }

        // there is only one scene: objects live until destroyed
        public static void DontDestroyOnLoad(Object target) { }

        // ---- finding ----

        // the first live component (or game object) of that type on an active object
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (var o in Scene.EnumerateObjects(typeof(T), false))
                return (T)o;
            return null;
        }

        // ---- cloning ----

        // under parent, keeping the original's local position, rotation and scale
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, false, default, default);
        // under parent; worldPositionStays keeps the original's world position, rotation and scale
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, false, default, default);
        // a root object at that world position and rotation
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, true, position, rotation);

        // copy of a non-scene object (mesh, material, clip...); types with reference-typed state override
        internal virtual Object CloneAsset()
        {
            var c = (Object)MemberwiseClone();
            c.InitCloneIdentity();
            return c;
        }

        internal void InitCloneIdentity()
        {
            m_InstanceID = System.Threading.Interlocked.Decrement(ref s_NextId);
            m_Destroyed = false;
            m_DestroyQueued = false;
        }
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
