/*
 * Draws a confirmation dialog for the prompt in PromptState.Current and reports the player's
 * choice through OnAnswer. Each call clears ScreenRect and returns early when no prompt is
 * pending. Otherwise it places the window and takes each part's rect from the DialogBody layout,
 * falling back to fixed offsets. It then draws the text, a countdown bar when the prompt is timed,
 * and the two buttons.
 */
using System;
using L2.State.Prompts;
using L2.UI.Common;
using UnityEngine;

namespace L2.UI.Windows
{
    /// <summary>
    /// 对话框：依围堵发起的请求（复活、召唤、邀请组队、送出交易…）。
    /// </summary>
    public sealed class ConfirmBox
    {
        public Rect ScreenRect;

        /// <summary>true=确定 false=取消。由调用端把选择送回围堵，并关掉框。</summary>
        public Action<ConfirmAsk, bool> OnAnswer;

        /// <summary>讯息文本。</summary>
        public Func<ConfirmAsk, string> TextOf = a => "";

        private const string WN = "DialogBody";

        public void Draw(PromptState p)
        {
            // Reset on every call, so ScreenRect stays empty on frames when no prompt is pending.
            ScreenRect = Rect.zero;
            var a = p?.Current;
            if (a == null) return;

            float sw = Screen.width / L2Gui.S, sh = Screen.height / L2Gui.S;
            var win = L2Gui.Place("确认框", new Rect((sw - 319) / 2f, sh * 0.32f, 319, 143));

            // Asks L2Gui.L for the element in the DialogBody layout. When that returns a zero
            // width, the given offsets relative to win are used instead.
            Rect R(string element, float x, float y, float w, float h)
            {
                var r = L2Gui.L(WN, element, win);
                return r.width > 0 ? r : new Rect(win.x + x, win.y + y, w, h);
            }

            L2Gui.Box(win);
            ScreenRect = L2Gui.Scr(win);

            // ---- 背景 ----------------------------------------------------------
            L2Gui.Nine(R("GroupBox", 10, 10, 299, 92), "GroupBox.GroupBox_DF");
            L2Gui.Tex(R("ExclamationImage", 17, 17, 32, 32), "Icon.Icon_DF_Exclamation");

            // ---- 文字 ----------------------------------------------------------
            var tr = R("DialogText", 55, 16, 248, 70);
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(11 * L2Gui.S), wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = L2Gui.TextWhite },
            };
            // An explicit prompt text is used first, then TextOf. If both give nothing, the
            // message id is shown, or 0 when Msg is null.
            var text = a.Text ?? TextOf(a);
            if (string.IsNullOrEmpty(text)) text = $"（讯息 {a.Msg?.Id ?? 0}）";
            GUI.Label(L2Gui.Scr(tr), text, style);

            // ---- 倒数条 --------------------------------------------------------
            if (a.TimeMs > 0)
            {
                var tb = R("DialogProgress", 18, 86, 284, 7);
                L2Gui.Gauge(tb, "Attribute_Earth", a.Left01);
                // Remaining seconds are TimeMs / 1000 × Left01, rounded up. For example, 15000 ms
                // with Left01 at 0.5 gives 7.5, shown as 8.
                L2Gui.Label(new Rect(tb.xMax - 40, tb.y - 14, 40, 12),
                    $"{Mathf.CeilToInt(a.TimeMs / 1000f * a.Left01)} 秒", L2Gui.TextGray);
            }

            // A click only invokes OnAnswer and leaves the prompt in place, so the box keeps
            // drawing until the caller clears p.Current.
            if (L2Gui.Button(R("OKButton", 75, 106, 82, 27), "确定")) OnAnswer?.Invoke(a, true);
            if (L2Gui.Button(R("CancelButton", 161, 106, 82, 27), "取消")) OnAnswer?.Invoke(a, false);
        }
    }
}
