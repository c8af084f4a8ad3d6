// Stand-in for the Unity engine: the lifecycle methods a behaviour class defines, found by name
// (public or not, in the class or its bases) the way the engine finds them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    internal sealed class Callbacks
    {
        static readonly Dictionary<Type, Callbacks> s_Cache = new Dictionary<Type, Callbacks>();

        /// <summary>
        /// Only these nine messages are looked up in this stub, so a behaviour's FixedUpdate,
        /// OnApplicationPause or OnApplicationFocus is never found here, while Unity also sends
        /// those.
        /// </summary>
        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
        public int Order;

        public static Callbacks For(Type type)
        {
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(type, out var cb)) return cb;
                cb = new Callbacks();
                cb.Awake = Find(type, "Awake");
                cb.OnEnable = Find(type, "OnEnable");
                cb.Start = Find(type, "Start");
                cb.Update = Find(type, "Update");
                cb.LateUpdate = Find(type, "LateUpdate");
                cb.OnGUI = Find(type, "OnGUI");
                cb.OnDisable = Find(type, "OnDisable");
                cb.OnDestroy = Find(type, "OnDestroy");
                cb.OnApplicationQuit = Find(type, "OnApplicationQuit");
                var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                cb.Order = order?.order ?? 0;
                s_Cache[type] = cb;
                return cb;
            }
        }

        static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }
    }
}
