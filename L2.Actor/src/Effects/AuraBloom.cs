/*
 * Renders every registered aura mesh into a quarter-resolution texture, blurs it by ping-ponging
 * two shader passes, and composites it over the camera image as a post-process. Sources is a
 * static list that is read on each frame. When there is no drawable source or the shader is
 * missing, the image passes through unchanged. A single timer throttles both log messages to one
 * every five seconds.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace L2.Actor.Effects
{
    /// <summary>把光壳的「晕」画在整个场景上面（全局辉光）。
    ///
    /// 做法：光壳部件画到一张四分之一分辨率的小纹理里，
    /// 多遍模糊，再叠加回主图。
    ///
    /// 注册方式是显式的列表 + GameObject.activeInHierarchy，不依赖 Renderer.isVisible。</summary>
    [RequireComponent(typeof(Camera))]
    public sealed class AuraBloom : MonoBehaviour
    {
        /// <summary>
        /// Shared by every camera that carries this component. Destroyed entries are pruned at the
        /// start of each render.
        /// </summary>
        public static readonly List<AuraSource> Sources = new List<AuraSource>();

        public static float BloomScale = 4f;
        public static float FinalBlendOpacity = 64f;
        public static int Passes = 8;           // 模糊遍数
        public static float Spread = 1.6f;      // 每遍采样间距（像素）
        public static float Gain = 7f;          // 叠回主图时的强度

        Camera _cam;
        Material _mat;
        CommandBuffer _cb;

        /// <summary>
        /// One timer serves both the missing-shader message and the status message, so together
        /// they log at most once per five seconds.
        /// </summary>
        float _nextLog;
        void OnRenderImage(RenderTexture src, RenderTexture dst)
        {
            Sources.RemoveAll(static r => r == null);   // 清掉删过的
            if (_cam == null) _cam = GetComponent<Camera>();
            if (_mat == null)
            {
                var sh = Shader.Find("L2/AuraBloom");
                if (sh != null) _mat = new Material(sh);
            }
            bool any = false;
            foreach (var r in Sources)
                if (r.Mesh != null && r.Mat != null && r.gameObject.activeInHierarchy) { any = true; break; }
            if (!any || _mat == null)
            {
                // 没东西要泛光或着色器没找到：原样把底图传下去。
                // 缺着色器时隔 5 秒记一次日志。
                if (_mat == null && Time.realtimeSinceStartup > _nextLog)
                {
                    _nextLog = Time.realtimeSinceStartup + 5f;
                    EnchantGlow.LogPublic("放射：缺着色器 L2/AuraBloom");
                }
                Graphics.Blit(src, dst);
                return;
            }
            // Quarter size, clamped to at least 1 pixel: 1920x1080 gives 480x270.
            int w = Mathf.Max(1, src.width / 4), h = Mathf.Max(1, src.height / 4);
            // Only the glow target gets a depth buffer, because the meshes are drawn into it; the
            // blur target is only blitted.
            var a = RenderTexture.GetTemporary(w, h, 16, RenderTextureFormat.ARGB32);
            var b = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
            if (_cb == null) _cb = new CommandBuffer { name = "强化光放射" };
            // The buffer is reused across frames, so the previous frame's commands must be cleared
            // before recording.
            _cb.Clear();
            _cb.SetRenderTarget(a);
            _cb.ClearRenderTarget(true, true, Color.clear);
            // 用渲染这台相机的视图矩阵和 GPU 投影矩阵。
            _cb.SetViewProjectionMatrices(_cam.worldToCameraMatrix,
                GL.GetGPUProjectionMatrix(_cam.projectionMatrix, true));
            foreach (var x in Sources)
            {
                if (x.Mesh == null || x.Mat == null || !x.gameObject.activeInHierarchy) continue;
                // Every submesh is drawn with the source's single material.
                for (int s = 0; s < x.Mesh.subMeshCount; s++)
                    _cb.DrawMesh(x.Mesh, x.transform.localToWorldMatrix, x.Mat, s);
            }
            // Runs immediately, so the glow texture is filled before the blur blits below read it.
            Graphics.ExecuteCommandBuffer(_cb);

            _mat.SetFloat("_Spread", Spread);
            // Each pass blurs a into b with shader pass 0 and back with pass 1, so the result
            // always ends in a. With Passes at 0, the unblurred mesh image is composited.
            for (int i = 0; i < Passes; i++)
            {
                Graphics.Blit(a, b, _mat, 0);
                Graphics.Blit(b, a, _mat, 1);
            }
            _mat.SetTexture("_Glow", a);
            _mat.SetFloat("_Intensity", Gain);
            Graphics.Blit(src, dst, _mat, 2);

            if (Time.realtimeSinceStartup > _nextLog)
            {
                _nextLog = Time.realtimeSinceStartup + 5f;
                int n = 0;
                foreach (var x in Sources) if (x.gameObject.activeInHierarchy) n++;
                EnchantGlow.LogPublic($"放射在跑：镜头 {_cam.name}，光壳 {n} 个，图 {w}x{h}，扩散 {BloomScale}，推 {Spread}×{Passes}，亮度 {Gain}");
            }
            // Temporaries are returned on every frame that reaches this point; the early return
            // above never allocates them.
            RenderTexture.ReleaseTemporary(a);
            RenderTexture.ReleaseTemporary(b);
        }

        void OnDestroy() { _cb?.Release(); }
    }
}
