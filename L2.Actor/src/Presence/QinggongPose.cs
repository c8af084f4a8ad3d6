/*
 * Writes jump motion frames onto a character skeleton and offers three small pose corrections for
 * the moment before take-off. Apply takes the rig's race from its object name, decodes that race's
 * data and looks up its bones once per rig and name array. It then blends between the two frames
 * around u into each bone's local rotation. Upright, FlatFeet and LegsTogether instead turn bones
 * in world space by a fraction toward a goal direction. Each of the three finds its bones by
 * normalized name and caches them per rig in a table that is emptied once it holds more than 64
 * rigs.
 */
using System.Collections.Generic;
using L2.Actor.Model;
using UnityEngine;
using UnityEngine.Animations;

namespace L2.Actor.Presence;

/// <summary>
/// 把轻功动作数据贴到本体骨架上；另有起跳前扶正上身、摆平双脚、并拢双腿的小修正。
/// </summary>
public static class QinggongPose
{
    static string RaceOf(CharacterRig rig)
    {
        // The key is the object name up to the first '(' and trimmed, so "MElf (Clone)" gives
        // "MElf"; a name that starts with '(' is kept whole.
        var n = rig.gameObject.name;
        int p = n.IndexOf('(');
        return (p > 0 ? n.Substring(0, p) : n).Trim();
    }

    /// <summary>本体的种族键。</summary>
    public static string Race(CharacterRig rig) => rig == null ? "" : RaceOf(rig);

    /// <summary>
    /// 轻功开始前把本体上身扶正：脊椎→颈、颈→头两段分别按 spineFix / headFix 推向竖直。
    /// 都是身体骨，不动手指。
    /// </summary>
    public static void Upright(CharacterRig rig, float spineFix, float headFix)
    {
        // Keys match after spaces become underscores and letters are lowered, so "Bip01 Spine1"
        // matches "bip01_spine1"; the first live match wins.
        Transform F(string n)
        {
            foreach (var kv in rig.Bones)
                if (kv.Value != null && kv.Key.Replace(' ', '_').ToLowerInvariant() == n) return kv.Value;
            return null;
        }
        if (rig is null) return;
        // Missing bones are cached as null too, so a rig keeps its first lookup result until the
        // table is cleared.
        if (!_upright.TryGetValue(rig, out var b))
        {
            b = (F("bip01_spine1"), F("bip01_neck"), F("bip01_head"));
            if (_upright.Count > 64) _upright.Clear();
            _upright[rig] = b;
        }
        Vector3 up = Vector3.up;
        // A fix of 0 skips a segment and 1 turns it fully vertical. The neck-to-head direction is
        // measured after spine1 has turned, so the head step works on the already straightened
        // chain.
        if (spineFix > 0f && b.spine1 && b.neck)
        {
            Vector3 d = (b.neck.position - b.spine1.position).normalized;
            // Multiplying on the left applies the turn in world space, and everything below spine1
            // follows it.
            b.spine1.rotation = Quaternion.FromToRotation(d, Vector3.Slerp(d, up, spineFix)) * b.spine1.rotation;
        }
        if (headFix > 0f && b.neck && b.head)
        {
            Vector3 d = (b.head.position - b.neck.position).normalized;
            b.neck.rotation = Quaternion.FromToRotation(d, Vector3.Slerp(d, up, headFix)) * b.neck.rotation;
        }
    }

    /// <summary>
    /// 起跳前把脚摆平：足长方向转向前方、脚尖略朝下，再在水平面上对准前方。
    /// 只转 foot，脚尖随之跟上。
    /// </summary>
    public static void FlatFeet(CharacterRig rig, Vector3 forward, float w)
    {
        Transform F(string o)
        {
            foreach (var kv in rig.Bones)
                if (kv.Value != null && kv.Key.Replace(' ', '_').ToLowerInvariant() == o) return kv.Value;
            return null;
        }
        if (rig == null || w <= 0.001f) return;
        if (!_feet.TryGetValue(rig, out var b))
        {
            b = new[] { F("bip01_l_foot"), F("bip01_l_toe0"), F("bip01_r_foot"), F("bip01_r_toe0") };
            if (_feet.Count > 64) _feet.Clear();
            _feet[rig] = b;
        }
        // Only the horizontal part of forward counts, so a straight-up or straight-down forward
        // leaves the feet alone.
        forward.y = 0;
        if (forward.sqrMagnitude < 1e-6f) return;
        forward.Normalize();
        // 目标足向：沿前方，脚尖微微朝下
        var target = (forward - Vector3.up * 0.35f).normalized;
        for (int i = 0; i < 4; i += 2)
        {
            var foot = b[i];
            var toe = b[i + 1];
            if (foot == null || toe == null) continue;
            var cur = (toe.position - foot.position).normalized;
            if (cur.sqrMagnitude < 1e-6f) continue;
            // 把足的「足长方向」投影到过前方的竖直面上，算绕左右轴的偏角
            var axisSide = Vector3.Cross(Vector3.up, forward);
            var cp = Vector3.ProjectOnPlane(cur, axisSide);
            var tp = Vector3.ProjectOnPlane(target, axisSide);
            if (cp.sqrMagnitude < 1e-6f || tp.sqrMagnitude < 1e-6f) continue;
            // With w = 0.5 and a 30-degree pitch gap, the foot turns 15 degrees.
            float delta = Vector3.SignedAngle(cp, tp, axisSide) * w;
            foot.rotation = Quaternion.AngleAxis(delta, axisSide) * foot.rotation;
            // 水平朝向：足长方向在 XZ 面上对前方
            Vector3 c2 = toe.position - foot.position; c2.y = 0;
            if (c2.sqrMagnitude > 1e-6f)
            {
                float dy = Vector3.SignedAngle(c2.normalized, forward, Vector3.up) * w;
                foot.rotation = Quaternion.AngleAxis(dy, Vector3.up) * foot.rotation;
            }
        }
    }

    /// <summary>
    /// 起跳前双腿并拢。每条腿是 大腿/小腿/足 一条链，逐段去掉沿左右轴的分量（向外叉开的部分），
    /// 按 w 推过去。只动腿骨，不动上半身、不动手指。
    /// </summary>
    public static void LegsTogether(CharacterRig rig, Vector3 right, float w)
    {
        Transform F(string n)
        {
            foreach (var kv in rig.Bones)
                if (kv.Value != null && kv.Key.Replace(' ', '_').ToLowerInvariant() == n) return kv.Value;
            return null;
        }
        if (rig == null || w <= 0.001f) return;
        if (!_legs.TryGetValue(rig, out var b))
        {
            b = new[] { F("bip01_l_thigh"), F("bip01_l_calf"), F("bip01_r_thigh"), F("bip01_r_calf"), F("bip01_l_foot"), F("bip01_r_foot") };
            if (_legs.Count > 64) _legs.Clear();
            _legs[rig] = b;
        }
        // Only the horizontal part of right is used; a vertical right leaves the legs unchanged.
        right.y = 0;
        if (right.sqrMagnitude < 1e-6f) return;
        right.Normalize();
        for (int leg = 0; leg < 2; leg++)
        {
            // b holds left thigh, left calf, right thigh, right calf, left foot and right foot, so
            // leg 0 uses slots 0, 1, 4 and leg 1 uses slots 2, 3, 5.
            var th = b[leg * 2]; var ca = b[leg * 2 + 1]; var ft = b[4 + leg];
            if (th == null || ca == null || ft == null) continue;
            // 两段：大腿 骨盆->膝，小腿接足。逐段去掉沿左右轴的分量。
            var chain = new (Transform Bone, Transform Child)[]
            {
                (th, ca), (ca, ft),
            };
            // The thigh turns first and carries the calf and foot with it, so the calf segment is
            // measured afterwards from the updated positions.
            foreach (var (bone, child) in chain)
            {
                var dir = child.position - bone.position;
                if (dir.sqrMagnitude < 1e-6f) continue;
                // 当前方向里垂直于左右轴的分量，是要转到的方向
                var perp = dir - right * Vector3.Dot(dir, right);
                if (perp.sqrMagnitude < 1e-6f) continue;
                var goal = Vector3.Slerp(dir.normalized, perp.normalized, w);
                bone.rotation = Quaternion.FromToRotation(dir.normalized, goal) * bone.rotation;
            }
        }
    }

    /// <summary>
    /// Only checks that the rig's race has an entry; the data is not decoded here.
    /// </summary>
    public static bool Has(CharacterRig rig, QinggongMotion m)
        => rig != null && m != null && m.Races.ContainsKey(RaceOf(rig));

    /// <summary>
    /// Keyed by rig and name-array reference; Data always hands back the same array for a race, so
    /// repeated calls hit the cache.
    /// </summary>
    static readonly Dictionary<(CharacterRig, string[]), Transform[]> _cache = new();

    static readonly Dictionary<CharacterRig, (Transform spine1, Transform neck, Transform head)> _upright = new();
    static readonly Dictionary<CharacterRig, Transform[]> _feet = new();
    static readonly Dictionary<CharacterRig, Transform[]> _legs = new();

    /// <summary>按骨名取本体的骨（缓存；超过 128 条时清掉已销毁的本体）。</summary>
    static Transform[] Bones(CharacterRig rig, string[] names)
    {
        if (_cache.TryGetValue((rig, names), out var hit)) return hit;
        // Once there are more than 128 entries, only entries whose rig has been destroyed, which
        // compares equal to null in Unity, are removed; live entries stay.
        if (_cache.Count > 128)
        {
            var dead = new List<(CharacterRig, string[])>();
            foreach (var k in _cache.Keys)
                if (k.Item1 == null) dead.Add(k);
            foreach (var k in dead) _cache.Remove(k);
        }
        var r = new Transform[names.Length];
        for (int i = 0; i < names.Length; i++)
            rig.Bones.TryGetValue(names[i], out r[i]);
        _cache[(rig, names)] = r;
        return r;
    }

    /// <summary>
    /// 把第 u 帧贴上去（0~1），w 是权重。返回 false = 没有该动作的骨映射/数据。
    /// body 为 false 时跳过第一根骨。
    /// </summary>
    public static bool Apply(CharacterRig rig, QinggongMotion m, float u, float w, bool body = true)
    {
        if (rig is null || m is null || w <= 0.001f) return false;
        var d = m.Data(RaceOf(rig), out var boneNames);
        if (d is null) return false;
        var bones = Bones(rig, boneNames);
        int nb = boneNames.Length;

        // With 21 frames and u = 0.33, f is 6.6, so frames 6 and 7 are blended at 0.6; at u = 1,
        // i1 is clamped onto the last frame.
        float f = Mathf.Clamp01(u) * (m.Frames - 1);
        int i0 = Mathf.Min(m.Frames - 1, (int)f), i1 = Mathf.Min(m.Frames - 1, i0 + 1);
        float a = f - i0;
        // With body false, index 0, the first bone in the race's list, is left untouched.
        for (int bi = body ? 0 : 1; bi < nb; bi++)
        {
            var t = bones[bi];
            if (t is null) continue;
            // Data is laid out as frame, then bone, then four components in x, y, z, w order;
            // dividing each int16 by 32768 maps it into about -1..1.
            int o0 = (i0 * nb + bi) * 4, o1 = (i1 * nb + bi) * 4;
            var q0 = new Quaternion(d[o0] / 32768f, d[o0 + 1] / 32768f, d[o0 + 2] / 32768f, d[o0 + 3] / 32768f);
            var q1 = new Quaternion(d[o1] / 32768f, d[o1 + 1] / 32768f, d[o1 + 2] / 32768f, d[o1 + 3] / 32768f);
            var q = Quaternion.Slerp(q0, q1, a);
            // w≥1 直接用数据，否则按 w 从当前朝向插过去
            t.localRotation = w >= 0.999f ? q : Quaternion.Slerp(t.localRotation, q, w);
        }
        return true;
    }
}
