/*
 * Loads NPC and monster models on demand by NPC id and keeps each built CharacterRig as a
 * prototype, cached by file path. LoadIndex fills the id-to-path map from two JSON index files on
 * first use. Get looks up the path, builds the rig from the GLB file that Take returns, and parks
 * it under a hidden inactive object. Prefetch queues background file reads, with at most two
 * running at once, which Take later uses, waits for or cancels. Trim runs at most once every five
 * seconds, discards old unclaimed prefetches and releases prototypes nobody uses. Only the two
 * path sets shared with the background tasks are guarded, by locking _preDrop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using L2.Actor.Model;
using L2.Data.Common;

namespace L2.Actor.Presence
{
    // NPC 和怪物的 3D 模型。
    // 按索引一次要一个，用到再读，做成原型缓存。
    public static class NpcModels
    {
        /// <summary>
        /// When null, Root falls back to the parent directory of RaceModels.AnimationsDir; when
        /// both are null, no index is loaded and every lookup misses.
        /// </summary>
        public static string ClientDataDir;
        /// <summary>
        /// Created on the first cache miss in GetInner, then deactivated and kept across scene
        /// loads; every prototype is parented here so it stays invisible.
        /// </summary>
        static GameObject _park;
        static Dictionary<int, string> _index;
        static float _nextTrim;

        /// <summary>
        /// Keyed by model file path rather than NPC id, so ids that share one file share one
        /// prototype; a null value records a missing file or a load that failed.
        /// </summary>
        static readonly Dictionary<string, CharacterRig> _cache = new Dictionary<string, CharacterRig>();

        // 要出现的 NPC 档在后台先读，轮到它出来的时候从这里拿就不用等读盘。
        sealed class Pre { public Task<GlbFile> Task; public float At; }
        static readonly Dictionary<string, Pre> _pre = new Dictionary<string, Pre>();
        /// <summary>
        /// Holds paths that Take claimed while their task was still waiting on the gate; such a
        /// task removes the path and returns null instead of reading.
        /// </summary>
        static readonly HashSet<string> _preDrop = new HashSet<string>();
        /// <summary>
        /// Holds paths whose task has passed the drop check and is reading, so Take waits for that
        /// read rather than starting a second one.
        /// </summary>
        static readonly HashSet<string> _preRunning = new HashSet<string>();
        /// <summary>
        /// Lets two reads run at a time; further tasks block inside Wait on a pool thread until one
        /// finishes.
        /// </summary>
        static readonly SemaphoreSlim _preGate = new SemaphoreSlim(2);

        // 客户端资料目录；没设就用动画目录的上一层。
        static string Root { get { return ClientDataDir ?? (RaceModels.AnimationsDir == null ? null : Path.GetDirectoryName(RaceModels.AnimationsDir)); } }
        // NPC 和怪物的模型索引各一份，读进同一张表。
        static void LoadIndex()
        {
            // The map is created before the Root check, so with no Root it stays empty but
            // non-null, and LoadIndex is not retried.
            _index = new Dictionary<int, string>();
            if (Root == null) return;
            // Monsters are read after NPCs, so an id listed in both files ends up with the monster
            // path.
            var dirs = new[] { new { dir = "Npcs", file = "NPC模型索引.json" }, new { dir = "Monsters", file = "怪物模型索引.json" } };
            foreach (var d in dirs)
            {
                string idxPath = Path.Combine(Path.Combine(Root, d.dir), d.file);
                if (!File.Exists(idxPath)) { Debug.Log("[NPC模型] 没有 " + idxPath + "（这一类还没转）"); continue; }
                // A read or parse failure only logs; entries already added, from this file or the
                // other one, are kept.
                try
                {
                    var raw = MiniJson.Parse(File.ReadAllText(idxPath)) as Dictionary<string, object>;
                    int n = 0;
                    if (raw != null) foreach (var kv in raw)
                    {
                        string model = MiniJson.S(kv.Value, "model");
                        int id;
                        // Entries are skipped when the key is not an integer or the "model" value
                        // comes back null. Example: key "1001" with model "a.glb" in the NPC file
                        // maps 1001 to Root/Npcs/a.glb.
                        if (model == null || !int.TryParse(kv.Key, out id)) continue;
                        _index[id] = Path.Combine(Path.Combine(Root, d.dir), model);
                        n++;
                    }
                    Debug.Log("[NPC模型] " + d.file + "：" + n + " 个 NPC");
                }
                catch (Exception e) { Debug.LogWarning("[NPC模型] 读 " + idxPath + " 失败：" + e.Message); }
            }
        }

        /// <summary>
        /// Checks the index and the file on disk on each call, without building or caching
        /// anything.
        /// </summary>
        public static bool Has(int npcId)
        {
            if (_index == null) LoadIndex();
            string p;
            return _index.TryGetValue(npcId, out p) && File.Exists(p);
        }

        // 索引里有、还没做、还没排上的，在后台先读档。
        public static void Prefetch(IEnumerable<int> npcIds)
        {
            if (_index == null) LoadIndex();
            float now = UnityEngine.Time.realtimeSinceStartup;
            foreach (var id in npcIds) { PreOne(id, now); }
        }
        static void PreOne(int npcId, float now)
        {
            {
                string path;
                // Nothing is queued for an unindexed id, a path already cached (even as a failed
                // null), a path already queued, or a file missing on disk.
                if (!_index.TryGetValue(npcId, out path) || _cache.ContainsKey(path) || _pre.ContainsKey(path) || !File.Exists(path)) return;
                string p = path;
                _pre[p] = new Pre { At = now, Task = Task.Run(delegate
                {
                    // The gate is taken inside the task, so a queued read already occupies a pool
                    // thread while it waits.
                    _preGate.Wait();
                    try
                    {
                        lock (_preDrop)
                        {
                            // 还没轮到就已经被要走了，主线程会自己读，这里跳过。
                            if (_preDrop.Remove(p)) return null;
                            _preRunning.Add(p);
                        }
                        // An exception here faults the task, and Take then reads the file itself.
                        return new GlbFile(File.ReadAllBytes(p));
                    }
                    finally { lock (_preDrop) _preRunning.Remove(p); _preGate.Release(); }
                }) };
            }
        }
        /// <summary>
        /// A finished non-null prefetch is used directly, a running read is waited for, and a
        /// still-queued read is marked in _preDrop so it skips itself; in every other case the file
        /// is read here.
        /// </summary>
        static GlbFile Take(string path)
        {
            Pre pre;
            if (_pre.TryGetValue(path, out pre))
            {
                // The entry is removed first, so each prefetch is handed out at most once.
                _pre.Remove(path);
                var t = pre.Task;
                if (t.IsCompleted && !t.IsFaulted && t.Result != null) return t.Result;
                bool inFlight; lock (_preDrop) inFlight = _preRunning.Contains(path);
                if (inFlight)  // 正在读、别让主线程也去读
                {
                    // Wait throws when the task faulted; the empty catch lets control fall through
                    // to the direct read.
                    try { t.Wait(); if (!t.IsFaulted && t.Result != null) return t.Result; } catch { }
                }
                else if (!t.IsCompleted) lock (_preDrop) _preDrop.Add(path);  // 还在排队，到时候跳过
            }
            return new GlbFile(File.ReadAllBytes(path));
        }
        // 排了超过 60 秒、已经读完却没人拿的预读作废。
        static void DropStalePrefetch(float now)
        {
            // Only entries queued more than 60 seconds ago whose task has finished are removed.
            // Keys are gathered first because the dictionary cannot change while it is being
            // enumerated.
            if (_pre.Count == 0) return;
            List<string> stale = null;
            foreach (var kv in _pre)
                if (now - kv.Value.At > 60f && kv.Value.Task.IsCompleted) (stale ?? (stale = new List<string>())).Add(kv.Key);
            if (stale != null) for (int i = 0; i < stale.Count; i++) _pre.Remove(stale[i]);
        }

        public static long Evicted;
        public static int LiveCount { get { return _cache.Count; } }

        // 没人用的原型：手机上留得少、放得快；桌机上多留。
        public static int IdleKeep = Application.isMobilePlatform ? 20 : 80;
        /// <summary>
        /// Idle prototypes beyond IdleKeep are released whatever their idle time; those within it
        /// are released only once idle for IdleSeconds.
        /// </summary>
        public static float IdleSeconds = Application.isMobilePlatform ? 30f : 90f;
        // 一次最多放几只。
        const int TrimBudget = 3;
        static readonly Dictionary<string, float> _idleSince = new Dictionary<string, float>();
        static readonly List<string> _drop = new List<string>();

        /// <summary>
        /// Example on desktop with 85 idle prototypes: the quota is 5, but TrimBudget stops the
        /// loop after the three oldest. With 10 idle the quota is negative, so only prototypes idle
        /// for at least 90 seconds go, oldest first, three at most.
        /// </summary>
        public static void Trim()
        {
            float now = UnityEngine.Time.realtimeSinceStartup;
            if (now < _nextTrim) return;
            _nextTrim = now + 5f;
            DropStalePrefetch(now);
            _drop.Clear();
            foreach (var kv in _cache)
            {
                var rig = kv.Value;
                // Null entries from failed loads are never tracked as idle, so they stay cached.
                if (rig == null) continue;
                // A prototype in use loses its idle mark, so its idle time starts again the next
                // time it is seen unused.
                if (rig.Uses > 0) { _idleSince.Remove(kv.Key); continue; }
                // The idle start is the first Trim run that sees zero uses, which can be up to
                // five seconds after it actually became unused.
                if (!_idleSince.ContainsKey(kv.Key)) _idleSince[kv.Key] = now;
            }
            if (_idleSince.Count == 0) return;
            // 按闲置起点排序、闲得最久的先放。
            var list = new List<KeyValuePair<string, float>>(_idleSince);
            list.Sort(delegate(KeyValuePair<string, float> a, KeyValuePair<string, float> b) { return a.Value.CompareTo(b.Value); });
            int quota = list.Count - IdleKeep;   // 超出保留数的名额
            for (int i = 0; i < list.Count; i++)
            {
                if (_drop.Count >= TrimBudget) break;
                // Because the list is sorted, once the quota is spent, the first entry that is too
                // young means every later one is younger too.
                if (quota <= 0 && now - list[i].Value < IdleSeconds) break;  // 名额用完、又没闲够久的先留着
                _drop.Add(list[i].Key);
                quota--;
            }
            for (int i = 0; i < _drop.Count; i++)
            {
                string k = _drop[i];
                _idleSince.Remove(k);
                CharacterRig rig;
                if (_cache.TryGetValue(k, out rig))
                {
                    // Removed before release, so the next Get for this path builds the prototype
                    // again from disk or a new prefetch.
                    _cache.Remove(k);
                    CharacterRig.ReleaseProto(rig);
                    Evicted++;
                }
            }
            if (_drop.Count > 0) UnityEngine.Debug.Log(string.Format(
                "[NPC模型] 放掉没人用的原型 {0} 种（现有 {1} 种、没人用 {2}，累计放 {3}）", _drop.Count, _cache.Count, _idleSince.Count, Evicted));
        }

        /// <summary>
        /// Every call is timed and counted, cache hits included, so NpcN counts requests rather
        /// than disk loads.
        /// </summary>
        public static CharacterRig Get(int npcId)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { return GetInner(npcId); }
            finally { ActorLoadClock.Npc += sw.ElapsedMilliseconds; ActorLoadClock.NpcN++; }
        }

        static CharacterRig GetInner(int npcId)
        {
            if (_index == null) LoadIndex();
            string path;
            if (!_index.TryGetValue(npcId, out path)) return null;

            CharacterRig rig;
            // A cached null is returned as it is, so a failed model is not tried again.
            if (_cache.TryGetValue(path, out rig)) return rig;

            if (_park == null) { _park = new GameObject("NPC原型（不显示）"); _park.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_park); }
            rig = null;
            try
            {
                if (File.Exists(path))
                {
                    rig = CharacterRig.Build(Take(path), Path.GetFileNameWithoutExtension(path), null, null);
                    // Parented under the inactive park so the prototype never renders.
                    rig.transform.SetParent(_park.transform, false);
                    UnityEngine.Debug.Log("[NPC模型] " + npcId + " → " + Path.GetFileName(path) + "（动作 " + rig.ClipNames.Count + " 个，缩放 " + rig.ModelScale.x.ToString("0.##") + "）");
                }
                else UnityEngine.Debug.LogWarning("[NPC模型] 索引有 " + npcId + "，但档不在：" + path);
            }
            catch (Exception e)
            {
                // Any failure during reading or building leaves rig null, and that null is cached
                // just like a missing file.
                UnityEngine.Debug.LogWarning("[NPC模型] " + npcId + " 载入失败：" + e.Message);
                rig = null;
            }
            // 载不出来也记住，不再重试
            _cache[path] = rig;
            return rig;
        }
    }
}
