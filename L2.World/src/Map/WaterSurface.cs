/*
 * Builds flat, animated water quads from data entries and keeps a static registry of their
 * rectangles for height queries. Build makes one GameObject per entry with a mesh, a material and
 * a WaterSurface component that owns both and the texture frames it acquired. Update cycles those
 * frames at the entry's rate. SurfaceZ and SetUnderground act on all registered surfaces at once,
 * and OnDestroy removes this surface's entry and releases what it acquired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using L2.Data.Common;
using L2.World.Coords;
using L2.World.Render;
using UnityEngine;

namespace L2.World.Map
{
    /// <summary>海面 —— 按数据里的矩形建一块水面网格，
    /// 贴图按帧率轮播。着色用 L2/Water，找不到就退回 Unlit/Transparent。</summary>
    public sealed class WaterSurface : MonoBehaviour
    {
        Texture2D[] _frames;
        Material _mat;
        Mesh _mesh;
        float _rate = 9f;             // 默认帧率
        /// <summary>
        /// Starts at -1 so the first Update always assigns a texture.
        /// </summary>
        int _shown = -1;

        /// <summary>已建的水面区域；SurfaceZ 在重叠处取最高的水面高度，
        /// 没有就 null；水下时失效。</summary>
        struct Area
        {
            public float X0, Y0, X1, Y1, Z;
            public WaterSurface Owner;
        }
        /// <summary>
        /// Shared by every surface in the process; entries are added in Build and removed in
        /// OnDestroy.
        /// </summary>
        static readonly List<Area> _areas = new List<Area>();
        static bool _under;

        public static float? SurfaceZ(float x, float y)
        {
            // Bounds are inclusive and the highest surface wins where areas overlap. Entries whose
            // owner has been destroyed are skipped.
            if (_under) return null;
            float? best = null;
            foreach (var a in _areas)
                if (a.Owner != null && x >= a.X0 && x <= a.X1 && y >= a.Y0 && y <= a.Y1
                    && (best == null || a.Z > best)) best = a.Z;
            return best;
        }

        /// <summary>水下：片面不渲染（区域数据照留）。</summary>
        public static void SetUnderground(bool u)
        {
            // Applies to every registered surface; Build also reads _under so that surfaces
            // created while underground start hidden.
            if (u == _under) return;
            _under = u;
            foreach (var a in _areas)
                if (a.Owner != null)
                {
                    var r = a.Owner.GetComponent<MeshRenderer>();
                    if (r != null) r.enabled = !u;
                }
        }

        void OnDestroy()
        {
            // Also removes entries left by owners that were destroyed before their own OnDestroy
            // cleanup ran.
            _areas.RemoveAll(a => a.Owner == this || a.Owner == null);
            if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            if (_mat != null) UnityEngine.Object.Destroy(_mat);
            foreach (var k in _frameKeys) SharedTex.Release(k);
            _frameKeys.Clear();
            _frames = null;
        }

        public static void Build(Transform parent, Dictionary<string, object> w, string waterDir)
        {
            var rect = MiniJson.A(w, "rect");
            float rx0 = F(rect[0]), ry0 = F(rect[1]), rx1 = F(rect[2]), ry1 = F(rect[3]);
            float z = F(w["z"]);
            // UV 缩放：坐标 × texU ÷ 256（没有就 0.5）
            var texU = MiniJson.A(w, "texU");
            float period = texU != null && Mathf.Abs(F(texU[0])) > 1e-4f ? Mathf.Abs(F(texU[0])) : 0.5f;
            // UV is the world coordinate divided by k, which equals coordinate × period ÷ 256.
            // Example: with period 0.5, k is 512, and x = 1024 maps to u = 2.
            float k = 256f / period;

            var go = new GameObject("海面 " + MiniJson.S(w, "brush"));
            go.transform.SetParent(parent, false);
            var mesh = new Mesh { name = go.name };
            // Corners run (x0,y0), (x1,y0), (x0,y1), (x1,y1), and the two triangles 0-1-2 and
            // 1-3-2 split the quad along its diagonal.
            var corners = new[] { (rx0, ry0), (rx1, ry0), (rx0, ry1), (rx1, ry1) };
            var v = new Vector3[4]; var uv = new Vector2[4];
            for (int i = 0; i < 4; i++)
            {
                v[i] = WorldCoords.ToUnity(corners[i].Item1, corners[i].Item2, z);
                uv[i] = new Vector2(corners[i].Item1 / k, corners[i].Item2 / k);
            }
            mesh.vertices = v; mesh.uv = uv;
            mesh.triangles = new[] { 0, 1, 2, 1, 3, 2 };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            var mat = new Material(Shader.Find("L2/Water") ?? Shader.Find("Unlit/Transparent"));
            var baseColor = MiniJson.A(w, "baseColor");
            if (baseColor != null && baseColor.Count >= 4)
                mat.SetColor("_BaseColor", new Color(F(baseColor[0]), F(baseColor[1]), F(baseColor[2]), F(baseColor[3])));
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.enabled = !_under;
            var wf = go.AddComponent<WaterSurface>();
            wf._mat = mat; wf._mesh = mesh;
            // Min and max are stored so that a rectangle given with reversed corners still passes
            // the containment test in SurfaceZ.
            _areas.Add(new Area { X0 = Mathf.Min(rx0, rx1), Y0 = Mathf.Min(ry0, ry1),
                                  X1 = Mathf.Max(rx0, rx1), Y1 = Mathf.Max(ry0, ry1), Z = z, Owner = wf });
            // 数据里给了正的 frameRate 就用它，否则用默认帧率。
            if (w.TryGetValue("frameRate", out var fr) && fr is double fps && fps > 0) wf._rate = (float)fps;

            var frames = MiniJson.A(w, "frames");
            var texs = new List<Texture2D>();
            if (frames != null)
                foreach (var fo in frames)
                {
                    string path = Path.Combine(waterDir, (string)fo);
                    if (!File.Exists(path)) continue;
                    // 同一张贴图经 SharedTex 合流后只传一遍；_frameKeys 单份持有
                    var tex = SharedTex.Acquire(path, () =>
                    {
                        var t = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear;
                        t.LoadImage(File.ReadAllBytes(path));
                        t.wrapMode = TextureWrapMode.Repeat; t.anisoLevel = 8;
                        return t;
                    });
                    if (tex == null) continue;
                    // Only successful acquires are recorded, so OnDestroy releases exactly the
                    // textures this surface obtained.
                    wf._frameKeys.Add(path);
                    texs.Add(tex);
                }
            wf._frames = texs.ToArray();
        }

        /// <summary>
        /// Any value that is not a JSON number, including a missing rect or z value, becomes 0.
        /// </summary>
        static float F(object o) { return o is double d ? (float)d : 0f; }

        void Update()
        {
            if (_frames == null || _frames.Length == 0) return;
            // Example: at rate 9 and time 2.5 s with 4 frames, the index is 22 mod 4 = 2.
            int want = (int)(Time.time * _rate) % _frames.Length;
            if (want == _shown) return;
            _shown = want;
            _mat.mainTexture = _frames[want];
        }

        readonly List<string> _frameKeys = new List<string>();
    }
}
