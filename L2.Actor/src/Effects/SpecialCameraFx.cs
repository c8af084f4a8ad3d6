/*
 * Drives a scripted camera move from the session's event state. When SpecialCam is set and its
 * time window is open, LateUpdate records the camera pose once and builds an orbit around the
 * target's view, or around a point ahead of the camera. It then eases the camera toward that orbit
 * over CamTime, while the angles change over CamDuration. Once the window passes, it clears
 * SpecialCam and puts back the recorded pose. OnGUI draws letterbox bars while the effect is
 * active and CamWide is nonzero. Nothing happens until Init supplies the session.
 */
using System;
using L2.State;
using L2.State.Events;
using L2.Actor.Presence;
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>
    /// 特殊用途镜头：事件状态开启特殊镜头后，记下当前镜头姿态，按目标位置与朝向、
    /// 偏角/俯仰（随时间从 CamAngle1/CamAngle2 按 CamTurn/CamRise 变化）和距离 CamDist，
    /// 在 CamTime 内平滑把镜头移到目标周围；时间过了就还原。CamWide 非 0 时上下加黑边。
    /// 挂 Camera 上，排序 29000（晚于其它镜头脚本，姿态才能覆盖）。
    /// </summary>
    [DefaultExecutionOrder(29000)]
    public sealed class SpecialCameraFx : MonoBehaviour
    {
        public Camera Cam;
        public static bool On = true;
        /// <summary>偏向角是否以目标模型的朝向为基准；关掉则以世界正前方为基准。</summary>
        public static bool YawFromFacing = true;

        private GameSession _s; private ActorDirector _dir;
        /// <summary>
        /// The pose captured when the effect starts; it is both the blend origin and what is
        /// restored afterwards.
        /// </summary>
        private bool _active; private Vector3 _fromPos; private Quaternion _fromRot; private float _fromFov;

        public void Init(GameSession s, ActorDirector dir) { _s = s; _dir = dir; }
        /// <summary>
        /// A 1×1 black texture, created on first use and shared by all instances.
        /// </summary>
        static Texture2D _px;

        void LateUpdate()
        {
            var cam = Cam != null ? Cam : Camera.main;
            if (cam == null || _s == null) return;
            var ev = _s.Events;
            double since = (DateTime.UtcNow - ev.CamAt).TotalMilliseconds;
            // 特殊镜头进行中 → 锚定开始时的视角并移动；否则还原
            if (On && ev.SpecialCam && since <= Math.Max(1, ev.CamTime) + Math.Max(0, ev.CamDuration) + 50)
            {
                // The pose is captured only once per activation, so the blend always starts from
                // the pose before the effect.
                if (!_active)
                {
                    _active = true; _fromPos = cam.transform.position; _fromRot = cam.transform.rotation; _fromFov = cam.fieldOfView;
                }
                // 焦点：目标模型；模型还没起 → 镜头正前方 300 处
                var center = _fromPos + _fromRot * Vector3.forward * 300f; var yaw = Vector3.forward;
                if (_dir != null && _dir.Views.TryGetValue(ev.CamTarget, out var tv) && tv != null)
                {
                    center = tv.ViewPos + Vector3.up * 40f;
                    // Facing is flattened to the ground plane; if it is almost vertical, world
                    // forward is used instead.
                    var f = tv.transform.forward; f.y = 0; yaw = f.sqrMagnitude < 1e-4f ? Vector3.forward : f.normalized;
                }
                // Progress over CamDuration, counted from the end of CamTime. With CamTime 500,
                // CamDuration 1000 and 1000 ms elapsed, t is 0.5.
                float t = (float) Math.Max(0, since - ev.CamTime) / Mathf.Max(1, ev.CamDuration);
                t = Mathf.Clamp01(t);
                // The value named pitch is added to the yaw, and the value named dist is the
                // elevation angle.
                float pitch = ev.CamAngle1 + ev.CamTurn * t, dist = ev.CamAngle2 + ev.CamRise * t;
                float yawR = YawFromFacing ? Mathf.Atan2(yaw.x, yaw.z) * Mathf.Rad2Deg : 0f;
                // Negating the elevation lifts the camera above the focus for positive values; the
                // camera sits along this direction and then looks back at the center.
                var rot = Quaternion.Euler(-dist, yawR + pitch, 0f);
                // The orbit radius is at least 30.
                float d = Mathf.Max(30f, ev.CamDist);
                var pos = center + rot * Vector3.forward * d;
                var look = Quaternion.LookRotation(center - pos, Vector3.up);
                float k = ev.CamTime > 0 ? Mathf.Clamp01((float) since / ev.CamTime) : 1f; // 镜头换姿先慢后快再慢
                // This is smoothstep: 0.25 becomes 0.15625 and 0.5 stays 0.5. A CamTime of 0 or
                // less jumps straight to the target pose.
                k = k * k * (3f - 2f * k);
                cam.transform.position = Vector3.Lerp(_fromPos, pos, k);
                cam.transform.rotation = Quaternion.Slerp(_fromRot, look, k);
                return;
            }
            // The flag is cleared only after the full window has passed, so turning On off
            // mid-effect restores the pose but leaves the flag set until then.
            if (ev.SpecialCam && since > ev.CamTime + ev.CamDuration + 50)
                ev.SpecialCam = false;
            if (_active)
            {
                _active = false; cam.fieldOfView = _fromFov; cam.transform.position = _fromPos; cam.transform.rotation = _fromRot;
            }
        }

        void OnGUI()
        {
            // Drawing only on Repaint events avoids drawing the bars once per GUI event.
            if (!_active || _s == null || _s.Events.CamWide == 0 || Event.current.type != EventType.Repaint) return;
            if (_px == null) { _px = new Texture2D(1, 1); _px.SetPixel(0, 0, Color.black); _px.Apply(); }
            GUI.depth = 50;
            // Each bar covers 11% of the screen height, at the top and the bottom.
            float bar = Screen.height * 0.11f;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, bar), _px);
            GUI.DrawTexture(new Rect(0, Screen.height - bar, Screen.width, bar), _px);
        }
    }
}
