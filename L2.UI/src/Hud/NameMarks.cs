/*
 * Adds world-space quads to the plates of a NamePlates component in every LateUpdate, after the
 * plates have been positioned. Multi-line plates flagged Box get a translucent panel behind every
 * line except the last. The selected plate gets two glowing orbs beside its last line. Start
 * creates the shared materials, a hidden TextMesh used to measure widths, and the two orb quads;
 * LateUpdate does nothing until Start has found the shader. Panels live in a dictionary keyed by
 * plate and are destroyed once their plate is gone or loses the Box flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace L2.UI.Hud
{
    [DefaultExecutionOrder(100)]   // 晚于 NamePlates.LateUpdate（等它算好名条位置再跟）
    public sealed class NameMarks : MonoBehaviour
    {
        public NamePlates Plates;
        static Material _mat;
        static Material _orbMat;
        static Texture2D _orb;
        TextMesh _measure;

        /// <summary>名条底板的颜色——底板只跟着带 Box 标记的多行名条走，
        /// 垫在除最后一行以外的文字后面</summary>
        public Color BoxColor = new Color(0f, 0f, 0f, 0.55f);
        /// <summary>
        /// Holds one panel object and mesh per Box plate, created the first time that plate is
        /// seen.
        /// </summary>
        readonly Dictionary<NamePlates.Plate, (GameObject go, Mesh m)> _boxes =
            new Dictionary<NamePlates.Plate, (GameObject, Mesh)>();
        void Start()
        {
            var shader = Shader.Find("L2/NameMark");
            // Without the shader the component disables itself, and no quads or materials are
            // made.
            if (shader == null) { Debug.LogError("[名字贴片] 找不到着色器 L2/NameMark"); enabled = false; return; }
            _mat = new Material(shader) { mainTexture = Texture2D.whiteTexture };
            // 程序内画一颗靛蓝光球（径向渐变 + 高光），给选中标记用
            _orbMat = new Material(shader) { mainTexture = Orb() };
            // 量宽用的隐形文字
            var go = new GameObject("名字量宽");
            go.transform.SetParent(transform, false);
            _measure = go.AddComponent<TextMesh>();
            _measure.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // The measuring text stays hidden and uses fixed settings: size 64, bold, character
            // size 1. LineW returns widths in these unscaled units, and callers multiply them by
            // the plate's DrawScale.
            _measure.fontSize = 64;
            _measure.fontStyle = FontStyle.Bold;
            _measure.characterSize = 1f;
            go.GetComponent<MeshRenderer>().enabled = false;
            (_l, _lm) = Quad("选中圆圈左", _orbMat);
            (_r, _rm) = Quad("选中圆圈右", _orbMat);
        }

        GameObject _l, _r;
        Mesh _lm, _rm;

        /// <summary>选中光球贴图：中心浅蓝渐变到靛蓝、左上带高光，边缘压暗并透明</summary>
        static Texture2D Orb()
        {
            if (_orb != null) return _orb;
            var t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            _orb = t;
            var px = new Color[32 * 32];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // u and v map pixel centres to −1..1, so r is 0 at the centre and 1 at the
                    // midpoints of the edges.
                    float u = (x + 0.5f) / 32 * 2 - 1, v = (y + 0.5f) / 32 * 2 - 1;
                    float r = Mathf.Sqrt(u * u + v * v);
                    // Alpha stays at 1 up to r = 0.9 and falls to 0 at r = 1, so r = 0.95 gives
                    // 0.5 and the corners outside the circle are transparent.
                    float a = Mathf.Clamp01((1 - r) * 10);
                    var c = Color.Lerp(new Color(0.55f, 0.8f, 1f), new Color(0.10f, 0.25f, 0.75f), r);
                    // The highlight peaks at (−0.35, 0.4) and fades to nothing 0.4 away from that
                    // point.
                    float hl = Mathf.Clamp01(1 - Vector2.Distance(new Vector2(u, v), new Vector2(-0.35f, 0.4f)) * 2.5f);
                    c = Color.Lerp(c, Color.white, hl * 0.85f);
                    if (r > 0.82f) c *= 0.6f;   // 边缘压暗
                    c.a = a;
                    px[y * 32 + x] = c;
                }
            _orb.SetPixels(px); _orb.Apply();
            return _orb;
        }

        (GameObject, Mesh) Quad(string name, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var m = new Mesh { name = name };
            // This is a unit square centred on the origin in the XY plane, so localScale sets its
            // width and height directly.
            m.vertices = new[] { new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f), new Vector3(0.5f, 0.5f), new Vector3(-0.5f, 0.5f) };
            m.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            m.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            m.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            go.AddComponent<MeshFilter>().sharedMesh = m;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; mr.receiveShadows = false;
            mr.sortingOrder = -1;
            // Quads start hidden, and LateUpdate activates them once they are positioned.
            go.SetActive(false);
            return (go, m);
        }

        static void Tint(Mesh m, Color c)
        {
            var cur = m.colors;
            // All four vertex colours are always set together, so checking the first one is enough
            // to skip reassigning an unchanged colour.
            if (cur.Length == 4 && cur[0] == c) return;
            m.colors = new[] { c, c, c, c };
        }

        float LineW(string s) { _measure.text = s; return _measure.GetComponent<MeshRenderer>().localBounds.size.x; }

        void LateUpdate()
        {
            if (Plates == null || _mat == null) return;
            // Collects the plates still flagged Box this frame; any other entry in _boxes is
            // removed below.
            var keep = new HashSet<NamePlates.Plate>();
            foreach (var p in Plates.Plates)
            {
                if (!p.Box) continue;   // 只给带 Box 标记的名条画底板
                keep.Add(p);
                if (!_boxes.TryGetValue(p, out var gm))
                    _boxes[p] = gm = Quad("招牌底", _mat);
                if (!p.Drawn) { gm.go.SetActive(false); continue; }
                var lines = p.Text.Split('\n');
                if (lines.Length < 2) { gm.go.SetActive(false); continue; }   // 只有一行的不画底板
                float w = 0;
                // The panel width is the widest line except the last; for lines "A", "Longer", "B"
                // it is the width of "Longer".
                for (int i = 0; i < lines.Length - 1; i++) w = Mathf.Max(w, LineW(lines[i]));   // 最后一行不算宽
                float lh = p.LineH * p.DrawScale, bw = w * p.DrawScale;
                int nl = lines.Length - 1;
                var up = p.DrawRot * Vector3.up;
                // 底板盖住最后一行以上的各行，稍微往后推一点
                var ctr = p.DrawPos + up * (lh + lh * nl * 0.5f);
                gm.go.transform.SetPositionAndRotation(ctr + p.DrawRot * Vector3.forward * 0.3f, p.DrawRot);
                // Padding adds 0.6 line heights to the width and 0.2 line heights to the height.
                gm.go.transform.localScale = new Vector3(bw + lh * 0.6f, lh * nl + lh * 0.2f, 1f);
                // The panel's alpha follows the plate's DrawAlpha.
                var c = BoxColor; c.a *= p.DrawAlpha; Tint(gm.m, c);
                gm.go.SetActive(true);
            }
            // 牌子没了 → 回收它的底板
            if (keep.Count != _boxes.Count)
            {
                var rm = new List<NamePlates.Plate>();
                foreach (var kv in _boxes) if (!keep.Contains(kv.Key)) { Destroy(kv.Value.go); rm.Add(kv.Key); }
                foreach (var p in rm) _boxes.Remove(p);
            }

            var sel = Plates.Selected;
            if (sel == null || !sel.Drawn) { _l.SetActive(false); _r.SetActive(false); return; }

            var lines2 = sel.Text.Split('\n');
            float wSel = LineW(lines2[lines2.Length - 1]) * sel.DrawScale;   // 只按最后一行的宽
            float lineH = sel.LineH * sel.DrawScale;                          // 行高用缩放后的
            Vector3 right = sel.DrawRot * Vector3.right, up2 = sel.DrawRot * Vector3.up;
            float csz = lineH * 0.85f;                                        // 光球边长 = 行高 × 0.85
            // 左右各一颗光球夹住名字
            var mid = sel.DrawPos + up2 * (lineH * 0.5f);
            // Each orb's centre sits half the last line's width plus 0.75 orb sizes from the
            // middle. With wSel = 4 and lineH = 1, csz is 0.85 and each orb sits 2.6375 from the
            // centre.
            _l.transform.SetPositionAndRotation(mid - right * (wSel * 0.5f + csz * 0.75f), sel.DrawRot);
            _r.transform.SetPositionAndRotation(mid + right * (wSel * 0.5f + csz * 0.75f), sel.DrawRot);
            _l.transform.localScale = _r.transform.localScale = new Vector3(csz, csz, 1f);
            var tint = new Color(1, 1, 1, sel.DrawAlpha);
            Tint(_lm, tint); Tint(_rm, tint);
            _l.SetActive(true); _r.SetActive(true);
        }
    }
}
