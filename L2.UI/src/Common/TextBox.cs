using System.Text;
using UnityEngine;

namespace L2.UI.Common
{
    /// <summary>
    /// 输入框：一个 id 一个框（id 也是 IMGUI 控件名，所以焦点跟着 id 走），设计像素的矩形。
    /// id 用「窗口.栏位」的写法，关窗时 Release("窗口.") 把这个窗口的焦点一起放掉。
    /// </summary>
    public static class TextBox
    {
        static GUIStyle _field, _area;
        static string _want;      // Focus 要的 id，等它下一次画出来时给焦点

        static GUIStyle Style(bool area)
        {
            if (_field == null)
            {
                // The field art is drawn by Frame, so the skin's own backgrounds are dropped.
                _field = new GUIStyle(GUI.skin.textField)
                {
                    alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip,
                    normal = { background = null, textColor = L2Gui.TextWhite },
                    focused = { background = null, textColor = Color.white },
                    hover = { background = null },
                    padding = new RectOffset(4, 4, 0, 0),
                };
                _area = new GUIStyle(_field) { alignment = TextAnchor.UpperLeft, wordWrap = true, padding = new RectOffset(4, 4, 3, 3) };
            }
            var st = area ? _area : _field;
            st.fontSize = Mathf.RoundToInt(11 * L2Gui.S);
            return st;
        }

        // Dark well with a 1 px border that turns gold while the box has the keyboard.
        static void Frame(Rect r, string id)
        {
            L2Gui.Fill(r, new Color(0.02f, 0.02f, 0.02f, 0.9f));
            var b = GUI.GetNameOfFocusedControl() == id ? new Color(0.95f, 0.75f, 0.35f) : new Color(0.4f, 0.38f, 0.33f);
            L2Gui.Fill(new Rect(r.x, r.y, r.width, 1), b);
            L2Gui.Fill(new Rect(r.x, r.yMax - 1, r.width, 1), b);
            L2Gui.Fill(new Rect(r.x, r.y, 1, r.height), b);
            L2Gui.Fill(new Rect(r.xMax - 1, r.y, 1, r.height), b);
        }

        /// <summary>
        /// One line of at most maxLen characters; returns the text after this event. With numeric
        /// only digits stay; with password the text shows as '*'.
        /// </summary>
        public static string Draw(Rect r, string id, string text, int maxLen, bool numeric = false, bool password = false)
        {
            text = text ?? "";
            Frame(r, id);
            GUI.SetNextControlName(id);
            string s = password ? GUI.PasswordField(L2Gui.Scr(r), text, '*', maxLen, Style(false))
                                : GUI.TextField(L2Gui.Scr(r), text, maxLen, Style(false));
            if (numeric) s = Digits(s);
            Take(id);
            return s;
        }

        /// <summary>Several wrapped lines; Enter starts a new one.</summary>
        public static string DrawArea(Rect r, string id, string text, int maxLen)
        {
            text = text ?? "";
            Frame(r, id);
            GUI.SetNextControlName(id);
            string s = GUI.TextArea(L2Gui.Scr(r), text, maxLen, Style(true));
            Take(id);
            return s;
        }

        /// <summary>The box with this id gets the keyboard the next time it is drawn.</summary>
        public static void Focus(string id) { _want = id; }

        /// <summary>Drops the keyboard (and a pending Focus) from every box whose id starts with the prefix.</summary>
        public static void Release(string idPrefix)
        {
            if (_want != null && _want.StartsWith(idPrefix)) _want = null;
            if (GUI.GetNameOfFocusedControl().StartsWith(idPrefix)) GUI.FocusControl(null);
        }

        static void Take(string id)
        {
            if (_want != id) return;
            _want = null;
            GUI.FocusControl(id);
        }

        static string Digits(string s)
        {
            var b = new StringBuilder(s.Length);
            foreach (char c in s) if (c >= '0' && c <= '9') b.Append(c);
            return b.ToString();
        }
    }
}
