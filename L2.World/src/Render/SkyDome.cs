/*
 * Builds a sky material from the L2/Sky shader plus optional cloud and ring PNGs under
 * clientData/Sky, installs it as the skybox, and publishes the sun direction as a global shader
 * vector.
 */
using System.IO;
using UnityEngine;

namespace L2.World.Render
{
    /// <summary>天空：L2/Sky 着色器 + 云图 / 雾环 + 太阳方向；
    /// 设为 RenderSettings.skybox，主相机改成清除为天空。</summary>
    public static class SkyDome
    {
        public static Material Mat;

        /// <summary>从 clientData/Sky 下读 WhiteCloud.png、WhiteRing.png 建天空材质；没有 L2/Sky 着色器时返回 null</summary>
        public static Material Apply(string clientData, Light sun, Camera cam)
        {
            Shader shader = Shader.Find("L2/Sky");
            // Without the shader nothing is changed: no material, skybox or camera setting.
            if (shader == null) return null;
            Mat = new Material(shader);
            string def = Path.Combine(clientData, "Sky");
            string clouds = Path.Combine(def, "WhiteCloud.png");
            string ring = Path.Combine(def, "WhiteRing.png");
            Texture2D cloudTex = Load(clouds);
            Texture2D ringTex = Load(ring);
            // Clouds tile across the sky, so they repeat; the ring below is clamped.
            if (cloudTex != null) { cloudTex.wrapMode = TextureWrapMode.Repeat; Mat.SetTexture("_CloudTex", cloudTex); }
            else Mat.SetFloat("_CloudAmount", 0f); // 没图就别让云糊进天空去
            if (ringTex != null)
            {
                ringTex.wrapMode = TextureWrapMode.Clamp;
                Mat.SetTexture("_RingTex", ringTex);
                // _HasRing is switched on only when the ring image exists; otherwise the shader's
                // default applies.
                Mat.SetFloat("_HasRing", 1f);
            }
            RenderSettings.skybox = Mat;
            if (cam != null) cam.clearFlags = CameraClearFlags.Skybox;
            if (sun != null)
            {
                // 着色器要的是指向太阳的方向 = 光线方向取反
                var fwd = sun.transform.forward;
                // A light pointing straight down, forward (0, −1, 0), gives (0, 1, 0, 1), meaning
                // the sun is overhead.
                var v = new Vector4(-fwd.x, -fwd.y, -fwd.z, 1f);
                Shader.SetGlobalVector("_L2SunDir", v);
            }
            Debug.Log("[天空] 云图" + (cloudTex != null ? "有" : "没有")
                      + "、雾环" + (ringTex != null ? "有" : "没有") + "（" + def + "）");
            return Mat;
        }

        static Texture2D Load(string path)
        {
            if (!File.Exists(path)) return null;
            // The 2×2 size is a placeholder that LoadImage replaces with the file's real size.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 2;
            t.LoadImage(File.ReadAllBytes(path));
            return t;
        }
    }
}
