/*
 * Loads one pair of prototype characters per race key from two GLB files and builds previews by
 * cloning them. Prefetch queues background reads that pass one at a time through a gate. On the
 * main thread, Take either uses a finished read, waits for one in progress, or marks an unstarted
 * one to be dropped and reads the file itself. Prototypes sit under a hidden object that survives
 * scene loads and are cached per key, including the MFighter fallback for keys whose main file is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using L2.Actor.Model;
using L2.Data.Common;
using UnityEngine;
using System.Threading;
using System.Threading.Tasks;

namespace L2.Actor.Presence;

/// <summary>
/// 各种族的角色原型。GLB 在后台 Task 里预读，主线程取用时优先用预读结果。
/// </summary>
public static class RaceModels
{
    /// <summary>
    /// 角色 GLB 所在的目录，由组装层在启动前设置。
    /// </summary>
    public static string AnimationsDir;

    // 后台预读的 GLB。Take() 时若后台正在读就等它；还没开始读就标记丢弃，自己读那份，免得读两次。
    static readonly Dictionary<string, Task<GlbFile>> _pre = new();
    /// <summary>
    /// _drop and _running are both guarded by locking _drop: _drop marks reads that should give up,
    /// and _running marks reads currently on disk.
    /// </summary>
    static readonly HashSet<string> _drop = new();
    static readonly SemaphoreSlim _gate = new(1);   // 只开一个读盘任务；HDD 开两个会同时拖慢两份
    static readonly HashSet<string> _running = new();   // 后台读取中的，不能再开一个

    static GameObject _park;                 // 存原型的地方，场景里看不见
    static readonly Dictionary<string, (CharacterRig Fine, CharacterRig Main)> _cache = new();

    /// <summary>
    /// 后台预读各键的 -绑骨 / -加细 两包 GLB，一次只读一个。
    /// </summary>
    public static void Prefetch(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            // Keys already built, and paths already queued, are skipped, so repeated calls queue
            // no duplicate reads.
            if (string.IsNullOrEmpty(key) || _cache.ContainsKey(key)) continue;
            foreach (var suf in new[] { MainGlb, FineGlb })
            {
                var p = Path.Combine(AnimationsDir ?? "", key + suf);
                if (_pre.ContainsKey(p) || !File.Exists(p)) continue;
                // Each task holds the gate for its whole read, so only one file is read at a time.
                _pre[p] = Task.Run(() =>
                {
                    _gate.Wait();
                    try
                    {
                        // Checking _drop and marking _running under one lock means Take finds each
                        // read either cancelled or running, never in between.
                        lock (_drop) { if (_drop.Remove(p)) return null; _running.Add(p); }
                        return new GlbFile(File.ReadAllBytes(p));
                    }
                    finally { lock (_drop) _running.Remove(p); _gate.Release(); }
                });
            }
        }
    }

    /// <summary>
    /// 后台先读目录里的全部种族；first 排在最前。
    /// </summary>
    public static void PrefetchAll(string first = null)
    {
        if (string.IsNullOrEmpty(AnimationsDir) || !Directory.Exists(AnimationsDir)) return;
        var keys = new List<string>();
        if (!string.IsNullOrEmpty(first)) keys.Add(first);
        // The key is the file name minus the main suffix; first goes at the front and is not added
        // again.
        foreach (var f in Directory.GetFiles(AnimationsDir, "*" + MainGlb))
        {
            var n = Path.GetFileName(f);
            n = n.Substring(0, n.Length - MainGlb.Length);
            if (!keys.Contains(n)) keys.Add(n);
        }
        Prefetch(keys);
        Debug.Log($"[种族模型] 后台先读全部种族 {keys.Count} 族");
    }

    /// <summary>取 GLB：先用后台读的结果，没有再自己读。</summary>
    static GlbFile Take(string path)
    {
        // The entry is removed whichever branch follows, so a prefetched result is used at most
        // once.
        if (_pre.TryGetValue(path, out var t))
        {
            _pre.Remove(path);
            // A faulted task, or one that finished with null after being dropped, falls through to
            // a fresh read.
            if (t.IsCompleted && !t.IsFaulted && t.Result != null) return t.Result;
            // A running read is awaited; one that has not started is added to _drop, so its worker
            // returns null once it gets the gate and this thread reads the file instead.
            bool run; lock (_drop) run = _running.Contains(path);
            if (run)
            {
                // 后台正读：等它完成，别开第二份读盘
                try { t.Wait(); if (!t.IsFaulted && t.Result != null) return t.Result; }
                catch { }
            }
            else if (!t.IsCompleted) lock (_drop) _drop.Add(path);
        }
        // Read errors propagate to the catch in GetInner.
        return new GlbFile(File.ReadAllBytes(path));
    }

    // 绑骨包是原版骨架；加细包借绑骨的动画片。没有绑骨包时退回男战士。
    const string MainGlb = "-绑骨.glb";
    const string FineGlb = "-加细.glb";

    /// <summary>
    /// Class ids listed here choose the Magic or Shaman key for humans and orcs; any other id gets
    /// the fighter or orc body.
    /// </summary>
    static readonly HashSet<int> HumanMystic = new() { 10, 11, 12, 13, 14, 15, 16, 17, 94, 95, 96, 97, 98 };
    static readonly HashSet<int> OrcMystic = new() { 49, 50, 51, 52, 115, 116 };

    /// <summary>种族键：性别 + 种族（人族、兽人按职业分出法系）。</summary>
    public static string Key(int race, int sex, int classId)
    {
        // Sex 1 gives F and every other value gives M, so race 3, sex 1, class 50 gives "FShaman";
        // an unknown race always returns "MFighter".
        string g = sex == 1 ? "F" : "M";
        switch (race)
        {
            case 0: return g + (HumanMystic.Contains(classId) ? "Magic" : "Fighter");  // 人族
            case 1: return g + "Elf";                                                  // 精灵
            case 2: return g + "DarkElf";                                              // 黑精
            case 3: return g + (OrcMystic.Contains(classId) ? "Shaman" : "Orc");       // 兽人
            case 4: return g + "Dwarf";                                                // 矮人
            case 5: return g + "Kamael";                                               // 闇天使
            default: return "MFighter";
        }
    }

    /// <summary>种族名。</summary>
    public static string RaceName(int race) => race switch
    {
        5 => "闇天使",
        4 => "矮人",
        3 => "兽人",
        2 => "黑暗精灵",
        1 => "精灵",
        0 => "人类",
        _ => "?"
    };

    /// <summary>
    /// 取一对原型：(加细, 绑骨)。加细模型借绑骨的动画片。
    /// 该族没有绑骨包时退回男战士。
    /// </summary>
    // 墙钟账：耗时记进 ActorLoadClock
    public static (CharacterRig Fine, CharacterRig Main) Get(string key)
    {
        // Time is added in finally, so failed loads and cache hits are counted as well.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { return GetInner(key); }
        finally { ActorLoadClock.Race += sw.ElapsedMilliseconds; ActorLoadClock.RaceN++; }
    }

    static (CharacterRig Fine, CharacterRig Main) GetInner(string key)
    {
        if (_cache.TryGetValue(key, out var v)) return v;
        // The inactive parent keeps prototypes hidden, DontDestroyOnLoad keeps it across scene
        // loads, and it is created again if it has been destroyed.
        if (_park == null)
        {
            _park = new GameObject("种族原型（不显示）");
            _park.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_park);
        }

        CharacterRig race = null, raceFine = null;
        var path = Path.Combine(AnimationsDir ?? "", key + MainGlb);
        var pathFine = Path.Combine(AnimationsDir ?? "", key + FineGlb);
        try
        {
            if (File.Exists(path))
            {
                race = CharacterRig.Build(Take(path), key, null, null);
                race.transform.SetParent(_park.transform, false);
            }
            // The fine model is built only when the main one exists, and it reuses the main
            // model's clips.
            if (race != null && File.Exists(pathFine))
            {
                raceFine = CharacterRig.Build(Take(pathFine), key, null, race.Clips);
                raceFine.transform.SetParent(_park.transform, false);
            }
        }
        catch (Exception e)
        {
            // A failure keeps whatever was built before it; a missing main model falls back below.
            Debug.LogWarning($"[种族模型] " + key + " 载入失败：" + e.Message);
        }

        // The fallback is cached under this key, so the warning shows once per key; if MFighter
        // itself fails, both slots are null.
        if (race == null && key != "MFighter")
        {
            Debug.LogWarning($"[种族模型] 找不到 {path}，先用男战士");
            v = Get("MFighter");
            _cache[key] = v;
            return v;
        }

        // The tuple order is (fine, main), as Preview unpacks it.
        v = (raceFine, race);
        _cache[key] = v;
        Debug.Log($"[种族模型] {key}：原版" + (race != null ? "有" : "没有")
                  + "、加细" + (raceFine != null ? "有" : "没有"));
        return v;
    }

    /// <summary>
    /// 做一个预览角色：克隆原型，挂上装备和武器，播放站姿待机。
    /// </summary>
    public static CharacterRig Preview(string key, Transform parent, int rItem = 0, int lItem = 0, int[] armor = null, int poseR = -1, int poseL = -1)
    {
        var (raceFine, race) = Get(key);
        // The main model is cloned when present, otherwise the fine one; if both are missing the
        // result is null.
        var src = race ?? raceFine;
        if (src == null) return null;
        var r = CharacterRig.Clone(src, parent);
        r.FaceParentForward();
        r.gameObject.SetActive(true);
        if (armor != null) ArmorModels.Apply(r, key, armor);
        WeaponModels.Attach(r, rItem, lItem);
        // 按左右手武器取站姿；找不到就退到 Wait_1HS / Wait
        var pose = WeaponModels.Stance(poseR >= 0 ? poseR : rItem, poseL >= 0 ? poseL : lItem);
        // Clip names are tried in order: the weapon stance, then Wait_1HS, then Wait; if none
        // exists, nothing plays.
        var wait = r.FindClip("Wait_" + pose, "Wait_1HS", "Wait");
        if (wait != null) r.Play(wait, true, false, 0.15f);
        return r;
    }
}
