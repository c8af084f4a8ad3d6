// Stand-in for the Unity engine: legacy animation timing. Clips get their length from the keys
// given to SetCurve; states advance with Time between Update and LateUpdate (speed, wrap mode,
// cross-fades). Bones are not posed.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0f; outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys = new List<Keyframe>(value ?? new Keyframe[0]);
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        // the index of the new key, or -1 when a key already sits at that time
        public int AddKey(Keyframe key)
        {
            int i = 0;
            while (i < m_Keys.Count && m_Keys[i].time < key.time) i++;
            if (i < m_Keys.Count && m_Keys[i].time == key.time) return -1;
            m_Keys.Insert(i, key);
            return i;
        }

        // tangents of the key made equal, the slope between its neighbours
        public void SmoothTangents(int index, float weight)
        {
            // The weight argument is not read in this stub, whereas Unity applies it as a
            // smoothing weight to the key's tangents.
            if (index < 0 || index >= m_Keys.Count) return;
            var k = m_Keys[index];
            float slope = 0f;
            if (index > 0 && index < m_Keys.Count - 1)
            {
                var a = m_Keys[index - 1];
                var b = m_Keys[index + 1];
                float s1 = (k.value - a.value) / Mathf.Max(k.time - a.time, 1e-6f);
                float s2 = (b.value - k.value) / Mathf.Max(b.time - k.time, 1e-6f);
                slope = (s1 + s2) * 0.5f;
            }
            k.inTangent = slope;
            k.outTangent = slope;
            m_Keys[index] = k;
        }
    }

    public sealed class AnimationClip : Object
    {
        internal readonly Dictionary<string, AnimationCurve> m_Curves = new Dictionary<string, AnimationCurve>();
        float m_Length;

        public AnimationClip() { base.name = ""; }

        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => m_Length;

        /// <summary>
        /// This stub stores the curve whether or not the clip is legacy, unlike Unity, where
        /// SetCurve at runtime only works on legacy clips.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            string key = relativePath + "|" + (type != null ? type.Name : "") + "|" + propertyName;
            if (curve == null) m_Curves.Remove(key);
            else m_Curves[key] = new AnimationCurve(curve.keys);
            m_Length = 0f;
            foreach (var c in m_Curves.Values)
                if (c.length > 0) m_Length = Mathf.Max(m_Length, c[c.length - 1].time);
        }

        /// <summary>
        /// The body is empty in this stub, so curves are left as they are, unlike Unity, which
        /// adjusts rotation curves so that neighbouring quaternion keys take the shorter way.
        /// </summary>
        public void EnsureQuaternionContinuity() { }

        internal override Object CloneAsset()
        {
            var c = new AnimationClip { legacy = legacy, wrapMode = wrapMode };
            foreach (var kv in m_Curves) c.m_Curves[kv.Key] = new AnimationCurve(kv.Value.keys);
            c.m_Length = m_Length;
            return c;
        }
    }

    public sealed class AnimationState
    {
        internal Animation m_Owner;
        internal float m_Time;
        internal bool m_Enabled;
        internal float m_Weight;
        internal float m_FadeTarget = -1f;
        internal float m_FadeSpeed;
        WrapMode m_WrapMode;

        internal AnimationState(Animation owner, AnimationClip clip, string name)
        {
            m_Owner = owner;
            this.clip = clip;
            this.name = name;
            m_WrapMode = clip.wrapMode;
        }

        public AnimationClip clip { get; }
        public string name { get; set; }
        public float length => clip != null ? clip.length : 0f;
        public float time { get => m_Time; set => m_Time = value; }
        public float speed { get; set; } = 1f;
        public bool enabled { get => m_Enabled; set { m_Enabled = value; if (value && m_Weight <= 0f) m_Weight = 1f; } }
        public int layer { get; set; }

        // the state's wrap mode; Default takes the one of its Animation
        public WrapMode wrapMode { get => m_WrapMode; set => m_WrapMode = value; }

        internal WrapMode EffectiveWrap => m_WrapMode == WrapMode.Default ? (m_Owner.wrapMode == WrapMode.Default ? WrapMode.Once : m_Owner.wrapMode) : m_WrapMode;

        internal void Stop()
        {
            m_Enabled = false;
            m_Time = 0f;
            m_Weight = 0f;
            m_FadeTarget = -1f;
        }

        internal void Advance(float dt)
        {
            if (m_FadeTarget >= 0f)
            {
                m_Weight = Mathf.MoveTowards(m_Weight, m_FadeTarget, m_FadeSpeed * dt);
                if (m_Weight == m_FadeTarget)
                {
                    bool fadedOut = m_FadeTarget == 0f;
                    m_FadeTarget = -1f;
                    if (fadedOut) { Stop(); return; }
                }
            }
            if (!m_Enabled) return;
            m_Time += dt * speed;
            float len = length;
            switch (EffectiveWrap)
            {
                case WrapMode.Loop:
                case WrapMode.PingPong:
                    break; // time keeps running; the pose wraps
                case WrapMode.ClampForever:
                    break;
                default:
                    if ((speed >= 0f && m_Time >= len) || (speed < 0f && m_Time <= 0f)) Stop();
                    break;
            }
        }
    }

    public sealed class Animation : Behaviour, IEnumerable
    {
        static readonly List<WeakReference<Animation>> s_All = new List<WeakReference<Animation>>();
        readonly List<AnimationState> m_States = new List<AnimationState>();
        internal int m_LastAdvanced = -1;

        public Animation() { lock (s_All) s_All.Add(new WeakReference<Animation>(this)); }

        public AnimationClip clip { get; set; }
        public WrapMode wrapMode { get; set; }

        public AnimationState this[string name]
        {
            get
            {
                foreach (var s in m_States) if (s.name == name) return s;
                return null;
            }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            if (clip == null) throw new NullReferenceException("The clip is null.");
            var old = this[newName];
            if (old != null) m_States.Remove(old);
            m_States.Add(new AnimationState(this, clip, newName));
            if (this.clip == null) this.clip = clip;
        }

        public AnimationClip GetClip(string name) => this[name]?.clip;

        public bool isPlaying
        {
            get { foreach (var s in m_States) if (s.m_Enabled) return true; return false; }
        }

        public bool IsPlaying(string name)
        {
            var s = this[name];
            return s != null && s.m_Enabled;
        }

        // stops the other states of its layer
        public bool Play(string animation)
        {
            var s = this[animation];
            if (s == null) { Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!"); return false; }
            foreach (var o in m_States)
                if (o != s && o.layer == s.layer) o.Stop();
            if (!s.m_Enabled) s.m_Time = s.speed < 0f ? s.length : 0f;
            s.m_Enabled = true;
            s.m_Weight = 1f;
            s.m_FadeTarget = -1f;
            return true;
        }

        // fades this state in and the others of its layer out over fadeLength seconds
        public void CrossFade(string animation, float fadeLength)
        {
            var s = this[animation];
            if (s == null) { Debug.LogWarning("The animation state " + animation + " could not be played because it couldn't be found!"); return; }
            if (fadeLength <= 0f) { Play(animation); return; }
            float speed = 1f / fadeLength;
            foreach (var o in m_States)
            {
                if (o == s || !o.m_Enabled) continue;
                if (o.layer == s.layer) { o.m_FadeTarget = 0f; o.m_FadeSpeed = speed; }
            }
            if (!s.m_Enabled) { s.m_Time = s.speed < 0f ? s.length : 0f; s.m_Weight = 0f; }
            s.m_Enabled = true;
            s.m_FadeTarget = 1f;
            s.m_FadeSpeed = speed;
        }

        public void Stop() { foreach (var s in m_States) s.Stop(); }
        public void Stop(string name) => this[name]?.Stop();

        public IEnumerator GetEnumerator() => m_States.ToArray().GetEnumerator();

        // advances every playing Animation of an active, enabled object (called once per frame)
        internal static void AdvanceAll(float dt)
        {
            Animation[] live;
            lock (s_All)
            {
                var list = new List<Animation>();
                s_All.RemoveAll(w => !w.TryGetTarget(out var a) || a.m_Destroyed);
                foreach (var w in s_All) if (w.TryGetTarget(out var a)) list.Add(a);
                live = list.ToArray();
            }
            foreach (var a in live)
            {
                if (a.m_GameObject == null || !a.enabled || !a.m_GameObject.activeInHierarchy) continue;
                foreach (var s in a.m_States.ToArray()) s.Advance(dt);
            }
        }
    }
}
