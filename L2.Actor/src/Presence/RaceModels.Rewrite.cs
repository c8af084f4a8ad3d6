/*
 * Picks and caches character prototypes for each race key. Key turns race, sex and class into a
 * key such as "FElf". GetInner builds the key's bind file as the original rig and, if present, its
 * refined file as a second rig that borrows the original's clips. It parks both under a hidden
 * object and caches them as (refined, original), and a key without a bind file falls back to the
 * MFighter pair. Prefetch and PrefetchAll queue background reads that run one at a time and are
 * handed over through Take; Preview clones a prototype, then equips and poses it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using UnityEngine;
using L2.Actor.Model;
using L2.Data.Common;

namespace L2.Actor.Presence
{
    // 游戏里用哪一把种族模型：按种族、性别、职业挑档，做成原型缓存，可在后台先读。
    public static class RaceModels
    {
        /// <summary>
        /// Pending reads keyed by full file path; within this class only Take removes an entry.
        /// </summary>
        static readonly Dictionary<string, System.Threading.Tasks.Task<GlbFile>> _pre =
            new Dictionary<string, System.Threading.Tasks.Task<GlbFile>>();
        static readonly HashSet<string> _drop = new HashSet<string>();
        // 一次 1 张
        static readonly System.Threading.SemaphoreSlim _gate = new System.Threading.SemaphoreSlim(1);
        static readonly HashSet<string> _running = new HashSet<string>();
        static GameObject _park;

        /// <summary>
        /// NpcModels and SkillAnims also use this to find their files; a null value is combined as
        /// an empty string, which gives relative paths.
        /// </summary>
        public static string AnimationsDir;

        public static void Prefetch(IEnumerable<string> keys)
        {
            foreach (string k in keys)
            {
                // Keys already built are skipped; otherwise both the bind file and the refined
                // file are queued when they exist. Example: "FElf" queues FElf-绑骨.glb and
                // FElf-加细.glb under AnimationsDir.
                if (string.IsNullOrEmpty(k) || _cache.ContainsKey(k)) continue;
                foreach (var suffix in new[] { "-绑骨.glb", "-加细.glb" })
                {
                    string path = System.IO.Path.Combine(AnimationsDir ?? "", k + suffix);
                    if (_pre.ContainsKey(path) || !System.IO.File.Exists(path)) continue;
                    _pre[path] = Task.Run(delegate
                    {
                        _gate.Wait();
                        try
                        {
                            // Under one lock, a path that Take claimed while it was queued is
                            // dropped and the task returns null; otherwise the path is marked as
                            // running.
                            lock (_drop) { if (_drop.Remove(path)) return null; _running.Add(path); }
                            byte[] raw = System.IO.File.ReadAllBytes(path);
                            return new GlbFile(raw);
                        }
                        finally { lock (_drop) _running.Remove(path); _gate.Release(); }
                    });
                }
            }
        }
        // 把全部种族排到后台先读；first 排在最前面。
        public static void PrefetchAll(string first = null)
        {
            // Without an existing directory, nothing is queued and nothing is logged.
            if (string.IsNullOrEmpty(AnimationsDir) || !System.IO.Directory.Exists(AnimationsDir)) return;
            var keys = new List<string>();
            if (!string.IsNullOrEmpty(first)) keys.Add(first);
            foreach (var f in System.IO.Directory.GetFiles(AnimationsDir, "*-绑骨.glb"))
            {
                string k = System.IO.Path.GetFileName(f);
                // Strips the suffix, so "MFighter-绑骨.glb" gives "MFighter"; only races with a bind
                // file are found, and first is not added twice.
                k = k.Substring(0, k.Length - "-绑骨.glb".Length);
                if (!keys.Contains(k)) keys.Add(k);
            }
            Prefetch(keys);
            UnityEngine.Debug.Log("[种族模型] 后台先读全部种族 " + keys.Count + " 族");
        }
        /// <summary>
        /// Uses the same hand-off as NpcModels.Take: use a finished result, wait for a running
        /// read, cancel a queued one, and otherwise read the file here.
        /// </summary>
        static GlbFile Take(string path)
        {
            Task<GlbFile> task;
            if (_pre.TryGetValue(path, out task))
            {
                _pre.Remove(path);
                if (task.IsCompleted && !task.IsFaulted && task.Result != null) return task.Result;
                bool inFlight; lock (_drop) inFlight = _running.Contains(path);
                if (inFlight)
                {
                    // 预读已经在跑：等它、不再自己读第二份
                    try { task.Wait(); if (!task.IsFaulted && task.Result != null) return task.Result; }
                    catch { /* 落到下面重读 */ }
                }
                else if (!task.IsCompleted) lock (_drop) _drop.Add(path);  // 还在排队、正式要了，让预读跳过
            }
            return new GlbFile(System.IO.File.ReadAllBytes(path));
        }
        /// <summary>
        /// Sex 1 gives F and any other value gives M. Example: race 3, sex 1, class 50 gives
        /// "FShaman", and race 0, sex 0, class 20 gives "MFighter"; an unknown race gives
        /// "MFighter" whatever the sex.
        /// </summary>
        public static string Key(int race, int sex, int classId)
        {
            string s = (sex == 1) ? "F" : "M";
            switch (race)
            {
                case 0: return s + (HumanMystic.Contains(classId) ? "Magic" : "Fighter");   // 10,11,12,13,14,15,16,17,94-98
                case 1: return s + "Elf";
                case 2: return s + "DarkElf";
                case 3: return s + (OrcMystic.Contains(classId) ? "Shaman" : "Orc");       // 49,50,51,52,115,116
                case 4: return s + "Dwarf";
            case 5: return s + "Kamael";   // 闇天使
            }
            return "MFighter";
        }
        public static string RaceName(int race)
        {
            switch (race) { case 0: return "人类"; case 1: return "精灵"; case 2: return "黑暗精灵"; case 3: return "兽人"; case 4: return "矮人"; case 5: return "闇天使"; }
            return "?";
        }

        /// <summary>
        /// Item1 is the refined rig and Item2 the original; either can be null, and a key that fell
        /// back holds the MFighter pair.
        /// </summary>
        static readonly Dictionary<string, ValueTuple<CharacterRig, CharacterRig>> _cache = new Dictionary<string, ValueTuple<CharacterRig, CharacterRig>>();

        static readonly HashSet<int> HumanMystic = new HashSet<int>(new int[] { 10, 11, 12, 13, 14, 15, 16, 17, 94, 95, 96, 97, 98 });
        static readonly HashSet<int> OrcMystic = new HashSet<int>(new int[] { 49, 50, 51, 52, 115, 116 });

        /// <summary>
        /// Every call is timed and counted, cache hits included; a fallback to MFighter calls Get
        /// again and so is counted twice.
        /// </summary>
        public static System.ValueTuple<CharacterRig, CharacterRig> Get(string key)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try { return GetInner(key); }
            finally { ActorLoadClock.Race += sw.ElapsedMilliseconds; ActorLoadClock.RaceN++; }
        }
        static System.ValueTuple<CharacterRig, CharacterRig> GetInner(string key)
        {
            ValueTuple<CharacterRig, CharacterRig> pair;
            if (_cache.TryGetValue(key, out pair)) return pair;

            if (_park == null) { _park = new GameObject("种族原型（不显示）"); _park.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_park); }

            CharacterRig orig = null, crit = null;
            // 原版用绑骨档；加细档借原版的动作。
            var defs = new[] { new { bind = key + "-绑骨.glb", add = key + "-加细.glb" } };
            foreach (var def in defs)
            {
                string bindGlb = System.IO.Path.Combine(AnimationsDir ?? "", def.bind);
                string addGlb = System.IO.Path.Combine(AnimationsDir ?? "", def.add);
                // An exception logs and keeps whatever was already built, so a failed refined file
                // still leaves the original in place.
                try
                {
                    if (orig == null && System.IO.File.Exists(bindGlb))
                    {
                        orig = CharacterRig.Build(Take(bindGlb), key, null, null);
                        orig.transform.SetParent(_park.transform, false);
                    }
                    if (orig != null && System.IO.File.Exists(addGlb))
                    {
                        // The refined rig reuses the original's clips, so it is only built when
                        // the original loaded.
                        crit = CharacterRig.Build(Take(addGlb), key, null, orig.Clips);
                        crit.transform.SetParent(_park.transform, false);
                    }
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[种族模型] " + key + " 载入失败：" + e.Message); }
            }
            // The fallback pair is also cached under this key, so the missing file is not looked
            // for again; for MFighter itself this branch is skipped and a (null, null) pair is
            // cached.
            if (orig == null && key != "MFighter")
            {
                // 这一族没有档：先用男战士
                UnityEngine.Debug.LogWarning("[种族模型] 找不到 " + System.IO.Path.Combine(AnimationsDir ?? "", key + "-绑骨.glb") + "，先用男战士");
                pair = Get("MFighter");
                _cache[key] = pair;
                return pair;
            }
            pair = new ValueTuple<CharacterRig, CharacterRig>(crit, orig);
            _cache[key] = pair;
            UnityEngine.Debug.Log("[种族模型] " + key + "：原版" + (orig != null ? "有" : "没有") + "、加细" + (crit != null ? "有" : "没有"));
            return pair;
        }

        /// <summary>
        /// poseR and poseL, when zero or more, replace the held item ids only when choosing the
        /// stance; the attached weapons still come from rItem and lItem.
        /// </summary>
        public static CharacterRig Preview(string key, Transform parent, int rItem = 0, int lItem = 0, int[] armor = null,
            int poseR = -1, int poseL = -1)
        {
            // Returns null when neither the key nor its fallback has a model.
            var pair = Get(key);
            // 先用原版、没有才用加细的
            var rig = pair.Item2 ?? pair.Item1;
            if (rig == null) return null;
            // The prototype stays inactive under the park; the clone goes under parent and is
            // switched on.
            var go = CharacterRig.Clone(rig, parent);
            go.FaceParentForward();
            go.gameObject.SetActive(true);
            if (armor != null) ArmorModels.Apply(go, key, armor);
            WeaponModels.Attach(go, rItem, lItem);
            // 按手上武器挑站姿，找不到就退到单手剑、再退到一般站立
            string stance = WeaponModels.Stance(poseR >= 0 ? poseR : rItem, poseL >= 0 ? poseL : lItem);
            string wc = go.FindClip(new[] { "Wait_" + stance, "Wait_1HS", "Wait" });
            // When no candidate clip exists, the clone is returned without any animation playing.
            if (wc != null) go.Play(wc, true, false, 0.15f);
            return go;
        }
    }
}
