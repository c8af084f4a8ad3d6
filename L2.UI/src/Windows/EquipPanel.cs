/*
 * Draws the equipment tab in layers: background, character model texture, slot overlay, item icons
 * for each slot, and two rotate buttons. It returns which rotate button is held. The tab can be
 * widened by Spread on each side. W, ModelArea, BodyH and X shift the layout to match, and
 * Composite stretches the art into textures cached by name and width. Callers supply item and
 * enchant lookups keyed by slot number, and set TwoHanded. _held persists across calls, so a press
 * caught on MouseDown lasts until a later MouseUp.
 */
using System;
using System.Collections.Generic;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 角色面板状态窗「装备」分页（InventoryWnd_Equip）：角色模型 + 25 个槽 + 左右旋转钮。
    /// </summary>
    public static class EquipPanel
    {
        /// <summary>底图原尺寸。</summary>
        public const float BaseW = 211, H = 373;
        /// <summary>
        /// Width grows by Spread on both sides. For example, Spread 20 gives 251.
        /// </summary>
        public static float W => BaseW + 2 * Spread;
        /// <summary>角色模型区域（分页内坐标；伸宽时跟着变宽并顶到上缘）。</summary>
        public static Rect ModelArea => Spread > 0 ? new Rect(45f, 0f, 121f + 2f * Spread, 300)
                                                   : new Rect(45f, 14f, 121f, 286);
        /// <summary>脚底的 y（分页内坐标）。</summary>
        public const float FeetY = 267f;
        /// <summary>
        /// Body height grows by 1.1 per unit of Spread. For example, Spread 20 gives 200.
        /// </summary>
        public static float BodyH => 178f + Spread * 1.1f;

        /// <summary>把底图坐标换成伸宽后的：左栏不动，中段移 Spread，右栏（x≥150）移 2×Spread。</summary>
        private static float X(float x) => x < 50 ? x : x < 150 ? (x + Spread) : (x + 2 * Spread);

        /// <summary>
        /// Stretched textures keyed by texture name and rounded Spread. Entries are never removed,
        /// so each distinct width adds another texture.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> _comp = new Dictionary<string, Texture2D>();

        /// <summary>把底图在两处竖条上按伸宽量拉开，拼成一张新图（按名字与伸宽量缓存）；fill=false 时拉开的部分留成透明。</summary>
        private static Texture2D Composite(string name, float d, bool fill)
        {
            // Spread is rounded to whole pixels, so widths that round the same share a cache
            // entry. The output is 211 + 2·dd wide and 373 tall.
            int dd = Mathf.RoundToInt(d);
            int pw = 211 + 2 * dd, ph = 373;
            string key = name + "|" + dd;
            // A destroyed Unity texture compares equal to null, so a destroyed cache entry is
            // rebuilt rather than returned.
            if (_comp.TryGetValue(key, out var cached) && cached != null) return cached;

            var src = UiTex.Get(name);
            if (src == null) return null;
            Color32[] p;
            // GetPixels32 needs a readable texture. A non-readable source is therefore blitted
            // into a temporary RenderTexture and read back through a scratch Texture2D, which is
            // destroyed afterwards.
            if (src.isReadable) p = src.GetPixels32();
            else
            {
                var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The active RenderTexture is saved and restored so that later rendering is not
                // redirected into the temporary target.
                var save = RenderTexture.active;
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var t = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false);
                t.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                t.Apply();
                RenderTexture.active = save;
                RenderTexture.ReleaseTemporary(rt);
                p = t.GetPixels32();
                UnityEngine.Object.Destroy(t);
            }

            var o = new Color32[pw * ph];
            var transparent = new Color32(0, 0, 0, 0);
            for (int r = 0; r < ph; r++)
            {
                // Unity pixel arrays store row 0 at the bottom, so rows height−373 through
                // height−1 are the top 373 rows of the image.
                int sr = src.height - ph + r;                            // 取底图底部 373 行
                // When fill is false, rows with r ≥ 303 split at column 138 instead of 161.
                int jObj = !fill && ph - 1 - r < 70 ? 138 : 161;         // 第二处拉开的位置：槽图最底下 70 行在 138，其余在 161
                for (int c = 0; c < pw; c++)
                {
                    int sc; bool center = false;
                    // Worked example with dd 10 and jObj 161. Columns 0–49 copy directly, and
                    // 50–59 repeat column 50. Columns 60–170 copy from 50–160, and 171–180 repeat
                    // column 160. Columns 181–230 copy from 161–210.
                    if (c < 50) sc = c;                                    // 左部
                    else if (c < 50 + dd) { sc = 50; center = true; }      // 第一处拉开段，重复第 50 列
                    else if (c < jObj + dd) sc = c - dd;                    // 中段
                    else if (c < jObj + 2 * dd) { sc = jObj - 1; center = true; }   // 第二处拉开段，重复 jObj-1 列
                    else sc = c - 2 * dd;                                  // 右栏
                    // With fill false, the inserted columns become transparent, so the model drawn
                    // beneath shows through the slot overlay.
                    o[r * pw + c] = (center && !fill) ? transparent : p[sr * src.width + sc];
                }
            }
            var t2 = new Texture2D(pw, ph, TextureFormat.RGBA32, false);
            t2.wrapMode = TextureWrapMode.Clamp;
            t2.filterMode = FilterMode.Bilinear;
            cached = t2;
            cached.SetPixels32(o);
            // The pixels are uploaded and then dropped from CPU memory, so the cached texture can
            // no longer be read back.
            cached.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _comp[key] = cached;
            return cached;
        }

        /// <summary>左右两侧各往外伸宽的像素数（0=原尺寸）。</summary>

        public static float Spread = 0f;

        /// <summary>各槽：x,y,w,h 为分页内坐标（按底图原尺寸），slot 为槽位编号。</summary>
        public static readonly (float x, float y, float w, float h, int slot)[] Slots =
        {
            (7,   8,   36,36, 1),  (7,  47,  36,36, 6),
            (7,  86,  36,36, 11), (7, 125,  36,36, 10),
            (7, 164,  36,36, 12), (7, 204,  36,36, 23),
            (7, 244,  36,36, 0),  (7, 283,  36,36, 24),
            (7, 323,  36,36, 5),
            (161, 8,  36,36, 2),   (161,  47, 36,36, 3),
            (161,  86, 36,36, 8),  (161, 125,36,36, 9),
            (161, 165,36,36, 4),   (161,205,36,36, 13),
            (161, 244,36,36, 14),  (161,283,36,36, 16),
            (161,323,36,36, 7),    (111,323,36,36, 15),
            (57, 323,17,18, 17), (74, 323,17,18, 18), (91, 323,18,18, 19),
            (57, 341,17,18, 20), (74, 341,17,18, 21), (91, 341,18,18, 22),
        };

        /// <summary>分页装备槽位顺序 → 槽位编号。</summary>
        public static readonly int[] OrderToSlot =
        {
            0, 8, 9, 4, 13, 14, 1, 5, 7, 10, 6, 11, 12, 23, 5, 2, 3, 16, 15, 17, 18, 19, 20, 21, 22, 24,
        };

        /// <summary>左右旋转钮（分页内坐标）；按住时换成 Inventory_DF_Btn_Rotate(Left|Right)_Down 图。</summary>
        private static readonly Rect RotL = new Rect(58f, 298f, 44f, 23f), RotR = new Rect(109f, 298f, 44f, 23f);
        /// <summary>
        /// Static, so every caller shares one held direction, and it survives between Draw calls
        /// until a MouseUp.
        /// </summary>
        private static int _held;   // 按住中的方向：-1 左 +1 右 0 无

        /// <summary>画装备分页，回传按住中的旋转方向（-1 左 +1 右 0 无）。</summary>
        /// <param name="enchantAt">槽位编号 → 那一格物件的强化值（没传就是 0）。</param>
        public static int Draw(Vector2 eq, string name, Texture model,
                               Func<int, int> itemAt, Func<int, int> enchantAt = null)
        {
            // 浮凸：先垫一块框，底图提亮。
            var prevTint = GUI.color;
            // Lift mode draws a frame padded 10 units past each edge and brightens the tint by
            // 1.3. The original tint is restored before the model is drawn.
            if (L2Gui.Lift)
            {
                L2Gui.Box(new Rect(eq.x - 10, eq.y - 10, W + 20, H + 20), 20f);
                GUI.color = new Color(prevTint.r * 1.3f, prevTint.g * 1.3f, prevTint.b * 1.3f, prevTint.a);
            }

            // 底图
            if (Spread > 0)
            {
                var bg = Composite("InventoryWnd.Inventory_DF_EquipBg", Spread, fill: true);
                // When the composite cannot be built, no background is drawn.
                if (bg != null) GUI.DrawTexture(L2Gui.Scr(new Rect(eq.x, eq.y, W, H)), bg, ScaleMode.StretchToFill, true);
            }
            else L2Gui.TexPart(new Rect(eq.x, eq.y, W, H), "InventoryWnd.Inventory_DF_EquipBg", new Rect(0, 0, W, H));

            // 模型
            GUI.color = prevTint;
            if (model != null)
            {
                var a = ModelArea;
                GUI.DrawTexture(L2Gui.Scr(new Rect(eq.x + a.x, eq.y + a.y, a.width, a.height)),
                                model, ScaleMode.StretchToFill, true);
            }

            // 槽图盖在模型上
            if (Spread > 0)
            {
                var sl = Composite("InventoryWnd.Inventory_DF_EquipSlot", Spread, fill: false);
                if (sl != null) GUI.DrawTexture(L2Gui.Scr(new Rect(eq.x, eq.y, W, H)), sl, ScaleMode.StretchToFill, true);
            }
            else L2Gui.TexPart(new Rect(eq.x, eq.y, W, H), "InventoryWnd.Inventory_DF_EquipSlot", new Rect(0, 0, W, H));

            if (!string.IsNullOrEmpty(name))
                L2Gui.Center(new Rect(eq.x + 45, eq.y + 6, 121 + 2 * Spread, 16), name, new Color(0.85f, 0.82f, 0.74f, 0.85f));

            foreach (var s in Slots)
            {
                int itemId = itemAt(s.slot);
                bool mirror = false;                                        // 槽 7 空着而槽 5 是双手武器时，淡淡地再画一次
                // The slot 5 item is kept only if TwoHanded accepts it. Otherwise itemId returns
                // to 0 and slot 7 stays empty.
                if (itemId == 0 && s.slot == 7)
                    { itemId = itemAt(5); mirror = itemId != 0 && TwoHanded(itemId); if (!mirror) itemId = 0; }
                if (itemId != 0)
                {
                    // X applies the widening: the column at x = 7 stays put, x = 57–111 moves by
                    // Spread, and x = 161 moves by 2 × Spread.
                    var r = new Rect(eq.x + X(s.x), eq.y + s.y, s.w, s.h);
                    var save = GUI.color;
                    if (mirror) GUI.color = new Color(1, 1, 1, 0.45f);
                    // The enchant is looked up by this slot's number, so a mirrored slot 7 shows
                    // slot 7's value, not slot 5's.
                    L2Gui.ItemCell(r, UiTex.ItemIcon(itemId), 1, enchantAt != null ? enchantAt(s.slot) : 0, true, false);
                    GUI.color = save;
                }
            }

            // 旋转钮：自己判断按下，放开就清掉方向。
            var e = Event.current;
            foreach (var (rect, dir, name2) in new[] { (RotL, -1, "Left"), (RotR, 1, "Right") })
            {
                var at = new Rect(eq.x + X(rect.x), eq.y + rect.y, rect.width, rect.height);
                var sr = L2Gui.Scr(at);
                // The press is tested in screen coordinates and consumed with Use, so later
                // controls do not react to it.
                if (e.type == EventType.MouseDown && sr.Contains(e.mousePosition)) { _held = dir; e.Use(); }
                L2Gui.TexPart(at, "InventoryWnd.Inventory_DF_Btn_Rotate" + name2 + (_held == dir ? "_Down" : ""),
                              new Rect(0, 0, 44, 23));
            }
            // rawType is checked so that a MouseUp already consumed by another control still
            // clears the hold.
            if (e.rawType == EventType.MouseUp) _held = 0;
            return _held;
        }

        /// <summary>判定物件是不是双手武器（由调用端设定）。</summary>
        public static Func<int, bool> TwoHanded = id => false;
    }
}
