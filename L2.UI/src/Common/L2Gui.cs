/*
 * Immediate-mode drawing and input helpers for the game's menus. Callers pass rects in an unscaled
 * design space, and each helper multiplies them by the shared factor S through Scr before calling
 * Unity's GUI. Windows, buttons, gauges and frames are built from a few primitives (Fill, Nine,
 * TexPart, Dome and Shadowed), with art fetched by name from UiTex and, in several helpers,
 * replaced by plain fills when a texture is missing. Window offsets, stretch widths, drag-and-drop
 * and tooltip state live in static fields, the per-window ones keyed by string id, so the same id
 * has to be passed on every frame. BeginFrame must run before the text helpers, sources and drop
 * targets are checked while drawing, and DragFinish and DrawTip act on that state afterwards in
 * the same OnGUI pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace L2.UI.Common
{
    /// <summary>
    /// Shared immediate-mode UI style for all in-game menus.
    /// Window rects are top-left based in design space;
    /// every call scales to the actual screen.
    /// </summary>
    public static class L2Gui
    {
        /// <summary>
        /// Design-to-screen factor used by Scr and every drawing helper; BeginFrame overwrites it
        /// on each call, either with an explicit scale or with BaseS times Mobile.
        /// </summary>
        public static float S = 1.6f;
        public static readonly List<Rect> MainUiRects = new List<Rect>();
        /// <summary>
        /// Extra enlargement of 4/3 on mobile platforms, folded into S by UpdateScale.
        /// </summary>
        public static readonly float Mobile = Application.isMobilePlatform ? 4f / 3f : 1f;
        /// <summary>
        /// 2 on mobile platforms and 1 elsewhere.
        /// </summary>
        public static readonly float HudMobile = Application.isMobilePlatform ? 2f : 1f;
        public static bool HudOnTop;
        // HUD text colors
        public static readonly Color TextGray = new Color(0.78f, 0.76f, 0.70f);
        public static readonly Color TextWhite = new Color(0.95f, 0.93f, 0.88f);
        public static readonly Color TextGold = new Color(0.93f, 0.80f, 0.52f);
        public static readonly Color TextHead = new Color(0.86f, 0.84f, 0.76f);
        /// <summary>
        /// Cached styles, null until the first BeginFrame call; the text helpers hand them straight
        /// to GUI.Label.
        /// </summary>
        static GUIStyle _label, _value, _title, _small, _btn, _head;
        /// <summary>
        /// Lazily built highlight masks: the vertical and horizontal dome profiles and the dish
        /// profile, each created on first use by Dome or Dish.
        /// </summary>
        static Texture2D _cylV, _cylH, _dishV;
        /// <summary>"Lift" for the gold-on-brown HUD skin: chrome windows get a soft
        /// shadow + brightness + gold rim; plain dark fills (bars, inputs) are left
        /// untouched.</summary>
        public static bool Lift;
        /// <summary>
        /// Multiplies the RGB of GUI.color for lifted boxes and buttons; Dome also reuses this 1.3
        /// value as its height-to-width threshold.
        /// </summary>
        public const float LiftBright = 1.3f;
        /// <summary>
        /// Pixels of the large window background, read once by BoxTex, together with that texture's
        /// width and height.
        /// </summary>
        static Color32[] _boxSrc; static int _boxSW, _boxSH;
        /// <summary>
        /// Scale from the shorter screen side, clamped to 1..3; a 1920x1080 screen gives 1080/675 =
        /// 1.6, while anything under 675 px stays at 1.
        /// </summary>
        public static float BaseS { get { return Mathf.Clamp(Mathf.Min(Screen.width, Screen.height) / 675f, 1f, 3f); } }
        public static void UpdateScale() { S = BaseS * Mobile; }
        /// <summary>
        /// Scales position and size alike, so design-space rects map from the screen's top-left
        /// corner.
        /// </summary>
        public static Rect Scr(Rect r) { return new Rect(r.x * S, r.y * S, r.width * S, r.height * S); }
        static GUIStyle Mk(TextAnchor a, Color c, int size, FontStyle fs = FontStyle.Normal)
        {
            // Copies the current skin's label style, then removes padding and wrapping and clips
            // overflow so text sits exactly inside the given rect.
            return new GUIStyle(GUI.skin.label) { alignment = a, fontSize = size, fontStyle = fs,
                clipping = TextClipping.Clip,
                normal = { textColor = c }, padding = new RectOffset(0, 0, 0, 0), wordWrap = false };
        }
        /// <summary>Refresh styles for the current GUI.skin. Must run every OnGUI (skin
        /// changes on first call) and at the start of each window's draw.</summary>
        public static void BeginFrame(float scale = 0f)
        {
            // A positive scale overrides the screen-based value for this frame; zero or a negative
            // value recomputes it from the screen.
            if (scale > 0f) S = scale; else UpdateScale();
            var sz = Mathf.RoundToInt(11 * S);
            // Styles are rebuilt only on first use or when the body font size changes with S, so
            // repeated calls at the same scale keep the same style objects.
            if (_label == null || _label.fontSize != sz)
            {
                _label = Mk(TextAnchor.MiddleLeft, TextGray, sz);
                _value = Mk(TextAnchor.MiddleRight, TextWhite, sz);
                // The title size reuses the 12 of GripW, giving 12*S points.
                _title = Mk(TextAnchor.MiddleCenter, TextWhite, Mathf.RoundToInt(L2Gui.GripW * S));
                _small = Mk(TextAnchor.MiddleCenter, TextWhite, Mathf.RoundToInt(10 * S));
                _head = Mk(TextAnchor.MiddleLeft, TextHead, Mathf.RoundToInt(11.5f * S), FontStyle.Bold);
                _btn = Mk(TextAnchor.MiddleCenter, TextWhite, sz);
            }
        }
        public static void Label(Rect r, string s, Color? c = null)
        {
            // A custom colour allocates a copy of the shared style for this call only, leaving the
            // shared one untouched.
            var st = c == null ? _label : new GUIStyle(_label) { normal = { textColor = c.Value } };
            GUI.Label(Scr(r), s, st);
        }
        public static void Value(Rect r, string s, Color? c = null)
        {
            var st = c == null ? _value : new GUIStyle(_value) { normal = { textColor = c.Value } };
            GUI.Label(Scr(r), s, st);
        }
        public static void Center(Rect r, string s, Color? c = null)
        {
            var st = c == null ? _small : new GUIStyle(_small) { normal = { textColor = c.Value } };
            // Unlike Label and Value, this path draws a dark offset copy first, via Shadowed.
            Shadowed(r, s, st);
        }
        public static void LabelCenter(Rect r, string s, Color? c = null)
        {
            // This one always copies the style, since the alignment changes as well as the colour.
            var st = new GUIStyle(_label) { alignment = TextAnchor.MiddleCenter };
            if (c != null) st.normal.textColor = c.Value;
            Shadowed(r, s, st);
        }
        /// <summary>Cylindrical highlight mask (1 x N or N x 1 texture). Used horizontal for
        /// tall panels, vertical for wide ones.</summary>
        static Texture2D Cyl(bool vertical, bool dish)
        {
            // The profile has 64 samples, stretched across the target rect with bilinear filtering
            // and clamped edges.
            int N = 64;
            var tex = vertical ? new Texture2D(1, N, TextureFormat.RGBA32, false)
                               : new Texture2D(N, 1, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < N; y++)
            {
                // v runs 0..1 along the samples; vertical textures are flipped because Texture2D
                // row 0 is the bottom.
                float v = (float)y / (N - 1);
                float t = vertical ? (1f - v) : v;          // 0 = top/left, 1 = bottom/right
                // Gaussian bump of height 1 at m with width w: g(m) = 1 and g(m±w) = e^-1 ≈ 0.37.
                System.Func<float, float, float, float> g = (x, m, w) => Mathf.Exp(-((x - m) / w) * ((x - m) / w));
                // Outer edges glow; dark spec bands sit just inside.
                float out_ = g(t, 0f, 0.07f) + g(t, 1f, 0.07f);
                float light = 0.30f * g(t, 0.56f, 0.2f) + 0.72f * out_;     // shine + edge hump
                float shade = 0.36f * g(t, 0.22f, 0.09f) + 0.12f * g(t, 0.86f, 0.05f); // spec bands
                // For the dish the two terms swap places and are rescaled, so the sign of a flips:
                // bands that darken a dome lighten a dish, and the reverse.
                if (dish) { float sw = light; light = shade * 1.2f; shade = sw * 0.35f; }
                // Worked for the dome: at t=0 light ≈ 0.72 and shade ≈ 0, so a ≈ -0.72 and the
                // edge pixel is black at 72% alpha; at t=0.22 shade ≈ 0.36 and light ≈ 0.02, so a
                // ≈ 0.34.
                float a = shade - light;
                // A positive a tints toward warm white and a negative one toward black; alpha is
                // the clamped magnitude, so where the terms cancel the mask is transparent.
                var c = a > 0 ? new Color(1f, 0.96f, 0.88f, Mathf.Clamp01(a))
                              : new Color(0f, 0f, 0f, Mathf.Clamp01(-a));
                if (vertical) tex.SetPixel(0, y, c); else tex.SetPixel(y, 0, c);
            }
            // Uploads to the GPU and drops the CPU copy, so the mask can no longer be read back.
            tex.Apply(false, true);
            return tex;
        }
        public static void Dome(Rect r, float a = 1f)
        {
            // Both orientations are built together on first use and reused for every later call.
            if (_cylV == null) { _cylV = Cyl(true, false); _cylH = Cyl(false, false); }
            // Rects taller than 1.3 times their width get the horizontal profile. For example,
            // 20x40 (40 > 26) is shaded left-to-right, while 40x20 is shaded top-to-bottom.
            Texture2D cyl = r.height > r.width * L2Gui.LiftBright ? _cylH : _cylV;
            // The alpha argument fades the mask through GUI.color, which is restored afterwards so
            // later draws are unaffected.
            var prev = GUI.color; GUI.color = new Color(1, 1, 1, a);
            GUI.DrawTexture(Scr(r), cyl, ScaleMode.StretchToFill, true);
            GUI.color = prev;
        }
        /// <summary>Strong concave dish (scoop) for recessed wells: cavity shade, soft bright
        /// highlight band, strong rim glow.</summary>
        public static void Dish(Rect r, float a = 1f)
        {
            // Always the vertical profile (scaled wide).
            if (_dishV == null) _dishV = Cyl(true, true);
            var prev = GUI.color; GUI.color = new Color(1, 1, 1, a);
            GUI.DrawTexture(Scr(r), _dishV, ScaleMode.StretchToFill, true);
            GUI.color = prev;
        }
        /// <summary>Beveled 3D frame: highlight top/left, cast shadow bottom/right.</summary>
        public static void Bevel(Rect r, float a = 1f)
        {
            // The dome is inset by one design pixel on each side so the edge lines below sit over
            // its border.
            Dome(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2), 0.80f * a);
            // Two warm lines on top (32% then 12%) and one on the left form the lit edges; three
            // dark lines on the bottom and right form the shadow. All of them are scaled by a.
            Fill(new Rect(r.x + 1, r.y + 1, r.width - 2, 1), new Color(1f, .95f, .85f, 0.32f * a));
            Fill(new Rect(r.x + 1, r.y + 2, r.width - 2, 1), new Color(1f, .95f, .85f, 0.12f * a));
            Fill(new Rect(r.x + 1, r.y + 1, 1, r.height - 2), new Color(1f, .95f, .85f, 0.22f * a));
            Fill(new Rect(r.x + 1, r.yMax - 2, r.width - 2, 1), new Color(0, 0, 0, 0.75f * a));
            Fill(new Rect(r.x + 1, r.yMax - 3, r.width - 2, 1), new Color(0, 0, 0, 0.30f * a));
            Fill(new Rect(r.xMax - 2, r.y + 1, 1, r.height - 2), new Color(0, 0, 0, 0.65f * a));
        }
        /// <summary>Always-on glossy band (core menu bar): dark fill, dome, dark right edge.</summary>
        public static void Strip(Rect r)
        {
            // A dark base goes first so the dome's bands read against it; a darker right edge is
            // added last.
            Fill(r, new Color(0, 0, 0, 0.35f));
            Dome(r, 0.9f);
            Fill(new Rect(r.xMax - 1, r.y + 1, 1, r.height - 2), new Color(0, 0, 0, 0.6f));
        }
        /// <summary>Recessed slot / glassy well: cavity + dark top-left, bright bottom-right.</summary>
        public static void Inset(Rect r)
        {
            // Dish at 60% for the cavity; dark 2 px top and left edges and 1 px light bottom and
            // right edges make the area look sunken.
            Dish(r, 0.6f);
            Fill(new Rect(r.x, r.y, r.width, 2), new Color(0, 0, 0, 0.7f));
            Fill(new Rect(r.x, r.y, 2, r.height), new Color(0, 0, 0, 0.6f));
            Fill(new Rect(r.x, r.yMax - 1, r.width, 1), new Color(1f, .95f, .85f, 0.25f));
            Fill(new Rect(r.xMax - 1, r.y, 1, r.height), new Color(1f, .95f, .85f, 0.2f));
        }
        /// <summary>Icon with soft dark outline/shadow (for ON/OFF toggle marks).</summary>
        public static void TexShadow(Rect r, string name)
        {
            // A missing texture draws nothing.
            var t = UiTex.Get(name); if (t == null) return;
            var prev = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.6f);
            // The shadow copy is offset one design pixel right and down and tinted black at 60%.
            // The icon itself is drawn after it in the caller's colour.
            GUI.DrawTexture(Scr(new Rect(r.x + 1, r.y + 1, r.width, r.height)), t, ScaleMode.StretchToFill, true);
            GUI.color = prev;
            GUI.DrawTexture(Scr(r), t, ScaleMode.StretchToFill, true);
        }
        public static void Head(Rect r, string s) { GUI.Label(Scr(r), s, _head); }
        public static void Shadowed(Rect r, string s, GUIStyle st)
        {
            // The shadow is offset by 0.7*S screen pixels, that is 0.7 design pixels.
            Rect sc = Scr(r);
            var c = st.normal.textColor;
            // The passed style's colour is changed for the shadow pass and put back before the
            // main pass, so a shared style leaves this method with its original colour.
            st.normal.textColor = new Color(0, 0, 0, 0.85f);
            GUI.Label(new Rect(sc.x + S * .7f, sc.y + S * .7f, sc.width, sc.height), s, st);
            st.normal.textColor = c;
            GUI.Label(sc, s, st);
        }
        /// <summary>Single-state native UI image, optionally tinted.</summary>
        public static void Tex(Rect r, string name, Color? tint = null)
        {
            var t = UiTex.Get(name); if (t == null) return;
            var prev = GUI.color;
            // Without a tint, the current GUI.color is used as is.
            if (tint != null) GUI.color = tint.Value;
            GUI.DrawTexture(Scr(r), t, ScaleMode.StretchToFill, true);
            GUI.color = prev;
        }
        /// <summary>UV-cropped part of a native atlas.</summary>
        public static void TexPart(Rect r, Texture2D t, Rect src)
        {
            if (t == null) return;
            float w = t.width, h = t.height;
            // src is in pixels measured from the image's top-left, while UV space starts at the
            // bottom, hence the flip. For a 256-high atlas with src y=0 and height 38, v = 1 -
            // 38/256 ≈ 0.85 with height ≈ 0.15, which is the top strip.
            GUI.DrawTextureWithTexCoords(Scr(r), t,
                new Rect(src.x / w, 1f - (src.y + src.height) / h, src.width / w, src.height / h), true);
        }
        public static void TexPart(Rect r, string name, Rect src) { TexPart(r, UiTex.Get(name), src); }
        /// <summary>Window box stretched from the native large background (corners kept at 2x).</summary>
        public static void Box(Rect r, float b = 20f)
        {
            // With Lift, the shadow goes under the box and the gold rim over it; both are skipped
            // otherwise.
            if (Lift) Shadow(r);
            // Design-size dimensions are rounded to whole pixels and, with the border, form the
            // cache key.
            Texture2D t = BoxTex(Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height), Mathf.RoundToInt(b));
            var prev = GUI.color;
            // Brightening multiplies the caller's GUI.color, so channels may exceed 1 and the art
            // is drawn lighter; alpha is kept.
            if (Lift) GUI.color = new Color(prev.r * LiftBright, prev.g * LiftBright, prev.b * LiftBright, prev.a);
            // A null result from BoxTex, when the background art is not available, falls back to
            // nine-slicing the same art.
            if (t != null) GUI.DrawTexture(Scr(r), t, ScaleMode.StretchToFill, true);
            else Nine(r, "Windows.Windows_DF_Large_Bg", b);
            GUI.color = prev;
            if (Lift) Rim(r);
        }
        /// <summary>Soft drop shadow behind a floating panel (stepped alpha rings).</summary>
        public static void Shadow(Rect r)
        {
            // Six overlapping rects, each 2.2 design px larger per side than the next, shifted 3
            // right and 5 down, all at 9% black. Where all six overlap, alpha builds to about 1 -
            // 0.91^6 ≈ 0.43, fading to 0.09 at the outermost ring.
            for (int i = 6; i >= 1; i--)
            {
                float pad = i * 2.2f;
                Fill(new Rect(r.x - pad + 3, r.y - pad + 5, r.width + pad * 2, r.height + pad * 2),
                    new Color(0, 0, 0, 0.09f));
            }
        }
        /// <summary>Gold 1px edge around the rect plus an inner top highlight.</summary>
        public static void Rim(Rect r)
        {
            Color rim = new Color(0.95f, 0.80f, 0.45f, 0.55f);
            // Four 1 px gold lines just outside the rect, so the rim does not cover the box art.
            Fill(new Rect(r.x - 1, r.y - 1, r.width + 2, 1), rim);
            Fill(new Rect(r.x - 1, r.yMax, r.width + 2, 1), rim);
            Fill(new Rect(r.x - 1, r.y, 1, r.height), rim);
            Fill(new Rect(r.xMax, r.y, 1, r.height), rim);
            // A highlight one pixel inside the top edge, inset 2 px at each end.
            Fill(new Rect(r.x + 2, r.y + 1, r.width - 4, 1), new Color(1f, .95f, .85f, 0.25f));
        }
        /// <summary>
        /// Builds, or returns from the cache, a texture twice the box's design size. It keeps a
        /// border of b source pixels at each edge at native size and stretches the middle of the
        /// source to fill the rest.
        /// </summary>
        static Texture2D BoxTex(int w, int h, int b)
        {
            // Width goes in the upper 32 bits, height from bit 8 up, and the border in the low
            // bits.
            long key = ((long)w << 32) | ((long)h << 8) | (uint)b;
            Texture2D cached;
            // A cached entry that compares equal to null, such as a destroyed texture, is rebuilt.
            if (_boxCache.TryGetValue(key, out cached) && cached != null) return cached;
            // The source pixels are fetched once and kept for every later size.
            if (_boxSrc == null)
            {
                var native = UiTex.Get("Windows.Windows_DF_Large_Bg");
                // Returns null while the background art is unavailable; Box then falls back to
                // Nine.
                if (native == null) return null;
                _boxSW = native.width; _boxSH = native.height;
                if (native.isReadable) _boxSrc = native.GetPixels32();
                else
                {
                    // Non-readable textures are copied through a temporary render target into a
                    // readable texture. The previously active render target is restored and the
                    // temporary resources released.
                    var rt = RenderTexture.GetTemporary(native.width, native.height, 0,
                        RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                    var prev = RenderTexture.active;
                    Graphics.Blit(native, rt);
                    RenderTexture.active = rt;
                    var rd = new Texture2D(native.width, native.height, TextureFormat.RGBA32, false);
                    rd.ReadPixels(new Rect(0, 0, native.width, native.height), 0, 0);
                    rd.Apply();
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(rt);
                    _boxSrc = rd.GetPixels32(); UnityEngine.Object.Destroy(rd);
                }
            }
            // Output has 2 texels per design pixel, so a 100x50 box yields a 200x100 texture.
            int W2 = w * 2, H2 = h * 2, SW = _boxSW, SH = _boxSH;
            var dst = new Color32[W2 * H2];
            for (int dy = 0; dy < H2; dy++)
            {
                float uy = (dy + 0.5f) / 2f; int sy;
                // Within b of the top edge, the source row equals the design pixel, so each source
                // pixel covers 2x2 output texels.
                if (uy < b) sy = (int)uy;
                else if (uy >= h - b) sy = SH - (int)Mathf.Ceil(h - uy);   // clamps to y=0
                else sy = b + (int)((uy - b) * (SH - 2 * b) / Mathf.Max(1f, h - 2 * b));
                // Worked for h=100, b=20 and a 256-high source: dy=0 gives sy=0; dy=100 gives
                // uy=50.25 and sy = 20 + (int)(30.25*216/60) = 128; dy=199 gives uy=99.75 and sy =
                // 256 - 1 = 255.
                sy = Mathf.Clamp(sy, 0, SH - 1);
                int srcRow = (SH - 1 - sy) * SW;    // Texture2D row 0 is the bottom
                for (int dx = 0; dx < W2; dx++)
                {
                    float ux = (dx + 0.5f) / 2f; int sx;
                    // Columns use the same three-band mapping as rows.
                    if (ux < b) sx = (int)ux;
                    else if (ux >= w - b) sx = SW - (int)Mathf.Ceil(w - ux);
                    else sx = b + (int)((ux - b) * (SW - 2 * b) / Mathf.Max(1f, w - 2 * b));
                    sx = Mathf.Clamp(sx, 0, SW - 1);
                    // Output rows are flipped the same way, so the top design row lands in the
                    // texture's last row.
                    dst[(H2 - 1 - dy) * W2 + dx] = _boxSrc[srcRow + sx];
                }
            }
            var tex = new Texture2D(W2, H2, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            cached = tex;
            cached.SetPixels32(dst);
            // Uploads and drops the CPU copy; the texture is then stored under its key so later
            // boxes of the same size and border reuse it.
            cached.Apply(false, true);
            _boxCache[key] = cached;
            return cached;
        }
        static readonly Dictionary<long, Texture2D> _boxCache = new Dictionary<long, Texture2D>();
        /// <summary>
        /// Equal border on all four sides, 3 px unless given.
        /// </summary>
        public static void Nine(Rect r, string name, float b = 3f) { Nine(r, name, b, b, b, b); }
        public static void Nine(Rect r, string name, float l, float t, float rr, float bb)
        {
            var tex = UiTex.Get(name);
            // Missing art is replaced by a dark translucent fill so the area stays visible.
            if (tex == null)
            {
                Fill(r, new Color(0.12f, 0.11f, 0.1f, 0.85f)); return;
            }
            // Slices are taken from the rect UiTex.Opaque reports for the texture. If that rect
            // cannot hold both borders plus one pixel, the whole texture is used instead.
            var op = UiTex.Opaque(tex);
            float ox = op.x, oy = op.y, ox2 = op.xMax, oy2 = op.yMax;
            if (op.width < l + rr + 1 || op.height < t + bb + 1)
            { ox = 0; oy = 0; ox2 = tex.width; oy2 = tex.height; }
            // Four edges per axis make three columns and three rows: fixed-size borders around a
            // stretched centre. Border sizes count design px on screen and pixels in the source.
            float[] dx = { r.x, r.x + l, r.xMax - rr, r.xMax }, dy = { r.y, r.y + t, r.yMax - bb, r.yMax };
            float[] sx = { ox, ox + l, ox2 - rr, ox2 }, sy = { oy, oy + t, oy2 - bb, oy2 };
            for (int col = 0; col < 3; col++) for (int row = 0; row < 3; row++)
            {
                Rect dr = new Rect(dx[col], dy[row], dx[col + 1] - dx[col], dy[row + 1] - dy[row]);
                // Empty cells are skipped, for example the right column when the right border is
                // 0, or cells of a rect smaller than its borders.
                if (dr.width <= 0 || dr.height <= 0) continue;
                TexPart(dr, tex, new Rect(sx[col], sy[row], sx[col + 1] - sx[col], sy[row + 1] - sy[row]));
            }
        }
        public static void Fill(Rect r, Color c)
        {
            // Colour comes entirely from GUI.color on the built-in white texture; the previous
            // colour is restored afterwards.
            var prev = GUI.color; GUI.color = c;
            GUI.DrawTexture(Scr(r), Texture2D.whiteTexture);
            GUI.color = prev;
        }
        /// <summary>Stretch 3-part horizontal bar art so caps keep native proportions
        /// (the full-size image squashes differently than its cropped pieces).</summary>
        public static void Bar3(Rect r, string left, string center, string right)
        {
            var l = UiTex.Get(left); var c = UiTex.Get(center); var rg = UiTex.Get(right);
            // Caps keep their aspect at the bar's height, so an 8x16 cap in a 10-high bar is 5
            // wide; a missing cap takes no width.
            float lw = l != null ? l.width * r.height / l.height : 0;
            float rw = rg != null ? rg.width * r.height / rg.height : 0;
            if (l != null) GUI.DrawTexture(Scr(new Rect(r.x, r.y, lw, r.height)), l, ScaleMode.StretchToFill, true);
            // The centre fills whatever the caps leave, floored at zero.
            if (c != null) GUI.DrawTexture(Scr(new Rect(r.x + lw, r.y, Mathf.Max(0, r.width - lw - rw), r.height)), c,
                ScaleMode.StretchToFill, true);
            if (rg != null) GUI.DrawTexture(Scr(new Rect(r.xMax - rw, r.y, rw, r.height)), rg, ScaleMode.StretchToFill, true);
        }
        /// <summary>Window position by last-dragged top-left over <paramref name="r"/>.</summary>
        public static Rect Place(string id, Rect r)
        {
            // Positioning is handed to WindowDrag in screen pixels with a 34*S value; only the
            // position is converted back to design space, and the size is kept.
            Rect p = WindowDrag.Place(id, Scr(r), 34 * S);
            return new Rect(p.x / S, p.y / S, r.width, r.height);
        }
        /// <summary>Window position + grip along its LEFT edge. Returns the (possibly
        /// moved) window rect; the grip art ring (Windows_DF_Small_Vertical_Bg) sits
        /// 12px outside it and acts as the drag handle.</summary>
        public static Rect Grip(string id, Rect r) { return Grip(id, r, true); }
        public static Rect Grip(string id, Rect r, bool draw)
        {
            // The offset is in screen pixels and is zero for an unseen id; it is divided by S to
            // move the design rect.
            Vector2 off; _gripOff.TryGetValue(id, out off);
            r.x += off.x / S; r.y += off.y / S;
            float sw = Screen.width / S, sh = Screen.height / S;
            // x stays at least GripW so the grip to its left is on screen, and at most 30 design
            // px from the right edge; y keeps 20 px visible at the bottom. Only the returned rect
            // is clamped, not the stored offset.
            r.x = Mathf.Clamp(r.x, L2Gui.GripW, Mathf.Max(L2Gui.GripW, sw - 30));
            r.y = Mathf.Clamp(r.y, 0, Mathf.Max(0, sh - 20));
            // The grip strip sits immediately left of the window and is as tall as the window.
            Rect g = new Rect(r.x - L2Gui.GripW, r.y, L2Gui.GripW, r.height);
            if (draw)
            {
                // Drawn 4 px wider so it tucks under the window's left edge; the right border of 0
                // drops the nine-slice's right column.
                Nine(new Rect(g.x, g.y, g.width + 4, g.height), "Windows_DF_Small_Vertical_Bg", 5, 3, 0, 3);
                Bevel(new Rect(g.x, g.y, g.width + 4, g.height), 0.8f);
                Strip(new Rect(g.x + 1, g.y + 1, g.width, g.height - 2));
            }
            // Drag state is shared with Movable through _gripDrag, so one window moves at a time;
            // the release is tested on rawType rather than type.
            Event e = Event.current;
            if (e != null)
            {
                // The hit area reaches 10 design px further left and 4 further right than the
                // strip.
                Rect gs = Scr(g); gs = new Rect(gs.x - 10 * S, gs.y, gs.width + 14 * S, gs.height);
                // A press starts a drag for this id and consumes the event, so controls underneath
                // ignore it.
                if (e.type == EventType.MouseDown && gs.Contains(e.mousePosition))
                { _gripDrag = id; _gripLast = e.mousePosition; e.Use(); }
                else if (e.type == EventType.MouseDrag && _gripDrag == id)
                {
                    // Each drag event adds the mouse delta in screen pixels. Because r was
                    // computed before this event, the move shows from the next call.
                    off += e.mousePosition - _gripLast; _gripLast = e.mousePosition;
                    _gripOff[id] = off; e.Use();
                }
                else if (e.rawType == EventType.MouseUp && _gripDrag == id) _gripDrag = null;
            }
            return r;
        }
        /// <summary>Window positioned by dragging its visible body (no grip strip drawn); the
        /// drag handle covers <paramref name="handleW"/> px from the left edge.</summary>
        public static Rect Movable(string id, Rect r, float handleW)
        {
            // Uses the same offset store as Grip, so an id belongs to one of the two.
            Vector2 off; _gripOff.TryGetValue(id, out off);
            r.x += off.x / S; r.y += off.y / S;
            float sw = Screen.width / S, sh = Screen.height / S;
            // No grip strip is drawn here, so x may reach 0.
            r.x = Mathf.Clamp(r.x, 0, Mathf.Max(0, sw - 30));
            r.y = Mathf.Clamp(r.y, 0, Mathf.Max(0, sh - 20));
            Event e = Event.current;
            if (e != null)
            {
                // The handle starts 4 px left of the window and covers handleW px of it.
                Rect gs = Scr(new Rect(r.x - 4, r.y, handleW + 4, r.height));
                // Unlike Grip, the press is not consumed, so controls in the handle area still
                // receive it.
                if (e.type == EventType.MouseDown && gs.Contains(e.mousePosition))
                { _gripDrag = id; _gripLast = e.mousePosition; }
                else if (e.type == EventType.MouseDrag && _gripDrag == id)
                {
                    off += e.mousePosition - _gripLast; _gripLast = e.mousePosition;
                    _gripOff[id] = off; e.Use();
                }
                else if (e.rawType == EventType.MouseUp && _gripDrag == id) _gripDrag = null;
            }
            return r;
        }
        static readonly Dictionary<string, Vector2> _gripOff = new Dictionary<string, Vector2>();
        internal static string _gripDrag; static Vector2 _gripLast;
        static readonly Dictionary<string, float> _stretch = new Dictionary<string, float>();
        static string _stretchDrag; static float _stretchLast;
        public static Rect Stretch(string id, Rect r)
        {
            // Extra width for this id in screen pixels, zero the first time.
            float off; _stretch.TryGetValue(id, out off);
            float baseW = r.width;
            // The maximum is 2.5 times the base width, shortened so the window stays left of the
            // screen's right edge but never below the base. A base of 200 at x=100 on a
            // 1000-design-px screen gives min(500, 900) = 500, so the width stays in 200..500.
            float maxW = Mathf.Max(baseW, Mathf.Min(baseW * 2.5f, Screen.width / S - r.x));
            r.width = Mathf.Clamp(baseW + off / S, baseW, maxW);
            Event e = Event.current;
            if (e != null)
            {
                // The handle is 13 design px wide, from 7 inside the right edge to 6 outside.
                Rect gs = Scr(new Rect(r.xMax - 7, r.y, 13, r.height));
                // A press on the handle starts resizing and resets Hit's pending press so the
                // release is not taken as a click. It also consumes the event.
                if (e.type == EventType.MouseDown && gs.Contains(e.mousePosition))
                { _stretchDrag = id; _stretchLast = e.mousePosition.x; _downAt = new Vector2(-9999, -9999); e.Use(); }
                else if (e.type == EventType.MouseDrag && _stretchDrag == id)
                {
                    off += e.mousePosition.x - _stretchLast; _stretchLast = e.mousePosition.x;
                    // The offset is clamped on every drag so reversing direction responds at once,
                    // and the width is updated for this same frame.
                    off = Mathf.Clamp(off, 0, (maxW - baseW) * S); _stretch[id] = off;
                    r.width = baseW + off / S; e.Use();
                }
                else if (e.rawType == EventType.MouseUp && _stretchDrag == id)
                { _stretchDrag = null; e.Use(); }
            }
            return r;
        }
        /// <summary>A small goldish ◀─▶ arrow centered on the window's right edge.
        /// Shown only while hovering the resize strip or dragging it.</summary>
        public static void StretchArrow(string id, Rect r)
        {
            var e = Event.current;
            // Draws only on Repaint.
            if (e == null || e.type != EventType.Repaint) return;
            var hot = new Rect(r.xMax - 7, r.y, 13, r.height);
            // Shown while this id is being resized, or on desktop while the pointer is over the
            // handle; without hover on touch screens, it appears there only during a drag.
            if ((_stretchDrag != id) && (Application.isMobilePlatform || !Scr(hot).Contains(e.mousePosition))) return;
            Vector2 c = Scr(new Rect(r.xMax, r.y + r.height / 2, 0, 0)).position;
            // 30x13 design px, centred on the middle of the right edge, drawn directly in screen
            // space.
            float w = 30 * S, h = 13 * S;
            GUI.DrawTexture(new Rect(c.x - w / 2, c.y - h / 2, w, h), ResizeArrow(), ScaleMode.StretchToFill, true);
        }
        static Texture2D ResizeArrow()
        {
            // Built once, then reused.
            if (_resizeArrow != null) return _resizeArrow;
            var px = new Color32[60 * 26];
            var gold = new Color32(222, 196, 120, 255);
            var dark = new Color32(70, 55, 25, 255);
            var outl = new Color32(0, 0, 0, 230);
            Func<int, int, bool> shape = (x, y) =>
            {
                // Shapes are tested around row 13 of the 26-row image.
                int cy = 13;
                int ady = Mathf.Abs(y - cy);
                if (x >= 1 && x <= 13 && ady <= x - 1) return true;        // left triangle (half-width 12)
                if (x >= 46 && x <= 58 && ady <= 58 - x) return true;      // right triangle (half-width 12)
                if (ady <= 2 && x > 13 && x < 46) return true;             // connecting bar
                if (Mathf.Abs(x - 30) <= 2 && y >= 3 && y <= 22) return true; // ↑ stem
                return false;
            };
            for (int y = 0; y < 26; y++)
                for (int x = 0; x < 60; x++)
                {
                    Color32 c = new Color32(0, 0, 0, 0);
                    // Shape pixels blend from gold toward dark: y=25 gives 0 (pure gold) and y=0
                    // about 0.77, so with row 0 at the bottom the arrow darkens downward. Pixels
                    // with a shape pixel as a four-way neighbour become the near-black outline;
                    // the rest stay transparent.
                    if (shape(x, y)) c = Color32.Lerp(gold, dark, (25 - y) / 26f * 0.8f);
                    else if (shape(x - 1, y) || shape(x + 1, y) || shape(x, y - 1) || shape(x, y + 1)) c = outl;
                    px[y * 60 + x] = c;
                }
            _resizeArrow = new Texture2D(60, 26, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            _resizeArrow.SetPixels32(px);
            _resizeArrow.Apply();
            return _resizeArrow;
        }
        static Texture2D _resizeArrow;
        /// <summary>Drag-and-drop payload + live mouse item icon.</summary>
        public sealed class DragItem { public const int FromBar = 50; public const int FromBag = 51;
            public int Kind; public int Id; public int Level; public int ScType; public string Name;
            public Texture2D Icon; public int FromSlot = -1; }
        /// <summary>
        /// The item being dragged, or null when no drag is active.
        /// </summary>
        public static DragItem Dragging { get { return _dragging; } }
        // Hold-to-drag on touch so casual vertical swipes still scroll lists.
        static float DragHold { get { return Application.isMobilePlatform ? 0.15f : 0f; } }
        /// <summary>True once a press-hold gesture has become an actual drag — callers
        /// suppress their own press/click handling so the gesture only drags.</summary>
        public static bool DragBusy { get { return _dragging != null || (_dragCand != null && Time.realtimeSinceStartup - _dragCandT >= DragHold); } }
        /// <summary>
        /// Records a drag candidate on a press inside r, with its screen position and time, without
        /// consuming the event. When sources overlap, the last one called wins. Nothing moves until
        /// DragUpdate promotes the candidate.
        /// </summary>
        public static void DragSource(Rect r, DragItem item)
        {
            var e = Event.current; if (e == null) return;
            if (e.type == EventType.MouseDown && Scr(r).Contains(e.mousePosition))
            {
                _dragCand = item; _dragCandAt = GUIUtility.GUIToScreenPoint(e.mousePosition);
                _dragCandT = Time.realtimeSinceStartup;
            }
        }
        public static void DragUpdate()
        {
            var e = Event.current; if (e == null) return;
            // Only mouse-drag events matter here. Once a drag is active they are consumed, so
            // lists and windows underneath do not scroll or move.
            if (e.type == EventType.MouseDrag)
            {
                if (_dragging != null) { e.Use(); return; }
                if (_dragCand != null)
                {
                    // Distance in screen pixels from the press point.
                    float d = (GUIUtility.GUIToScreenPoint(e.mousePosition) - _dragCandAt).magnitude;
                    // On desktop DragHold is 0, so held is true at once and only the 6*S threshold
                    // applies (9.6 px at S=1.6). On touch, a move past 8*S before 0.15 s cancels
                    // the candidate instead.
                    bool held = Time.realtimeSinceStartup - _dragCandT >= DragHold;
                    if (held && d > 6f * S)
                    {
                        if (_dragCand.Kind < 0) { _dragCand = null; return; }  // nothing to drag (empty slot)
                        // Clearing _downAt stops Hit from reporting the release as a click.
                        _dragging = _dragCand; _downAt = new Vector2(-9999, -9999); e.Use();
                    }
                    else if (!held && d > 8f * S) _dragCand = null;   // swipe scrolls, not drags
                }
            }
        }
        public static bool DropHere(Rect r)
        {
            var e = Event.current;
            // True only on a release over r while an item is dragged; it marks the drop so
            // DragFinish does not discard it. It has to see the release before DragFinish does,
            // because DragFinish clears the drag.
            if (_dragging != null && e != null && e.rawType == EventType.MouseUp && Scr(r).Contains(e.mousePosition)) { _dropped = true; return true; }
            return false;
        }
        static bool _dropped; static DragItem _dragCand; static DragItem _dragging;
        static Vector2 _dragCandAt; static float _dragCandT;
        /// <summary>
        /// Called by DragFinish with the item when a drag ends without any DropHere accepting it.
        /// </summary>
        public static Action<DragItem> OnDiscard;
        public static void DragFinish()
        {
            var e = Event.current; if (e == null) return;
            // A release ends everything: drag, candidate and drop flag.
            if (e.rawType == EventType.MouseUp)
            {
                if (_dragging != null && !_dropped) OnDiscard?.Invoke(_dragging);
                _dragCand = null; _dragging = null; _dropped = false;
                return;
            }
            // The popup that started a drag usually closes on release, so its Repaint
            // never runs: without this the drag state leaks and kills other clicks.
            if (e.type == EventType.Repaint && (_dragging != null || _dragCand != null)
                && !Input.GetMouseButton(0) && Input.touchCount == 0)
            { _dragCand = null; _dragging = null; _dropped = false; return; }
            if (e.type == EventType.Repaint && _dragging != null)
            {
                // The dragged icon follows the pointer as a 34*S square at 80% opacity, or as a
                // white square when there is no icon.
                var p = e.mousePosition; float s = 34 * S;
                var prev = GUI.color;
                GUI.color = new Color(1, 1, 1, 0.8f);
                if (_dragging.Icon != null) GUI.DrawTexture(new Rect(p.x - s / 2, p.y - s / 2, s, s), _dragging.Icon);
                else GUI.DrawTexture(new Rect(p.x - s / 2, p.y - s / 2, s, s), Texture2D.whiteTexture);
                GUI.color = prev;
            }
            // A candidate never promoted is dropped after 3 seconds.
            if (_dragCand != null && _dragging == null && Time.realtimeSinceStartup - _dragCandT > 3f) _dragCand = null;
        }
        // Item/skill tooltips (dark box beside the hovered icon).
        static string _tipTitle; static string[] _tipLines; static Rect _tipAt; static int _tipFrame = -1;
        public static void TipSource(Rect r, string title, params string[] lines)
        {
            // Only on Repaint, and never during a drag.
            Event e = Event.current; if (e == null || e.type != EventType.Repaint || _dragging != null) return;
            Rect sr = Scr(r);
            if (!sr.Contains(e.mousePosition)) return;
            // Touch: tooltip needs a 0.4s hover (only while the finger is down, so it
            // can't linger over other UI). Mouse: instant.
            bool show = !Application.isMobilePlatform
                ? true
                : Input.touchCount > 0 && _dragCand != null && Time.realtimeSinceStartup - _dragCandT >= 0.4f;
            if (!show) return;
            // The anchor is stored in screen coordinates so DrawTip can convert it back to its own
            // GUI space, even when the source was drawn inside a group or window.
            Vector2 p = GUIUtility.GUIToScreenPoint(sr.position);
            _tipAt = new Rect(p.x, p.y, sr.width, sr.height);
            // The frame stamp lets DrawTip show only tooltips set this frame; a later TipSource in
            // the same frame replaces an earlier one.
            _tipTitle = title; _tipLines = lines; _tipFrame = Time.frameCount;
        }
        /// <summary>Layout-anchored tooltip: shows regardless of hover, unless another
        /// tooltip was already set this frame.</summary>
        public static void TipForce(Rect r, string title, params string[] lines)
        {
            Event e = Event.current; if (e == null || e.type != EventType.Repaint || _dragging != null) return;
            // Skipped when a tooltip was already set this frame, so hover tooltips drawn earlier
            // take priority; drawing order decides.
            if (_tipFrame == Time.frameCount && _tipTitle != null) return;
            Rect sr = Scr(r);
            Vector2 p = GUIUtility.GUIToScreenPoint(sr.position);
            _tipAt = new Rect(p.x, p.y, sr.width, sr.height);
            _tipTitle = title; _tipLines = lines; _tipFrame = Time.frameCount;
        }
        /// <summary>Draws the tooltip set this frame above its anchor (below when there
        /// is no room); lines starting with '&lt;' are gold.</summary>
        public static void DrawTip()
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.Repaint || _tipFrame != Time.frameCount || _tipTitle == null) return;
            // The box is 190 design px wide, with 14 px lines and 6 px padding.
            float w = 190f, lh = 14f, pad = 6f;
            var st = new GUIStyle(_label) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            // Height is the padding, the title plus a 2 px gap, each line at its wrapped height
            // (at least 14) plus 1, then the padding less 1. Two single-line entries give 6 + 16 +
            // 15 + 15 + 5 = 57.
            float h = pad + lh + 2f;
            foreach (var line in _tipLines)
                h += Mathf.Max(lh, st.CalcHeight(new GUIContent(line), (w - pad * 2) * S) / S) + 1f;
            h += pad - 1f;
            Vector2 g = GUIUtility.ScreenToGUIPoint(_tipAt.position);
            // Placed 2 px above the anchor; if that would go above the screen top, it goes 2 px
            // below the anchor instead.
            float x = g.x / S, y = g.y / S - h - 2f;
            if (y < 0) y = (g.y + _tipAt.height) / S + 2f;
            // Kept within the screen horizontally.
            x = Mathf.Clamp(x, 0, Screen.width / S - w);
            var box = new Rect(x, y, w, h);
            Fill(box, new Color(0.03f, 0.03f, 0.03f, 0.88f));
            Color edge = new Color(0.45f, 0.42f, 0.35f, 0.9f);
            Fill(new Rect(box.x, box.y, box.width, 1), edge);
            Fill(new Rect(box.x, box.yMax - 1, box.width, 1), edge);
            Fill(new Rect(box.x, box.y, 1, box.height), edge);
            Fill(new Rect(box.xMax - 1, box.y, 1, box.height), edge);
            float ty = box.y + pad;
            // The title is drawn gold with a shadow; lines use the wrapping style, with the colour
            // chosen per line.
            Shadowed(new Rect(box.x + pad, ty, w - pad * 2, lh), _tipTitle, new GUIStyle(_label) { normal = { textColor = TextGold } });
            ty += lh + 2f;
            foreach (var line in _tipLines)
            {
                float lineH = Mathf.Max(lh, st.CalcHeight(new GUIContent(line), (w - pad * 2) * S) / S);
                st.normal.textColor = line.StartsWith("<") ? TextGold : TextGray;
                GUI.Label(Scr(new Rect(box.x + pad, ty, w - pad * 2, lineH)), line, st);
                ty += lineH + 1f;
            }
        }
        // ---- uiconfig.ini layout (design-space px) ----
        /// <summary>Absolute layout for <paramref name="el"/> of <paramref name="win"/>;
        /// zero rect (hidden) when the ini disables the element.</summary>
        public static Rect L(string wnd, string el, Rect win)
        {
            // UiLayout.Place gives a rect relative to the window's size; null means the element is
            // hidden.
            Rect? l = UiLayout.Place(wnd, el, win.width, win.height, 0);
            if (l == null) return Rect.zero;
            // Offset by the window's position to give absolute design coordinates.
            return new Rect(win.x + l.Value.x, win.y + l.Value.y, l.Value.width, l.Value.height);
        }
        /// <summary>Top-level window position from uiconfig.ini (Align/Position); falls
        /// back to <paramref name="def"/> when the ini has nothing.</summary>
        public static Rect TopPos(string wnd, float w, float h, Rect def)
        {
            var e = UiLayout.Top(wnd);
            if (e == null) return def;
            float sw = Screen.width / S, sh = Screen.height / S;
            // Positions 1 to 9 form a 3x3 grid read left-to-right, then top-to-bottom. Each column
            // or row step adds half the size, so 5 is the centre and 9 the bottom-right corner.
            System.Func<float, float, int, Vector2> anchor = (W, H, p) =>
            {
                if (p <= 0) p = 1;                        // default: top-left
                return new Vector2(W * ((p - 1) % 3) * 0.5f, H * ((p - 1) / 3) * 0.5f);
            };
            // The window's anchor point T is placed on the screen's reference point D, then
            // shifted by the ini offset. Rp=9, Ap=9 and X=Y=-10 on a 1000x562 screen with a
            // 200x100 window give (790, 452).
            Vector2 D = anchor(sw, sh, e.Rp), T = anchor(w, h, e.Ap);
            var p2 = new Rect(D.x - T.x + e.X, D.y - T.y + e.Y, w, h);
            // Clamped so the window lies fully on screen when it fits.
            p2.x = Mathf.Clamp(p2.x, 0, Mathf.Max(0, sw - w));
            p2.y = Mathf.Clamp(p2.y, 0, Mathf.Max(0, sh - h));
            return p2;
        }
        public static Vector2 TopSize(string wnd, Vector2 def)
        {
            var e = UiLayout.Top(wnd);
            // Falls back to the default unless both ini dimensions are positive.
            if (e == null || e.W <= 0 || e.H <= 0) return def;
            return new Vector2(e.W, e.H);
        }
        // ---- vertical grip part (Frame_DF_Ver_Small_*), reusable by any window ----
        static void GripTex(Rect h)
        {
            var top = UiTex.Get("Frames.Frame_DF_Ver_Small_Top");
            var tile = UiTex.Get("Frames.Frame_DF_Ver_Small_Tile");
            var bot = UiTex.Get("Frames.Frame_DF_Ver_Small_Bottom");
            // Fallback strip: an olive fill with a light right edge.
            if (top == null || tile == null || bot == null)
            {
                Fill(h, new Color(0.30f, 0.31f, 0.22f, 0.92f));
                Fill(new Rect(h.xMax - 1, h.y, 1, h.height), new Color(0.75f, 0.68f, 0.48f, 0.9f));
                return;
            }
            // Cap length is twice the width but at most half the height, so 12x100 gives 24 px
            // caps and a 52 px tile; the pieces are drawn rotated.
            float c = Mathf.Min(h.width * 2f, h.height / 2f);
            Rot(new Rect(h.x, h.y, h.width, c), top);
            Rot(new Rect(h.x, h.y + c, h.width, h.height - 2 * c), tile);
            Rot(new Rect(h.x, h.yMax - c, h.width, c), bot);
        }
        /// <summary>Draws a native texture rotated 90° CW inside <paramref name="dst"/>.</summary>
        public static void Rot(Rect dst, Texture2D t)
        {
            if (t == null || dst.height <= 0) return;
            Rect s = Scr(dst);
            Vector2 c = s.center;
            var prev = GUI.matrix;
            // Rotates the whole GUI matrix 90° about the scaled centre. The draw rect swaps width
            // and height so that after rotation it fills dst exactly.
            GUIUtility.RotateAroundPivot(90, c);
            GUI.DrawTexture(new Rect(c.x - s.height / 2, c.y - s.width / 2, s.height, s.width), t);
            // The matrix is restored so later draws are not rotated.
            GUI.matrix = prev;
        }
        // ---- native small vertical frame family ----
        /// <summary>Draws a small vertical frame segment, optionally the right-edge
        /// size-control variant.</summary>
        public static void SmallFrame(Rect r, bool rightEdge = false)
        {
            // The size-control variant uses a 6 px right border instead of 3.
            Nine(r, rightEdge ? "Windows.Windows_DF_Small_Vertical_SizeControl_Bg" : "Windows.Windows_DF_Small_Vertical_Bg",
                5, 3, rightEdge ? 6 : 3, 3);
            Bevel(r);
        }
        /// <summary>
        /// Grip strip width; it is also the base of the title font size and several offsets in
        /// Window and CloseHit.
        /// </summary>
        public const float GripW = 12;
        /// <summary>One text row of the chat and its side panes.</summary>
        public const float V = 14;
        /// <summary>Extends a window rect left by the grip strip width.</summary>
        public static Rect WithGrip(Rect r) { return new Rect(r.x - GripW, r.y, r.width + GripW, r.height); }
        public static Rect Window(Rect r, string title, out bool close)
        {
            // Background below the top strip; the horizontal frame art overlays its top.
            Nine(new Rect(r.x, r.y + GripW, r.width, r.height - GripW), "Windows.Windows_DF_Large_Bg", 14);
            // Frame pieces are drawn 38 px tall from the top of each texture: the tile first
            // across the inner width, then 32 px caps at both ends and a 128 px centre piece over
            // it. Missing pieces are skipped.
            var left = UiTex.Get("Frames.Frame_DF_Hor_Large_Left");
            var tile = UiTex.Get("Frames.Frame_DF_Hor_Large_Tile");
            var center = UiTex.Get("Frames.Frame_DF_Hor_Large_Center");
            var right = UiTex.Get("Frames.Frame_DF_Hor_Large_Right");
            float T = 38;
            if (tile != null) TexPart(new Rect(r.x + 16, r.y, r.width - 32, T), tile, new Rect(0, 0, tile.width, T));
            if (left != null) TexPart(new Rect(r.x, r.y, 32, T), left, new Rect(0, 0, 32, T));
            if (right != null) TexPart(new Rect(r.xMax - 32, r.y, 32, T), right, new Rect(0, 0, 32, T));
            if (center != null) TexPart(new Rect(r.x + (r.width - 128) / 2, r.y, 128, T), center, new Rect(0, 0, 128, T));
            // The title is centred in an 18 px row starting 12 px below the top.
            Shadowed(new Rect(r.x, r.y + GripW, r.width, 18), title, _title);
            // A 16 px close button, 26 px in from the right and 14 down.
            var cb = new Rect(r.xMax - 26, r.y + 14, 16, 16);
            Tex(cb, "Frames.frames_df_btn_close");
            close = CloseHit(cb);
            // Content area: 8 px in from the sides, 36 from the top and 8 from the bottom.
            return new Rect(r.x + 8, r.y + 36, r.width - 16, r.height - 44);
        }
        /// <summary>Gold section/column header: black strip + thin gold underline,
        /// same treatment as the inventory's WEAPON/ARMOR headers.</summary>
        public static void Section(Rect r, string text)
        {
            Fill(r, new Color(0.1f, 0.09f, 0.08f, 0.85f));
            Fill(new Rect(r.x, r.yMax - 1, r.width, 1), new Color(0.45f, 0.40f, 0.30f, 0.6f));
            // The text starts 6 px in, and its width is reduced by GripW.
            Head(new Rect(r.x + 6, r.y, r.width - GripW, r.height), text);
        }
        /// <summary>Dark low-contrast UI surface with a thin border and bevel.</summary>
        public static void Flat(Rect r, float alpha = 0.72f)
        {
            // Border and bevel are drawn over a dark fill whose opacity the caller sets.
            Fill(r, new Color(0.050f, 0.050f, 0.045f, alpha));
            Color b = new Color(0.36f, 0.33f, 0.27f, 0.9f);
            Fill(new Rect(r.x, r.y, r.width, 1), b);
            Fill(new Rect(r.x, r.yMax - 1, r.width, 1), b);
            Fill(new Rect(r.x, r.y, 1, r.height), b);
            Fill(new Rect(r.xMax - 1, r.y, 1, r.height), b);
            Bevel(r);
        }
        // Native HUD gauges with a label on the left.
        public static void LabeledGauge(Rect r, string kind, string label, float v, float max, string value)
        {
            Gauge(r, kind, v, max, value);
            // The label takes a 30 px column 5 px from the left, over the gauge and its value
            // text.
            var lb = new GUIStyle(_small) { alignment = TextAnchor.MiddleLeft };
            Shadowed(new Rect(r.x + 5, r.y, 30, r.height), label, lb);
        }
        public static void Panel(Rect r)
        {
            Fill(r, new Color(0.06f, 0.06f, 0.05f, 0.55f));
            Fill(new Rect(r.x, r.y, r.width, 1), new Color(0f, 0f, 0f, 0.6f));
        }
        public static void Gauge(Rect r, string kind, float v, float max = 1f, string text = null)
        {
            // Stretched three-part background bar (Gauge_DF_<Color>_bg_*), fill bar clipped to the level.
            Bar3(r, "Gauges.Gauge_DF_" + kind + "_bg_Left", "Gauges.Gauge_DF_" + kind + "_bg_Center", "Gauges.Gauge_DF_" + kind + "_bg_Right");
            // Fill fraction: 30 of 120 gives 0.25; a max of zero or less gives an empty bar.
            float f = max > 0 ? Mathf.Clamp01(v / max) : 0;
            if (f > 0)
            {
                // The full-width bar is drawn inside a clip cut to the fraction, so the art is
                // cropped rather than squashed. Inside the clip, coordinates start at its corner,
                // hence the zero origin.
                GUI.BeginClip(Scr(new Rect(r.x, r.y, r.width * f, r.height)));
                Bar3(new Rect(0, 0, r.width, r.height), "Gauges.Gauge_DF_" + kind + "_Left",
                    "Gauges.Gauge_DF_" + kind + "_Center", "Gauges.Gauge_DF_" + kind + "_Right");
                GUI.EndClip();
            }
            // Dome shading, a light line at the top edge and a dark line at the bottom.
            if (r.height >= 6)
            {
                // Bars under 6 px high get none of this shading.
                Dome(r, 0.9f);
                Fill(new Rect(r.x + 1, r.y, r.width - 2, 1), new Color(1f, 1f, 1f, 0.18f));
                Fill(new Rect(r.x + 1, r.yMax - 1, r.width - 2, 1), new Color(0f, 0f, 0f, 0.45f));
            }
            // Value text is drawn centred with a shadow, only when given.
            if (!string.IsNullOrEmpty(text)) Shadowed(r, text, _small);
        }
        /// <summary>Close-X hit box. On touch a larger box that reacts on press and
        /// cancels any in-flight drag; otherwise a regular click on the fixed frame offset.</summary>
        public static bool CloseHit(Rect cb)
        {
            // Desktop uses a 28 px box around the 16 px button (a 6 px margin each side) through
            // the regular click test.
            if (!Application.isMobilePlatform)
                return Hit(Scr(new Rect(cb.x - 6, cb.y - 6, 28, 28)), false);
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown) return false;
            // Touch uses a larger box (16 px left of and 12 above the button, reaching 10 past its
            // right and 14 past its bottom) that fires on press. It consumes the event and ends
            // any window drag, so the closing window does not stay attached to the finger.
            if (!Scr(new Rect(cb.x - 16, cb.y - GripW, cb.width + 26, cb.height + 26)).Contains(e.mousePosition)) return false;
            e.Use();
            WindowDrag.Cancel();
            _gripDrag = null;
            return true;
        }
        /// <summary>
        /// Screen position of the last press over a Hit target; the -9999 sentinel means no press
        /// is pending.
        /// </summary>
        static Vector2 _downAt = new Vector2(-9999, -9999);
        public static bool Hit(Rect screenRect, bool allowDouble = false)
        {
            Event e = Event.current;
            if (e == null) return false;
            // A press only records its position, so a click registers on release; with
            // allowDouble, the second press of a double-click returns true at once.
            if (e.type == EventType.MouseDown && screenRect.Contains(e.mousePosition))
            {
                _downAt = GUIUtility.GUIToScreenPoint(e.mousePosition);
                if (allowDouble && e.clickCount >= 2) { e.Use(); return true; }
                return false;
            }
            if (e.type == EventType.MouseUp && screenRect.Contains(e.mousePosition))
            {
                // Drag guard: a press that moved more than 12 design px before release
                // is a drag, not a click.
                Vector2 dn = GUIUtility.ScreenToGUIPoint(_downAt);
                // The release counts only if the press was inside the same rect and moved at most
                // 12*S screen px (144*S² squared). After Stretch or DragUpdate reset _downAt, the
                // sentinel fails the first test.
                if (!screenRect.Contains(dn) || (e.mousePosition - dn).sqrMagnitude > 144f * S * S) return false;
                _downAt = new Vector2(-9999, -9999);   // consume the down: one logical click, no phantom replay
                e.Use(); return true;
            }
            return false;
        }
        /// <summary>Native tab (Tab_DF_Tab_Selected / _Unselected).</summary>
        public static bool Tab(Rect r, string text, bool selected)
        {
            // Tab art is nine-sliced with a 2 px bottom border; selected tabs get white text, the
            // others gray.
            Nine(r, selected ? "tab.Tab_DF_Tab_Selected" : "tab.Tab_DF_Tab_Unselected",
                8, 8, 8, 2);
            Center(r, text, selected ? TextWhite : TextGray);
            return Hit(Scr(r));
        }
        public static bool Button(Rect r, string text)
        {
            // The pressed look is decided only on Repaint, from the pointer being over the button
            // while the left button or a touch is held.
            bool down = Event.current != null && Event.current.type == EventType.Repaint
                        && Scr(r).Contains(Event.current.mousePosition) && Input.GetMouseButton(0);
            // Drop shadow (raised); pushed-in when held.
            if (!down) Fill(new Rect(r.x + 4, r.yMax, r.width - 8, 2), new Color(0, 0, 0, 0.45f));
            if (Lift && !down) Fill(new Rect(r.x + 2, r.y + 3, r.width, r.height), new Color(0, 0, 0, 0.35f));
            var prev = GUI.color;
            if (Lift) GUI.color = new Color(prev.r * LiftBright, prev.g * LiftBright, prev.b * LiftBright, prev.a);
            // The face switches to the pressed art while held, and is brightened under Lift.
            Nine(r, down ? "Button.Button_DF_Down" : "Button.Button_DF", 6);
            GUI.color = prev;
            // Pressed text moves 1 px right and down.
            var lab = down ? new Rect(r.x + 1, r.y + 1, r.width, r.height) : r;
            // Black drop shadow under the face text so it reads on any brown.
            var origCol = _btn.normal.textColor;
            // The shared button style's colour is changed for the shadow and pressed passes, then
            // restored, so it leaves as it came in.
            _btn.normal.textColor = new Color(0, 0, 0, 0.8f);
            GUI.Label(Scr(new Rect(lab.x + 0.8f, lab.y + 0.8f, lab.width, lab.height)), text, _btn);
            _btn.normal.textColor = down ? new Color(0.85f, 0.82f, 0.72f) : origCol;
            GUI.Label(Scr(lab), text, _btn);
            _btn.normal.textColor = origCol;
            // Click detection goes through Hit, separate from the pressed look.
            return Hit(Scr(r));
        }
        public static void ItemCell(Rect r, Texture2D icon, long count = 0, int enchant = 0, bool equipped = false, bool selected = false)
        {
            // The icon is inset 1 px; without one, a muted placeholder is inset 3 px.
            if (icon != null) GUI.DrawTexture(Scr(new Rect(r.x + 1, r.y + 1, r.width - 2, r.height - 2)), icon);
            else Fill(new Rect(r.x + 3, r.y + 3, r.width - 6, r.height - 6), new Color(.30f, .28f, .22f, 0.8f));
            // Counts above 1 are shown bottom-right. From 100000 up they are whole thousands with
            // K, so 250000 shows "250K" and 123456 shows "123K".
            if (count > 1) { var cs = new GUIStyle(_small) { alignment = TextAnchor.LowerRight }; Shadowed(new Rect(r.x, r.y, r.width - 2, r.height - 1), count >= 100000 ? (count / 1000) + "K" : count.ToString(), cs); }
            // Positive enchant levels are shown top-left as +N in gold.
            if (enchant > 0) { var es = new GUIStyle(_small) { alignment = TextAnchor.UpperLeft, normal = { textColor = new Color(1f, .85f, .4f) } }; Shadowed(new Rect(r.x + 2, r.y + 1, r.width, GripW), "+" + enchant, es); }
            if (selected)
                // Native hover frame (34px atlas cell).
                TexPart(r, "ItemWindow.ItemWindow_DF_Frame_Over", new Rect(0, 0, 34, 34));
        }
    }
}
