// Stand-in for the Unity engine: automatic layout. The Layout pass records the entries of each
// OnGUI call and places them top to bottom; the later passes of the frame take their rects in
// the same order.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public class GUILayout
    {
        sealed class Entry
        {
            public Rect rect;                 // in the coordinates of the enclosing group
            public GUIContent content;
            public GUIStyle style;
            public Group inner;               // scroll view contents
        }

        sealed class Group
        {
            public readonly List<Entry> items = new List<Entry>();
            public int next;                  // cursor in the passes after Layout
            public float width, height;       // client size
        }

        // Areas of each OnGUI call of this frame, keyed by the call's order in the pass.
        static readonly Dictionary<int, List<Entry>> s_areas = new Dictionary<int, List<Entry>>();
        static List<Entry> s_callAreas;
        static int s_nextArea;
        static readonly Stack<Group> s_groups = new Stack<Group>();
        static readonly Stack<Entry> s_open = new Stack<Entry>();

        static bool Layouting => Event.current != null && Event.current.type == EventType.Layout;

        internal static void ResetCall()
        {
            s_groups.Clear(); s_open.Clear(); s_nextArea = 0;
            if (Layouting) s_areas[GuiState.callIndex] = s_callAreas = new List<Entry>();
            else if (!s_areas.TryGetValue(GuiState.callIndex, out s_callAreas)) s_callAreas = new List<Entry>();
        }

        public static void BeginArea(Rect screenRect)
        {
            Entry area;
            if (Layouting) { area = new Entry { rect = screenRect, inner = new Group() }; s_callAreas.Add(area); }
            else
            {
                area = s_nextArea < s_callAreas.Count ? s_callAreas[s_nextArea] : new Entry { inner = new Group() };
                area.rect = screenRect;
                area.inner.next = 0;
            }
            s_nextArea++;
            area.inner.width = screenRect.width; area.inner.height = screenRect.height;
            s_groups.Push(area.inner); s_open.Push(area);
            GUI.BeginGroup(screenRect);
        }

        public static void EndArea()
        {
            GUI.EndGroup();
            if (s_groups.Count == 0) return;
            s_groups.Pop(); var area = s_open.Pop();
            if (Layouting) Place(area.inner);
        }

        /// <summary>A scroll view that fills the rest of its group; the wheel scrolls it.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Entry e = Take(null, null);
            if (e.inner == null) e.inner = new Group();
            if (Layouting)
            {
                // Only keeps the control ids in step; the rect is known once the area is placed.
                GuiState.NextId();
                GuiState.PushClip(new Rect(0, 0, 0, 0), Vector2.zero);
            }
            else
            {
                e.inner.next = 0;
                scrollPosition = GUI.BeginScrollView(e.rect, scrollPosition, new Rect(0, 0, e.inner.width, e.inner.height));
            }
            s_groups.Push(e.inner); s_open.Push(e);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (s_groups.Count > 0) { s_groups.Pop(); s_open.Pop(); }
            if (Layouting) GuiState.PopClip();
            else GUI.EndScrollView();
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Entry e = Take(new GUIContent(text), style);
            GUI.Label(e.rect, text, style);
        }

        /// <summary>The next entry of the current group: made in Layout, read back afterwards.</summary>
        static Entry Take(GUIContent content, GUIStyle style)
        {
            Group g = s_groups.Count > 0 ? s_groups.Peek() : null;
            if (g == null) return new Entry { content = content, style = style, rect = Fallback(null, content, style) };
            if (Layouting)
            {
                var e = new Entry { content = content, style = style };
                g.items.Add(e);
                return e;
            }
            if (g.next < g.items.Count) return g.items[g.next++];
            // More entries than in the Layout pass: they go below the last one.
            var extra = new Entry { content = content, style = style, rect = Fallback(g, content, style) };
            g.items.Add(extra); g.next++;
            return extra;
        }

        static Rect Fallback(Group g, GUIContent content, GUIStyle style)
        {
            float y = 0f, w = g != null ? g.width : Screen.width;
            if (g != null && g.items.Count > 0) y = g.items[g.items.Count - 1].rect.yMax;
            float h = style != null && content != null ? Height(style, content, w) : 0f;
            return new Rect(0f, y, w, h);
        }

        static float Height(GUIStyle style, GUIContent content, float width)
            => style.wordWrap ? style.CalcHeight(content, width) : style.CalcSize(content).y;

        /// <summary>Places a vertical group's entries: labels take the full width, a scroll view the height left.</summary>
        static void Place(Group g)
        {
            float fixedH = 0f;
            foreach (var e in g.items) if (e.inner == null) fixedH += Height(e.style, e.content, g.width);
            int views = 0; foreach (var e in g.items) if (e.inner != null) views++;
            float viewH = views > 0 ? Mathf.Max(0f, (g.height - fixedH) / views) : 0f;
            float y = 0f;
            foreach (var e in g.items)
            {
                if (e.inner != null)
                {
                    e.rect = new Rect(0f, y, g.width, viewH);
                    e.inner.width = g.width; e.inner.height = viewH;
                    float content = Content(e.inner);
                    if (content > viewH) { e.inner.width = g.width - 15f; content = Content(e.inner); }
                    PlaceContent(e.inner);
                    e.inner.height = content;
                    y += viewH;
                }
                else
                {
                    float h = Height(e.style, e.content, g.width);
                    e.rect = new Rect(0f, y, g.width, h);
                    y += h;
                }
            }
        }

        static float Content(Group g)
        {
            float h = 0f;
            foreach (var e in g.items) h += e.inner == null ? Height(e.style, e.content, g.width) : 0f;
            return h;
        }

        static void PlaceContent(Group g)
        {
            float y = 0f;
            foreach (var e in g.items)
            {
                float h = e.inner == null ? Height(e.style, e.content, g.width) : 0f;
                e.rect = new Rect(0f, y, g.width, h);
                y += h;
            }
        }
    }
}
