// Stand-in for the Unity engine: Object.Instantiate. A game object is copied with its whole
// hierarchy; references that point inside the copied hierarchy are remapped to the copies.
// Engine components are copied field by field; behaviours get their serialized fields
// (public, not [NonSerialized]), the rest comes from their constructor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static class Cloner
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldStays, bool setPose, Vector3 pos, Quaternion rot)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.m_GameObject;
            if (srcRoot == null)
            {
                var copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var made = new List<GameObject>();
            var root = Build(srcRoot, null, map, made);
            root.name = srcRoot.name + "(Clone)";
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Key is Component src && !(kv.Key is Transform)) CopyFields(src, (Component)kv.Value, map);

            var srcT = srcRoot.m_Transform;
            var t = root.m_Transform;
            t.m_LocalPosition = srcT.m_LocalPosition;
            t.m_LocalRotation = srcT.m_LocalRotation;
            t.m_LocalScale = srcT.m_LocalScale;
            if (setPose)
            {
                t.SetParent(parent, false);
                t.position = pos;
                t.rotation = rot;
            }
            else if (worldStays)
            {
                Vector3 wp = srcT.position, ws = srcT.lossyScale;
                Quaternion wr = srcT.rotation;
                t.m_LocalPosition = wp; t.m_LocalRotation = wr; t.m_LocalScale = ws;
                t.SetParent(parent, true);
            }
            else
            {
                t.SetParent(parent, false);
            }

            foreach (var g in made) Scene.Resume(g);
            Scene.Reconcile(root);
            return original is GameObject ? root : (Object)map[original];
        }

        static GameObject Build(GameObject src, Transform parent, Dictionary<object, object> map, List<GameObject> made)
        {
            var go = new GameObject(src.name);
            Scene.Suspend(go);
            made.Add(go);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            go.m_Tag = src.m_Tag;
            map[src] = go;
            var t = go.m_Transform;
            var st = src.m_Transform;
            map[st] = t;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            if (parent != null) { t.m_Parent = parent; parent.m_Children.Add(t); }
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = Scene.CreateComponent(c.GetType(), go);
                map[c] = nc;
            }
            foreach (var ch in st.m_Children)
                if (!ch.m_Destroyed) Build(ch.m_GameObject, t, map, made);
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (t == typeof(Component) || t == typeof(MonoBehaviour)) continue;
                        if (t == typeof(Behaviour)) { if (f.Name == "m_Enabled") list.Add(f); continue; }
                        if (t.Assembly == s_Engine) { list.Add(f); continue; }
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        // Non-public fields are skipped here even when marked [SerializeField], so
                        // the copy keeps what its constructor set for them, while Unity copies
                        // such fields.
                        if (!f.IsPublic || !Serializable(f.FieldType)) continue;
                        list.Add(f);
                    }
                }
                fs = list.ToArray();
                s_Fields[type] = fs;
                return fs;
            }
        }

        // the field types the engine serializes: primitives, enums, strings, engine objects and
        // values, [Serializable] types, and one-level arrays and lists of those
        static bool Serializable(Type t, bool inContainer = false)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return !inContainer && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), true);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return !inContainer && Serializable(t.GetGenericArguments()[0], true);
            if (t.IsAbstract || t.IsInterface || t.IsGenericType || t == typeof(object) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == s_Engine && t.IsValueType) return true;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            foreach (var f in FieldsOf(src.GetType()))
                f.SetValue(dst, Copy(f.GetValue(src), map, f.DeclaringType.Assembly == s_Engine));
        }

        // a value as the copy holds it: references into the hierarchy remapped, containers copied
        static object Copy(object v, Dictionary<object, object> map, bool engineOwned)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || v is Type || v is Delegate) return v;
            if (map.TryGetValue(v, out var done)) return done;
            if (v is Array arr)
            {
                var na = Array.CreateInstance(type.GetElementType(), arr.Length);
                map[v] = na;
                for (int i = 0; i < arr.Length; i++) na.SetValue(Copy(arr.GetValue(i), map, engineOwned), i);
                return na;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var nl = (IList)Activator.CreateInstance(type);
                map[v] = nl;
                foreach (var e in src) nl.Add(Copy(e, map, engineOwned));
                return nl;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                // A dictionary held by game code ends up shared between the original and the copy
                // in this stub, while Unity does not serialize dictionaries and so never hands the
                // copy the original's instance.
                if (!engineOwned) return v;
                var src = (IDictionary)v;
                var nd = (IDictionary)Activator.CreateInstance(type);
                map[v] = nd;
                foreach (DictionaryEntry e in src) nd[Copy(e.Key, map, true)] = Copy(e.Value, map, true);
                return nd;
            }
            bool deep = type.Assembly == s_Engine || (!engineOwned && type.IsDefined(typeof(SerializableAttribute), false));
            if (!deep) return v;
            if (type.IsValueType && type.Assembly == s_Engine && !HasReferences(type)) return v;
            object copy = RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType) map[v] = copy;
            // Every instance field of a copied [Serializable] game object is copied here, private
            // and [NonSerialized] ones included, and its constructor is not run, while Unity
            // copies only the fields it serializes.
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, Copy(f.GetValue(v), map, engineOwned || t.Assembly == s_Engine));
            return copy;
        }

        static bool HasReferences(Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || HasReferences(f.FieldType))) return true;
            return false;
        }
    }
}
