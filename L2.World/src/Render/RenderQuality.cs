/*
 * Sets global 4× MSAA and a 3000-unit shadow distance, then, if a camera is given, lets it use
 * MSAA and turns HDR off.
 */
using UnityEngine;

namespace L2.World.Render
{
    /// <summary>进世界时主镜头的画面设定（与画面显示等级无关的那部分）。</summary>
    public static class RenderQuality
    {
        /// <summary>
        /// 开 4 倍多重采样、不用 HDR（着色器都按 LDR 写）；阴影只画近处 3000 以内，远处交给雾。
        /// </summary>
        public static void Apply(Camera cam)
        {
            QualitySettings.antiAliasing = 4;
            QualitySettings.shadowDistance = 3000f;
            if (cam == null) return;
            cam.allowMSAA = true;
            cam.allowHDR = false;
        }
    }
}
