/*
 * Keeps world-space text labels above tracked transforms, each plate owning a main TextMesh and a
 * black shadow copy that start hidden under this component. Each LateUpdate first collects plates
 * whose target exists, is active and has visible alpha, then sorts them with the selected plate
 * first and the rest by distance. Each plate in that order is projected to the screen and scaled
 * to a fixed on-screen pixel height. It is hidden if it is behind the camera, past the cap or
 * behind a wall, and otherwise moved up to avoid earlier plates before both meshes are turned to
 * face the camera. All plates share one static material built on the built-in font's glyph
 * texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace L2.UI.Hud
{
    // 头顶名字：怪物/NPC/玩家各一个 3D 文字（世界坐标挂单位身上，始终朝向摄像机）。
    // 固定像素高度 PixelHeight（默认 23，按分辨率缩放），不随离摄像机远近变化。
    public sealed class NamePlates : MonoBehaviour
    {
        public Camera Cam;
        /// <summary>
        /// Cap on plates placed per frame; plates later in the sort order than this are hidden.
        /// </summary>
        public int MaxShown = 500;
        public float PixelHeight = 23f;  // 名字牌像素高度（1080 基准）
        public readonly List<Plate> Plates = new List<Plate>();
        /// <summary>
        /// Physics layer mask for the wall test; 0 turns the test off.
        /// </summary>
        public int WallMask;                 // 名字牌墙后隐藏（被选中的除外）
        public Plate Selected;               // 绘制时顶层、不隐藏
        public int Shown { get; private set; }

        static Font _font;
        static Material _mat;
        /// <summary>
        /// Builds the shared material once, loading the built-in font first so its glyph atlas can
        /// be the texture, and falls back to the GUI text shader if the custom one is missing.
        /// </summary>
        static Material Mat()
        {
            if (_mat != null) return _mat;
            if (_font == null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var sh = Shader.Find("L2/NamePlate");
            if (sh == null) { Debug.LogError("[名字牌] 找不到着色器 L2/NamePlate"); sh = Shader.Find("GUI/Text Shader"); }
            _mat = new Material(sh) { mainTexture = _font.material.mainTexture };
            return _mat;
        }

        public sealed class Plate
        {
            public Transform Target;
            public string Text;
            public float Alpha = 1f;     // 0 直接隐藏
            public float Height = 62f;   // 模型高度
            public Color Color = Color.white;
            public float Scale = 1f;
            public bool TopToLast;   // true=着色到最后一个换行之前；false=只着色首行
            public Color? TopColor;   // 头部行着色（null=不着色）
            internal int TopA = -1;   // 当前已应用的着色 alpha（-1=未着色）
            internal string TopSrc;   // 上次着色时的文本与 TopToLast，用于判断是否需要重算
            internal TextMesh Main, Shadow;
            internal MeshRenderer MainR, ShadowR;   // 文字网格的渲染器（取包围盒尺寸）
            internal float Dist;  // 每帧距摄像机距离（排序用）
            internal bool WasShown;  // 上一帧画面里画过
            /// <summary>
            /// Multiplied into the colour alpha; reset to 0 whenever the plate is hidden before
            /// placement.
            /// </summary>
            internal float Vis;
            /// <summary>
            /// Set each frame to the plate's GUI-space rectangle (y down) when placed, otherwise
            /// null.
            /// </summary>
            public Rect? ScreenRect;
            public bool Box;
            public bool Drawn;
            public Vector3 DrawPos;
            public Quaternion DrawRot;
            public float DrawScale;
            public float LineH;
            public float DrawAlpha;
        }

        readonly List<Plate> _order = new List<Plate>();   // 每帧排序工作表

        readonly List<Rect> _taken = new List<Rect>();
        /// <summary>
        /// The shadow is created first, and both objects are named after the text; Make gives the
        /// shadow sortingOrder 0 based on that name prefix.
        /// </summary>
        public Plate Add(Transform target, string text, float height = 62f)
        {
            var p = new Plate { Target = target, Text = text, Height = height };
            p.Shadow = Make("名字影 " + text, text, out p.ShadowR);
            p.Main = Make("名字 " + text, text, out p.MainR);
            Plates.Add(p);
            return p;
        }

        TextMesh Make(string name, string text, out MeshRenderer r)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var tm = go.AddComponent<TextMesh>();
            Mat();
            tm.font = _font;
            tm.fontSize = 64;                      // 大字号，缩小更清晰
            tm.fontStyle = FontStyle.Bold;         // 粗体
            tm.characterSize = 1f;
            tm.anchor = TextAnchor.LowerCenter;   // 文字在物体上方生长（下边缘为原点）
            tm.alignment = TextAlignment.Center;
            tm.text = text;
            r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = _mat;               // 复用同一材质实例
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // 阴影在下，正文在上
            r.sortingOrder = name.StartsWith("名字影") ? 0 : 1;
            go.SetActive(false);                   // 创建后先隐藏，由 LateUpdate 显示
            return tm;
        }

        /// <summary>
        /// Call after changing Text; resetting TopA makes ApplyTop rebuild the coloured markup on
        /// the next frame.
        /// </summary>
        public void Retext(Plate p)
        {
            if (p == null) return;
            if (p.Main != null) p.Main.text = p.Text;
            // 阴影随名字一起换
            if (p.Shadow != null) p.Shadow.text = p.Text;
            p.TopA = -1;    // 文本已变，着色需重算
        }

        /// <summary>
        /// Wraps the head lines in a rich-text colour tag whose alpha byte is a mapped from 0..1 to
        /// 0..255. Example: Text "Clan\nName" with TopToLast false gives cut 4 and
        /// "&lt;color=#RGBhexAA&gt;Clan&lt;/color&gt;\nName". TopA and TopSrc cache the last
        /// result, so an unchanged state skips the rebuild.
        /// </summary>
        static void ApplyTop(Plate p, float a)
        {
            if (p.Main == null) return;
            if (p.TopColor == null) { if (p.TopA != -1) { p.Main.text = p.Text; p.TopA = -1; } return; }
            int ai = Mathf.RoundToInt(Mathf.Clamp01(a) * 255f);
            // The cache key joins Text with the bool, so changing TopToLast also forces a rebuild.
            if (ai == p.TopA && p.TopSrc == p.Text + p.TopToLast) return;
            p.TopA = ai;
            p.TopSrc = p.Text + p.TopToLast;
            int cut = p.TopToLast ? p.Text.LastIndexOf('\n') : p.Text.IndexOf('\n');
            if (cut < 0)
            {   // 无换行：不着色
                p.Main.text = p.Text;
                return;
            }

            p.Main.text =
                "<color=#" + ColorUtility.ToHtmlStringRGB(p.TopColor.Value) + ai.ToString("X2") + ">"
                + p.Text.Substring(0, cut) + "</color>" + p.Text.Substring(cut);
        }

        /// <summary>
        /// Destroys both text objects and clears the selection if it pointed at this plate.
        /// </summary>
        public void Remove(Plate p)
        {
            if (p == null) return;
            if (p.Main != null) Destroy(p.Main.gameObject);
            if (p.Shadow != null) Destroy(p.Shadow.gameObject);
            Plates.Remove(p);
            if (ReferenceEquals(Selected, p)) Selected = null;
        }

        void LateUpdate()
        {
            if (Cam == null) return;
            if (_mat != null && _font != null && _mat.mainTexture != _font.material.mainTexture) _mat.mainTexture = _font.material.mainTexture;  // 字体贴图重建时同步到名牌材质
            Vector3 cam = Cam.transform.position;
            _order.Clear();
            // 第一趟：收集可见候选
            foreach (var p in Plates)
            {
                p.ScreenRect = null; p.Drawn = false;
                // Plates dropped here reset WasShown and Vis, so they lose the sort bonus on the
                // next frame.
                if (p.Target == null || p.Alpha <= 0.01f || !p.Target.gameObject.activeInHierarchy)
                    { Hide(p); p.WasShown = false; p.Vis = 0f; continue; }
                p.Dist = Vector3.Distance(cam, p.Target.position + Vector3.up * p.Height);
                _order.Add(p);
            }
            // 选中者排最前，其余按距离（上一帧画过的优先）
            _order.Sort((a, b) => a == b ? 0 : a == Selected ? -1 : b == Selected ? 1 : Key(a).CompareTo(Key(b)));
            _taken.Clear();
            // Example: at 2560x1440, reso is 1440/1080 ≈ 1.33, so the default 23 px becomes about
            // 30.7 px.
            float reso = Mathf.Min(Screen.width, Screen.height) / 1080f;      // 名字牌按分辨率缩放（基准 1080）
            float pixelPerWorld = 2f * Mathf.Tan(Cam.fieldOfView * 0.5f * Mathf.Deg2Rad) / Screen.height;  // 单位深度下每像素对应的世界尺寸
            Shown = 0;
            foreach (var p in _order)
            {
                Vector3 head = p.Target.position + Vector3.up * p.Height;
                Vector3 sp = Cam.WorldToScreenPoint(head);
                // Shown counts placed plates, so once MaxShown is reached every later plate in the
                // order is hidden.
                if (sp.z <= Cam.nearClipPlane || Shown >= MaxShown) { Hide(p); p.WasShown = false; p.Vis = 0f; continue; }
                bool sel = ReferenceEquals(p, Selected);
                float h = PixelHeight * reso * p.Scale * (sel ? 1.2f : 1f);
                int lines = 1;
                foreach (char c in p.Text) if (c == '\n') lines++;
                // Line height is the mesh's local bounds height divided by the line count, with an
                // estimate when the bounds are still empty.
                float baseH = p.MainR.localBounds.size.y / lines;
                if (baseH < 0.001f) baseH = p.Main.fontSize * 0.1f;      // 包围盒为空时按字号估算
                float baseW = p.MainR.localBounds.size.x;
                if (baseW < 0.001f) baseW = baseH * p.Text.Length;
                // One line must span h pixels at depth sp.z, where a pixel covers pixelPerWorld *
                // sp.z world units, so the scale divides that world height by the unscaled line
                // height.
                float scale = h * pixelPerWorld * sp.z / baseH;
                float w = baseW / baseH * h;
                float hh = h * lines;
                // 墙后隐藏（被选中的除外）：从摄像机到头顶做线段检测
                if (WallMask != 0 && !sel && Physics.Linecast(cam, head, WallMask, QueryTriggerInteraction.Ignore))
                    { Hide(p); continue; }
                float shift = 0f;
                // The GUI rectangle flips y and puts its bottom edge at the head point, matching
                // the LowerCenter anchor.
                var rect = new Rect(sp.x - w / 2, Screen.height - sp.y - hh, w, hh);
                // Non-selected plates are moved up one line at a time, at most three times. After
                // the third move the plate is placed without checking overlap again.
                if (!sel)
                    for (int k = 0; k < 3; k++)
                    {
                        bool hit = false;
                        foreach (var t in _taken)
                            if (Cover(t, rect) > 0.3f) { hit = true; break; }  // 与已放置名牌重叠 30% 以上
                        if (!hit) break;
                        shift += h * 1.05f;   // 上移一行
                        rect.y -= h * 1.05f;
                    }

                bool cull = false;
                p.Vis = 1f;
                p.WasShown = !cull;
                if (p.Vis <= 0.01f) { Hide(p); continue; }
                if (!cull) { _taken.Add(rect); Shown++; }
                p.ScreenRect = rect;
                Quaternion rot = Cam.transform.rotation;
                var col = sel ? new Color(1f, 0.9f, 0.3f) : p.Color;
                col.a = p.Alpha * p.Vis;
                // Pulls the label toward the camera by one line's world height, capped at 12
                // units, so it sits in front of the target. It is then raised along camera up by
                // the overlap shift converted to world units.
                Vector3 pos = head - (head - cam).normalized * Mathf.Min(h * pixelPerWorld * sp.z, 12f) + Cam.transform.up * (shift * pixelPerWorld * sp.z);
                Place(p.Main, p.MainR, pos, rot, scale, col);
                ApplyTop(p, p.Alpha * p.Vis);
                p.Drawn = true;
                p.DrawPos = pos; p.DrawRot = rot; p.DrawScale = scale;
                p.LineH = baseH; p.DrawAlpha = p.Alpha * p.Vis;
                // 文字阴影向右下偏移 1.5 像素
                Vector3 toward = (Cam.transform.right - Cam.transform.up) * (1.5f * reso * pixelPerWorld * sp.z);
                // The shadow is also pushed 0.5 units further from the camera so it renders behind
                // the main text.
                Place(p.Shadow, p.ShadowR, pos + toward + (pos - cam).normalized * 0.5f, rot, scale, new Color(0f, 0f, 0f, p.Alpha * p.Vis * 0.8f));
            }
        }

        /// <summary>
        /// Intersection area over the smaller rectangle's area, with a floor of 1. Example: 100x20
        /// and 50x20 rectangles sharing 25 width fully give 500/1000 = 0.5, which counts as
        /// overlap.
        /// </summary>
        static float Cover(Rect a, Rect b)
        {
            float ix = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
            float iy = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
            if (ix <= 0 || iy <= 0) return 0f;
            return ix * iy / Mathf.Max(1f, Mathf.Min(a.width * a.height, b.width * b.height));
        }

        static float Key(Plate p)
        {
            // 上一帧画过的略优先，减少闪烁
            return p.WasShown ? p.Dist * 0.7f : p.Dist;
        }

        static void Place(TextMesh tm, MeshRenderer r, Vector3 pos, Quaternion rot, float scale, Color c)
        {
            // Activates only when inactive, to avoid redundant SetActive calls every frame.
            if (!tm.gameObject.activeSelf) tm.gameObject.SetActive(true);
            tm.transform.SetPositionAndRotation(pos, rot);
            tm.transform.localScale = new Vector3(scale, scale, scale);
            tm.color = c;
        }

        static void Hide(Plate p)
        {
            if (p.Main != null && p.Main.gameObject.activeSelf) p.Main.gameObject.SetActive(false);
            if (p.Shadow != null && p.Shadow.gameObject.activeSelf) p.Shadow.gameObject.SetActive(false);
        }
    }
}
