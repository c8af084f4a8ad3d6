using UnityEngine;

namespace L2.UI.Common
{
    /// <summary>
    /// 拖标题栏移动窗口（屏幕像素），记住每个窗口被拖到哪里。拖动本身就是 L2Gui.Movable：
    /// 同一份按 id 记的偏移、同一个正在拖的 id，只是把手换成窗口顶上 barH 高的一整条。
    /// </summary>
    public static class WindowDrag
    {
        /// <summary>
        /// The window's rect after the drags so far, with the press-and-drag on its top barH px
        /// handled. The press itself is left to the controls in the bar (a close button still
        /// gets its click); only the moves are used.
        /// </summary>
        public static Rect Place(string id, Rect screenRect, float barH)
        {
            float s = L2Gui.S;
            // Movable works in design px: the bar is a window of height barH whose handle is its
            // whole width.
            Rect bar = L2Gui.Movable(id, new Rect(screenRect.x / s, screenRect.y / s, screenRect.width / s, barH / s),
                screenRect.width / s);
            return new Rect(bar.x * s, bar.y * s, screenRect.width, screenRect.height);
        }

        /// <summary>A dark body of the given alpha with a lighter title bar on top, in screen px.</summary>
        public static void Draw(Rect r, float barH, float alpha)
        {
            var prev = GUI.color;
            GUI.color = new Color(0, 0, 0, alpha);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = new Color(0.45f, 0.40f, 0.30f, alpha * 0.5f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, barH), Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>Ends any drag in progress, so the current press moves nothing.</summary>
        public static void Cancel() { L2Gui._gripDrag = null; }
    }
}
