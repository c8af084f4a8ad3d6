// Stand-in for the Unity engine: the state behind IMGUI (clips, controls, focus, recorded draws).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>One drawn control as recorded in a Repaint pass.</summary>
    internal sealed class DrawnControl
    {
        public string Kind;
        public Rect Screen;   // GUI coordinates of the whole screen, after matrix and clips
        public string Text;   // shown text, or null
        public string Texture; // texture name, or null
    }

    internal static class GuiState
    {
        struct Clip
        {
            public Vector2 Offset;  // local (0,0) in the un-matrixed space of the call
            public Rect Visible;    // what can be seen, same space
        }

        static readonly List<Clip> s_clips = new List<Clip>();
        internal static Event passEvent;
        internal static bool inCall;
        internal static int callIndex = -1;
        static int s_nextId;

        internal static int hotControl;
        internal static int keyboardControl;
        internal static bool focusTaken;     // a text field took the focus in this MouseDown pass
        static string s_nextName;
        static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();

        internal static List<DrawnControl> drawing;   // the Repaint pass being recorded
        internal static List<DrawnControl> lastDrawn = new List<DrawnControl>();

        internal static bool Active(Event e) => inCall && ReferenceEquals(e, passEvent);

        internal static void BeginPass(Event e)
        {
            passEvent = e;
            callIndex = -1;
            focusTaken = false;
            drawing = e != null && e.type == EventType.Repaint ? new List<DrawnControl>() : null;
        }

        internal static void EndPass()
        {
            var e = passEvent;
            if (e != null)
            {
                if (e.rawType == EventType.MouseUp) hotControl = 0;
                if (e.rawType == EventType.MouseDown && !focusTaken && e.type != EventType.Used) keyboardControl = 0;
                if (drawing != null) lastDrawn = drawing;
            }
            drawing = null;
            passEvent = null;
            inCall = false;
        }

        internal static void BeginCall()
        {
            callIndex++;
            s_nextId = 0;
            s_nextName = null;
            s_clips.Clear();
            inCall = true;
        }

        internal static void EndCall()
        {
            s_clips.Clear();
            inCall = false;
        }

        /// <summary>Control ids follow the call order inside one OnGUI call.</summary>
        internal static int NextId()
        {
            int id = ((callIndex + 1) << 16) | ++s_nextId;
            if (s_nextName != null) { s_names[id] = s_nextName; s_nextName = null; }
            else s_names.Remove(id);
            return id;
        }

        internal static void SetNextName(string name) { s_nextName = name; }
        internal static int IdOf(string name)
        {
            if (name == null) return 0;
            foreach (var kv in s_names) if (kv.Value == name) return kv.Key;
            return 0;
        }
        internal static string NameOf(int id) => id != 0 && s_names.TryGetValue(id, out var n) ? n : "";

        // ---- coordinates -------------------------------------------------------------------

        static Vector2 Offset => s_clips.Count == 0 ? Vector2.zero : s_clips[s_clips.Count - 1].Offset;

        internal static Vector2 Apply(Matrix4x4 m, Vector2 p)
            => new Vector2(m.m00 * p.x + m.m01 * p.y + m.m03, m.m10 * p.x + m.m11 * p.y + m.m13);

        internal static Vector2 Unapply(Matrix4x4 m, Vector2 p)
        {
            float det = m.m00 * m.m11 - m.m01 * m.m10;
            if (det == 0f) return p;
            float x = p.x - m.m03, y = p.y - m.m13;
            return new Vector2((m.m11 * x - m.m01 * y) / det, (m.m00 * y - m.m10 * x) / det);
        }

        /// <summary>Clip offsets only, without the matrix.</summary>
        internal static Vector2 Unclip(Vector2 local) => local + Offset;

        internal static Vector2 LocalToScreen(Vector2 local) => Apply(GUI.matrix, local + Offset);
        internal static Vector2 ScreenToLocal(Vector2 screen) => Unapply(GUI.matrix, screen) - Offset;

        internal static void PushClip(Rect localRect, Vector2 scroll)
        {
            Vector2 o = Offset;
            var abs = new Rect(localRect.x + o.x, localRect.y + o.y, localRect.width, localRect.height);
            Rect vis = s_clips.Count == 0 ? abs : Intersect(abs, s_clips[s_clips.Count - 1].Visible);
            s_clips.Add(new Clip { Offset = new Vector2(abs.x - scroll.x, abs.y - scroll.y), Visible = vis });
        }

        internal static void PopClip()
        {
            if (s_clips.Count == 0) { Debug.LogError("GUI Error: You are pushing more GUIClips than you are popping. Make sure they are balanced."); return; }
            s_clips.RemoveAt(s_clips.Count - 1);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = Math.Max(a.x, b.x), y0 = Math.Max(a.y, b.y);
            float x1 = Math.Min(a.x + a.width, b.x + b.width), y1 = Math.Min(a.y + a.height, b.y + b.height);
            return new Rect(x0, y0, Math.Max(0f, x1 - x0), Math.Max(0f, y1 - y0));
        }

        /// <summary>The pointer lies in the local rect and in the visible part of the clips.</summary>
        internal static bool MouseIn(Rect local)
        {
            var e = Event.current;
            if (e == null) return false;
            Vector2 m = e.mousePosition;
            if (!local.Contains(m)) return false;
            if (s_clips.Count == 0) return true;
            return s_clips[s_clips.Count - 1].Visible.Contains(m + Offset);
        }

        // ---- recording -------------------------------------------------------------------

        internal static bool Repainting => drawing != null && inCall && Event.current != null && Event.current.type == EventType.Repaint;

        internal static void Record(string kind, Rect local, string text, Texture tex)
        {
            if (!Repainting) return;
            if (GUI.color.a <= 0f) return;
            Vector2 o = Offset;
            var abs = new Rect(local.x + o.x, local.y + o.y, local.width, local.height);
            if (s_clips.Count > 0) abs = Intersect(abs, s_clips[s_clips.Count - 1].Visible);
            if (abs.width <= 0f || abs.height <= 0f) return;
            // The four corners through the matrix; a rotated rect is kept as its bounds.
            Matrix4x4 m = GUI.matrix;
            Vector2 a = Apply(m, new Vector2(abs.x, abs.y)), b = Apply(m, new Vector2(abs.x + abs.width, abs.y));
            Vector2 c = Apply(m, new Vector2(abs.x, abs.y + abs.height)), d = Apply(m, new Vector2(abs.x + abs.width, abs.y + abs.height));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x));
            float y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            drawing.Add(new DrawnControl
            {
                Kind = kind,
                Screen = new Rect(x0, y0, x1 - x0, y1 - y0),
                Text = text,
                Texture = tex == null ? null : (string.IsNullOrEmpty(tex.name) ? $"({tex.width}x{tex.height})" : tex.name),
            });
        }
    }
}
