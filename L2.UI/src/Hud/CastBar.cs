/*
 * Draws an active prompt gauge as a centered 220-by-12 bar at a fixed fraction of the scaled
 * screen height, and skips null or inactive gauges.
 */
using L2.State.Prompts;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Hud
{
    /// <summary>咏唱条：显示施法进度。</summary>
    public sealed class CastBar
    {
        public float Bottom = 0.78f;   // 咏唱条顶边在屏幕高度中的比例位置
        public void Draw(PromptState p)
        {
            var g = p?.Gauge;
            if (g == null || !g.Active) return;
            float vw = Screen.width / L2Gui.S, vh = Screen.height / L2Gui.S;
            var rect = new Rect((vw - 220) / 2, vh * Bottom, 220, 12);
            // Color 1 picks HP, 0 picks MP, and any other value picks CP.
            string col = g.Color == 1 ? "HP" : g.Color == 0 ? "MP" : "CP";
            L2Gui.Gauge(rect, col, g.Progress, 1, "");
        }
    }
}
