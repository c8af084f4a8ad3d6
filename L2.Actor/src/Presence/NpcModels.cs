/*
 * Maps NPC and monster ids to model files through two JSON indexes, builds one shared CharacterRig
 * per file and keeps it under a hidden parent that persists across scenes. Prefetch starts
 * background reads of the file bytes, at most two at a time. Take, called from GetInner, either
 * hands over a finished read, waits for one that is already reading, or cancels one that has not
 * started and reads the file itself. Trim periodically releases unused rigs and stale finished
 * reads. OnArrived reacts to downloaded files by resetting the index or clearing cached misses,
 * and Get times every lookup into ActorLoadClock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using L2.Actor.Model;
using L2.Data.Common;
using UnityEngine;
using Debug = UnityEngine.Debug;


namespace L2.Actor.Presence
{
    /// <summary>
    /// NPC 模型原型：按索引（NPC 模型索引、怪物模型索引）找到 .glb 档。
    /// 同一档全图共用一个原型，原型放在不显示的物件底下。
    /// </summary>
    public static class NpcModels
    {
        /// <summary>
        /// Preferred root for the index folders; when null, Root falls back to the parent of
        /// RaceModels.AnimationsDir.
        /// </summary>
        public static string ClientDataDir;

        /// <summary>
        /// Keyed by model path, not id, so ids that share a file share one rig; a null value
        /// records a file that was missing or failed to load, and Trim never releases those.
        /// </summary>
        private static readonly Dictionary<string, CharacterRig> _cache =
            new Dictionary<string, CharacterRig>();
        // Prefetch 在背景读档、Take 用现成的，没好才等。
        private static GameObject _park;
        /// <summary>
        /// Null means not loaded yet; every public entry loads it first, and OnArrived sets it back
        /// to null to force a reload.
        /// </summary>
        private static Dictionary<int, string> _index;   // npc id → .glb 路径

        public static long Evicted;     // 放掉的模型原型数

        /// <summary>
        /// One background read: At is the realtime it started, used by DropStalePrefetch; Task
        /// yields null when the read was cancelled before it began.
        /// </summary>
        private sealed class Pre
        {
            public Task<GlbFile> Task;
            public float At;
        }
        private static readonly Dictionary<string, Pre> _pre = new Dictionary<string, Pre>();
        /// <summary>
        /// Both sets are guarded by locking _preDrop, because the worker task and Take touch them
        /// from different threads.
        /// </summary>
        private static readonly HashSet<string> _preDrop = new HashSet<string>();   // Take 不等、丢了的（还没开读就作废）
        private static readonly HashSet<string> _preRunning = new HashSet<string>();   // 正在 Task.Run 里读档的（不可取消）
        /// <summary>
        /// Each worker waits on this inside its thread-pool task, so reads that are queued behind
        /// the gate still hold pool threads while blocked.
        /// </summary>
        private static readonly SemaphoreSlim _preGate = new SemaphoreSlim(2);

        /// <summary>背景先读这些 NPC 的模型档。</summary>
        public static void Prefetch(IEnumerable<int> npcIds)
        {
            if (_index == null) LoadIndex();
            float now = UnityEngine.Time.realtimeSinceStartup;
            foreach (int id in npcIds)
            {
                if (!_index.TryGetValue(id, out var p)) continue;
                // Skips ids that are already cached (a cached miss counts), already being read, or
                // whose file is not on disk yet.
                if (_cache.ContainsKey(p) || _pre.ContainsKey(p) || !File.Exists(p)) continue;
                string path = p;
                _pre[path] = new Pre { At = now, Task = Task.Run(() =>
                {
                    _preGate.Wait();   // 最多两份同时读盘
                    try
                    {
                        // 等门期间 Take 可能已经不要了：还没开读就退
                        lock (_preDrop)
                        {
                            // Take marked this path while the task waited at the gate: return null
                            // without reading, and consume the mark so a later Prefetch of the
                            // same path is not cancelled as well.
                            if (_preDrop.Remove(path)) return null;
                            _preRunning.Add(path);   // 开读之前登记，Remove 和 Add 在同一个临界区
                        }
                        var glbz = new GlbFile(File.ReadAllBytes(path)); return glbz;
                    }
                    finally { lock (_preDrop) _preRunning.Remove(path); _preGate.Release(); }
                })};
            }
        }

        /// <summary>
        /// Returns the parsed file, reusing a prefetch when possible; the entry is always removed
        /// from _pre first, so each prefetch is used at most once.
        /// </summary>
        private static GlbFile Take(string path)
        {
            if (_pre.TryGetValue(path, out var pre))
            {
                _pre.Remove(path);
                var t = pre.Task;
                // A finished read with a result is used directly; a faulted read or a cancelled
                // one with a null result falls through to reading the file here.
                if (t.IsCompleted && !t.IsFaulted && t.Result != null) return t.Result;
                // Checked under the same lock the worker uses, so the worker either sees the drop
                // mark before it starts or is already registered as running.
                bool running; lock (_preDrop) running = _preRunning.Contains(path);
                if (running)
                {   // 正在 Task.Run 里读——Task 不可取消，等它
                    // 也免得再起一份 File.ReadAllBytes 跟它争盘
                    try { t.Wait(); if (!t.IsFaulted && t.Result != null) return t.Result; } catch { }
                }
                else if (!t.IsCompleted)
                    lock (_preDrop) _preDrop.Add(path);   // 读盘还没开始：作废，省下一份重复读
            }
            // Reached with no prefetch, a failed or cancelled one; read exceptions propagate to
            // GetInner, which caches the miss.
            return new GlbFile(File.ReadAllBytes(path));
        }

        private static void DropStalePrefetch(float now)
        {
            // 读完却超过 60 秒没人取走的预读可以丢；还没读完的留给 Take 接着等。
            if (_pre.Count == 0) return;
            List<string> stale = null;
            // Example: a read started at 10 s that has finished is removed by the first Trim after
            // 70 s; an unfinished read stays however old it is.
            foreach (var kv in _pre)
                if (now - kv.Value.At > 60f && kv.Value.Task.IsCompleted)
                { (stale ??= new List<string>()).Add(kv.Key); }
            if (stale != null) foreach (var k in stale) _pre.Remove(k);
        }

        public static int LiveCount => _cache.Count;

        // 只放没人用的原型，按最久没用的先丢；超过 IdleKeep 个或闲置超过 IdleSeconds 秒才放。
        // 手机上留得更少、放得更快。
        public static int IdleKeep = Application.isMobilePlatform ? 20 : 80;
        public static float IdleSeconds = Application.isMobilePlatform ? 30 : 90;
        /// <summary>
        /// Runs at most once per five seconds of realtime; records when each unused rig became
        /// idle, then releases up to MaxPerTick of them, oldest idle first.
        /// </summary>
        public static void Trim()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < _nextTrim) return; _nextTrim = now + 5f;
            DropStalePrefetch(now);
            _drop.Clear();   // 静态缓冲：每次 Trim 先清空，免得上一轮的结果留到这一轮
            foreach (var kv in _cache)
            {
                var rig = kv.Value;
                // Cached misses have no rig, so they are never tracked or released.
                if (rig == null) continue;
                // A rig that is in use loses its idle time, so its idle clock restarts at the
                // first Trim after it goes unused again.
                if (rig.Uses > 0) _idleSince.Remove(kv.Key);
                else if (!_idleSince.ContainsKey(kv.Key)) _idleSince[kv.Key] = now;
            }
            if (_idleSince.Count == 0) return;

            var idle = new List<KeyValuePair<string, float>>(_idleSince);
            idle.Sort((a, b) => a.Value.CompareTo(b.Value));
            // Number of idle rigs beyond IdleKeep; while this is positive, the oldest are dropped
            // regardless of how long they have been idle.
            int extra = idle.Count - IdleKeep;
            foreach (var kv in idle)
            {
                if (_drop.Count >= MaxPerTick) break;
                // Example on desktop: 83 idle rigs give extra 3, so the three oldest go; with 70
                // idle, only rigs idle 90 s or more go, at most three per round.
                if (extra <= 0 && now - kv.Value < IdleSeconds) break; // 其后更新
                _drop.Add(kv.Key);
                extra--;
            }
            foreach (var k in _drop)
            {
                _idleSince.Remove(k);
                // The key may already be gone from the cache, so a rig is released only while
                // still present.
                if (!_cache.TryGetValue(k, out var rig)) continue;
                _cache.Remove(k);
                CharacterRig.ReleaseProto(rig);
                Evicted++;
            }
            if (_drop.Count > 0) Debug.Log($"[NPC模型] 放掉没人用的原型 {_drop.Count} 种（现有 {_cache.Count} 种、没人用 {_idleSince.Count}，累计放 {Evicted}）");
        }

        const int MaxPerTick = 3;   // 一轮最多放几个，把释放的份量摊开到多次
        static readonly List<string> _drop = new List<string>();

        static float _nextTrim;
        static readonly Dictionary<string, float> _idleSince = new Dictionary<string, float>();

        private static string Root => ClientDataDir ?? (RaceModels.AnimationsDir == null ? null
            : Path.GetDirectoryName(RaceModels.AnimationsDir));

        static void LoadIndex()
        {
            // Assigned before the Root check, so a missing Root leaves an empty index that is not
            // retried until _index is reset.
            _index = new Dictionary<int, string>();
            if (Root == null) return;
            // NPC 与怪物两份索引，键不撞号段、合并不丢。
            foreach (var (dir, json) in new[] { ("Npcs", "NPC模型索引.json"), ("Monsters", "怪物模型索引.json") })
            {
                string npcDir = Path.Combine(Root, dir), intx = Path.Combine(npcDir, json);
                // A missing index file skips only that category; the message depends on what
                // ContentHooks.Pending reports.
                if (!File.Exists(intx)) { Debug.Log(ContentHooks.Pending(Root, intx) ? "[NPC模型] " + json + " 还在下载，下到了再读" : "[NPC模型] 没有 " + intx + "（这一类还没转）"); continue; }
                // A read or parse failure is logged and skips only this index file.
                try
                {
                    var d = MiniJson.Parse(File.ReadAllText(intx)) as Dictionary<string, object>;
                    int n = 0;
                    if (d != null) foreach (var kv in d)
                    {
                        string rel = MiniJson.S(kv.Value, "model");
                        // Entries without a model field or with a non-numeric key are skipped; a
                        // later file overwrites an id that is already set.
                        if (rel == null || !int.TryParse(kv.Key, out var id)) continue;
                        _index[id] = ContentHooks.Disk(Root, Path.Combine(npcDir, rel));
                        n++;
                    }
                    Debug.Log($"[NPC模型] {json}：{n} 个 NPC");
                }
                catch (Exception e) { Debug.LogWarning("[NPC模型] 读 " + intx + " 失败：" + e.Message); }
            }
        }

        public static bool Has(int npcId)
        {
            if (_index == null) LoadIndex();
            if (!_index.TryGetValue(npcId, out var p)) return false;
            if (File.Exists(p)) return true;
            ContentHooks.Pending(Root, p);   // 这份还没下来也记下来
            return false;   // 有模型档才算有
        }

        // 「需要但还没下来」：索引里有、档还在下载。
        public static bool IsPending(int npcId)
        {
            if (_index == null) LoadIndex();
            return _index.TryGetValue(npcId, out var p)
                && !File.Exists(p) && ContentHooks.Pending(Root, p);
        }

        // 档案下到了：索引档到了就下次重读，模型档到了就拿掉缓存里记着的「没有」。
        public static void OnArrived(IEnumerable<string> rels)
        {
            if (Root == null) return;
            foreach (var rel in rels)
            {
                // Either index file arriving discards the whole index, which is rebuilt on the
                // next lookup.
                if (rel.EndsWith("NPC模型索引.json") || rel.EndsWith("怪物模型索引.json")) _index = null;   // 下一次才重读
                if (!rel.EndsWith(".glb")) continue;
                // rel uses forward slashes, which are converted before resolving under Root;
                // matching compares full paths ignoring case and removes only cached misses, so a
                // loaded rig for the same path stays.
                var disk = ContentHooks.Disk(Root, Path.Combine(Root, rel.Replace('/', Path.DirectorySeparatorChar)));
                // 原型这格已经记了「没有」——拿掉，Get 再读
                foreach (var path in new List<string>(_cache.Keys))
                    if (_cache[path] == null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(disk), StringComparison.OrdinalIgnoreCase))
                        _cache.Remove(path);
            }
        }

        /// <summary>
        /// Times every lookup, including cache hits, misses and failures.
        /// </summary>
        public static CharacterRig Get(int npcId)
        {
            var sw = Stopwatch.StartNew();
            try { return GetInner(npcId); }
            finally { ActorLoadClock.Npc += sw.ElapsedMilliseconds; ActorLoadClock.NpcN++; }
        }

        private static CharacterRig GetInner(int npcId)
        {
            if (_index == null) LoadIndex();
            if (!_index.TryGetValue(npcId, out var path)) return null;
            // A hit returns the cached value even when it is null.
            if (_cache.TryGetValue(path, out var rig)) return rig; // 也缓存「没有」的结果
            // Created on the first load that reaches this point; kept inactive so prototypes never
            // render, and preserved across scene loads.
            if (_park == null)
            { _park = new GameObject("NPC原型（不显示）"); _park.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_park); }
            rig = null;   // 档不在（且不在下载）也照样记「没模型」，下次不再去找
            try
            {
                if (File.Exists(path))
                {
                    rig = CharacterRig.Build(Take(path), Path.GetFileNameWithoutExtension(path), null);
                    // Passing false keeps the rig's local transform unchanged under the hidden
                    // parent.
                    rig.transform.SetParent(_park.transform, false);
                    Debug.Log($"[NPC模型] {npcId} → {Path.GetFileName(path)}（动作 {rig.ClipNames.Count} 个，缩放 {rig.ModelScale.x:0.##}）");
                }
                else if (ContentHooks.Pending(Root, path))
                    return null;   // 还在下载：不记，下到了再读
                else
                    Debug.LogWarning($"[NPC模型] 索引有 {npcId}，但档不在：{path}");
            }
            catch (Exception e) { Debug.LogWarning($"[NPC模型] {npcId} 载入失败：{e.Message}"); rig = null; }
            // Successes, missing files and failures are all cached; only the still-downloading
            // case above returns without caching, so a later Get tries again.
            _cache[path] = rig;
            return rig;
        }
    }
}
