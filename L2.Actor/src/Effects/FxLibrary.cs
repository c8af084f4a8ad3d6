/*
 * Reads emitter definitions from JSON under the client's Effects folder on first use. Each named
 * effect becomes a hidden Unity ParticleSystem prototype, which is cloned whenever a caller spawns
 * it. Proto walks an effect's emitter list and calls Emitter once per emitter, or once per pinned
 * frame; Emitter pulls cached materials from Mat, textures from Tex and meshes from MeshOf, and
 * the last two read through ReadFile, which falls back to zip archives. Spawn raises a per-effect
 * live count that Released lowers, and Trim combines those counts, last-use times and Claim's
 * reference counts to destroy idle prototypes and the assets only they held. Proto sets the static
 * _rowOrder and _curDim before its emitter loop and Mat reads them, so materials must be created
 * inside that loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using L2.Data.Common;
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>特效库：从 Effects/特效.json（和 武器特效.json）读发射器定义，每套效果建一个 ParticleSystem 原型
    /// （着色器 L2/FxParticle，贴图 Effects/Textures/*.png，网格 Effects/Meshes/*.json，也可以放在 Effects/*.zip 里），
    /// 按需实例化播放；长时间不用的原型和它的资源由 Trim 放掉。</summary>
    public static class FxLibrary
    {
        /// <summary>
        /// Root of the client data; Dir treats null as an empty string, so effects are then looked
        /// up in a relative "Effects" folder.
        /// </summary>
        public static string ClientDataDir;

        /// <summary>
        /// Effect name to its raw parsed value, expected to be a list of emitter dictionaries; null
        /// until Load runs, and every public query calls Load while it is still null.
        /// </summary>
        private static Dictionary<string, object> _defs;
        /// <summary>
        /// A null value marks a name Proto has already tried, so a missing or failed effect is not
        /// rebuilt on every Spawn.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _protos = new Dictionary<string, GameObject>();
        /// <summary>
        /// Emission span in seconds per built prototype; Spawn uses it as the default hold.
        /// </summary>
        private static readonly Dictionary<string, float> _dur = new Dictionary<string, float>();
        /// <summary>
        /// Longest particle lifetime per prototype; Spawn adds 0.2 s to it for the after-stop
        /// linger.
        /// </summary>
        private static readonly Dictionary<string, float> _life = new Dictionary<string, float>();
        /// <summary>
        /// Texture cache keyed by file name; a null value remembers a missing file so it is not
        /// read again.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _tex = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Mesh cache keyed by mesh name; a null value remembers a missing or unreadable mesh.
        /// </summary>
        private static readonly Dictionary<string, Mesh> _mesh = new Dictionary<string, Mesh>();
        /// <summary>
        /// Material cache keyed by the composite string Mat builds from every input that changes
        /// the material.
        /// </summary>
        private static readonly Dictionary<string, Material> _mats = new Dictionary<string, Material>();
        /// <summary>
        /// Inactive, scene-persistent parent of all prototypes, so the prototypes never render or
        /// play; only their clones do.
        /// </summary>
        private static GameObject _park;

        /// <summary>这些效果的贴图帧按行优先排（横向取第几帧），画法一律按普通叠加（draw=3）。
        /// 其他效果按列优先取帧。</summary>
        private static readonly HashSet<string> RowOrder = new HashSet<string> { "NAttackDemageEffect" };
        /// <summary>
        /// Whether the effect Proto is currently building uses row-major frames; Mat reads it, so
        /// it is only meaningful during Proto's emitter loop.
        /// </summary>
        private static bool _rowOrder;

        /// <summary>按效果名给"白场叠加"（draw=6）的发射器设 _Dim；没列出的按 1。</summary>
        public static readonly Dictionary<string, float> BrightenDimOf = new Dictionary<string, float>
        {
            { "el_wind_strike_fl", 0.5f },
        };

        /// <summary>当前正在建的这套效果的 _Dim。在 Proto 里每套开建前设好，Mat 按它用。</summary>
        private static float _curDim = 1f;

        /// <summary>为 true 时，coord=0 的发射器用世界坐标模拟。</summary>
        public static bool CoordFollow = true;

        /// <summary>
        /// Found once by name and reused; Proto refuses to build when it cannot be found.
        /// </summary>
        private static Shader _shader;

        /// <summary>itemId → 武器特效名。</summary>
        public static readonly Dictionary<int, string> Weapons = new Dictionary<int, string>();
        /// <summary>
        /// Item id to the numeric "p" list from the weapon file; only lists with at least four
        /// entries are stored.
        /// </summary>
        public static readonly Dictionary<int, float[]> WeaponParams = new Dictionary<int, float[]>();

        /// <summary>每种效果还有几套实例活着（FxLife 释放时通过 Released 通知这里）。
        /// 没有活着的、又很久没用过的，Trim 时就能放掉。</summary>
        private static readonly Dictionary<string, int> _alive = new Dictionary<string, int>();
        /// <summary>
        /// Time.time of the last Spawn or Claim per effect; Trim compares it with its keep window.
        /// </summary>
        private static readonly Dictionary<string, float> _lastUse = new Dictionary<string, float>();
        /// <summary>每个原型用到的资源——放掉时用引用计数，
        /// 因为不同原型会共用同一张贴图 / 网格 / 材质。</summary>
        private static readonly Dictionary<string, List<UnityEngine.Object>> _uses = new Dictionary<string, List<UnityEngine.Object>>();
        /// <summary>
        /// How many built prototypes use each texture, mesh or material; an asset is destroyed only
        /// when this reaches zero.
        /// </summary>
        private static readonly Dictionary<UnityEngine.Object, int> _refs = new Dictionary<UnityEngine.Object, int>();
        /// <summary>
        /// Earliest Time.time at which Trim will scan again.
        /// </summary>
        private static float _nextTrim;

        /// <summary>
        /// Vertex streams given to every particle renderer, in this order; Custom1XYZW carries the
        /// flicker colour multiplier written into customData in Emitter.
        /// </summary>
        private static readonly List<ParticleSystemVertexStream> FxStreams = new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position,
            ParticleSystemVertexStream.Normal,
            ParticleSystemVertexStream.Color,
            ParticleSystemVertexStream.Custom1XYZW,
            ParticleSystemVertexStream.UV,
        };
        /// <summary>
        /// Texture name to whether sampled pixels showed transparency; filled by HasAlpha.
        /// </summary>
        private static readonly Dictionary<string, bool> _hasAlpha = new Dictionary<string, bool>();

        /// <summary>
        /// Effects folder under ClientDataDir; every file lookup starts here.
        /// </summary>
        private static string Dir { get { return Path.Combine(ClientDataDir ?? "", "Effects"); } }

        /// <summary>
        /// Counts only prototypes that finished building and went through Claim, not names cached
        /// as null.
        /// </summary>
        public static int ProtoCount { get { return _uses.Count; } }
        /// <summary>
        /// Lowers the live count for an effect, never below zero; names never spawned are ignored.
        /// </summary>
        internal static void Released(string name)
        {
            int n;
            // Clamping to zero keeps an extra release from making the count negative, which would
            // otherwise hide live instances from Trim.
            if (name != null && _alive.TryGetValue(name, out n)) { _alive[name] = Mathf.Max(0, n - 1); }
        }

        private static void Load()
        {
            // Set to an empty dictionary first, so a missing or broken file still leaves _defs
            // non-null and Load is not retried.
            _defs = new Dictionary<string, object>();
            string f = Path.Combine(Dir, "特效.json");
            // Returning here also skips LoadWeapons, so weapon mappings are only read when the
            // main effect file exists.
            if (!File.Exists(f)) { Debug.Log("[特效] 没有 " + f + "（特效还没转）"); return; }
            try
            {
                // Only the "effects" object is used; if it is absent the empty dictionary stays in
                // place.
                var d = MiniJson.O(MiniJson.Parse(File.ReadAllText(f)), "effects");
                if (d != null) { _defs = d; }
                Debug.Log(string.Format("[特效] 效果 {0} 个", _defs.Count));
            }
            catch (Exception ex) { Debug.LogWarning("[特效] 读 特效.json 失败：" + ex.Message); }
            // Runs after the main file so that, on a name clash, the main file's definition is
            // kept.
            LoadWeapons();
        }

        private static void LoadWeapons()
        {
            string f = Path.Combine(Dir, "武器特效.json");
            // The weapon file is optional; without it Weapons and WeaponParams stay empty.
            if (!File.Exists(f)) { return; }
            try
            {
                var j = MiniJson.Parse(File.ReadAllText(f));
                var fx = MiniJson.O(j, "effects");
                // Weapon-file effects only fill names not already defined; existing definitions
                // are not overwritten.
                if (fx != null) { foreach (var kv in fx) { if (!_defs.ContainsKey(kv.Key)) { _defs[kv.Key] = kv.Value; } } }
                var wps = MiniJson.O(j, "weapons");
                if (wps != null)
                {
                    foreach (var kv in wps)
                    {
                        // Keys that are not integers cannot be item ids and are skipped.
                        int id; if (!int.TryParse(kv.Key, out id)) { continue; }
                        // Only a non-empty "fx" name is mapped; a later entry for the same id
                        // replaces an earlier one.
                        string fxName = MiniJson.S(kv.Value, "fx"); if (!string.IsNullOrEmpty(fxName)) { Weapons[id] = fxName; }
                        // 这把武器的参数表 p（至少 4 个数才收）
                        var vd = kv.Value as Dictionary<string, object>;
                        object po;
                        if (vd != null && vd.TryGetValue("p", out po))
                        {
                            var pl = po as List<object>;
                            // Fewer than four values means the list is ignored and any earlier
                            // entry for the id is left as it was.
                            if (pl != null && pl.Count >= 4)
                            {
                                float[] pv = new float[pl.Count];
                                // F turns double, long or int into float; any other element
                                // becomes 0.
                                for (int pi = 0; pi < pl.Count; pi++) { pv[pi] = F(pl[pi]); }
                                WeaponParams[id] = pv;
                            }
                        }
                    }
                }
                Debug.Log(string.Format("[特效] 武器特效：{0} 把武器", Weapons.Count));
            }
            catch (Exception ex) { Debug.LogWarning("[特效] 读 武器特效.json 失败：" + ex.Message); }
        }

        /// <summary>这套特效里每条发射器（按名字）的 pan 值；同名的只取第一条带 pan 的。</summary>
        public static Dictionary<string, Vector2> PanOf(string fx)
        {
            // An unknown or null effect name, or an entry that is not a list, yields an empty
            // result rather than null.
            var r = new Dictionary<string, Vector2>();
            if (_defs == null) { Load(); }
            object o;
            var list = fx != null && _defs.TryGetValue(fx, out o) ? o as List<object> : null;
            if (list == null) { return r; }
            foreach (var e in list)
            {
                var def = e as Dictionary<string, object>;
                object p;
                // Emitters without a "pan" key are left out, so later same-named emitters can
                // still supply the value.
                if (def == null || !def.TryGetValue("pan", out p)) { continue; }
                var pl = p as List<object>;
                // A pan list needs at least two numbers, read as x and y.
                if (pl == null || pl.Count < 2) { continue; }
                // Unnamed emitters share the empty-string key.
                string nm = MiniJson.S(def, "name") ?? "";
                // Example: two emitters named "a" with pans (1,2) and (3,4) give "a" → (1,2).
                if (!r.ContainsKey(nm)) { r[nm] = new Vector2(F(pl, 0), F(pl, 1)); }
            }
            return r;
        }

        /// <summary>这套特效里每条发射器（按名字）→ 它的定义。
        /// 注意：同名条目只取第一条。</summary>
        public static Dictionary<string, Dictionary<string, object>> Defs(string fx)
        {
            var r = new Dictionary<string, Dictionary<string, object>>();
            if (_defs == null) { Load(); }
            object o;
            // Same lookup as PanOf: unknown or null names give an empty dictionary.
            var list = fx != null && _defs.TryGetValue(fx, out o) ? o as List<object> : null;
            if (list == null) { return r; }
            foreach (var e in list)
            {
                var def = e as Dictionary<string, object>;
                if (def == null) { continue; }
                string nm = MiniJson.S(def, "name") ?? "";
                // Use DefAt to reach a later same-named emitter by its position.
                if (!r.ContainsKey(nm)) { r[nm] = def; }   // 同名的只取第一条
            }
            return r;
        }

        /// <summary>按序号取第 i 条发射器的定义（同名的几条也能分别取到，Defs() 只留第一条）。</summary>
        public static Dictionary<string, object> DefAt(string fx, int i)
        {
            if (_defs == null) { Load(); }
            object o;
            // A negative index or unknown name returns null instead of throwing.
            var list = fx != null && i >= 0 && _defs.TryGetValue(fx, out o) ? o as List<object> : null;
            // Entries that are not dictionaries also come back as null.
            return list != null && i < list.Count ? list[i] as Dictionary<string, object> : null;
        }

        public static string WeaponFx(int itemId)
        {
            if (_defs == null) { Load(); }
            string n;
            // Returns null when the item has no mapping or its mapped effect has no definition.
            return Weapons.TryGetValue(itemId, out n) && _defs.ContainsKey(n) ? n : null;
        }

        public static bool Has(string name) { if (_defs == null) { Load(); } return _defs.ContainsKey(name); }

        /// <summary>进游戏时调一次：提前把 特效.json 和武器特效.json 读进来（不连效果一起建）。</summary>
        public static void Preload() { if (_defs == null) { Load(); } }

        /// <summary>在指定位置播一套。
        /// hold：多久后停止发射（秒）；&lt;0 = 按这套效果建原型时算出的时长（没有就 1 秒）。
        /// 停止发射后再留最长粒子寿命 + 0.2 秒让粒子自己消失。
        /// scale：整体缩放。bright：亮度倍数，小于 1 时按实例压一下。</summary>
        public static GameObject Spawn(string name, UnityEngine.Vector3 pos, UnityEngine.Quaternion rot, float hold = -1f, float scale = 1f, float bright = 1f)
        {
            // Builds on first use; null means the effect is unknown or could not be built.
            GameObject proto = Proto(name);
            if (proto == null) { return null; }
            // The clone is placed at the scene root, outside the inactive park object, so it can
            // play.
            var g = UnityEngine.Object.Instantiate(proto, pos, rot);
            g.name = "特效 " + name;
            // Non-positive scales and scales within 0.001 of 1 leave the prototype's scale as it
            // is.
            if (scale > 0f && Mathf.Abs(scale - 1f) > 0.001f) { g.transform.localScale = Vector3.one * scale; }
            g.SetActive(true);
            // 半亮：按实例把亮度乘数压下去
            if (bright < 0.999f)
            {
                // A property block changes _Boost for this instance only, leaving the shared
                // cached material untouched for other spawns.
                var mpb = new MaterialPropertyBlock();
                mpb.SetFloat("_Boost", bright);   // 亮度的乘数
                foreach (var pr in g.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    // 只压 _Lighten 打开的（白场叠加和减光的不压）
                    if (pr.sharedMaterial == null || pr.sharedMaterial.GetFloat("_Lighten") > 0.5f) { pr.SetPropertyBlock(mpb); }
                }
            }
            // 所有发射器都播起来（几条合起来才是完整的一套）
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true)) { ps.Play(false); }
            var life = g.AddComponent<FxLife>();
            life.Proto = name;
            // Counted before the timers are set; Trim skips an effect while this count is above
            // zero.
            _alive[name] = (_alive.TryGetValue(name, out int n) ? n : 0) + 1;
            _lastUse[name] = Time.time;
            // Example: hold -1 with a stored duration of 2.5 stops emission 2.5 s from now; hold 0
            // stops at once.
            life.StopAt = Time.time + (hold >= 0f ? hold : _dur.TryGetValue(name, out float du) ? du : 1f);
            // Example: longest lifetime 1.8 gives 2.0 s for the remaining particles to fade out.
            life.After = (_life.TryGetValue(name, out float lf) ? lf : 1f) + 0.2f;
            return g;
        }

        public static void Kill(GameObject g)
        {
            if (g == null) { return; }
            // Clears live particles at once instead of letting them fade, then destroys the
            // object.
            foreach (var ps in g.GetComponentsInChildren<ParticleSystem>(true)) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
            UnityEngine.Object.Destroy(g);
        }

        /// <summary>只停发射，不硬掐掉已经放出去的粒子。</summary>
        public static void Stop(GameObject g)
        {
            // Objects without an FxLife component are left alone.
            if (g != null) { var fl = g.GetComponent<FxLife>(); if (fl != null) { fl.StopNow(); } }
        }

        private static GameObject Proto(string name)
        {
            if (_defs == null) { Load(); }
            GameObject cached;
            // A cached null is returned as is, so failed names are not retried until Trim removes
            // them.
            if (_protos.TryGetValue(name, out cached)) { return cached; }
            // Placeholder before building; it stays null if any of the early returns below is
            // taken.
            _protos[name] = null;
            object o;
            // Effects whose value is not a list cannot be built.
            var emitters = _defs.TryGetValue(name, out o) ? o as List<object> : null;
            if (emitters == null) { return null; }
            // Created lazily and kept across scene loads so prototypes survive them.
            if (_park == null) { _park = new GameObject("特效原型（不显示）"); _park.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_park); }
            if (_shader == null) { _shader = Shader.Find("L2/FxParticle"); }
            // The null placeholder stays cached, so a missing shader is reported only once per
            // effect.
            if (_shader == null) { Debug.LogWarning("[特效] 找不到着色器 L2/FxParticle"); return null; }
            var root = new GameObject(name);
            root.transform.SetParent(_park.transform, false);
            // Both start at 0.1 s, so even an effect whose emitters all fail gets a small nonzero
            // duration and lifetime.
            float longest = 0.1f, life = 0.1f;
            // Set before the loop because Mat, called from Emitter, reads it.
            _rowOrder = RowOrder.Contains(name);
            // Effects not listed use a _Dim of 1.
            _curDim = BrightenDimOf.TryGetValue(name, out float bd) ? bd : 1f;
            // Counts every list entry, including non-dictionaries, so the index matches positions
            // seen by DefAt.
            int ei = -1;
            foreach (var e in emitters)
            {
                // Incremented before the type check so skipped entries still take up an index.
                ei++;
                var em = e as Dictionary<string, object>;
                if (em == null) { continue; }
                try
                {
                    // Normally a single -1; with random sub-frames, one pinned frame per split
                    // emitter.
                    var frames = Frames(em);
                    foreach (int f in frames)
                    {
                        // The split count is the number of pinned frames, so a split emitter's
                        // particle budget is shared among its parts.
                        var r = Emitter(em, root.transform, f, frames.Count, ei);
                        // Keeps the longest emission span and lifetime over all emitters for
                        // Spawn's timers.
                        longest = Mathf.Max(longest, r.x); life = Mathf.Max(life, r.y);
                    }
                }
                catch (Exception ex) { Debug.LogWarning("[特效] " + name + "/" + MiniJson.S(em, "name") + " 建不起来：" + ex.Message); }
            }
            // Replaces the null placeholder only after every emitter has been tried.
            _dur[name] = longest; _life[name] = life; _protos[name] = root;
            // Claim also stamps the last-use time, so a newly built prototype is not trimmed right
            // away.
            Claim(name, root);
            return root;
        }

        /// <summary>给这个原型的资源记上"被它用着"（贴图/网格/材质按引用计数摊）。</summary>
        private static void Claim(string name, GameObject g)
        {
            // A set, so an asset shared by several emitters of one prototype adds only one
            // reference.
            var set = new HashSet<UnityEngine.Object>();
            foreach (var r in g.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null) { continue; }
                    set.Add(m);
                    // The material's main texture is counted as well, since Mat assigns it from
                    // the texture cache.
                    if (m.mainTexture != null) { set.Add(m.mainTexture); }
                }
                var pr = r as ParticleSystemRenderer;
                if (pr != null)
                {
                    // Mesh-mode particle renderers hold their meshes here rather than in a
                    // MeshFilter.
                    var meshes = new Mesh[pr.meshCount];
                    pr.GetMeshes(meshes);
                    foreach (var m in meshes) { if (m != null) { set.Add(m); } }
                }
            }
            foreach (var mf in g.GetComponentsInChildren<MeshFilter>(true)) { if (mf.sharedMesh != null) { set.Add(mf.sharedMesh); } }
            var list = new List<UnityEngine.Object>(set);
            // Each distinct asset gets one reference per prototype that uses it.
            foreach (var o in list) { int c; _refs[o] = (_refs.TryGetValue(o, out c) ? c : 0) + 1; }
            _uses[name] = list;
            _lastUse[name] = Time.time;
        }

        /// <summary>最多每 5 秒查一次：没有实例活着、又超过 60 秒（手机）/ 180 秒（其他平台）没用过的原型
        /// 就销毁，再按引用计数放掉只被它用着的贴图/网格/材质（下次用到时重新读）。</summary>
        public static void Trim()
        {
            // Cheap enough to call every frame; the scan runs at most once per five seconds.
            if (Time.time < _nextTrim) { return; }
            _nextTrim = Time.time + 5f;
            // Idle time before an unused effect is released: 60 s on mobile, 180 s elsewhere.
            float keep = UnityEngine.Application.isMobilePlatform ? 60f : 180f;
            List<string> drop = null;
            foreach (var kv in _uses)
            {
                int n;
                // Effects with live instances are never trimmed.
                if (_alive.TryGetValue(kv.Key, out n) && n > 0) { continue; }
                float t;
                // An effect with no recorded use time is treated as old enough to drop.
                if (_lastUse.TryGetValue(kv.Key, out t) && Time.time - t < keep) { continue; }
                (drop ?? (drop = new List<string>())).Add(kv.Key);
            }
            // Nothing idle: no log line and no destruction.
            if (drop == null) { return; }
            int released = 0;
            foreach (string name in drop)
            {
                GameObject proto;
                // The prototype is destroyed and its cache entry removed, so the next Spawn
                // rebuilds it from the definition.
                if (_protos.TryGetValue(name, out proto) && proto != null) { UnityEngine.Object.Destroy(proto); }
                _protos.Remove(name);
                foreach (var o in _uses[name])
                {
                    int c;
                    // Assets without a count were already released and are skipped.
                    if (!_refs.TryGetValue(o, out c)) { continue; }
                    // Still used by another prototype: only the count goes down.
                    if (--c > 0) { _refs[o] = c; continue; }
                    _refs.Remove(o);
                    var mat = o as Material;
                    if (mat != null)
                    {
                        string key = null;
                        // The material cache is keyed by a composite string, so the entry is found
                        // by scanning for the same object.
                        foreach (var kv in _mats) { if (kv.Value == mat) { key = kv.Key; break; } }
                        if (key != null) { _mats.Remove(key); }
                    }
                    else { var tex = o as Texture2D; if (tex != null) { Texture2D t; if (_tex.TryGetValue(tex.name, out t) && t == tex) { _tex.Remove(tex.name); } } else { var msh = o as Mesh; Mesh t2; if (msh != null && _mesh.TryGetValue(msh.name, out t2) && t2 == msh) { _mesh.Remove(msh.name); } } }
                    // With the cache entry gone, the next Tex, MeshOf or Mat call for it loads or
                    // builds it afresh.
                    UnityEngine.Object.Destroy(o);
                    released++;
                }
                // Clears all bookkeeping so the effect starts fresh when spawned again.
                _uses.Remove(name); _lastUse.Remove(name); _alive.Remove(name);
            }
            Debug.Log(string.Format("[特效] 放掉没在用的效果 {0} 种、资源 {1} 件（还留 {2} 种）", drop.Count, released, _uses.Count));
        }

        // ---- 一条发射器 -------------------------------------------------------

        /// <summary>这条发射器拆成几条，各自钉死第几帧（-1 = 不拆，按定义取帧）。
        /// 只有非网格、subRandom 打开、sub 范围多于一帧时才拆。</summary>
        private static List<int> Frames(Dictionary<string, object> e)
        {
            // The single -1 means "do not split; use the frame from the definition".
            var r = new List<int> { -1 };
            // Mesh emitters and emitters without subRandom are never split.
            if (MiniJson.S(e, "kind") == "mesh" || !B(e, "subRandom", false)) { return r; }
            object so; var sub = e.TryGetValue("sub", out so) ? so as List<object> : null;
            // sub is [lo, hi) with hi defaulting to lo; e.g. sub [2,6] gives frames 2, 3, 4 and 5,
            // so four emitters with split 4.
            int lo = (int)F(sub, 0), hi = (int)F(sub, 1, lo);
            // A range of one frame or less gains nothing from splitting.
            if (hi - lo <= 1) { return r; }                 // 本来就只有一帧，不用拆
            var frames = new List<int>();
            // Capped at eight frames, so a wide sub range only uses its first eight.
            for (int f = lo; f < hi && frames.Count < 8; f++) { frames.Add(f); }   // 最多 8 条
            return frames;
        }

        /// <summary>建一条发射器，返回（发射时长 + 最长起始延时，粒子最长寿命）。
        /// split 把粒子上限和发射率按份数摊开（随机子帧拆成几条时用）；frameOverride ≥ 0 时钉死那一帧。</summary>
        private static Vector2 Emitter(Dictionary<string, object> e, Transform parent, int frameOverride = -1, int split = 1, int index = -1)
        {
            // Mesh emitters change sizing, rotation, material sidedness and the render mode below.
            bool mesh = MiniJson.S(e, "kind") == "mesh";
            var go = new GameObject(MiniJson.S(e, "name") ?? "发射器");
            go.transform.SetParent(parent, false);
            // Marks the clone's emitter with its position in the definition list; split copies
            // share the same index.
            if (index >= 0) { go.AddComponent<FxEmitterTag>().Index = index; }
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared right after creation so the prototype itself does not start
            // emitting.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var pr = go.GetComponent<ParticleSystemRenderer>();

            // Guards the divisions below against zero or negative split counts.
            split = Mathf.Max(1, split);
            // Example: max 10 split four ways gives ceil(2.5) = 3 particles per part, at least 1.
            int max = Mathf.Max(1, Mathf.CeilToInt((float)MiniJson.I(e, "max", 10) / split));
            // The spawn rate is divided the same way so the parts together emit at the defined
            // rate.
            float ipps = F(e, "ipps", 0f) / split;
            // Lifetime range with a default of 1 s for both ends.
            var life = Pair(e, "life", 1);
            // Respawning emitters loop; the others emit once.
            bool respawn = B(e, "respawn", true);

            var main = ps.main;
            main.loop = respawn;
            main.playOnAwake = true;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // coord 0 emitters simulate in world space while CoordFollow is on, so particles
            // already emitted stay put when the effect moves.
            if (CoordFollow && MiniJson.I(e, "coord", 0) == 0) { main.simulationSpace = ParticleSystemSimulationSpace.World; }
            // Hierarchy scaling lets the localScale set in Spawn resize the particles as well.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // Particles start at rest; all motion comes from the velocity, force and orbital
            // modules set further down.
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            main.maxParticles = max;
            // Each particle picks a random lifetime between the two values.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life.x, life.y);

            // 发射：循环的按平均寿命补满 max；一次性的有 ipps 就按速率发到 max 颗为止，否则一发放满
            float fill = ipps > 0f ? max / ipps : 0f;   // 按 ipps 发满 max 颗要多久
            var em = ps.emission;
            em.enabled = true;
            // Cleared first; only the branches below that need a rate set one.
            em.rateOverTime = 0f;
            float dur;
            // Example: respawn with max 10 and life (1,3) has an average life of 2, so 5 particles
            // per second keep about 10 alive.
            if (respawn)
            {
                dur = 1f;
                // The 0.05 floor keeps the rate finite when both lifetimes are zero.
                em.rateOverTime = max / Mathf.Max(0.05f, (life.x + life.y) * 0.5f);
            }
            else if (fill <= 0.05f)
            {
                // One-shot emitters with no rate, or one that fills up within 0.05 s, release all
                // particles in one burst at time 0.
                dur = 0.1f;
                em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)max) });
            }
            else
            {
                // Example: max 10 at 4 per second takes 2.5 s, so the emitter runs for 2.5 s.
                dur = fill;
                em.rateOverTime = ipps;
            }
            // Never shorter than 0.05 s.
            main.duration = Mathf.Max(0.05f, dur);

            // 发射起始延时
            var dl = e.ContainsKey("delay") ? Pair(e, "delay", 0f) : Vector2.zero;
            // A delay is applied only when its upper bound is positive; missing delays count as
            // zero.
            if (dl.y > 0f) { main.startDelay = new ParticleSystem.MinMaxCurve(dl.x, dl.y); }

            // 大小
            object szo; var si = e.TryGetValue("size", out szo) ? szo as List<object> : null;
            // Mesh sizes are full 3D scale factors, defaulting to 1 on each axis.
            if (mesh)
            {
                var ss = V3(si, 0, Vector3.one); var ss2 = V3(si, 1, Vector3.one);
                // Example: with uniform, a size of (2,3,4) becomes (4,4,4).
                if (B(e, "uniform", false)) { ss = new Vector3(ss.z, ss.z, ss.z); ss2 = new Vector3(ss2.z, ss2.z, ss2.z); }   // 等比例缩：三个轴都取 z
                main.startSize3D = true;
                main.startSizeX = new ParticleSystem.MinMaxCurve(ss.x, ss2.x);
                main.startSizeY = new ParticleSystem.MinMaxCurve(ss.y, ss2.y);
                main.startSizeZ = new ParticleSystem.MinMaxCurve(ss.z, ss2.z);
            }
            else
            {
                // With no size, sprites are 200 by 200 units.
                var ss = V2(si, 0, new Vector2(100f, 100f)) * 2f; var ss2 = V2(si, 1, new Vector2(100f, 100f)) * 2f;   // 定义里的大小是半边长，×2 得整个面片
                int dir = MiniJson.I(e, "dir", 0);
                // Streaked particles (dir 1) always use a single uniform size, the x width.
                if (B(e, "uniform", false) || dir == 1)  // 等比例缩：统一大小
                {
                    main.startSize = new ParticleSystem.MinMaxCurve(ss.x, ss2.x);
                }
                else
                {
                    main.startSize3D = true;
                    main.startSizeX = new ParticleSystem.MinMaxCurve(ss.x, ss2.x);
                    main.startSizeY = new ParticleSystem.MinMaxCurve(ss.y, ss2.y);
                    main.startSizeZ = 1f;
                }
                if (dir == 1)
                {
                    // 条状粒子：沿速度拉长
                    pr.renderMode = ParticleSystemRenderMode.Stretch;
                    // Example: half-sizes (5,20) become 10 by 40, so the streak is four times as
                    // long as it is wide; widths near zero give 1.
                    pr.lengthScale = ss.x > 0.001f ? Mathf.Max(1f, ss.y / ss.x) : 1f;   // 条的长宽比
                    // With velocity scale 0, streak length depends only on size, not on speed.
                    pr.velocityScale = 0f;
                }
                else if (dir == 4) { pr.renderMode = ParticleSystemRenderMode.HorizontalBillboard; }   // 水平平铺
                else { pr.renderMode = ParticleSystemRenderMode.Billboard; }   // 面对镜头
            }
            // A beam overrides the size and render mode chosen above.
            var beam = e.TryGetValue("beam", out object bmo) ? bmo as List<object> : null;   // 光柱：长度 = beam 向量的长度
            if (beam != null)
            {
                // A missing beam vector defaults to 100 units straight down.
                var dir = V3(beam, Vector3.down * 100f);
                float len = dir.magnitude;
                // Beam thickness comes from size with a default half-size of 5, i.e. 10 units.
                var cross = V2(si, 0, new Vector2(5f, 5f)) * 2f; var cross2 = V2(si, 1, new Vector2(5f, 5f)) * 2f;   // 横切面的粗细
                // Example: the default (0,-100,0) gives |y| = 100 ≥ 80, so it is treated as
                // vertical.
                bool handsomeDir = Mathf.Abs(dir.y) >= len * 0.8f;   // 基本竖直的光柱
                main.startSize3D = true;
                // 长边沿 beam 方向，短边用 size
                main.startSizeX = handsomeDir ? new ParticleSystem.MinMaxCurve(cross.x, cross2.x) : new ParticleSystem.MinMaxCurve(len, len);
                main.startSizeY = handsomeDir ? new ParticleSystem.MinMaxCurve(len, len) : new ParticleSystem.MinMaxCurve(cross.y, cross2.y);
                main.startSizeZ = 1f;
                // Vertical billboards keep upright beams standing while they turn toward the
                // camera.
                pr.renderMode = handsomeDir ? ParticleSystemRenderMode.VerticalBillboard : ParticleSystemRenderMode.Billboard;   // 竖直的光柱立着画，其他面对镜头
            }

            var szs = e.TryGetValue("sizeScale", out object szo2) ? szo2 as List<object> : null;   // 大小随寿命变化
            if (szs != null && szs.Count > 0)
            {
                // The floor keeps the division below from dividing by zero when every key value is
                // zero.
                float maxv = 0.0001f;
                // Curve values are normalised to the largest absolute value, which is restored as
                // the curve multiplier.
                foreach (var ks in szs) { maxv = Mathf.Max(maxv, Mathf.Abs(F(ks as List<object>, 1))); }
                var curve = new AnimationCurve();
                // Example: sizeRepeat 2.4 rounds to 2; the value is kept between 1 and 64.
                int rep = Mathf.Clamp(Mathf.RoundToInt(F(e, "sizeRepeat", 1f)), 1, 64);
                for (int ri = 0; ri < rep; ri++)
                {
                    foreach (var k in szs)
                    {
                        var kv = k as List<object>;
                        // Example: with two repeats, a key at 0.5 becomes 0.25 in the first pass
                        // and 0.75 in the second.
                        float t = (ri + Mathf.Clamp01(F(kv, 0))) / rep;
                // In later passes a key at 0 would land on the previous pass's last key time, so
                // it is nudged slightly later.
                if (ri > 0 && Mathf.Clamp01(F(kv, 0)) <= 0f) { t += 0.0001f; }
                // Example: key values 2 and 4 give maxv 4, curve values 0.5 and 1, multiplier 4.
                curve.AddKey(new Keyframe(Mathf.Min(1f, t), F(kv, 1) / maxv));
                    }
                }
                // Smooth tangents with zero weight give rounded transitions between keys.
                for (int i = 0; i < curve.length; i++) { curve.SmoothTangents(i, 0f); }
                var so = ps.sizeOverLifetime;
                so.enabled = true;
                so.size = new ParticleSystem.MinMaxCurve(maxv, curve);
            }

            // 颜色：两种颜色之间随机
            object colo; var col = e.TryGetValue("colMul", out colo) ? colo as List<object> : null;
            // Colours are read as RGB triples, white when missing.
            var c0 = V3(col, 0, Vector3.one);
            var c9 = V3(col, 1, Vector3.one);
            // The material's brightness boost is fixed at 1 here; Spawn can lower it per instance.
            float bright = 1f;
            // Components are clamped to 0–1 so the start colours cannot overshoot.
            c0 = new Vector3(Mathf.Clamp01(c0.x), Mathf.Clamp01(c0.y), Mathf.Clamp01(c0.z));
            c9 = new Vector3(Mathf.Clamp01(c9.x), Mathf.Clamp01(c9.y), Mathf.Clamp01(c9.z));
            // The same opacity is used for both ends of the random colour range.
            float alpha = F(e, "opacity", 1f);   // 不透明度
            // Each particle picks a random colour between the two start colours.
            main.startColor = new ParticleSystem.MinMaxGradient(new UnityEngine.Color(c0.x, c0.y, c0.z, alpha), new UnityEngine.Color(c9.x, c9.y, c9.z, alpha));

            // Average lifetime, at least 0.01 s, used to turn fade times in seconds into fractions
            // of a lifetime.
            float avgLife = Mathf.Max(0.01f, (life.x + life.y) * 0.5f);
            // 颜色缩放序列 + 淡入淡出 → 随寿命变化的颜色；关键帧太多时改用 customData 里的闪烁曲线
            var grad = BuildGradient(e, avgLife, out var flick);
            if (grad != null)
            {
                var colLife = ps.colorOverLifetime;
                colLife.enabled = true;
                // Colour over lifetime multiplies the start colour.
                colLife.color = new ParticleSystem.MinMaxGradient(grad);
            }
            var cd = ps.customData;
            // Custom data is always on so every renderer feeds Custom1 to the shader as FxStreams
            // expects.
            cd.enabled = true;
            cd.SetMode(ParticleSystemCustomData.Custom1, ParticleSystemCustomDataMode.Vector);
            cd.SetVectorComponentCount(ParticleSystemCustomData.Custom1, 4);       // xyz = 闪烁的颜色倍数（没有时为 1）
            for (int ci = 0; ci < 4; ci++)
            {
                // x, y and z follow the flicker curves scaled by 1; w, and all four when there is
                // no flicker, are a constant 1.
                cd.SetVector(ParticleSystemCustomData.Custom1, ci, flick != null && ci < 3 ? new ParticleSystem.MinMaxCurve(1f, flick[ci]) : new ParticleSystem.MinMaxCurve(1f));
            }

            // 形状：从位置范围里取
            var shape = ps.shape;
            // Disabled by default, so emitters with no position range emit from their origin.
            shape.enabled = false;
            // Offsets need at least three numbers; otherwise zero.
            var offs = e.TryGetValue("offset", out object offo) ? V3(offo as List<object>, Vector3.zero) : Vector3.zero;
            var bo = e.TryGetValue("locBox", out object boo) ? boo as List<object> : null;
            var lp = V3(bo, 0, Vector3.zero);
            var lp2 = V3(bo, 1, Vector3.zero);
            // noBox discards the box so it neither sets a box shape nor shifts the sphere or polar
            // centre.
            if (B(e, "noBox", false)) { lp = Vector3.zero; lp2 = Vector3.zero; }
            var polar = MiniJson.O(e, "polar");
            var sphere = e.TryGetValue("sphere", out object spo) ? spo as List<object> : null;
            // A sphere is used only when no polar range is given; polar takes precedence.
            if (polar == null && sphere != null)
            {
                // 球体：分布在内外半径之间
                float r1 = F(sphere, 0), r2 = F(sphere, 1);
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Sphere;
                // Example: inner 2, outer 10 gives a thickness of 0.8, emitting from the outer 80%
                // of the radius; an outer radius of 0 emits from the surface.
                shape.radius = Mathf.Max(0.01f, r2); shape.radiusThickness = r2 > 0f ? Mathf.Clamp01((r2 - r1) / r2) : 0f;
                // The shape is centred on the offset plus the middle of the box range.
                shape.position = offs + (lp + lp2) * 0.5f;
            }
            else if (polar != null)
            {
                // 极坐标范围：r = 半径范围，el = 仰角范围，az = 方位角范围
                var r = Pair(polar, "r", 0f);
                // Elevation defaults to 90°, which selects the flat circle below.
                var el = Pair(polar, "el", 90f);
                var az = Pair(polar, "az", 0f);
                shape.enabled = true;
                // Both elevation bounds within 1° of 90 make the range a flat disc or sector.
                if (Mathf.Abs(el.x - 90f) < 1f && Mathf.Abs(el.y - 90f) < 1f)   // 仰角固定 90°：平面上的圆（扇），arc = 方位角范围
                {
                    // Rotating 90° about X lays the circle flat in the XZ plane.
                    shape.shapeType = ParticleSystemShapeType.Circle; shape.rotation = new Vector3(90f, 0, 0);
                    // Example: azimuth (0,90) gives a 90° fan; the arc is kept between 1° and
                    // 360°.
                    shape.arc = Mathf.Clamp(Mathf.Abs(az.y - az.x), 1f, 360f);
                }
                else
                {
                    shape.shapeType = ParticleSystemShapeType.Sphere;
                }
                // Same radius and thickness rule as the sphere, using the polar r range.
                shape.radius = Mathf.Max(0.01f, r.y); shape.radiusThickness = r.y > 0f ? Mathf.Clamp01((r.y - r.x) / r.y) : 0f;
                shape.position = offs + (lp + lp2) * 0.5f;
            }
            else if ((lp2 - lp).sqrMagnitude > 0.0001f || offs != Vector3.zero)
            {
                // A box is used when the range has size or an offset must be applied.
                shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Box;
                // Example: a box range from (-1,0,-2) to (1,0,2) gives a 2 by 0 by 4 box.
                shape.scale = new Vector3(Mathf.Abs(lp2.x - lp.x), Mathf.Abs(lp2.y - lp.y), Mathf.Abs(lp2.z - lp.z));
                shape.position = offs + (lp + lp2) * 0.5f;
            }
            // Directions are not randomised; the velocity modules alone set motion.
            if (shape.enabled) { shape.randomDirectionAmount = 0f; }  // 沿发射器坐标系

            // 速度
            object veo; var vel = e.TryGetValue("vel", out veo) ? veo as List<object> : null;
            var v0 = V3(vel, 0, Vector3.zero);
            var v9 = V3(vel, 1, Vector3.zero);
            int velDir = MiniJson.I(e, "velDir", 0);
            // Radial modes ignore the vel list and use only the radial range.
            if (velDir == 1 || velDir == 2)         // 1 = 向外散开，2 = 向内收
            {
                var rad = Pair(e, "radial", 0f);
                float sgn = velDir == 1 ? 1f : -1f;
                var vel2 = ps.velocityOverLifetime;
                vel2.enabled = true;
                vel2.space = ParticleSystemSimulationSpace.Local;
                // Linear velocity is set to zero so only the radial component moves the particle.
                vel2.x = new ParticleSystem.MinMaxCurve(0f, 0f); vel2.y = new ParticleSystem.MinMaxCurve(0f, 0f); vel2.z = new ParticleSystem.MinMaxCurve(0f, 0f);
                // Inward mode negates the range so particles move toward the centre.
                vel2.radial = new ParticleSystem.MinMaxCurve(sgn * rad.x, sgn * rad.y);
            }
            else if (v0.sqrMagnitude > 0f || v9.sqrMagnitude > 0f)
            {
                // Velocity is used only when either end of the range is nonzero.
                var vel2 = ps.velocityOverLifetime;
                vel2.enabled = true;
                vel2.space = ParticleSystemSimulationSpace.Local;
                // Each axis picks a random speed between the two vectors.
                vel2.x = new ParticleSystem.MinMaxCurve(v0.x, v9.x); vel2.y = new ParticleSystem.MinMaxCurve(v0.y, v9.y); vel2.z = new ParticleSystem.MinMaxCurve(v0.z, v9.z);
            }
            // 加速度
            if (e.TryGetValue("acc", out object acco)) { var acl = acco as List<object>; if (acl != null) { var av = V3(acl, Vector3.zero); if (av.sqrMagnitude > 0f) { var fo = ps.forceOverLifetime; fo.enabled = true; fo.space = ParticleSystemSimulationSpace.Local; fo.x = new ParticleSystem.MinMaxCurve(av.x, av.x); fo.y = new ParticleSystem.MinMaxCurve(av.y, av.y); fo.z = new ParticleSystem.MinMaxCurve(av.z, av.z); } } }
            // Must run after the velocity setup because it reuses the velocity module if one is
            // already enabled.
            Revolution(ps, e);   // 绕中心公转
            // Must run after the velocity and orbit setup because it checks whether the velocity
            // module is enabled.
            VelocityLoss(ps, e, life);   // 速度随寿命衰减

            // 初始角度 + 角速度（定义里是圈数，×2π 得弧度）
            object spo2; var sp = e.TryGetValue("spin0", out spo2) ? spo2 as List<object> : null;
            // Turns are converted to radians; e.g. 0.25 turns becomes π/2.
            var ss0 = V3(sp, 0, Vector3.zero) * Mathf.PI * 2f;
            var ss1 = V3(sp, 1, Vector3.zero) * Mathf.PI * 2f;
            object ssco; var spc = e.TryGetValue("spins", out ssco) ? ssco as List<object> : null;
            var sd0 = V3(spc, 0, Vector3.zero) * Mathf.PI * 2f;   // 角速度
            var sd1 = V3(spc, 1, Vector3.zero) * Mathf.PI * 2f;
            // With no spinCW list every axis gets 0.5, which keeps the default direction.
            object cwo; var cw = e.TryGetValue("spinCW", out cwo) ? cwo as List<object> : new List<object> { 0.5, 0.5, 0.5 };
            var cwv = V3(cw, new Vector3(0.5f, 0.5f, 0.5f));
            // Example: spinCW (0.1,0.5,0.5) reverses only the X spin.
            if (cwv.x < 0.25f) { sd0.x = -sd0.x; sd1.x = -sd1.x; }   // 小于 0.25 → 反向转
            if (cwv.y < 0.25f) { sd0.y = -sd0.y; sd1.y = -sd1.y; }
            if (cwv.z < 0.25f) { sd0.z = -sd0.z; sd1.z = -sd1.z; }
            if (mesh)
            {
                // Mesh particles rotate on all three axes, with start angles and spins per axis.
                main.startRotation3D = true;
                main.startRotationX = new ParticleSystem.MinMaxCurve(ss0.x, ss1.x);
                main.startRotationY = new ParticleSystem.MinMaxCurve(ss0.y, ss1.y);
                main.startRotationZ = new ParticleSystem.MinMaxCurve(ss0.z, ss1.z);
                // Spin over lifetime is set only when a spins list exists.
                if (spc != null)
                {
                    var ro = ps.rotationOverLifetime;
                    ro.enabled = true;
                    ro.separateAxes = true;
                    ro.x = new ParticleSystem.MinMaxCurve(sd0.x, sd1.x);
                    ro.y = new ParticleSystem.MinMaxCurve(sd0.y, sd1.y);
                    ro.z = new ParticleSystem.MinMaxCurve(sd0.z, sd1.z);
                }
            }
            else
            {
                // 面片：只绕法线转，取 y 分量；光柱固定转 90°
                main.startRotation = e.ContainsKey("beam") ? new ParticleSystem.MinMaxCurve(Mathf.PI * 0.5f) : new ParticleSystem.MinMaxCurve(ss0.y, ss1.y);
                // The y spin drives the z rotation of flat particles.
                if (spc != null) { var ro = ps.rotationOverLifetime; ro.enabled = true; ro.z = new ParticleSystem.MinMaxCurve(sd0.y, sd1.y); }
            }

            // 材质 + 纹理
            string tex = MiniJson.S(e, "tex");
            // Mesh emitters keep a single tile and frame 0.
            int tu = 1, tv = 1, frame = 0;
            if (!mesh)
            {
                // Tile counts are at least 1 each way.
                object tio; var tiles = e.TryGetValue("tiles", out tio) ? tio as List<object> : null; tu = Mathf.Max(1, (int)F(tiles, 0, 1)); tv = Mathf.Max(1, (int)F(tiles, 1, 1));   // 贴图分几块
                // Example: 4 by 2 tiles and sub 9 clamp to frame 7; a pinned frame from Frames
                // overrides sub.
                object sbo; var subs = e.TryGetValue("sub", out sbo) ? sbo as List<object> : null; frame = Mathf.Clamp(frameOverride >= 0 ? frameOverride : (int)F(subs, 0), 0, tu * tv - 1);   // 用哪一块
            }
            // Sprites are drawn two-sided so they stay visible from either side.
            bool twoSided = mesh ? B(e, "twoSided", false) : true;   // 网格默认单面（背面剔除），面片总是双面
            // Mat reads _rowOrder and _curDim set by Proto for this effect; draw defaults to 3.
            pr.material = Mat(tex, bright, tu, tv, frame, twoSided, MiniJson.I(e, "draw", 3));
            // Without these streams the shader would not receive Custom1 or normals.
            pr.SetActiveVertexStreams(FxStreams);
            // Shadows and sorting are turned off for every emitter.
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; pr.receiveShadows = false; pr.sortMode = ParticleSystemSortMode.None;

            if (mesh)
            {
                var m = MeshOf(MiniJson.S(e, "mesh"));
                // Without a mesh the emitter is removed and returns zero, so it does not lengthen
                // the effect.
                if (m == null) { UnityEngine.Object.Destroy(go); return Vector2.zero; }
                pr.renderMode = ParticleSystemRenderMode.Mesh; pr.mesh = m;
                // Local alignment makes each mesh follow its particle's own rotation.
                pr.alignment = ParticleSystemRenderSpace.Local;   // 网格跟着粒子自己的朝向转
            }
            // Example: duration 2.5 with a delay of up to 0.5 and life up to 3 returns (3.0, 3.0).
            return new Vector2(main.duration + dl.y, life.y);
        }

        /// <summary>颜色缩放序列按 cycles 轮展开成 r/g/b 三条线性曲线（关键帧时间单调递增）。</summary>
        private static AnimationCurve[] FlickerCurves(List<object> cs, int cycles)
        {
            var curves = new[] { new AnimationCurve(), new AnimationCurve(), new AnimationCurve() };
            // All three channels share one list of times so their keys line up.
            var keys = new List<KeyValuePair<float, Color>>();
            for (int cy = 0; cy < cycles; cy++)
            {
                foreach (var k in cs)
                {
                    var f = k as List<object>;
                    // Keys need a time and three colour values.
                    if (f == null || f.Count < 4) { continue; }
                    float t = Mathf.Clamp01(F(f, 0));
                    // Without this skip two keys would share a time at each cycle boundary.
                    if (cy > 0 && t <= 0f) { continue; }   // 后面几轮的第 0 帧和上一轮的末帧重合，跳过
                    // Example: with 3 cycles, key time 0.5 maps to 0.167, 0.5 and 0.833.
                    float time = (cy + t) / cycles;
                    // Times are kept strictly increasing by nudging any repeated or earlier time.
                    if (keys.Count > 0 && time <= keys[keys.Count - 1].Key) { time = keys[keys.Count - 1].Key + 0.00001f; }
                    keys.Add(new KeyValuePair<float, Color>(time, new Color(F(f, 1), F(f, 2), F(f, 3))));
                }
            }
            for (int ch = 0; ch < 3; ch++)
            {
                var kfs = new Keyframe[keys.Count];
                for (int i = 0; i < keys.Count; i++) { kfs[i] = new Keyframe(keys[i].Key, keys[i].Value[ch]); }
                for (int i = 0; i < kfs.Length; i++)
                {
                    // Each key gets linear tangents toward its neighbours, and the ends are flat,
                    // so the curve stays piecewise linear.
                    float ti = i > 0 ? (kfs[i].value - kfs[i - 1].value) / Mathf.Max(1e-6f, kfs[i].time - kfs[i - 1].time) : 0f;
                    float to = i < kfs.Length - 1 ? (kfs[i + 1].value - kfs[i].value) / Mathf.Max(1e-6f, kfs[i + 1].time - kfs[i].time) : 0f;
                    kfs[i].inTangent = ti; kfs[i].outTangent = to;
                }
                // One curve per red, green and blue channel.
                curves[ch].keys = kfs;
            }
            return curves;
        }

        /// <summary>颜色缩放序列 + fadeIn/fadeOut → 随寿命变化的渐变；什么都没设时返回 null。
        /// 重复次数多、色标超过 8 个时颜色改走 flick 曲线，渐变只留白色和透明度。</summary>
        private static Gradient BuildGradient(Dictionary<string, object> e, float avgLife, out AnimationCurve[] flick)
        {
            flick = null;
            object cso; var cs = e.TryGetValue("colorScale", out cso) ? cso as List<object> : null;
            bool fadeIn = e.ContainsKey("fadeIn"), fadeOut = e.ContainsKey("fadeOut");
            // Returns null only when there are neither colour keys nor fades.
            if (cs == null || cs.Count == 0) { if (!fadeIn && !fadeOut) { return null; } }
            var coms = new List<GradientColorKey>();
            // colorRepeat is rounded and kept between 1 and 64.
            int rep = Mathf.Clamp(Mathf.RoundToInt(F(e, "colorRepeat", 1f)), 1, 64);
            // Example: 3 repeats of 4 keys need 3×3+1 = 10 colour keys, more than 8, so flicker
            // curves are used.
            bool flicker = cs != null && rep > 1 && rep * (cs.Count - 1) + 1 > 8;   // 渐变最多 8 个色标，放不下就改用曲线
            // The curves use colorRepeat + 1 cycles, kept between 2 and 256.
            if (flicker) { flick = FlickerCurves(cs, Mathf.Clamp(Mathf.RoundToInt(F(e, "colorRepeat", 1f)) + 1, 2, 256)); }
            if (cs != null && !flicker)
            {
                for (int r = 0; r < rep; r++)
                {
                    foreach (var c in cs)
                    {
                        var l = c as List<object>;
                        if (l == null || l.Count < 4) { continue; }
                        float t = Mathf.Clamp01(F(l, 0));
                        // Later repeats skip a key at 0 because it matches the previous repeat's
                        // end.
                        if (r > 0 && t <= 0f) { continue; }   // 后面几轮的第 0 帧和上一轮的末帧重合，跳过
                        // Further keys are dropped once eight colour keys are stored.
                        if (coms.Count >= 8) { break; }   // Unity 渐变最多 8 个色标
                        coms.Add(new GradientColorKey(new Color(F(l, 1), F(l, 2), F(l, 3)), (r + t) / rep));
                    }
                }
            }
            // With flicker or no usable keys, the gradient's colour stays white and only alpha
            // varies.
            if (coms.Count == 0) { coms.Add(new GradientColorKey(Color.white, 0f)); coms.Add(new GradientColorKey(Color.white, 1f)); }
            var als = new List<GradientAlphaKey>();
            // Example: fadeIn 0.5 s with a 2 s average life fades in over the first 25% of the
            // lifetime.
            float p1 = fadeIn ? Mathf.Clamp01(F(e, "fadeIn", 0f) / avgLife) : 0f;
            float p2 = fadeOut ? Mathf.Clamp01(F(e, "fadeOut", 0f) / avgLife) : 1f;
            // A zero fade-in starts fully opaque.
            if (fadeIn && p1 > 0f) { als.Add(new GradientAlphaKey(0f, 0f)); als.Add(new GradientAlphaKey(1f, p1)); }
            else { als.Add(new GradientAlphaKey(1f, 0f)); }
            if (fadeOut)
            {
                // Full opacity is held until p2, then drops to zero at the end; the middle key is
                // skipped when it would be out of order or at the end.
                if (p2 > p1 + 0.001f && p2 < 0.999f) { als.Add(new GradientAlphaKey(1f, p2)); }   // 从 p2 开始淡出
                als.Add(new GradientAlphaKey(0f, 1f));
            }
            else { als.Add(new GradientAlphaKey(1f, 1f)); }
            // Colour and alpha keys are set together on a new Gradient for each emitter.
            var g = new Gradient(); g.SetKeys(coms.ToArray(), als.ToArray());
            return g;
        }

        /// <summary>公转：rev 是绕三个轴的转速（圈数/秒），revCenter 是公转中心的偏移。</summary>
        private static void Revolution(ParticleSystem ps, Dictionary<string, object> e)
        {
            object reo; var rev = e.TryGetValue("rev", out reo) ? reo as List<object> : null;
            // Without rev there is no orbit.
            if (rev == null) { return; }
            // Turns per second become radians per second, each axis random between the two
            // vectors.
            var w0 = V3(rev, 0, Vector3.zero) * Mathf.PI * 2f;
            var w1 = V3(rev, 1, Vector3.zero) * Mathf.PI * 2f;
            // Near-zero rates on both ends leave the emitter without an orbit.
            if (w0.sqrMagnitude < 0.000001f && w1.sqrMagnitude < 0.000001f) { return; }
            var vo = ps.velocityOverLifetime;
            // When nothing enabled the velocity module yet, it is enabled with zero linear
            // velocity so only the orbit moves particles.
            if (!vo.enabled) { vo.enabled = true; vo.space = ParticleSystemSimulationSpace.Local; vo.x = new ParticleSystem.MinMaxCurve(0f, 0f); vo.y = new ParticleSystem.MinMaxCurve(0f, 0f); vo.z = new ParticleSystem.MinMaxCurve(0f, 0f); }
            vo.orbitalX = new ParticleSystem.MinMaxCurve(w0.x, w1.x);
            vo.orbitalY = new ParticleSystem.MinMaxCurve(w0.y, w1.y);
            vo.orbitalZ = new ParticleSystem.MinMaxCurve(w0.z, w1.z);
            // revCenter shifts the orbit centre away from the emitter origin.
            object ro2; var rc = e.TryGetValue("revCenter", out ro2) ? V3(ro2 as List<object>, Vector3.zero) : Vector3.zero;
            vo.orbitalOffsetX = new ParticleSystem.MinMaxCurve(rc.x, rc.x); vo.orbitalOffsetY = new ParticleSystem.MinMaxCurve(rc.y, rc.y); vo.orbitalOffsetZ = new ParticleSystem.MinMaxCurve(rc.z, rc.z);
        }

        /// <summary>速度衰减（velLoss）：有公转时用 limitVelocity 的阻力，否则按平均寿命给速度乘一条指数衰减曲线。</summary>
        private static void VelocityLoss(ParticleSystem ps, Dictionary<string, object> e, Vector2 life)
        {
            float loss = F(e, "velLoss", 0f);
            // Zero or negative loss leaves speeds unchanged.
            if (loss <= 0f) { return; }
            // Any rev key selects drag, even when Revolution skipped a zero orbit.
            if (e.ContainsKey("rev"))
            {
                var ll = ps.limitVelocityOverLifetime;
                ll.enabled = true;
                ll.drag = new ParticleSystem.MinMaxCurve(loss);
                return;
            }
            var vo = ps.velocityOverLifetime;
            // Without the velocity module there is no speed to scale.
            if (!vo.enabled) { return; }
            float avg = Mathf.Max(0.05f, (life.x + life.y) * 0.5f);
            var c = new AnimationCurve();
            // Example: loss 1 with a 2 s average life scales speed to e^-2 ≈ 0.135 by the end of
            // life.
            for (int i = 0; i <= 8; i++) { float t = i / 8f; c.AddKey(t, Mathf.Exp(-loss * t * avg)); }
            vo.speedModifier = new ParticleSystem.MinMaxCurve(1f, c);
        }

        private static Material Mat(string tex, float boost, int tu, int tv, int frame, bool twoSided, int draw = 3)
        {
            // draw 是定义里的画法：6 = 白场叠加，5 = 减光，0/1 = 半透明（贴图带 alpha 时），其他 = One/One 叠加
            if (_rowOrder) { draw = 3; }   // 横排帧的那套一律按普通叠加画
            bool additive = draw == 6;
            bool subLight = draw == 5;
            bool translucent = draw == 0 || draw == 1;
            // Only draw 6 uses the per-effect _Dim; every other mode uses 1.
            float d = additive ? _curDim : 1f;   // 只有白场叠加按这套效果的 _Dim 走
            // The key holds every input that changes the material, so equal requests share one
            // instance.
            string key = string.Format("{0}|{1:0.##}|{2}x{3}#{4}{5}|{6}|d{7}|{8:0.##}", tex, boost, tu, tv, frame, _rowOrder ? "r" : "", twoSided ? 2 : 1, draw, d);
            Material mat;
            if (_mats.TryGetValue(key, out mat)) { return mat; }
            mat = new Material(_shader) { name = "特效 " + key };
            var t = Tex(tex);
            if (t != null) { mat.mainTexture = t; }
            if (translucent)
            {
                // Translucent mode falls back to additive when the texture is missing or shows no
                // transparency.
                if (t == null || !HasAlpha(tex)) { translucent = false; }   // 贴图没有 alpha 就按普通叠加
            }
            mat.SetFloat("_Boost", boost);
            // 0 turns culling off and 2 culls back faces, matching Unity's CullMode values.
            mat.SetFloat("_Cull", twoSided ? 0f : 2f);   // 单面：背面剔除
            UnityEngine.Rendering.BlendMode src = UnityEngine.Rendering.BlendMode.One, dst = UnityEngine.Rendering.BlendMode.One;
            // Draw 6 blends One, OneMinusSrcColor, which brightens without saturating as fast as
            // plain One, One.
            if (additive) { dst = UnityEngine.Rendering.BlendMode.OneMinusSrcColor; }                             // =6
            else if (subLight) { src = UnityEngine.Rendering.BlendMode.Zero; dst = UnityEngine.Rendering.BlendMode.OneMinusSrcColor; }   // =5
            else if (translucent) { src = UnityEngine.Rendering.BlendMode.SrcAlpha; dst = UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha; }   // =0/1
            mat.SetFloat("_SrcBlend", (float)src);
            mat.SetFloat("_DstBlend", (float)dst);
            mat.SetFloat("_AlphaMode", translucent ? 1f : 0f);
            mat.SetFloat("_Dim", d);
            // Spawn's per-instance dimming only touches materials with _Lighten set to 1.
            mat.SetFloat("_Lighten", (additive || subLight) ? 0f : 1f);
            {
                // Example: 4 by 2 tiles, frame 5: column-major gives column 2, row 1; row-major
                // gives column 1, row 1.
                int f = _rowOrder ? frame % tu : frame / tv;           // 列：行优先时按行内序号，否则按列优先
                int c = _rowOrder ? frame / tu : frame % tv;           // 行
                mat.mainTextureScale = new UnityEngine.Vector2(1f / tu, 1f / tv);
                // Rows count from the top, so row 0 sits at the top of the texture; for the
                // column-major example the offset is (0.5, 0).
                mat.mainTextureOffset = new UnityEngine.Vector2((float)f / tu, 1f - (float)(c + 1) / tv);   // 贴图的行从上往下数
            }
            // Cached under the key so later emitters with the same inputs reuse it.
            _mats[key] = mat;
            return mat;
        }

        /// <summary>贴图带不带 alpha 通道（抽样看有没有 a &lt; 250 的像素）。缺贴图时按"没有"算。</summary>
        private static bool HasAlpha(string name)
        {
            bool v;
            // Each texture is checked once; the answer is cached by name.
            if (_hasAlpha.TryGetValue(name, out v)) { return v; }
            v = false;
            var t = Tex(name);
            if (t != null)
            {
                var px = t.GetPixels32();
                // Every seventh pixel is checked, so a texture whose only transparency lies
                // between samples counts as opaque.
                for (int i = 0; i < px.Length; i += 7)   // 抽样就够
                {
                    // Any sampled alpha below 250 counts as transparent.
                    if (px[i].a < 250) { v = true; break; }
                }
            }
            _hasAlpha[name] = v;
            return v;
        }

        /// <summary>按名字取贴图（缓存里没有就读）。</summary>
        public static UnityEngine.Texture2D TexOf(string name) { return Tex(name); }

        /// <summary>从 Textures/名字.png 读贴图，读到的（和缺的）都缓存。</summary>
        private static Texture2D Tex(string name)
        {
            // Empty names are not looked up or cached.
            if (string.IsNullOrEmpty(name)) { return null; }
            Texture2D t;
            if (_tex.TryGetValue(name, out t)) { return t; }
            t = null;
            // The file name is the texture name plus .png, searched on disk and then in the zips.
            byte[] data = ReadFile("Textures", name + ".png");
            if (data != null)
            {
                // The 2×2 size is replaced by LoadImage; mipmaps are requested.
                t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
                ImageConversion.LoadImage(t, data);
                // Clamp keeps neighbouring atlas tiles from bleeding across the edges.
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
            }
            else { Debug.Log("[特效] 缺贴图 " + name); }
            // Null is cached too, so a missing texture is logged only once until Trim or a reload.
            _tex[name] = t;
            return t;
        }

        // ---- 网格 —— 从 Meshes/名字.json（pos / uv / idx 三个数组）

        private static Mesh MeshOf(string name)
        {
            // Empty names return null without caching.
            if (string.IsNullOrEmpty(name)) { return null; }
            Mesh m;
            if (_mesh.TryGetValue(name, out m)) { return m; }
            m = null;
            try
            {
                byte[] data = ReadFile("Meshes", name + ".json");

                if (data != null)
                {
                    var j = MiniJson.Parse(Encoding.UTF8.GetString(data));
                    // pos is a flat x,y,z list and uv a flat u,v list; idx holds triangle indices.
                    var pos = MiniJson.A(j, "pos"); var uv = MiniJson.A(j, "uv"); var idx = MiniJson.A(j, "idx");
                    // Extra trailing position values that do not make a whole vertex are ignored.
                    int n = pos.Count / 3;
                    var vs = new Vector3[n]; var us = new Vector2[n];
                    for (int v = 0; v < n; v++)
                    {
                        vs[v] = new Vector3(F(pos, v * 3), F(pos, v * 3 + 1), F(pos, v * 3 + 2));
                        // V is flipped to Unity's bottom-up texture convention; vertices without
                        // UVs get (0,0).
                        us[v] = uv != null && uv.Count >= (v + 1) * 2 ? new Vector2(F(uv, v * 2), 1f - F(uv, v * 2 + 1)) : Vector2.zero;
                    }
                    var tris = new int[idx.Count];
                    // Indices may be parsed as doubles, so they are converted through F.
                    for (int v = 0; v < tris.Length; v++) { tris[v] = (int)F(idx, v); }
                    m = new Mesh { name = name, vertices = vs, uv = us, triangles = tris };
                    // Bounds and normals are computed from the loaded geometry.
                    m.RecalculateBounds(); m.RecalculateNormals();
                }
                else { Debug.Log("[特效] 缺网格 " + name); }
            }
            catch (Exception ex) { Debug.LogWarning("[特效] 网格 " + name + " 读不起来：" + ex.Message); m = null; }
            // Failures are cached as null, so a broken mesh is not parsed again.
            _mesh[name] = m;
            return m;
        }

        // ---- 文件（目录或压缩包）---

        /// <summary>文件先在 Effects/Textures 或 Effects/Meshes 目录下找，找不到再到 Effects/*.zip 里
        /// 按文件名（不分大小写）找。每个压缩包只打开一次。</summary>
        private static Dictionary<string, ZipArchiveEntry> _zip;

        private static byte[] ReadFile(string sub, string file)
        {
            // A loose file in the subfolder wins over zip contents.
            string fs = Path.Combine(Dir, sub, file);
            if (File.Exists(fs)) { return File.ReadAllBytes(fs); }
            // The zip index is built once, on the first file not found on disk.
            if (_zip == null)
            {
                // Lookups ignore case; a later archive replaces an entry with the same file name.
                _zip = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                if (Directory.Exists(Dir))
                {
                    foreach (string zp in Directory.GetFiles(Dir, "*.zip"))
                    {
                        try
                        {
                            // The stream is kept open because entries are opened later by
                            // ReadFile.
                            var stream = new FileStream(zp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                            // Entry.Name drops folder paths, so files are matched by bare name
                            // regardless of their folder inside the archive.
                            foreach (var entry in new ZipArchive(stream, ZipArchiveMode.Read).Entries) { _zip[entry.Name] = entry; }
                        }
                        catch (Exception ex) { Debug.LogWarning("[特效] " + zp + " 打不开：" + ex.Message); }
                    }
                }
            }
            ZipArchiveEntry ent;
            // Not on disk and not in any archive: null.
            if (!_zip.TryGetValue(file, out ent)) { return null; }
            // Entries of one archive share a stream, so reads from one archive are done one at a
            // time.
            lock (ent.Archive)
            {
                using (Stream s = ent.Open())
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    // Returns a fresh byte array of the entry's full contents.
                    return ms.ToArray();
                }
            }
        }

        // ---- JSON helpers（数值可能是 double / long / int）-----------------------------------

        private static float F(object v, float def = 0f)
        {
            // Numbers parsed from JSON may be double, long or int; any other type gives the
            // default.
            if (v is double) { return (float)(double)v; }
            if (v is long) { return (long)v; }
            if (v is int) { return (int)v; }
            return def;
        }

        /// <summary>
        /// Missing dictionary or key gives the default.
        /// </summary>
        private static float F(Dictionary<string, object> o, string k, float def) { object v; return o == null || !o.TryGetValue(k, out v) ? def : F(v, def); }
        /// <summary>
        /// Missing list or index past the end gives the default.
        /// </summary>
        private static float F(List<object> l, int i, float def = 0f) { return l == null || i >= l.Count ? def : F(l[i], def); }
        /// <summary>
        /// Only real booleans count; other types fall back to the default.
        /// </summary>
        private static bool B(Dictionary<string, object> o, string k, bool def) { object v; return o != null && o.TryGetValue(k, out v) && v is bool ? (bool)v : def; }

        private static Vector2 Pair(Dictionary<string, object> o, string k, float def)
        {
            object v; var l = o != null && o.TryGetValue(k, out v) ? v as List<object> : null;
            // Needs at least two numbers, otherwise both parts take the default.
            return l == null || l.Count < 2 ? new Vector2(def, def) : new Vector2(F(l, 0), F(l, 1));
        }

        private static Vector3 V3(List<object> l, Vector3 def)
        {
            // Needs at least three numbers, otherwise the whole default vector is returned.
            return l == null || l.Count < 3 ? def : new Vector3(F(l, 0), F(l, 1), F(l, 2));
        }

        private static Vector3 V3(List<object> pair, int i, Vector3 def)
        {
            // Reads element i of a list of triples, e.g. the low or high end of a range.
            return pair == null || i >= pair.Count ? def : V3(pair[i] as List<object>, def);
        }

        private static Vector2 V2(List<object> pair, int i, Vector2 def)
        {
            var l = pair != null && i < pair.Count ? pair[i] as List<object> : null;
            // Reads element i of a list of pairs; a short or missing pair gives the default.
            return l == null || l.Count < 2 ? def : new Vector2(F(l, 0), F(l, 1));
        }
    }
}
