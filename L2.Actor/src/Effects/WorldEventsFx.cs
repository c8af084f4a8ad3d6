/*
 * Subscribes to the session's sound and quake events in Init and unsubscribes on destroy. Each
 * sound plays through the first SkillSounds found, at the object's view if there is one, else at
 * the given coordinates, else at the camera. A quake within 4000 units of the camera sets a timed
 * amplitude. LateUpdate then removes the previous frame's random offset and adds a new one that
 * fades linearly to zero.
 */
using L2.Actor.Presence;
using L2.State;
using UnityEngine;

namespace L2.Actor.Effects
{
    /// <summary>
    /// 把服务端的世界事件（PlaySound / Quake）演出来：
    /// 声音放在对象或坐标处，近处的震动晃摄像机。
    /// </summary>
    [DefaultExecutionOrder(30000)] // 最后跑，摄像机位置定完再叠震动
    public sealed class WorldEventsFx : MonoBehaviour
    {
        public static bool On = true;
        public Camera Cam;

        GameSession _s;
        ActorDirector _dir;
        SkillSounds _snd;
        /// <summary>
        /// Quake state: end time, total length and peak amplitude. A new quake replaces any running
        /// one.
        /// </summary>
        float _quakeUntil;
        float _quakeLen;
        float _quakeAmp;
        /// <summary>
        /// Offset added to the camera in the previous frame. It is removed first in LateUpdate, so
        /// the shake never accumulates.
        /// </summary>
        Vector3 _lastOffset;

        public void Init(GameSession s, ActorDirector dir)
        {
            _s = s;
            _dir = dir;
            s.Events.Sound += OnSound;
            s.Events.Quake += OnQuake;
        }

        void OnDestroy()
        {
            if (_s != null)
            {
                _s.Events.Sound -= OnSound;
                _s.Events.Quake -= OnQuake;
            }
        }

        void OnSound(string file, int obj, int x, int y, int z)
        {
            if (!On || string.IsNullOrEmpty(file)) return;
            if (_snd == null) _snd = FindFirstObjectByType<SkillSounds>();
            if (_snd == null) return;
            var cam = Cam != null ? Cam : Camera.main;
            var pos = cam != null ? cam.transform.position : Vector3.zero;
            if (obj != 0 && _dir != null && _dir.Views.TryGetValue(obj, out var v) && v != null)
                pos = v.ViewPos; // 有对象就放在对象处
            else if (x != 0 || y != 0)
                pos = World.Coords.WorldCoords.ToUnity(x, y, z);
            _snd.PlayAt(file, pos, 255f, 200f);
        }

        void OnQuake(int x, int y, int z, int intensity, float seconds)
        {
            if (!On) return;
            var cam = Cam != null ? Cam : Camera.main;
            if (cam == null) return;
            if ((cam.transform.position - World.Coords.WorldCoords.ToUnity(x, y, z)).magnitude > 4000f) return; // 远处的震动感觉不到
            _quakeLen = Mathf.Max(0.3f, seconds);
            _quakeUntil = Time.time + _quakeLen;
            // Example: intensity 80 clamps to 50, giving amplitude 30, and a duration of 0.1
            // seconds is raised to 0.3.
            _quakeAmp = Mathf.Clamp(intensity, 1, 50) * 0.6f;
        }

        void LateUpdate()
        {
            var cam = Cam != null ? Cam : Camera.main;
            if (cam == null) return;
            cam.transform.position -= _lastOffset;
            _lastOffset = Vector3.zero;
            if (Time.time >= _quakeUntil) return;
            // 线性衰减；直接叠在摄像机位置上，下一帧先撤掉
            float k = (_quakeUntil - Time.time) / _quakeLen;
            _lastOffset = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * _quakeAmp * k;
            cam.transform.position += _lastOffset;
        }
    }
}
