/*
 * Draws a translucent dark pie wedge over a cell, with the covered share set by f, using 65 cached
 * 48x48 textures built on the first call.
 */
using UnityEngine;
namespace L2.UI.Common {
    public static class CoolSweep {
        static Texture2D[] _sweep;
        public static void Draw(Rect cell, float f){
            if (_sweep == null) {
                // Frame i covers i/64 of the circle, so frame 0 is empty and frame 64 is full.
                _sweep = new Texture2D[65];
                for (int i = 0; i <= 64; i++) {
                    var t = new Texture2D(48, 48, TextureFormat.RGBA32, false) {
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear
                    };
                    var px = new Color32[48 * 48];
                    float fr = i / 64f;
                    for (int y = 0; y < 48; y++)
                        for (int x = 0; x < 48; x++) {
                            float dx = x + 0.5f - 24f, dy = y + 0.5f - 24f;
                            // The swapped arguments measure the angle from the +y axis toward +x,
                            // as a fraction of a full turn.
                            float ang = Mathf.Atan2(dx, dy) / (Mathf.PI * 2f);
                            if (ang < 0f){ ang++; }
                            // With fr 0.25, pixels with ang from 0.75 to 1 are covered, which is
                            // one quadrant.
                            bool covered = ang >= 1f - fr;
                            px[y * 48 + x] = covered ? new Color32(0, 0, 0, 165) : new Color32(0, 0, 0, 0);
                        }
                    t.SetPixels32(px); t.Apply();
                    _sweep[i] = t;
                }
            }
            // An f of 0.5 picks frame 32, and f outside 0..1 is clamped.
            var tex = _sweep[Mathf.Clamp(Mathf.RoundToInt(f * 64f), 0, 64)];
            // The rectangle is inset by one unit on each side, leaving a margin around the wedge.
            GUI.DrawTexture(L2Gui.Scr(new Rect(cell.x + 1f, cell.y + 1f, cell.width - 2f, cell.height - 2f)), tex, ScaleMode.StretchToFill, true);
        }
    }
}
