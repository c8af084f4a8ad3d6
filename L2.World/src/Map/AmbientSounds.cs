/*
 * Loads per-block ambient sound emitters from JSON files. Every quarter second it hands the
 * nearest active emitters within their radius to a fixed pool of 3D AudioSources created in Awake.
 * AddBlock and RemoveBlock fill and empty the per-block emitter lists. Assign scores the
 * candidates, frees voices whose emitter fell out of the top set, then binds free voices to newly
 * chosen emitters; Update counts playing voices and retries one-shot emitters by chance. Emitter.V
 * and Voice.E point at each other, and both links are cleared together whenever a voice is
 * released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using L2.Data.Common;
using L2.World.Coords;
using UnityEngine;

namespace L2.World.Map
{
    /// <summary>
    /// 地图环境音：音源从 Maps/{block}-sounds.json 读，每 0.25 秒挑最近的几个放到喇叭上。
    /// </summary>
    public sealed class AmbientSounds : MonoBehaviour
    {
        /// <summary>
        /// Root folder; the Maps and Sounds paths are built under it.
        /// </summary>
        public string ClientData;
        /// <summary>
        /// Listener position for distance scoring; Update does nothing at all while this is null.
        /// </summary>
        public Camera Cam;

        /// <summary>
        /// 音源半径的放大倍数。
        /// </summary>
        public float RadiusScale = 25f;

        /// <summary>
        /// 喇叭数：每 0.25 秒按距离重挑一次，只放最近的这几个音源。
        /// </summary>
        public int MaxVoices = 16;

        /// <summary>
        /// Multiplied into an emitter's volume only when a voice is bound, so voices already
        /// playing keep their old volume until rebound.
        /// </summary>
        public float MasterVolume = 0.8f;

        /// <summary>
        /// 夜间只放夜间音源，白天只放白天音源。
        /// </summary>
        public bool IsNight;

        /// <summary>
        /// 找不到或读不了的音效。
        /// </summary>
        public readonly List<string> Missing = new List<string>();

        /// <summary>
        /// Counted on every read by walking all loaded block lists.
        /// </summary>
        public int Emitters
        {
            get
            {
                int n = 0;
                foreach (List<Emitter> list in _blocks.Values) n += list.Count;
                return n;
            }
        }

        /// <summary>
        /// Voices found playing, or just started, during the last Update.
        /// </summary>
        public int Playing { get; private set; }

        public int ClipsLoaded => _clips.Count;

        // ------------------------------------------------ 资料

        readonly Dictionary<string, List<Emitter>> _blocks = new Dictionary<string, List<Emitter>>();
        /// <summary>
        /// Keyed by sound name; a null value records a failed load so that file is not tried again.
        /// </summary>
        readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        readonly List<Voice> _voices = new List<Voice>();
        /// <summary>
        /// Time.time at which the next Assign runs.
        /// </summary>
        float _next;

        sealed class Emitter
        {
            public string Sound;
            public Vector3 Pos;
            public float Radius;   // 已经乘过 RadiusScale
            public float Volume;   // 0-1
            public float Pitch;
            public int Random;     // 0＝循环，否则每次重试时播放的机率（百分比）
            public int Type;       // 0＝Always　1＝白天　2＝夜间
            /// <summary>
            /// Voice currently bound to this emitter, or null; kept in step with Voice.E.
            /// </summary>
            public Voice V;
        }
        sealed class Voice
        {
            public AudioSource Src;
            public Emitter E;
            /// <summary>
            /// Time.time after which a non-looping emitter may roll its chance again.
            /// </summary>
            public float NextTry;
        }

        /// <summary>
        /// 一区＝一个档。已经载入的区不会重载。
        /// </summary>
        public int AddBlock(string block)
        {
            string path = Path.Combine(ClientData, "Maps", block + "-sounds.json");
            // A missing file or an already loaded block returns 0. RadiusScale is applied here at
            // load, so changing it later leaves loaded emitters unchanged.
            if (!File.Exists(path) || _blocks.ContainsKey(block)) return 0;

            Dictionary<string, object> o = MiniJson.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
            List<Emitter> list = new List<Emitter>();
            // Missing fields fall back to defaults: radius 64, volume 128 on a 0-255 scale, pitch
            // 64 meaning normal speed, random and type 0. Example: radius 40 with scale 25 gives
            // 1000, volume 255 gives 1.0 and pitch 32 gives 0.5.
            foreach (Dictionary<string, object> s in MiniJson.A(o, "sounds"))
            {
                List<object> l2 = MiniJson.A(s, "l2");
                list.Add(new Emitter
                {
                    Sound = MiniJson.S(s, "sound"),
                    Pos = WorldCoords.ToUnity(F(l2[0]), F(l2[1]), F(l2[2])),
                    Radius = F(s.TryGetValue("radius", out object r) ? r : null, 64) * RadiusScale,
                    Volume = F(s.TryGetValue("volume", out object v) ? v : null, 128) / 255f,
                    Pitch = F(s.TryGetValue("pitch", out object p) ? p : null, 64) / 64f,
                    Random = (int)F(s.TryGetValue("random", out object n) ? n : null),
                    Type = (int)F(s.TryGetValue("type", out object t) ? t : null),
                });
            }
            _blocks[block] = list;
            return list.Count;
        }

        public void RemoveBlock(string block)
        {
            if (!_blocks.TryGetValue(block, out List<Emitter> list)) return;
            foreach (Emitter e in list)
            {
                // Stopping the source and clearing both links frees this voice for the next
                // Assign.
                if (e.V != null) { e.V.Src.Stop(); e.V.E = null; e.V = null; }
            }
            _blocks.Remove(block);
        }

        // ------------------------------------------------ 播放

        static float F(object o, float def = 0)
        {
            // Only a double converts; any other value, including null, yields def.
            return o is double d ? (float)d : def;
        }

        void Awake()
        {
            // The pool size is fixed from MaxVoices here, so changing MaxVoices later only limits
            // how many emitters Assign keeps.
            for (int i = 0; i < MaxVoices; i++)
            {
                GameObject go = new GameObject("环境音喇叭 " + i);
                go.transform.SetParent(transform, false);
                AudioSource s = go.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 1;                      // 全 3D
                // With minDistance and maxDistance set from the emitter radius in Assign, linear
                // rolloff brings the volume to zero at the radius.
                s.rolloffMode = AudioRolloffMode.Linear;
                s.dopplerLevel = 0;
                _voices.Add(new Voice { Src = s });
            }
        }

        bool Active(Emitter e)
        {
            switch (e.Type)
            {
                case 0: return true;
                case 1: return !IsNight;   // 白天
                case 2: return IsNight;    // 夜间
                // Unknown types never play.
                default: return false;
            }
        }

        readonly List<(float Score, Emitter E)> _cand = new List<(float, Emitter)>();

        void Update()
        {
            if (Cam == null) return;

            // Rescoring runs at most every 0.25 s; the retry loop below runs every frame.
            if (Time.time >= _next) { _next = Time.time + 0.25f; Assign(); }

            int playing = 0;
            foreach (Voice v in _voices)
            {
                if (v.E == null) continue;
                if (v.Src.isPlaying) { playing++; continue; }
                // Looping voices are left alone once started. One-shots wait for NextTry, and each
                // try schedules the next one 2 to 6 s later whether or not it plays. Example:
                // Random 30 plays on about 30% of tries.
                if (v.E.Random <= 0 || Time.time < v.NextTry) continue;
                v.NextTry = Time.time + UnityEngine.Random.Range(2f, 6f);
                if (UnityEngine.Random.Range(0, 100) < v.E.Random) { v.Src.Play(); playing++; }
            }
            Playing = playing;
        }

        void Assign()
        {
            Vector3 p = Cam.transform.position;
            _cand.Clear();
            foreach (List<Emitter> list in _blocks.Values)
            {
                foreach (Emitter e in list)
                {
                    if (!Active(e)) continue;
                    float d = Vector3.Distance(p, e.Pos);
                    // Emitters at or beyond their radius never become candidates.
                    if (d >= e.Radius) continue;
                    // A lower score wins: the fraction of the radius away, minus up to 0.1 for
                    // loudness. Example: distance 500 in radius 1000 at volume 0.5 scores 0.45,
                    // beating a silent emitter at 0.46 of its radius.
                    _cand.Add((d / e.Radius - e.Volume * 0.1f, e));   // 声音大的略优先
                }
            }
            _cand.Sort((a, b) => a.Score.CompareTo(b.Score));

            HashSet<Emitter> keep = new HashSet<Emitter>();
            for (int i = 0; i < _cand.Count && i < MaxVoices; i++) keep.Add(_cand[i].E);

            foreach (Voice v in _voices)
            {
                // Releasing dropped emitters first makes their voices available to the binding
                // loop below.
                if (v.E == null || keep.Contains(v.E)) continue;
                v.Src.Stop();
                v.E.V = null;
                v.E = null;
            }
            foreach (Emitter e in keep)
            {
                // Emitters already bound keep playing without a restart.
                if (e.V != null) continue;
                Voice v = null;
                foreach (Voice x in _voices) if (x.E == null) { v = x; break; }
                // No free voice remains, so the remaining kept emitters stay silent until a later
                // pass.
                if (v == null) return;

                AudioClip c = Clip(e.Sound);
                // A missing clip leaves the emitter unbound and its voice free; the cached null
                // makes later passes skip it cheaply.
                if (c == null) continue;
                e.V = v; v.E = e;

                AudioSource s = v.Src;
                s.transform.position = e.Pos;
                s.clip = c; s.volume = e.Volume * MasterVolume; s.pitch = e.Pitch;
                s.minDistance = e.Radius * 0.15f; s.maxDistance = e.Radius;
                s.loop = e.Random <= 0;
                // One-shots get their first try within 0 to 3 s.
                if (s.loop) { s.time = UnityEngine.Random.Range(0f, c.length); s.Play(); }   // 全部同时从 0 开始会同相叠加会变响
                else v.NextTry = Time.time + UnityEngine.Random.Range(0f, 3f);
            }
        }

        AudioClip Clip(string full)
        {
            // A hit may be a cached null for a sound that failed before.
            if (_clips.TryGetValue(full, out AudioClip c)) return c;
            c = null;
            int dot = full.IndexOf('.');
            // The name splits at its first dot into folder and file: a.b.c becomes
            // Sounds/a/b.c.wav. A name with no dot, or one starting with a dot, gets no path and
            // counts as missing.
            string path = dot > 0 ? Path.Combine(ClientData, "Sounds", full.Substring(0, dot), full.Substring(dot + 1) + ".wav") : null;
            try { if (path != null && File.Exists(path)) c = Wav.Load(File.ReadAllBytes(path), full); }
            catch (Exception e) { Debug.LogWarning("[环境音] " + full + " 读不了：" + e.Message); }
            // Each failing name is recorded once.
            if (c == null && !Missing.Contains(full)) Missing.Add(full);
            _clips[full] = c;
            return c;
        }
    }
}
