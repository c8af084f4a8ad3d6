/*
 * Dresses a CharacterRig in equipment, hair style, hair colour and face. Items are looked up in a
 * JSON index (item id → race → list of [mesh, texture] pairs). Each mesh is built once into a
 * hidden prototype rig from glb bytes in the race's zip packs, and its parts are cloned onto the
 * character with bones remapped. The original segments the item covers are hidden. Prototypes and
 * textures are cached under "race/name" and reference-counted through "m:"/"t:" keys; at zero a
 * key becomes idle and Trim evicts it later. Prefetch decodes bytes on a background task for Proto
 * and Tex to pick up on the main thread, and rigs that are not yet active get their dress deferred
 * until CharacterRig.OnFirstShow.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Text;
using L2.Actor.Model;
using L2.Data.Common;
using L2.Data.L2text;
using L2.World.Render;
using UnityEngine;

namespace L2.Actor.Presence
{
    /// <summary>
    /// 穿上装备：把装备的模型套到角色身上，并把角色原来模型里对应的那几段隐藏掉。
    ///
    /// 角色原装的段按名字后缀区分：
    ///   u = 上衣    l = 裤子    g = 手套    b = 鞋
    ///
    /// 另外也管发型、发色和脸的贴图。
    /// </summary>
    public static class ArmorModels
    {
        /// <summary>
        /// Prefix on every equipment part added to rig.Parts. ApplyInner uses it to find and strip
        /// the previous outfit, and to skip equipment when it looks for the character's original
        /// segments.
        /// </summary>
        private const string Tag = "装备:";

        /// <summary>
        /// The Armor folder sits next to the folder of RaceModels.AnimationsDir. When that is null,
        /// the path is just "Armor", relative to the working directory. It is recomputed on every
        /// access.
        /// </summary>
        private static string Dir => Path.Combine(
            RaceModels.AnimationsDir is string a ? Path.GetDirectoryName(a) : "", "Armor");

        /// <summary>
        /// Null until Load runs; after that it is never null, only empty when the file is missing
        /// or unreadable. Keys are item ids as strings; each value maps race names, plus "part", to
        /// entries.
        /// </summary>
        private static Dictionary<string, object> _index;
        /// <summary>
        /// Per race: the entries of all its packs, merged by entry path and case-insensitive. The
        /// archives behind these entries are kept open, because Read opens entries from them later.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, ZipArchiveEntry>> _zips = new Dictionary<string, Dictionary<string, ZipArchiveEntry>>();
        /// <summary>
        /// Prototypes by "race/mesh". A null value records a failed load, so Proto returns null at
        /// once instead of reading the zip again.
        /// </summary>
        private static readonly Dictionary<string, CharacterRig> _protos = new Dictionary<string, CharacterRig>();
        /// <summary>
        /// Textures by "race/tex". A null value is cached the same way for textures that could not
        /// be found.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _texs = new Dictionary<string, Texture2D>();
        // 后台已经读进内存、只差在主线程上 Build 的（装备:种族/零件 → 解码好的 glb）
        private static readonly ConcurrentDictionary<string, GlbFile> _readyMesh = new ConcurrentDictionary<string, GlbFile>();
        // 后台读进内存的 png
        private static readonly ConcurrentDictionary<string, byte[]> _readyTex = new ConcurrentDictionary<string, byte[]>();
        // 已经让后台去读了的（种族/零件），免得重复派活
        private static readonly HashSet<string> _asked = new HashSet<string>();
        /// <summary>
        /// Lets only one background Prefetch task read archives at a time; later tasks wait on this
        /// lock.
        /// </summary>
        private static readonly object _bgLock = new object();
        // 最近一次派后台预读的时间
        private static float _readyAt;
        // 原型放在没启用的对象下面，不会显示出来
        private static GameObject _park;
        // 角色身上当前穿的装备零件 → 它用过的材质和贴图，换装备/下线时要还给缓存
        private sealed class Worn
        {
            /// <summary>
            /// Materials created for this rig's equipment; ReleaseWorn destroys them.
            /// </summary>
            public readonly List<Material> Mats = new List<Material>();
            /// <summary>
            /// Each entry was counted once by Use, so ReleaseWorn calls Unuse once per entry. A
            /// model worn twice appears twice.
            /// </summary>
            public readonly List<string> Keys = new List<string>();  // 它用到的原型/贴图缓存键
        }
        /// <summary>
        /// One entry per rig. It is removed only when the rig raises Disposed, which is hooked to
        /// Forget.
        /// </summary>
        private static readonly Dictionary<CharacterRig, Worn> _worn = new Dictionary<CharacterRig, Worn>();
        // 原型/贴图有几块人在用；没人用了只是"空闲"，不会立刻删
        private static readonly Dictionary<string, int> _uses = new Dictionary<string, int>();
        /// <summary>
        /// Idle key → the time it became idle. Use removes a key from here and Unuse adds it only
        /// when its count reaches zero, so the two tables keep a key in at most one of them.
        /// </summary>
        private static readonly Dictionary<string, float> _idle = new Dictionary<string, float>();
        // 空闲缓存超过这么多才开始删（手机少一点）
        public static int IdleKeep = Application.isMobilePlatform ? 30 : 150;
        // 空闲多久（秒）算真的不用了
        public static float IdleSeconds = Application.isMobilePlatform ? 30f : 120f;
        /// <summary>
        /// Counts every idle key Trim removes, including keys whose cache entry was already gone.
        /// </summary>
        public static long Evicted;                       // 已经从内存里挪走的数量（日志用）
        /// <summary>
        /// Throttles Trim to one pass every 5 seconds of real time.
        /// </summary>
        private static float _nextTrim;
        public static readonly int[] UserInfoBody = { 6, 10, 11, 9, 12, 0, 13, 15, 16 };
        public static readonly int[] CharInfoBody = { 1, 5, 6, 4, 7, 0, 8, 10, 11 };
        /// <summary>
        /// Adds a reference and takes the key off the idle list, so Trim cannot evict something in
        /// use. Example: a first Use sets the count to 1 and removes any idle timestamp.
        /// </summary>
        private static void Use(string key) { _uses.TryGetValue(key, out var n); _uses[key] = n + 1; _idle.Remove(key); }
        /// <summary>
        /// An unknown key is ignored, so extra calls never push a count below zero. Example: a
        /// model worn by two rigs goes 2 → 1 → 0; at 0 its count is dropped and it is stamped idle
        /// with the current time.
        /// </summary>
        private static void Unuse(string key)
        {
            if (!_uses.TryGetValue(key, out var n)) return;
            if (--n > 0) _uses[key] = n;
            else { _uses.Remove(key); _idle[key] = Time.realtimeSinceStartup; }
        }
        /// <summary>
        /// Puts a loaded but unworn cache entry under Trim's control. A key that is already counted
        /// or idle keeps its state and its original timestamp.
        /// </summary>
        private static void MarkIdle(string key)
        {
            if (_uses.ContainsKey(key) || _idle.ContainsKey(key)) return;
            _idle[key] = Time.realtimeSinceStartup;
        }
        /// <summary>
        /// Destroys the rig's materials and returns its keys, but keeps the Worn object in _worn so
        /// the next outfit reuses it.
        /// </summary>
        private static void ReleaseWorn(CharacterRig rig)
        {
            if (rig == null || !_worn.TryGetValue(rig, out var w)) return;
            foreach (var m in w.Mats) if (m != null) UnityEngine.Object.Destroy(m);   // Material 是原生对象，不销毁就是泄漏
            foreach (var k in w.Keys) Unuse(k);
            w.Mats.Clear(); w.Keys.Clear();
        }
        /// <summary>
        /// Subscribed to rig.Disposed. Unlike ReleaseWorn, it also drops the rig's entry.
        /// </summary>
        private static void Forget(CharacterRig rig) { ReleaseWorn(rig); _worn.Remove(rig); }

        /// <summary>把积压的空闲缓存删掉一部分：超过 IdleKeep 的，或空闲太久的。</summary>
        public static void Trim()
        {
            var now = Time.realtimeSinceStartup;
            // Calls within 5 seconds of the last pass do nothing, so this can be called every
            // frame.
            if (now < _nextTrim) return;
            _nextTrim = now + 5f;
            // 后台预读的东西 90 秒没人来领就清掉，别在内存里永久占着
            if ((_readyMesh.Count > 0 || _readyTex.Count > 0 || _asked.Count > 0) && now - _readyAt > 90f)
            {
                // Drops prefetched results nobody claimed within 90 seconds of the latest Prefetch
                // dispatch. Clearing _asked lets later Prefetch calls request those files again. A
                // background task still running can add results after this clear.
                _readyMesh.Clear(); _readyTex.Clear(); _asked.Clear();
            }
            if (_idle.Count == 0) return;
            // Copied because entries are removed from _idle inside the loop.
            var victims = new List<KeyValuePair<string, float>>(_idle);
            // Sorted oldest first, so the earliest-idle entries are considered first.
            victims.Sort((a, b) => a.Value.CompareTo(b.Value));   // 最早变空闲的先走
            // How many idle entries exceed IdleKeep. Example: 153 idle with IdleKeep 150 gives
            // over = 3. The three oldest go regardless of age; a fourth goes only if it has been
            // idle for IdleSeconds.
            int over = victims.Count - IdleKeep;
            int peeled = 0;
            foreach (var v in victims)
            {
                // At most four evictions per pass spread the cost of destroying objects over
                // several passes.
                if (peeled >= 4) return;                          // 一次最多删四件
                // The list is oldest first, so once an entry is within the limit and not expired,
                // every later one is too, and the loop can stop.
                if (over <= 0 && now - v.Value < IdleSeconds) return;   // 更新的那些没超上限、也没过期，留着
                _idle.Remove(v.Key);
                // Strips the two-character "m:" or "t:" prefix, leaving the "race/name" cache key.
                var id = v.Key.Substring(2);
                // If the cache entry is already gone, the key is still removed from _idle and
                // still counts toward the four.
                if (v.Key.StartsWith("m:") && _protos.TryGetValue(id, out var p))
                {
                    _protos.Remove(id);
                    CharacterRig.ReleaseProto(p);          // 原型交还给 CharacterRig
                }
                else if (v.Key.StartsWith("t:") && _texs.TryGetValue(id, out var t))
                { _texs.Remove(id); if (t != null) UnityEngine.Object.Destroy(t); }
                over--; peeled++; Evicted++;
            }
        }

        // ───────────────────── 索引 ─────────────────────
        private static void Load()
        {
            // Assigned before any failure, so callers that test for null do not try to load again.
            _index = new Dictionary<string, object>();
            var path = Path.Combine(Dir, "装备模型索引.json");
            if (!File.Exists(path)) { UnityEngine.Debug.Log("[装备] 没有 " + path + "（装备还没转）"); return; }
            try
            {
                // A JSON root that is not an object leaves the index empty.
                if (MiniJson.Parse(File.ReadAllText(path)) is Dictionary<string, object> d) _index = d;
                UnityEngine.Debug.Log($"[装备] 索引 {_index.Count} 件");
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[装备] 读索引失败：" + e.Message); }
        }

        // ───────────────────── 载入（带缓存）─────────────────────
        private static byte[] Read(string race, string path)
        {
            // The first call for a race builds its merged entry table. Packs are merged in order
            // base, fashion, hair, so a path in the base pack wins over the same path in a later
            // pack.
            if (!_zips.TryGetValue(race, out var have))
            {
                have = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                // 装备包、时装包、发型包是分开的，都要合并进来
                foreach (var name in new[] { race + ".zip", race + "-时装.zip", race + "-发型.zip" })
                {
                    var file = Path.Combine(Dir, name);
                    if (!File.Exists(file)) continue;
                    try
                    {
                        // The sharing flags let the pack files be replaced or deleted on disk
                        // while they are open here.
                        var zip = new ZipArchive(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), ZipArchiveMode.Read);
                        foreach (var e in zip.Entries) if (!have.ContainsKey(e.FullName)) have[e.FullName] = e;
                    }
                    catch (Exception ex) { UnityEngine.Debug.LogWarning("[装备] " + file + " 打不开：" + ex.Message); }
                }
                // Stored even when empty, so missing packs are not looked for again for this race.
                _zips[race] = have;
            }
            // Null for a path no pack contains. Proto and Tex treat that as "not found".
            if (!have.TryGetValue(path, out var entry)) return null;
            using (var s = entry.Open())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>后台读进内存（换装备、角色创建界面都用得上）。可以放心多调：已经在读或已经读到的会跳过。</summary>
        public static void Prefetch(string race, System.Collections.Generic.IEnumerable<int> items)
        {
            // Only item ids are handled here; the deciding checks against the caches run on the
            // calling thread before anything is dispatched.
            if (string.IsNullOrEmpty(race)) return;
            if (_index == null) Load();
            var jobs = new List<(string mesh, string tex)>();
            foreach (var id in items)
            {
                if (id == 0) continue;
                // Goes through Alias, so items missing from the index but sharing a name with an
                // indexed item are prefetched too.
                if (!_index.TryGetValue(Alias(id), out var raw)) continue;
                if (!(raw is Dictionary<string, object> races)) continue;
                if (!races.TryGetValue(race, out var list) || !(list is List<object> parts)) continue;
                foreach (var p in parts)
                {
                    if (!(p is List<object> one) || one.Count < 1) continue;
                    string mesh = one[0] as string, tex = one.Count > 1 ? one[1] as string : null;
                    // Short-circuits, so a key already in _protos never reaches _asked. _asked.Add
                    // returns false for a file already requested, so each file is dispatched once
                    // until Trim clears _asked.
                    bool needM = !string.IsNullOrEmpty(mesh) && !_protos.ContainsKey(race + "/" + mesh) && _asked.Add("m:" + race + "/" + mesh);
                    bool needT = !string.IsNullOrEmpty(tex) && !_texs.ContainsKey(race + "/" + tex) && _asked.Add("t:" + race + "/" + tex);
                    // A job can carry only the mesh or only the texture when the other is cached
                    // or already requested.
                    if (needM || needT) jobs.Add((needM ? mesh : null, needT ? tex : null));
                }
            }
            if (jobs.Count == 0) return;
            // The folder is read once on this thread and captured, so the task does not evaluate
            // Dir.
            string dir = Dir;
            // Trim's 90-second timeout counts from this moment.
            _readyAt = Time.realtimeSinceStartup;
            Task.Run(() =>
            {
                // 同一时间只让一个后台任务读 zip，否则连续换装时会同时开出好几份包。
                lock (_bgLock)
                {
                    // The task opens its own archive instances, separate from _zips used by Read
                    // on the main thread, and disposes them in the finally block.
                    var opened = new List<ZipArchive>();
                    var byName = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                    byte[] Get(string name)
                    {
                        if (!byName.TryGetValue(name, out var entry)) return null;
                        using (var s = entry.Open())
                        using (var ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }
                    try
                    {
                        // Only the base and fashion packs are read here. Hair-pack files are never
                        // prefetched; Proto and Tex read them synchronously through Read.
                        foreach (var f in new[] { race + ".zip", race + "-时装.zip" })
                        {
                            var p = Path.Combine(dir, f);
                            if (!File.Exists(p)) continue;
                            var z = new ZipArchive(new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete), ZipArchiveMode.Read);
                            opened.Add(z);
                            foreach (var e in z.Entries) if (!byName.ContainsKey(e.FullName)) byName[e.FullName] = e;
                        }
                        foreach (var job in jobs)
                        {
                            // A failed job is skipped silently. Its key stays in _asked, so
                            // Prefetch will not retry it until Trim clears _asked, and Proto or
                            // Tex will read it synchronously.
                            try
                            {
                                // The glb is decoded here on the background thread; the main
                                // thread only runs CharacterRig.Build on it later.
                                if (job.mesh != null && Get("meshes/" + job.mesh + ".glb") is byte[] gb)
                                    _readyMesh[race + "/" + job.mesh] = new GlbFile(gb);
                                if (job.tex != null && Get("tex/" + job.tex + ".png") is byte[] pb)
                                    _readyTex[race + "/" + job.tex] = pb;
                            }
                            catch { }
                        }
                    }
                    catch { }
                    finally { foreach (var z in opened) z.Dispose(); }
                }
            });
        }

        /// <summary>
        /// Returns the cached prototype, including a cached null, without touching the reference
        /// counts; callers do the counting.
        /// </summary>
        private static CharacterRig Proto(string race, string mesh)
        {
            string key = race + "/" + mesh;
            if (_protos.TryGetValue(key, out var p)) return p;
            // The parking object is created inactive and survives scene loads, so prototypes
            // parented under it stay hidden and alive.
            if (_park == null)
            {
                _park = new GameObject("装备原型（不显示）");
                _park.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_park);
            }
            p = null;
            try
            {
                // TryRemove takes the prefetched file out of _readyMesh, so it is not kept
                // alongside the built prototype.
                if (_readyMesh.TryRemove(key, out var gf))           // 后台早就读好的，这里只 Build
                {
                    p = CharacterRig.Build(gf, key);
                    p.transform.SetParent(_park.transform, false);
                }
                else if (Read(race, "meshes/" + mesh + ".glb") is byte[] bytes)
                {
                    p = CharacterRig.Build(bytes, key);
                    p.transform.SetParent(_park.transform, false);
                }
                else Trace("模型 " + key + "：zip 里没有 meshes/" + mesh + ".glb");
            }
            catch (Exception e) { UnityEngine.Debug.LogWarning("[装备] " + key + " 载入失败：" + e.Message); Trace($"模型 {key} 载入失败：{e}"); }
            // Reached on success, on a missing file and on an exception alike.
            _protos[key] = p;            // 读不出来也记下来，免得每次换装都去重试
            return p;
        }

        /// <summary>
        /// Returns the cached texture or loads it. Like Proto, it does no reference counting.
        /// </summary>
        private static Texture2D Tex(string race, string tex)
        {
            // An empty name returns null without touching the cache.
            if (string.IsNullOrEmpty(tex)) return null;
            string key = race + "/" + tex;
            if (_texs.TryGetValue(key, out var t)) return t;
            t = null;
            // Prefers bytes already prefetched, and removes them from _readyTex; otherwise it
            // reads the pack synchronously.
            if (!_readyTex.TryRemove(key, out var bytes))
                bytes = Read(race, "tex/" + tex + ".png");
            if (bytes != null) t = CharTexCache.Load("装备/" + race, tex, bytes, 1);
            // A missing texture is cached as null, so it is not looked for again until Trim evicts
            // the key.
            _texs[key] = t;
            return t;
        }

        // ───────────────────── 穿上 ─────────────────────
        /// <summary>名字最后一个 '_' 之后的部分，小写；没有 '_' 就是空串。</summary>
        private static string Suffix(string name)
        {
            // Example: "body_U" gives "u"; "body_" gives "" because nothing follows the
            // underscore; "body" gives "".
            int u = name.LastIndexOf('_');
            return u < 0 ? "" : name.Substring(u + 1).ToLowerInvariant();
        }

        /// <summary>标准的四段：上衣、裤子、手套、鞋。</summary>
        private static readonly string[] Std = { "u", "l", "g", "b" };

        /// <summary>这件装备要藏掉角色的哪些原装段。什么都不返回表示只是附加、不藏任何段。</summary>
        private static IEnumerable<string> HideSet(string mesh, int part)
        {
            // 装备的后缀是标准段，就只藏那一段；否则按部位来。
            string s = Suffix(mesh);
            // A mesh whose suffix is standard hides only that segment, whatever its part. Example:
            // "coat_g" hides only "g" even when part is 9.
            if (Array.IndexOf(Std, s) >= 0) { yield return s; yield break; }
            // Part -1 (no "part" in the index) and any unlisted part hide nothing, so the item is
            // shown on top of the character.
            switch (part)
            {
                case 8: yield return "u"; yield return "l"; break;                  // 上衣 + 裤子
                case 9: foreach (var x in Std) yield return x; break;               // 标准四段
                case 20: yield return "g"; break;
                case 21: yield return "u"; break;
                case 22: yield return "l"; break;
                case 23: yield return "b"; break;
                // 其他部位不藏任何段，作为附加装备显示
            }
        }

        /// <summary>
        /// Null becomes "", so Norm can be used directly as a dictionary key.
        /// </summary>
        private static string Norm(string n) => n?.Replace(' ', '_').ToLowerInvariant() ?? ""; // 空格换成 _，小写

        /// <summary>把装备的骨头对到角色骨架上：沿父链往上找，原名和规范化的名字都查；都找不到就用角色根节点。</summary>
        private static Transform MapBone(CharacterRig rig, Dictionary<string, Transform> norm, Transform sb)
        {
            // Walks from the equipment bone up its parents. The first ancestor whose name matches
            // a character bone, either exactly or after Norm, is used. Norm matters because the
            // character's normalized-name table is keyed by Norm of its own bone names.
            for (var t = sb; t != null; t = t.parent)
            {
                if (rig.Bones.TryGetValue(t.name, out var b)) return b;
                if (norm.TryGetValue(Norm(t.name), out b)) return b;
            }
            // Reached only when no bone in the chain matches; the part then follows the
            // character's root.
            return rig.transform;
        }

        /// <summary>
        /// Item name → index key, built once. It is not rebuilt, because _index is loaded only
        /// once.
        /// </summary>
        private static Dictionary<string, string> _byName;
        /// <summary>索引里没有这个 itemId 时，按名字找索引里同名的装备，同名的取 id 最小的那个。</summary>
        private static string Alias(int id)
        {
            // An id present in the index is used as is; the name lookup is only a fallback.
            string key = id.ToString();
            if (_index.ContainsKey(key)) return key;
            if (_byName == null)
            {
                _byName = new Dictionary<string, string>();
                foreach (var k in _index.Keys)
                    if (int.TryParse(k, out int i) && Names.ItemBase(i) is string n && n != "")
                        if (!_byName.TryGetValue(n, out var have) || i < int.Parse(have)) _byName[n] = k;
            }
            var nm = Names.ItemBase(id);
            // An empty name or no match returns the id's own key, which then misses in the index.
            return nm != "" && _byName.TryGetValue(nm, out var alt) ? alt : key;
        }

        private static void Trace(string line)
        {
            // Appends one timestamped line to a log file in the armor folder. Write failures are
            // ignored, so logging never breaks dressing.
            try { File.AppendAllText(Path.Combine(Dir, "装备日志.txt"), System.DateTime.Now.ToString("HH:mm:ss ") + line + "\n"); } catch { }
        }

        public static void Apply(CharacterRig rig, string race, IEnumerable<int> items)
        {
            // An inactive rig only records what to wear. The items are copied to an array because
            // the caller's sequence might be lazy or change before the rig is first shown.
            if (rig != null && !rig.gameObject.activeInHierarchy)
            {
                // One OnFirstShow handler serves every rig. The flag is shared with SetLook, so
                // whichever runs first registers it.
                if (!_hooked)
                {
                    _hooked = true;
                    CharacterRig.OnFirstShow += r =>
                    {
                        // PendingDress is cleared before the deferred Apply runs, so a stale dress
                        // is not applied twice.
                        var d = r.PendingDress as Dress; r.PendingDress = null;
                        if (d != null) Apply(r, d.Race, d.Items);
                    };
                }
                rig.PendingDress = new Dress { Race = race, Items = new List<int>(items).ToArray() };
                return;
            }
            // Dressing now replaces any dress deferred earlier.
            if (rig != null) rig.PendingDress = null;
            // The elapsed time goes into ActorLoadClock even when ApplyInner throws.
            var sw = Stopwatch.StartNew();
            try { ApplyInner(rig, race, items); }
            finally { ActorLoadClock.Armor += sw.ElapsedMilliseconds; ActorLoadClock.ArmorN++; }
        }

        private sealed class Dress { public string Race; public int[] Items; }
        private static bool _hooked;

        /// <summary>
        /// Fully strips and redresses the rig each call; nothing from the previous outfit is reused
        /// except the rig's Worn record.
        /// </summary>
        private static void ApplyInner(CharacterRig rig, string race, IEnumerable<int> items)
        {
            if (rig == null || string.IsNullOrEmpty(race)) return;
            if (_index == null) Load();

            // 先脱干净：上一套装备摘掉，原装的那几段要显示回来
            var strip = new List<string>();
            // Keys are collected first because removing from rig.Parts while enumerating it would
            // throw.
            foreach (var key in rig.Parts.Keys) if (key.StartsWith(Tag)) strip.Add(key);
            foreach (var key in strip)
            {
                // Destroy takes effect at the end of the frame, but the key leaves rig.Parts
                // immediately, so later lookups no longer see the part.
                if (rig.Parts[key] is SkinnedMeshRenderer smr && smr != null) UnityEngine.Object.Destroy(smr.gameObject);
                rig.Parts.Remove(key);
            }
            // Shows every inactive original segment again, including hair hidden by ApplyLook.
            // That is why ApplyLook is re-run at the end for rigs that have a look.
            foreach (var smr in rig.Parts.Values) if (smr != null && !smr.gameObject.activeSelf) smr.gameObject.SetActive(true);
            ReleaseWorn(rig);   // 上一套装备用到的原型和贴图材质，还给缓存
            // The first dress of a rig creates its record and subscribes Forget once.
            if (!_worn.TryGetValue(rig, out var worn)) { worn = new Worn(); _worn[rig] = worn; rig.Disposed += Forget; }

            // Built once per call and only when some item actually has a prototype to attach.
            Dictionary<string, Transform> boneMap = null;
            var log = new StringBuilder("Apply " + race + " " + rig.name + ":");

            foreach (var id in items)
            {
                if (id == 0) continue;
                // Uses the aliased key for the lookup; the log notes when an alias replaced the
                // id.
                string a = Alias(id);
                if (!_index.TryGetValue(a, out var raw) || !(raw is Dictionary<string, object> races))
                { log.Append($" {id}=无索引"); continue; }
                if (a != id.ToString()) log.Append($" {id}→{a}");
                if (!races.TryGetValue(race, out var r2) || !(r2 is List<object> parts))
                { log.Append($" {id}=无{race}"); continue; }
                log.Append($" {id}[");
                // 装备部位：决定要藏角色的哪几段
                int part = races.TryGetValue("part", out var pv) && pv != null ? Convert.ToInt32(pv) : -1;
                foreach (var one in parts)
                {
                    if (!(one is List<object> kv) || kv.Count < 1) continue;
                    string modelFile = kv[0] as string, texFile = kv.Count > 1 ? kv[1] as string : null;
                    // A missing or unreadable mesh gives null; the item is then logged and skipped
                    // without counting a reference.
                    var proto = Proto(race, modelFile);
                    // The Tex call in this log line also loads the texture into _texs, which the
                    // check two lines below relies on.
                    log.Append($"{modelFile}:{(proto != null ? proto.Parts.Count + "段" : "模型载不进")}/{texFile}:{(Tex(race, texFile) == null ? "无贴图" : "有")} ");
                    if (proto == null) continue;
                    string modelKey = "m:" + race + "/" + modelFile;
                    // Counted per attached mesh, so the same model used twice holds two
                    // references.
                    Use(modelKey); worn.Keys.Add(modelKey);
                    // Only a texture that actually loaded is counted; cached nulls are never
                    // referenced.
                    if (!string.IsNullOrEmpty(texFile) && _texs.TryGetValue(race + "/" + texFile, out var installedTex) && installedTex != null)
                    { string texKey = "t:" + race + "/" + texFile; Use(texKey); worn.Keys.Add(texKey); }

                    var hides = new HashSet<string>(HideSet(modelFile, part));
                    // 藏掉角色原来的那几段，并取其中第一段的材质给装备用
                    Material substitute = null, fallback = null;
                    // Hidden segments stay hidden across items, so an already hidden segment can
                    // still lend its material here.
                    foreach (var kvm in rig.Parts)
                    {
                        if (kvm.Key.StartsWith(Tag) || kvm.Value == null) continue;
                        if (fallback == null) fallback = kvm.Value.sharedMaterial;
                        if (hides.Contains(Suffix(kvm.Key)))
                        {
                            if (substitute == null) substitute = kvm.Value.sharedMaterial;
                            kvm.Value.gameObject.SetActive(false);
                        }
                    }
                    // Example: a ring with no hide set takes the material of the first original
                    // segment, so it still renders with the character's shader.
                    if (substitute == null) substitute = fallback;   // 没藏任何段就借身上第一块原装材质

                    if (boneMap == null)
                    {
                        boneMap = new Dictionary<string, Transform>();
                        foreach (var bone in rig.Bones) boneMap[Norm(bone.Key)] = bone.Value;
                    }

                    // 装备自己也可能分多段，每段各复制一块挂到角色身上。
                    foreach (var sub in proto.Parts.Values)
                    {
                        if (sub == null) continue;
                        var go = UnityEngine.Object.Instantiate(sub.gameObject, rig.transform, false);
                        go.name = Tag + modelFile;
                        go.transform.localPosition = sub.transform.localPosition;
                        go.transform.localRotation = sub.transform.localRotation;
                        go.transform.localScale = sub.transform.localScale;
                        var s2 = go.GetComponent<SkinnedMeshRenderer>();
                        // Each prototype bone is replaced by the matching character bone, so the
                        // clone deforms with the character's skeleton.
                        var bones = new Transform[sub.bones.Length];
                        for (int i = 0; i < bones.Length; i++)
                        {
                            var bn = sub.bones[i];
                            bones[i] = bn != null ? MapBone(rig, boneMap, bn) : rig.transform;
                        }
                        s2.bones = bones;
                        // Without a prototype root bone, the first mapped bone is used, or the rig
                        // root when there are no bones.
                        s2.rootBone = sub.rootBone != null ? MapBone(rig, boneMap, sub.rootBone) : (bones.Length > 0 ? bones[0] : rig.transform);
                        // A fresh material per clone, copied from the character's material, or
                        // from the prototype's own when there is none. The rig's Worn record owns
                        // it, so ReleaseWorn destroys it on the next change.
                        var mat = new Material(substitute != null ? substitute : s2.sharedMaterial);
                        worn.Mats.Add(mat);
                        var itex = Tex(race, texFile);
                        if (itex != null) mat.mainTexture = itex;
                        s2.sharedMaterial = mat;
                        s2.updateWhenOffscreen = false;
                        // Bounds are a fixed 160-unit cube around the renderer's origin and are
                        // not recomputed off screen.
                        s2.localBounds = new Bounds(Vector3.zero, Vector3.one * 160f);
                        // With several prototype parts, "#" plus the part name keeps each clone's
                        // key distinct in rig.Parts.
                        rig.Parts[Tag + modelFile + (proto.Parts.Count > 1 ? "#" + sub.name : "")] = s2;
                        // Counts bones that found a real match rather than falling back to the rig
                        // root; it is used only in the log.
                        int nb = 0; foreach (var b in bones) if (b != rig.transform) nb++;
                        log.Append($"骨{nb}/{bones.Length} 材质{(mat.shader != null ? mat.shader.name : "无")} 贴图属性{(mat.mainTexture != null ? mat.mainTexture.name : "空")} ");
                    }
                }
                log.Append("]");
            }
            Trace(log.ToString());
            // Re-hides the original hair and rebuilds the look, undoing the un-hiding done at the
            // start of this method.
            if (_looks.ContainsKey(rig)) ApplyLook(rig, race);
        }

        // ───────────────────── 发型 ─────────────────────
        //
        // 发型索引里每个种族有一组发型，每个发型是两对（模型, 贴图），分别顶替原装的 ah/bh 两段。
        // 贴图名里的 _t00_ 换成发色编号；脸（_f）按脸的编号换贴图。

        private sealed class Look
        {
            /// <summary>
            /// Race, Style, Color and Face hold the requested look; SetLook compares them to skip
            /// identical requests.
            /// </summary>
            public string Race;
            public int Style, Color, Face;
            /// <summary>
            /// FaceSmr is the face segment whose material is swapped, and FaceOrig is its material
            /// before any swap, restored on every rebuild and on ResetLook.
            /// </summary>
            public SkinnedMeshRenderer FaceSmr;
            public Material FaceOrig;
            /// <summary>
            /// Mats and Keys are owned and counted like those in Worn, and released on rebuild or
            /// reset.
            /// </summary>
            public readonly List<Material> Mats = new List<Material>();
            public readonly List<string> Keys = new List<string>();
        }

        /// <summary>
        /// One entry per rig that has had SetLook. An entry here is what makes ApplyInner re-run
        /// ApplyLook.
        /// </summary>
        private static readonly Dictionary<CharacterRig, Look> _looks = new Dictionary<CharacterRig, Look>();
        /// <summary>
        /// Hair index, loaded on first use; it stays empty when the file is missing or unreadable.
        /// </summary>
        private static Dictionary<string, object> _lookIndex;
        // 发型面片挂到角色身上时加这个前缀，换发型时按它摘掉。
        const string LookTag = "发型:";

        public static void SetLook(CharacterRig rig, string race, int style, int color, int face)
        {
            if (rig == null || string.IsNullOrEmpty(race)) return;
            // A request identical to the current look does nothing.
            if (_looks.TryGetValue(rig, out var have) && have.Race == race && have.Style == style && have.Color == color && have.Face == face) return;
            // ResetLook is subscribed to Disposed once per rig, when its look record is created.
            if (have == null) { have = new Look(); _looks[rig] = have; rig.Disposed += ResetLook; }
            have.Race = race; have.Style = style; have.Color = color; have.Face = face;
            // The values are stored before this check, so a deferred rig still gets the latest
            // look when it is shown.
            if (!rig.gameObject.activeInHierarchy)
            {
                if (!_hooked)
                {
                    _hooked = true;
                    CharacterRig.OnFirstShow += r =>      // 第一次显示时把穿戴的装备和发型补上
                    {
                        var d = r.PendingDress as Dress; r.PendingDress = null;
                        if (d != null) Apply(r, d.Race, d.Items);
                    };
                }
                // An empty Dress makes the OnFirstShow handler call Apply, and ApplyInner ends
                // with ApplyLook because the rig is in _looks. An existing pending dress reaches
                // ApplyLook the same way, so it is left as is.
                if (rig.PendingDress == null) rig.PendingDress = new Dress { Race = race, Items = System.Array.Empty<int>() };
                return;
            }
            ApplyLook(rig, race);
        }

        /// <summary>
        /// Restores the face, destroys the look's materials, returns its keys and forgets the rig.
        /// Hair parts stay in rig.Parts.
        /// </summary>
        public static void ResetLook(CharacterRig rig)
        {
            if (rig == null || !_looks.TryGetValue(rig, out var look)) return;
            if (look.FaceSmr != null && look.FaceOrig != null) look.FaceSmr.sharedMaterial = look.FaceOrig;
            foreach (var m in look.Mats) if (m != null) UnityEngine.Object.Destroy(m);
            foreach (var k in look.Keys) Unuse(k);
            _looks.Remove(rig);
        }

        private static void ApplyLook(CharacterRig rig, string race)
        {
            if (!_looks.TryGetValue(rig, out var look)) return;
            // Assigned before reading, so a missing or broken index is not retried.
            if (_lookIndex == null)
            {
                _lookIndex = new Dictionary<string, object>();
                string idx = Path.Combine(Dir, "发型索引.json");
                if (!File.Exists(idx)) { UnityEngine.Debug.Log("[发型] 没有 " + idx + "（发型还没转）"); }
                else
                    try { if (MiniJson.Parse(File.ReadAllText(idx)) is Dictionary<string, object> d) _lookIndex = d; }
                    catch (Exception e) { UnityEngine.Debug.LogWarning("[发型] 读索引失败：" + e.Message); }
            }
            // A race missing from the hair index leaves the current hair and face as they are.
            if (!_lookIndex.TryGetValue(race, out var raw) || !(raw is Dictionary<string, object> ent)) return;

            // 撤掉上一套发型，脸换回原来的材质。
            var strip = new List<string>();
            foreach (var key in rig.Parts.Keys) if (key.StartsWith(LookTag)) strip.Add(key);
            foreach (var key in strip)
            {
                if (rig.Parts[key] is SkinnedMeshRenderer smr && smr != null) UnityEngine.Object.Destroy(smr.gameObject);
                rig.Parts.Remove(key);
            }
            // The face is reset to its original material before a new swap, so FaceOrig never
            // captures a swapped material.
            if (look.FaceSmr != null && look.FaceOrig != null) look.FaceSmr.sharedMaterial = look.FaceOrig;
            foreach (var m in look.Mats) if (m != null) UnityEngine.Object.Destroy(m);
            look.Mats.Clear();
            foreach (var k in look.Keys) Unuse(k);
            look.Keys.Clear();

            var styles = ent.TryGetValue("styles", out var sv) ? sv as List<object> : null;
            var plain = new Dictionary<string, Material>();
            SkinnedMeshRenderer faceSmr = null;
            // Collects the original "ah" and "bh" materials and the first "f" segment, skipping
            // equipment and hair parts.
            foreach (var kv in rig.Parts)
            {
                if (kv.Value == null || kv.Key.StartsWith(Tag) || kv.Key.StartsWith(LookTag)) continue;
                string sx = Suffix(kv.Key);
                if (sx is "ah" or "bh") { if (!plain.ContainsKey(sx)) plain[sx] = kv.Value.sharedMaterial; }
                else if (sx == "f" && faceSmr == null) faceSmr = kv.Value;
            }

            // 发型本体：顶替 ah/bh
            if (styles != null && styles.Count > 0)
            {
                // The style is clamped into range. Example: 12 styles with Style 20 use index 11,
                // and -1 uses 0.
                var s = styles[Mathf.Clamp(look.Style, 0, styles.Count - 1)] as List<object>;
                // A style needs four entries: mesh and texture for "ah", then mesh and texture for
                // "bh". Shorter entries are ignored, and the original hair stays visible.
                if (s != null && s.Count >= 4)
                {
                    // 原装头发先藏掉，免得和发型叠成两层
                    foreach (var kv in rig.Parts)
                    {
                        if (kv.Value == null || kv.Key.StartsWith(Tag) || kv.Key.StartsWith(LookTag)) continue;
                        string sx = Suffix(kv.Key);
                        if (sx == "ah" || sx == "bh") kv.Value.gameObject.SetActive(false);
                    }
                    Dictionary<string, Transform> boneMap = null;
                    // slot 0 is the "ah" pair and slot 2 the "bh" pair.
                    for (int slot = 0; slot < 4; slot += 2)
                    {
                        string mesh = s[slot] as string;
                        string tex = s[slot + 1] as string;
                        if (string.IsNullOrEmpty(mesh)) continue;
                        // Example: Color 2 turns "hair_t00_a" into "hair_t02_a". Colours are
                        // clamped to 0–3.
                        if (!string.IsNullOrEmpty(tex)) tex = tex.Replace("_t00_", "_t" + Mathf.Clamp(look.Color, 0, 3).ToString("00") + "_");
                        var proto = Proto(race, mesh);
                        if (proto == null) continue;
                        string modelKey = "m:" + race + "/" + mesh;
                        Use(modelKey); look.Keys.Add(modelKey);
                        var itex = Tex(race, tex);
                        // If the coloured texture does not exist, the unmodified name from the
                        // index is tried.
                        if (itex == null && !string.IsNullOrEmpty(s[slot + 1] as string))   // 指定的配色没有就退回 _t00_
                        { tex = s[slot + 1] as string; itex = Tex(race, tex); }
                        // Only a texture that loaded is counted, under the name actually used.
                        if (itex != null) { string texKey = "t:" + race + "/" + tex; Use(texKey); look.Keys.Add(texKey); }
                        Material plainMat = null;
                        // The "ah" clone borrows the original "ah" material and the "bh" clone the
                        // "bh" one, each falling back to the other.
                        plain.TryGetValue(slot == 0 ? "ah" : "bh", out plainMat);
                        if (plainMat == null) plain.TryGetValue(slot == 0 ? "bh" : "ah", out plainMat);
                        if (boneMap == null)
                        {
                            boneMap = new Dictionary<string, Transform>();
                            foreach (var bone in rig.Bones) boneMap[Norm(bone.Key)] = bone.Value;
                        }
                        foreach (var sub in proto.Parts.Values)
                        {
                            if (sub == null) continue;
                            var go = UnityEngine.Object.Instantiate(sub.gameObject, rig.transform, false);
                            go.name = LookTag + mesh;
                            go.transform.localPosition = sub.transform.localPosition;
                            go.transform.localRotation = sub.transform.localRotation;
                            go.transform.localScale = sub.transform.localScale;
                            var s2 = go.GetComponent<SkinnedMeshRenderer>();
                            var bones = new Transform[sub.bones.Length];
                            for (int i = 0; i < bones.Length; i++)
                                bones[i] = sub.bones[i] != null ? MapBone(rig, boneMap, sub.bones[i]) : rig.transform;
                            s2.bones = bones;
                            s2.rootBone = sub.rootBone != null ? MapBone(rig, boneMap, sub.rootBone) : (bones.Length > 0 ? bones[0] : rig.transform);
                            // The material is copied so the texture can be replaced without
                            // changing the character's original hair material.
                            var mat = new Material(plainMat != null ? plainMat : s2.sharedMaterial);
                            look.Mats.Add(mat);
                            if (itex != null) mat.mainTexture = itex;
                            s2.sharedMaterial = mat;
                            s2.updateWhenOffscreen = false;
                            s2.localBounds = new Bounds(Vector3.zero, Vector3.one * 160f);
                            // The LookTag prefix lets the next ApplyLook strip these parts, and
                            // ApplyInner leaves them in place.
                            rig.Parts[LookTag + mesh + (proto.Parts.Count > 1 ? "#" + sub.name : "")] = s2;
                        }
                    }
                }
            }

            // 换脸：按脸的编号从索引里取贴图，套在脸那段原来的材质上
            if (faceSmr != null && ent.TryGetValue("face", out var fv) && fv is Dictionary<string, object> faceEnt
                && faceEnt.TryGetValue("tex", out var tv) && tv is List<object> faces && faces.Count > 0)
            {
                // The face is clamped like the style. Example: 5 face textures with Face 9 use
                // index 4.
                string faceTex = faces[Mathf.Clamp(look.Face, 0, faces.Count - 1)] as string;
                var ftex = Tex(race, faceTex);
                if (ftex != null)
                {
                    string texKey = "t:" + race + "/" + faceTex;
                    Use(texKey); look.Keys.Add(texKey);
                    // The original material is captured only when the face segment changes.
                    // Because the face was restored earlier in this call, this is the unswapped
                    // material.
                    if (look.FaceSmr != faceSmr) { look.FaceSmr = faceSmr; look.FaceOrig = faceSmr.sharedMaterial; }
                    if (look.FaceOrig != null)
                    {
                        // The face keeps its original material settings; only the main texture is
                        // replaced.
                        var mat = new Material(look.FaceOrig) { mainTexture = ftex };
                        look.Mats.Add(mat);
                        faceSmr.sharedMaterial = mat;
                    }
                }
            }
            Trace($"发型 {race} {rig.name}：发型 {look.Style} 发色 {look.Color} 脸 {look.Face}");
        }

        /// <summary>
        /// Synchronously builds prototypes and textures, then marks them idle, so they sit cached
        /// until worn or trimmed. Unlike Prefetch, it needs both a mesh and a texture entry in each
        /// pair.
        /// </summary>
        public static void Preload(string race, System.Collections.Generic.IEnumerable<int> items)
        {
            if (_index == null) Load();
            foreach (var id in items)
            {
                if (id == 0) continue;
                if (!_index.TryGetValue(Alias(id), out var raw) || !(raw is Dictionary<string, object> races)) continue;
                if (!races.TryGetValue(race, out var list) || !(list is List<object> parts)) continue;
                foreach (var p in parts)
                {
                    if (!(p is List<object> kv) || kv.Count < 2) continue;
                    Proto(race, kv[0] as string); Tex(race, kv[1] as string);
                    // MarkIdle leaves keys already in use untouched; only unworn entries start
                    // their idle clock here.
                    MarkIdle("m:" + race + "/" + (kv[0] as string));
                    if (!string.IsNullOrEmpty(kv[1] as string)) MarkIdle("t:" + race + "/" + (kv[1] as string));
                }
            }
        }
    }
}
