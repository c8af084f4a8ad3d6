/*
 * Holds the current tier index into All and raises Changed only when Set actually moves it; Cycle
 * and StepDown both go through Set. It also tracks a scene transition as a start time plus a
 * duration, read back as Scene3DProgress, and an optional eye point read through EyeOr. FadeOut
 * and FadeInOut turn distances into the four-value fade vector; FadeOut's two negative fade-in
 * values mean the object is fully shown from distance 0.
 */
using System;
using UnityEngine;

namespace L2.World.Render
{
    /// <summary>
    /// 画面显示等级：几档固定的距离表（由低到高），当前一档决定雾、载入范围、静态物件与人物的远近显隐。
    /// 另外管两件全局的事：场景转场进度（Scene3DProgress）与「眼睛」位置（距离从哪里量）。
    /// 只在主线程用。
    /// </summary>
    public static class DisplayTiers
    {
        /// <summary>由低到高；ScenePlayer 过场时切到最后一档。</summary>
        public static readonly TierSet[] All =
        {
            //          名称    雾起   雾终    带宽  小件R  加细   原版   剪影   名字  3D名额
            new TierSet("低",   1500f, 4000f,  0.2f, 150f, 400f,  900f,  1800f, 1000f, 15),
            new TierSet("中",   2500f, 6000f,  0.2f, 200f, 600f,  1400f, 2600f, 1200f, 30),
            new TierSet("高",   3500f, 9000f,  0.2f, 250f, 800f,  2000f, 3500f, 1400f, 50),
            new TierSet("极高", 5000f, 13000f, 0.2f, 300f, 1000f, 2600f, 4500f, 1600f, 80),
        };

        /// <summary>
        /// The index starts at 2, the third tier.
        /// </summary>
        static int _index = 2;
        public static int Index => _index;
        public static TierSet Current => All[_index];

        /// <summary>档位换了就发（雾、静态物件包络、人物距离跟着重算）。</summary>
        public static event Action Changed;

        /// <summary>换到第 i 档（超出范围的夹到两端）；与当前相同就什么都不做。</summary>
        public static void Set(int i)
        {
            // Clamp example: Set(7) becomes 3 and Set(-1) becomes 0.
            i = Mathf.Clamp(i, 0, All.Length - 1);
            if (i == _index) return;
            _index = i;
            Changed?.Invoke();
        }

        /// <summary>下一档，最高档之后回到最低。</summary>
        public static void Cycle() => Set((_index + 1) % All.Length);

        /// <summary>降一档；已经最低就返回 false。</summary>
        public static bool StepDown()
        {
            // At the lowest tier nothing is set and no event fires.
            if (_index <= 0) return false;
            Set(_index - 1);
            return true;
        }

        /// <summary>按当前一档铺线性雾；镜头远裁切面放到雾终点外 500（雾外的东西反正看不见）。</summary>
        public static void ApplyFog(Camera cam, Color color)
        {
            TierSet t = Current;
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogColor = color;
            RenderSettings.fogStartDistance = t.FogStart;
            RenderSettings.fogEndDistance = t.FogEnd;
            // Example: a tier with fog end 9000 gives a far clip plane of 9500. With a null camera
            // only the fog settings change.
            if (cam != null) cam.farClipPlane = t.FogEnd + 500f;
        }

        // ── 场景转场 ──
        static float _sceneStart = float.NegativeInfinity, _sceneSecs;

        /// <summary>转场开始：Scene3DProgress 从 0 起，seconds 秒后到 1。</summary>
        public static void BeginSceneTransition(float seconds)
        {
            // Progress follows scaled game time through Time.time. A duration of 0 or less makes
            // Scene3DProgress read 1 at once.
            _sceneStart = Time.time;
            _sceneSecs = seconds;
        }

        /// <summary>转场结束（或被打断）：Scene3DProgress 立刻为 1。</summary>
        public static void CompleteSceneTransition()
        {
            // Setting the duration to 0 makes Scene3DProgress return 1 by its first check.
            _sceneStart = float.NegativeInfinity;
            _sceneSecs = 0f;
        }

        /// <summary>0 = 刚开始转场（人物压平、不拍照片），1 = 场景完全就绪；没有转场时是 1。</summary>
        public static float Scene3DProgress
            => _sceneSecs <= 0f ? 1f : Mathf.Clamp01((Time.time - _sceneStart) / _sceneSecs);

        // ── 眼睛：距离从哪里量 ──
        static bool _hasEye;
        static Vector3 _eye;

        /// <summary>距离改从这一点量（例如玩家头顶），而不是从镜头。</summary>
        public static void SetEye(Vector3 p) { _eye = p; _hasEye = true; }
        /// <summary>
        /// Clearing keeps the old point stored but ignores it until SetEye is called again.
        /// </summary>
        public static void ClearEye() { _hasEye = false; }
        /// <summary>设了眼睛就用它，否则用镜头位置；两者都没有时是原点。</summary>
        public static Vector3 EyeOr(Camera cam)
            => _hasEye ? _eye : cam != null ? cam.transform.position : Vector3.zero;

        // ── 着色器的 _Fade 包络：(淡入起, 淡入止, 淡出起, 淡出止)，按到眼睛的距离 ──

        /// <summary>一直显示，到 end 附近淡出：在 end ± band/2 之间由 1 降到 0。</summary>
        public static Vector4 FadeOut(float end, float band)
            => new Vector4(-2f, -1f, end - band * 0.5f, end + band * 0.5f);

        /// <summary>在 start ± startBand/2 之间淡入，在 end ± endBand/2 之间淡出。</summary>
        public static Vector4 FadeInOut(float start, float startBand, float end, float endBand)
            => new Vector4(start - startBand * 0.5f, start + startBand * 0.5f, end - endBand * 0.5f, end + endBand * 0.5f);
    }
}
