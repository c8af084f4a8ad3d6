/*
 * Flies a one-shot projectile by lerping from From to To over Duration seconds, timed from its
 * first LateUpdate. A live Target moves To every frame, so the path's end point follows the
 * target. At u = 1 it disables itself, invokes OnArrive, then passes the object to FxLibrary.Kill.
 */
using System;
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>
    /// 一次性飞行：远程普攻的箭、投技能的弹头，每帧按时间在 From 与 To 之间插值。
    /// 有 Target 时 To 逐帧跟着目标走；Target 没了就停在最后的落点。
    /// Z 轴朝飞行方向；到点后触发 OnArrive，再交给 FxLibrary 回收。
    /// </summary>
    public sealed class FxMove : MonoBehaviour
    {
        public Vector3 From, To;
        public float Duration = 0.4f;
        /// <summary>活的落点：目标节点的逐帧位置；目标没了就冻在最后一帧。</summary>
        public Transform Target;
        /// <summary>离目标原点的偏移。</summary>
        public Vector3 TargetOffset;
        public Action OnArrive;
        /// <summary>
        /// The value -1 means the flight has not started. The first LateUpdate stamps the start
        /// time rather than the frame the component was added.
        /// </summary>
        private float _t0 = -1;

        private void LateUpdate()
        {
            if (_t0 < 0) _t0 = Time.time;
            if (Target != null) To = Target.position + TargetOffset;   // 活的落点（逐帧）
            // A Duration of 0.001 or less jumps to u = 1, so the projectile arrives on its first
            // frame. For example, a Duration of 0.4 puts it halfway at 0.2 s.
            float u = Duration > 0.001f ? Mathf.Clamp01((Time.time - _t0) / Duration) : 1f;
            var p = Vector3.Lerp(From, To, u);
            var dir = To - From;
            // Rotation is skipped when From and To are within 0.1 units, because LookRotation
            // needs a non-zero direction.
            if (dir.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
            transform.position = p;
            if (u >= 1f)
            {
                enabled = false;
                OnArrive?.Invoke();                            // 到达回调先于回收
                FxLibrary.Kill(gameObject);
            }
        }
    }
}
