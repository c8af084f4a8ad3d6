/*
 * Draws a top-centred box, laid out in GUI-scaled units, with the timer's title above a formatted
 * clock when the timer state is visible.
 */
using UnityEngine;
using L2.State.Prompts;
using L2.UI.Common;

namespace L2.UI.Hud
{
    public sealed class UiTimerHud
    {
        public void Draw(UiTimerState t)
        {   // 计时器：标题 + 时间，倒计时最后 10 秒变红
            if (t == null || !t.Visible) return;
            int s = t.Seconds; if (!t.Visible) return;
            float w = Screen.width / L2Gui.S;
            var r = new Rect((w - 260) / 2, 62, 260, 46);   // 顶部居中
            L2Gui.Fill(new Rect(r.x + 2, r.y + 2, r.width - 4, r.height - 4), new Color(.05f, .05f, .06f, .75f));
            L2Gui.Nine(r, "GroupBox_DF", 6);
            L2Gui.LabelCenter(new Rect(r.x + 4, r.y + 3, r.width - 8, 16), t.Text, L2Gui.TextGold);
            // Example: 3725 s shows "1:02:05", and 125 s shows "02:05".
            string sub = s >= 3600
                ? $"{s / 3600}:{(s / 60) % 60:00}:{s % 60:00}"
                : $"{s / 60:00}:{s % 60:00}";
            // Only countdowns turn red, and only at 10 seconds or less.
            L2Gui.LabelCenter(new Rect(r.x + 4, r.y + 20, r.width - 8, 22), sub,
                s <= 10 && !t.CountUp ? new Color(1f, 0.4f, 0.3f) : L2Gui.TextWhite);
        }
    }
}
