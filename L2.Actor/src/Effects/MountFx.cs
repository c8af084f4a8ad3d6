/*
 * Puts a mount model under each riding player and raises the character to saddle height. Every
 * frame, Update reads the player's mount ID from _s.RideFish.Mounts and finds the child whose name
 * starts with Mark. It removes the child and lowers the character when the ID is 0. It replaces
 * the child when the ID in its name differs, at most once per 0.25 s tick. The lift for each view
 * key is kept in _lift and reapplied to the Lod transform every frame. The mount's clip follows
 * whether the player is moving.
 */
using System.Collections.Generic;
using L2.Actor.Model;
using L2.Actor.Presence;
using L2.State;
using L2.State.Objects;
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>
    /// 坐骑：骑乘中的玩家在身下挂坐骑模型（取 NPC 目录），并把角色抬到鞍高；
    /// 坐骑按移动与否播跑/走或待机动作。
    /// </summary>
    public sealed class MountFx : MonoBehaviour
    {
        public static bool On = true;
        /// <summary>角色抬高 = 坐骑模型高 × SaddleRatio。</summary>
        public static float SaddleRatio = 0.55f;

        private GameSession _s;
        private ActorDirector _dir;
        private float _next;
        private const string Mark = "坐骑 ";

        // 视图 key → 角色抬高量
        private readonly Dictionary<int, float> _lift = new Dictionary<int, float>();

        public void Init(GameSession s, ActorDirector dir) { _s = s; _dir = dir; }

        private void Update()
        {
            if (_s == null || _dir == null) return;
            const float rate = 0.25f;
            // gate is computed once per frame, so every view shares the same 0.25 s tick.
            bool gate = Time.time >= _next;
            if (gate) _next = Time.time + rate;
            foreach (var kv in _dir.Views)
            {
                var v = kv.Value;
                if (v == null || v.Lod == null) continue;
                int mount = 0;
                // mount stays 0 when the feature is off, the view is not a player, or the player
                // has no entry.
                if (On && v.Obj is PlayerObject po) _s.RideFish.Mounts.TryGetValue(po.ObjectId, out mount);
                Transform child = null;
                for (int i = 0; i < v.transform.childCount; i++)
                {
                    var c = v.transform.GetChild(i);
                    if (c.name.StartsWith(Mark)) { child = c; break; }
                }
                if (mount == 0)
                {
                    if (child != null) Destroy(child.gameObject);
                    // 下马：脚放回地面
                    if (_lift.Remove(kv.Key)) v.Lod.transform.localPosition = Vector3.zero;
                    continue;
                }
                // The child's name carries the mount ID, so a different ID swaps the model.
                // Without the tick, the view is skipped this frame, including its lift and
                // animation.
                if (child == null || child.name != Mark + mount)
                {
                    if (!gate) continue;                                  // 换模型限流
                    if (child != null) Destroy(child.gameObject);
                    var rig = NpcModels.Get(mount);                       // 坐骑模型取 NPC 目录
                    float h = 60f;
                    if (rig != null)
                    {
                        var m = CharacterRig.Clone(rig, v.transform);
                        m.name = Mark + mount;
                        m.FaceParentForward();
                        m.gameObject.SetActive(true);
                        h = Height(m);
                        child = m.transform;
                    }
                    else
                    {
                        var go = new GameObject(Mark + mount);            // 没模型也留占位，免得反复重试
                        go.transform.SetParent(v.transform, false);
                        child = go.transform;
                    }
                    // For example, the default height of 60 gives a lift of 60 × 0.55 = 33.
                    _lift[kv.Key] = h * SaddleRatio;
                }
                if (_lift.TryGetValue(kv.Key, out float lift)) v.Lod.transform.localPosition = Vector3.up * lift;
                var r = child.GetComponent<CharacterRig>();
                if (r != null)
                {
                    string want = v.Obj.Moving ? r.FindClip("Run", "Walk") : r.FindClip("Wait");
                    // Play is called only when the wanted clip differs from the current one, so
                    // the running clip is not restarted every frame.
                    if (want != null && r.Current != want) r.Play(want, true, false, 0.15f);
                }
            }
        }

        /// <summary>按蒙皮网格包围盒估坐骑高；没有或太小就用 60。</summary>
        private static float Height(CharacterRig rig)
        {
            var rs = rig.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            if (rs.Length == 0) return 60f;
            float h = 0;
            foreach (var r in rs)
                if (r.sharedMesh != null) h = Mathf.Max(h, r.sharedMesh.bounds.max.y * r.transform.lossyScale.y / Mathf.Max(1e-4f, rig.transform.lossyScale.y));
            // A result of 5 or less is treated as unusable and replaced by 60.
            return h <= 5f ? 60f : h;
        }
    }
}
