/*
 * Keeps the jump motions by name; each motion holds per-race bone-name lists and Base64 rotation
 * data, and decodes that data once per race on first use. Get fills the shared table once through
 * Register. Race attaches one race's seven strings, in the fixed Order sequence, to motions
 * already in the table. Each motion may also carry a per-frame pelvis drop curve sampled by
 * normalized time u in 0..1, from which the crouch start and the lowest points are found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace L2.Actor.Presence;

/// <summary>
/// 轻功动作。各种族各有自己的骨架，各族都带一套（骨名 + 数据）。
/// 数据：int16 (帧, 骨, 4) 四元数，Base64 存放。
/// </summary>
public static partial class QinggongMotions
{
    static Dictionary<string, QinggongMotion> _all;

    public static QinggongMotion Get(string name)
    {
        // The table is assigned before Register runs, so if Register throws, the partly filled
        // table is kept and never retried; later lookups simply miss.
        if (_all is null)
        {
            _all = new Dictionary<string, QinggongMotion>();
            try
            {
                Register(_all);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[轻功] 动作表载入失败：{e.Message}");
            }
        }
        // Unknown names return null rather than throwing.
        return _all.TryGetValue(name, out var m) ? m : null;
    }

    static readonly string[] Order = { "FrontFlip", "Corkscrew", "Landing", "Jump", "Double", "Jump2", "Rise" };
    /// <summary>
    /// 某族的动作表。七段顺序与 Order 一一对应
    /// （FrontFlip, Corkscrew, Landing, Jump, Double, Jump2, Rise）。
    /// </summary>
    static void Race(Dictionary<string, QinggongMotion> d, string key, string[] bones,
        string[] riseBones, params string[] perClip)
    {
        // Strings past the seventh are ignored, and a shorter list leaves the later motions
        // without this race.
        for (int i = 0; i < perClip.Length && i < Order.Length; i++)
        {
            // A name not yet in the table is skipped, so motions must exist before Race runs; Rise
            // takes riseBones and the other six share bones.
            if (d.TryGetValue(Order[i], out var m))
                m.Races[key] = (Order[i] == "Rise" ? riseBones : bones, perClip[i]);
        }
    }
}

/// <summary>一段轻功。</summary>
public sealed class QinggongMotion
{
    public readonly string Name;
    public readonly float Fps;
    public readonly int Frames;
    /// <summary>浮空段进出的归一化时刻。</summary>
    public readonly float AirStart, AirEnd;
    /// <summary>
    /// Frames are 1/Fps apart, so 31 frames at 30 fps give a length of 1 second.
    /// </summary>
    public float Length => (Frames - 1) / Fps;

    readonly Dictionary<string, short[]> _decoded = new();

    /// <summary>
    /// Drop index i stands for u = i/(Length-1); the methods below treat null or too-short arrays
    /// as having no curve.
    /// </summary>
    public float[] Drop;

    /// <summary>起跳下蹲的开始时刻——数据里骨盆先于离地下沉。</summary>
    public float CrouchStart()
    {
        if (Drop is null || Drop.Length < 2) return AirStart;
        // k is the lift-off frame; s walks forward while the drop stays at or below 0.02. For
        // example, with 11 samples and AirStart 0.5, k is 5; if Drop[3] is the first above 0.02,
        // the result is 2/10 = 0.2, and it is never later than AirStart.
        int k = Mathf.RoundToInt(AirStart * (Drop.Length - 1));
        int s = 0;
        while (s < k && Drop[s] <= 0.02f) s++;
        return Mathf.Min(AirStart, Mathf.Max(0, s - 1) / (float)(Drop.Length - 1));
    }

    /// <summary>u0~u1 之间坠落最深的归一化时刻；找不到明显低点时取中点。</summary>
    public float LowestBetween(float u0, float u1)
    {
        float mid = (u0 + u1) * 0.5f;
        if (Drop is null || Drop.Length < 3 || u1 <= u0) return mid;
        int n = Drop.Length - 1;
        int a = Mathf.RoundToInt(u0 * n), b = Mathf.RoundToInt(u1 * n);
        int m = a;
        // m keeps the first frame with the largest drop; a peak on either end, or one shallower
        // than 0.01, counts as no clear low point.
        for (int f = a; f <= b; f++)
            if (Drop[f] > Drop[m]) m = f;
        if (m <= a || m >= b || Drop[m] < 0.01f) return mid;
        return (float)m / n;
    }

    /// <summary>骨盆坠落量（按 u 在帧间插值）。</summary>
    public float DropAt(float u)
    {
        if (Drop is null || Drop.Length == 0) return 0f;
        // With 5 samples and u = 0.6, f is 2.4, so the result lies 40% of the way from Drop[2] to
        // Drop[3]; at u = 1 both indices land on the last sample.
        float f = Mathf.Clamp01(u) * (Drop.Length - 1);
        int i = (int)f;
        return Mathf.Lerp(Drop[i], Drop[Mathf.Min(Drop.Length - 1, i + 1)], f - i);
    }

    public QinggongMotion(string name, float fps, int frames, float airStart, float airEnd)
    {
        Name = name; Fps = fps; Frames = frames; AirStart = airStart; AirEnd = airEnd;
    }

    /// <summary>动作表（种族 -> (骨名数组, Base64 数据)）。各族骨名不同。</summary>
    internal readonly Dictionary<string, (string[] Bones, string Data)> Races = new();

    /// <summary>取某族的解码数据。</summary>
    internal short[] Data(string race, out string[] bones)
    {
        bones = null;
        if (!Races.TryGetValue(race, out var e)) return null;
        bones = e.Bones;
        if (_decoded.TryGetValue(race, out var d)) return d;
        // Each pair of bytes becomes one int16, and the array is cached so later calls return the
        // same instance.
        var raw = Convert.FromBase64String(e.Data);
        d = new short[raw.Length / 2];
        Buffer.BlockCopy(raw, 0, d, 0, raw.Length);
        _decoded[race] = d;
        return d;
    }
}
