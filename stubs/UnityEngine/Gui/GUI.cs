// Stand-in for the Unity engine: immediate-mode GUI controls. Input follows the engine's rules
// (hot control, keyboard focus, clips); drawing records the control for GuiHost.Dump.
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUI
    {
        static Matrix4x4 s_matrix = Matrix4x4.identity;
        static GUISkin s_skin;

        /// <summary>
        /// The colour is stored but never reaches the recorded controls, whereas Unity tints what
        /// it draws with it.
        /// </summary>
        public static Color color { get; set; } = Color.white;
        /// <summary>Read by the player loop: lower depth draws on top and gets input first.</summary>
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get => s_matrix; set => s_matrix = value; }
        public static GUISkin skin { get => s_skin ??= GUISkin.MakeDefault(); set => s_skin = value; }
        internal static bool changed;

        internal static void ResetCall()
        {
            s_matrix = Matrix4x4.identity;
            color = Color.white;
            changed = false;
            s_scrolls.Clear();
        }

        // ---- groups and clips ------------------------------------------------------------

        public static void BeginClip(Rect position) => GuiState.PushClip(position, Vector2.zero);
        public static void EndClip() => GuiState.PopClip();

        public static void BeginGroup(Rect position) => GuiState.PushClip(position, Vector2.zero);
        public static void EndGroup() => GuiState.PopClip();

        sealed class ScrollState
        {
            public Vector2 scroll;
            public Rect position, visible, view;
            public bool apply;
        }
        static readonly Dictionary<int, ScrollState> s_scrollStates = new Dictionary<int, ScrollState>();
        static readonly Stack<ScrollState> s_scrolls = new Stack<ScrollState>();
        const float BarWidth = 15f;

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);

        /// <summary>
        /// A clip over position whose contents are viewRect shifted by scrollPosition. A bar takes
        /// 15 px when the view is larger than the position or the bar is forced on. The wheel is
        /// handled in EndScrollView and the new position is returned by the next call.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            int id = GuiState.NextId();
            if (!s_scrollStates.TryGetValue(id, out var st)) s_scrollStates[id] = st = new ScrollState();
            if (st.apply) { scrollPosition = st.scroll; st.apply = false; }
            Rect clip = position;
            bool needV = alwaysShowVertical || viewRect.height > clip.height;
            if (needV) clip.width -= BarWidth;
            bool needH = alwaysShowHorizontal || viewRect.width > clip.width;
            if (needH) { clip.height -= BarWidth; if (!needV && viewRect.height > clip.height) { needV = true; clip.width -= BarWidth; } }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(viewRect.width - clip.width, 0f));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(viewRect.height - clip.height, 0f));
            st.scroll = scrollPosition; st.position = position; st.visible = clip; st.view = viewRect;
            // The bars are only recorded. Unlike Unity's, they take no mouse input here, so only
            // the wheel in EndScrollView moves the view.
            if (needV) GuiState.Record("VerticalScrollbar", new Rect(clip.xMax, position.y, BarWidth, clip.height), null, null);
            if (needH) GuiState.Record("HorizontalScrollbar", new Rect(position.x, clip.yMax, clip.width, BarWidth), null, null);
            s_scrolls.Push(st);
            GuiState.PushClip(clip, new Vector2(Mathf.Round(scrollPosition.x + viewRect.x), Mathf.Round(scrollPosition.y + viewRect.y)));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            GuiState.PopClip();
            if (s_scrolls.Count == 0) return;
            var st = s_scrolls.Pop();
            var e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && GuiState.MouseIn(st.position))
            {
                st.scroll.x = Mathf.Clamp(st.scroll.x + e.delta.x * 20f, 0f, Mathf.Max(st.view.width - st.visible.width, 0f));
                st.scroll.y = Mathf.Clamp(st.scroll.y + e.delta.y * 20f, 0f, Mathf.Max(st.view.height - st.visible.height, 0f));
                st.apply = true;
                e.Use();
            }
        }

        // ---- controls -------------------------------------------------------------------

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);

        /// <summary>True on the mouse-up inside the button the mouse went down on.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GuiState.NextId();
            var e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GuiState.MouseIn(position)) { GuiState.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GuiState.hotControl == id)
                    {
                        GuiState.hotControl = 0;
                        e.Use();
                        return GuiState.MouseIn(position);
                    }
                    break;
                case EventType.Repaint:
                    GuiState.Record("Button", position, content?.text, null);
                    break;
            }
            return false;
        }

        /// <summary>True in each Repaint while the mouse holds the button down inside it.</summary>
        public static bool RepeatButton(Rect position, string text, GUIStyle style)
        {
            int id = GuiState.NextId();
            var e = Event.current;
            if (e == null) return false;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GuiState.MouseIn(position)) { GuiState.hotControl = id; e.Use(); }
                    return false;
                case EventType.MouseUp:
                    if (GuiState.hotControl == id) { GuiState.hotControl = 0; e.Use(); return GuiState.MouseIn(position); }
                    return false;
                case EventType.Repaint:
                    GuiState.Record("RepeatButton", position, text, null);
                    return GuiState.hotControl == id && GuiState.MouseIn(position);
            }
            return false;
        }

        /// <summary>
        /// A one-line field. A press inside takes the keyboard focus; while focused, typed
        /// characters are appended up to maxLength and Backspace deletes the last one. Return,
        /// Escape and Tab are left to the caller.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
            => DoTextField(position, text, maxLength, false, '\0');

        /// <summary>A field whose text shows as maskChar.</summary>
        public static string PasswordField(Rect position, string password, char maskChar, int maxLength, GUIStyle style)
            => DoTextField(position, password, maxLength, false, maskChar);

        /// <summary>A field of several lines: Return adds a line break.</summary>
        public static string TextArea(Rect position, string text, int maxLength, GUIStyle style)
            => DoTextField(position, text, maxLength, true, '\0');

        /// <summary>
        /// The style never reaches this method, and there is no cursor or selection. Characters are
        /// always appended at the end and Backspace always drops the last one, whereas Unity edits
        /// at the cursor and handles arrow keys, selection and the clipboard.
        /// </summary>
        static string DoTextField(Rect position, string text, int maxLength, bool multiline, char mask)
        {
            int id = GuiState.NextId();
            text ??= "";
            var e = Event.current;
            if (e == null) return text;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GuiState.MouseIn(position))
                    {
                        GuiState.hotControl = id; GuiState.keyboardControl = id; GuiState.focusTaken = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GuiState.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GuiState.hotControl == id) { GuiState.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (GuiState.keyboardControl != id) break;
                    char c = e.character;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0) { text = text.Substring(0, text.Length - 1); changed = true; }
                        e.Use();
                    }
                    else if ((c >= ' ' && c != (char)127) || (multiline && c == '\n'))
                    {
                        if (maxLength < 0 || text.Length < maxLength) { text += c; changed = true; }
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    string shown = mask != '\0' ? new string(mask, text.Length) : text;
                    GuiState.Record((multiline ? "TextArea" : mask != '\0' ? "PasswordField" : "TextField") + (GuiState.keyboardControl == id ? "*" : ""), position, shown, null);
                    break;
            }
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            return text;
        }

        /// <summary>Gives the keyboard focus to the control with that name; null or an unknown name drops it.</summary>
        public static void FocusControl(string name) => GuiState.keyboardControl = GuiState.IdOf(name);

        public static void SetNextControlName(string name) => GuiState.SetNextName(name);
        /// <summary>The name given to the control that has the keyboard focus, or "".</summary>
        public static string GetNameOfFocusedControl() => GuiState.NameOf(GuiState.keyboardControl);

        // ---- drawing (recorded only) ----------------------------------------------------

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) GuiState.Record("Label", position, TextMeasure.Plain(text, style == null || style.richText), null);
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        /// <summary>
        /// scaleMode and alphaBlend are ignored and the whole position is recorded, whereas Unity
        /// draws the image fitted or cropped inside position for ScaleToFit and ScaleAndCrop.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (!GuiState.Repainting) return;
            if (image == null) { Debug.LogWarning("null texture passed to GUI.DrawTexture"); return; }
            GuiState.Record("Texture", position, null, image);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawTextureWithTexCoords(position, image, texCoords, true);
        /// <summary>
        /// texCoords are ignored, so the record is the same as for DrawTexture, whereas Unity draws
        /// only that part of the image.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend)
        {
            if (!GuiState.Repainting) return;
            if (image == null) { Debug.LogWarning("null texture passed to GUI.DrawTextureWithTexCoords"); return; }
            GuiState.Record("Texture", position, null, image);
        }
    }
}
