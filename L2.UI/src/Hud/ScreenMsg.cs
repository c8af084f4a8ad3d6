/*
 * Draws each live screen message from PromptState once per frame as a bold, word-wrapped label.
 * Dead messages are removed first, then each message is drawn in gold over eight black copies
 * offset 1.5 px to form an outline. Font size comes from the message Size, alignment and screen
 * band come from the Position code, and the message Alpha fades both layers.
 */
using System;
using UnityEngine;
using L2.State.Prompts;
using L2.UI.Common;

namespace L2.UI.Hud
{
    // 屏幕大字消息：按位置码摆放、带黑色描边、按 Alpha 淡出。
    public sealed class ScreenMsg
    {
        public Func<ScreenMessage, string> TextOf = m => m.Text ?? "";   // 取显示文本
        GUIStyle _st;

        public void Draw(PromptState p)
        {
            if (p == null || p.Screen.Count == 0) return;
            // Only the Repaint event is handled, so removal and drawing happen once per frame
            // rather than once per IMGUI event.
            if (Event.current.type != EventType.Repaint) return;
            p.Screen.RemoveAll(x => !x.Alive);
            foreach (var m in p.Screen)
            {
                string t = TextOf(m);
                if (string.IsNullOrEmpty(t)) continue;

                // Example: Size 2 gives 22 × L2Gui.S, and a Size of 0 or less gives 18 × L2Gui.S.
                int fs = Mathf.RoundToInt((m.Size > 0 ? 16 + m.Size * 3 : 18) * L2Gui.S);
                if (_st == null) _st = new GUIStyle(GUI.skin.label) { wordWrap = true, fontStyle = FontStyle.Bold };

                _st.fontSize = fs;
                // Zero or negative codes default to 2, top centre. Codes 1 and 4 align left, 3, 6
                // and 8 align right, and all others are centred.
                int pos = m.Position <= 0 ? 2 : m.Position;
                _st.alignment = pos == 1 || pos == 4 ? TextAnchor.MiddleLeft
                              : pos == 3 || pos == 6 || pos == 8 ? TextAnchor.MiddleRight
                              : TextAnchor.MiddleCenter;

                // 位置码：1~3 上部，4~6 中部，其余下部
                float sw = Screen.width, sh = Screen.height;
                float tw = sw * 0.8f, th = fs * 3.2f;
                float x = pos == 1 || pos == 4 ? sw * 0.04f : pos == 3 || pos == 6 || pos == 8 ? sw * 0.96f - tw : (sw - tw) / 2;
                float y = pos <= 3 ? sh * 0.12f : pos <= 6 ? sh * 0.40f : sh * 0.62f;
                var r = new Rect(x, y, tw, th);

                float alpha = m.Alpha;
                var gold = new Color(1f, 0.86f, 0.45f, alpha);
                _st.normal.textColor = new Color(0, 0, 0, 0.9f * alpha);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (dx != 0 || dy != 0)
                            GUI.Label(new Rect(r.x + dx * 1.5f, r.y + dy * 1.5f, r.width, r.height), t, _st);
                _st.normal.textColor = gold; GUI.Label(r, t, _st);
            }
        }
    }
}
