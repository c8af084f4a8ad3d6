using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using L2.World.Coords;
using UnityEngine;
using UnityEngine.Rendering;
using L2.Data.Common;

namespace L2.World.Map
{
    /// <summary>
    /// One terrain block, assembled from the exported client data.
    /// Height is a 16-bit grid over the block, read from height.r16.
    /// Splat: up to 10 layers over 3 RGBA control maps, with a second material for up to 10 more.
    /// Pieces are 64-cell meshes whose map UVs run over the whole block.
    /// </summary>
    public sealed class TerrainBlock
    {
        public string Name;
        public float LocX, LocY, LocZ;
        public float ScaleX = 128f, ScaleY = 128f, ScaleZ = 76f;
        public int Size = 256;
        public ushort[] Heights;
        public GameObject Root;
        public Material Mat;
        // layers 11~20 when a block carries more than 10; drawn over the first
        public Material Over;
        public Color? FogColor;
        public const string ShaderName = "L2/TerrainSplat";

        readonly List<string> _texKeys = new List<string>();
        readonly List<Mesh> _meshes = new List<Mesh>();

        public void Dispose()
        {
            foreach (var m in _meshes) if (m) UnityEngine.Object.Destroy(m);
            _meshes.Clear();
            if (Mat) UnityEngine.Object.Destroy(Mat);
            if (Over) UnityEngine.Object.Destroy(Over);
            Mat = null;
            // textures go back through the shared cache; the last owner frees the memory
            foreach (var k in _texKeys) Render.SharedTex.Release(k);
            _texKeys.Clear();
            if (Root) UnityEngine.Object.Destroy(Root);
            Root = null; Heights = null;
        }

        /// <summary>Block name from world coordinates (col = floor(x / 32768) + 20, row = floor(y / 32768) + 18).</summary>
        public static string BlockOf(float x, float y) =>
            Mathf.FloorToInt(x / 32768f) + 20 + "_" + (Mathf.FloorToInt(y / 32768f) + 18);

        public static TerrainBlock Load(string clientData, string block)
        {
            TerrainBlock result = null;
            var it = LoadSteps(clientData, block, t => result = t);
            // Runs every step in one go; result is set only by the final callback, so it stays
            // null when the block has no terrain.json.
            while (it.MoveNext()) { }
            return result;
        }

        /// <param name="done">Callback fired once the whole block is in place.</param>
        /// <param name="focusX">World position the build starts from: pieces nearest to it come first.
        /// Without it the pieces are ordered from the centre of the block.</param>
        /// <summary>Like Load, but spread over several frames: each texture upload and
        /// each piece mesh gives a chunk of work.</summary>
        /// <param name="firstVisible">Fired as soon as the first piece nearest to <paramref name="focusX"/>/<paramref name="focusY"/>
        /// is in place, before the rest of the block exists.</param>
        public static IEnumerator LoadSteps(string clientData, string block, Action<TerrainBlock> done,
            float focusX = float.NaN, float focusY = float.NaN, Action<TerrainBlock> firstVisible = null)
        {
            string dir = Path.Combine(clientData, "Terrain", block);
            string metaPath = Path.Combine(dir, "terrain.json");
            // Both callbacks get null, so a caller waiting on either one is not left hanging.
            if (!File.Exists(metaPath)) { firstVisible?.Invoke(null); done?.Invoke(null); yield break; }
            var meta = MiniJson.Parse(File.ReadAllText(metaPath)) as Dictionary<string, object>;

            var t = new TerrainBlock { Name = block };
            var loc = MiniJson.A(meta, "location"); var sc = MiniJson.A(meta, "scale"); var sz = MiniJson.A(meta, "size");
            t.LocX = F(loc[0]); t.LocY = F(loc[1]); t.LocZ = F(loc[2]);
            t.ScaleX = F(sc[0]); t.ScaleY = F(sc[1]); t.ScaleZ = F(sc[2]);
            t.Size = (int)F(sz[0]);
            // the pack's fog values, carried with the block
            t.FogColor = ReadFog(meta);
            byte[] raw = File.ReadAllBytes(Path.Combine(dir, "height.r16"));
            // BlockCopy takes the bytes in the machine's own order, so each pair of file bytes
            // becomes one height as that order reads it.
            t.Heights = new ushort[raw.Length / 2];
            Buffer.BlockCopy(raw, 0, t.Heights, 0, raw.Length);

            t.Root = new GameObject("地形 " + block);
            // hold the block back until the first piece around the focus is in place, then show it
            t.Root.SetActive(false);
            var rest = t.BuildSteps(dir, Path.Combine(clientData, "Terrain", "_layers"), meta,
                focusX, focusY, () => { t.Root.SetActive(true); firstVisible?.Invoke(t); });
            while (rest.MoveNext()) yield return null;
            // water after the ground
            var water = MiniJson.A(meta, "water");
            if (water != null)
                foreach (var w in water)
                    if (w is Dictionary<string, object> water1)
                        WaterSurface.Build(t.Root.transform, water1, Path.Combine(clientData, "Terrain", "_water"));
            // Shows the root again even when no piece was built (Size below 2), since then the
            // first-piece callback never ran.
            t.Root.SetActive(true);
            done?.Invoke(t);
        }

        /// <summary>
        /// Anything that is not a double, including a missing value, reads as 0.
        /// </summary>
        static float F(object o) => o is double d ? (float)d : 0f;

        static Color? ReadFog(Dictionary<string, object> meta)
        {
            var f = MiniJson.O(meta, "fog");
            var c = (f != null) ? MiniJson.A(f, "color") : null;
            if (c == null || c.Count < 3) return null;
            // Fog colour is stored as 0-255 components; with fewer than three there is no fog.
            return new Color(F(c[0]) / 255f, F(c[1]) / 255f, F(c[2]) / 255f);
        }

        // the block's own grid -> unity world position
        public Vector3 Vert(int r, int c) =>
            WorldCoords.ToUnity(XAt(c), YAt(r), ZAt(r, c));

        public Vector2 UV(int r, int c) => new Vector2((c + 0.125f) / Size, 1f - (r + 0.125f) / Size);
        /// <summary>
        /// A stored 32768 sits at LocZ, and each unit is ScaleZ / 256; with ScaleZ 76 a value of
        /// 33024 is 76 above LocZ.
        /// </summary>
        float ZAt(int r, int c) => LocZ + (Heights[r * Size + c] - 32768) * ScaleZ / 256f;
        // grid column / row to world position, centred on the block's location
        float XAt(int c) => LocX + (c - Size / 2) * ScaleX;
        float YAt(int r) => LocY + (r - Size / 2) * ScaleY;

        /// <summary>Height at a world position, interpolated over the same triangle
        /// split as the piece meshes.</summary>
        public float? HeightAt(float x, float y)
        {
            // Grid position counts from the block's corner: with Size 256, x == LocX gives gx =
            // 128.
            float gx = (x - LocX) / ScaleX + Size / 2, gy = (y - LocY) / ScaleY + Size / 2;
            if (gx < 0 || gy < 0 || gx > Size - 1 || gy > Size - 1) return null;
            // Clamping to Size - 2 keeps a full cell under a point on the far edge; at gx == Size
            // - 1 the cell is Size - 2 with fx = 1.
            int c = Mathf.Min((int)gx, Size - 2), r = Mathf.Min((int)gy, Size - 2);
            float fx = gx - c, fy = gy - r;
            float a = ZAt(r, c), b = ZAt(r, c + 1), d = ZAt(r + 1, c), e = ZAt(r + 1, c + 1);
            // The split runs from (r, c+1) to (r+1, c), the same diagonal as the piece triangles
            // a-b-d and b-e-d, so returned heights lie on the drawn surface.
            if (fx + fy <= 1f) return a + (b - a) * fx + (d - a) * fy;
            return e + (d - e) * (1f - fx) + (b - e) * (1f - fy);
        }

        Vector3 GridPos(int r, int c)
        {
            // Clamping makes edge normals use a one-sided difference, since the neighbour past the
            // edge becomes the point itself.
            r = Mathf.Clamp(r, 0, Size - 1); c = Mathf.Clamp(c, 0, Size - 1);
            return WorldCoords.ToUnity(XAt(c), YAt(r), ZAt(r, c));
        }

        // centred difference, turned to point upwards
        Vector3 GridNormal(int r, int c)
        {
            var du = GridPos(r, c + 1) - GridPos(r, c - 1);
            var dv = GridPos(r + 1, c) - GridPos(r - 1, c);
            var n = Vector3.Cross(du, dv).normalized;
            // The cross product's sign depends on how ToUnity maps the axes, so the normal is
            // flipped to face up whichever way it comes out.
            return n.y < 0 ? -n : n;
        }

        IEnumerator BuildSteps(string dir, string layerDir, Dictionary<string, object> meta,
            float focusX, float focusY, Action firstPieceReady)
        {
            Material mat = null, over = null;
            var matBuild = BuildMaterialSteps(dir, layerDir, meta, m => mat = m, _texKeys, m => over = m);
            while (matBuild.MoveNext()) yield return null;
            // Set only after every texture is loaded, so Dispose never sees a half-filled
            // material.
            Mat = mat; Over = over;

            // pieces nearest the focus position first; their meshes feed nothing else,
            // so reordering only changes when each one shows up
            var order = new List<(int r0, int c0, float d)>();
            // With no focus given, NaN selects the block's centre.
            float focusC = float.IsNaN(focusX) ? Size * 0.5f : (focusX - LocX) / ScaleX + Size * 0.5f;
            float focusR = float.IsNaN(focusY) ? Size * 0.5f : (focusY - LocY) / ScaleY + Size * 0.5f;
            // Pieces start every 64 cells and include their end row and column, so neighbours
            // share border vertices; Size 256 gives 4 x 4 pieces, the last ones 63 cells wide.
            for (int r0 = 0; r0 < Size - 1; r0 += 64)
                for (int c0 = 0; c0 < Size - 1; c0 += 64)
                {
                    // Squared distance from the piece centre is enough for ordering, so no square
                    // root is taken.
                    float dr = r0 + 32f - focusR, dc = c0 + 32f - focusC;
                    order.Add((r0, c0, dr * dr + dc * dc));
                }
            order.Sort((a, b) => a.d.CompareTo(b.d));

            bool first = true;
            foreach (var (r0, c0, _) in order)
            {
                int r1 = Mathf.Min(r0 + 64, Size - 1), c1 = Mathf.Min(c0 + 64, Size - 1);
                int h = r1 - r0 + 1, w = c1 - c0 + 1;
                var v = new Vector3[h * w]; var u = new Vector2[h * w]; var nm = new Vector3[h * w];
                for (int r = r0; r <= r1; r++)
                    for (int c = c0; c <= c1; c++)
                    {
                        // map UVs run over the whole block, not the piece
                        int i = (r - r0) * w + (c - c0);
                        v[i] = Vert(r, c);
                        nm[i] = GridNormal(r, c);
                        u[i] = UV(r, c);
                    }
                var idx = new int[(w - 1) * (h - 1) * 6]; int n = 0;
                for (int r = 0; r < h - 1; r++)
                    for (int c = 0; c < w - 1; c++)
                    {
                        int a = r * w + c;
                        int b = a + 1, d = a + w, e = d + 1;
                        // two triangles per cell
                        idx[n++] = a; idx[n++] = b; idx[n++] = d;
                        idx[n++] = b; idx[n++] = e; idx[n++] = d;
                    }
                var mesh = new Mesh { name = Name + "#" + r0 + "_" + c0 };
                _meshes.Add(mesh);
                mesh.vertices = v; mesh.uv = u; mesh.triangles = idx; mesh.normals = nm;
                mesh.RecalculateBounds();

                var go = new GameObject(mesh.name);
                go.transform.SetParent(Root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                // With one submesh and two materials, Unity draws the mesh a second time with the
                // overlay.
                if (over != null) mr.sharedMaterials = new[] { mat, over };
                else mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                if (first) { first = false; firstPieceReady?.Invoke(); }
                yield return null; // one piece per frame keeps the per-frame cost flat
            }
        }

        /// <summary>Builds the splat material: up to 10 layers over three RGBA control maps,
        /// with a second material for layers 11～20 when the block carries that many.
        /// Textures come through the shared cache.</summary>
        static IEnumerator BuildMaterialSteps(string dir, string layerDir, Dictionary<string, object> meta,
            Action<Material> done, List<string> keys, Action<Material> overlay = null)
        {
            Shader sh = Shader.Find(ShaderName);
            // Falls back to Standard so the block still gets a material and stays visible.
            if (sh == null) { Debug.LogError("[地形] 找不到着色器 L2/TerrainSplat"); sh = Shader.Find("Standard"); }
            var mat = new Material(sh);
            var ctrl = MiniJson.A(meta, "control");
            for (int i = 0; ctrl != null && i < ctrl.Count && i < 3; i++)
            {
                mat.SetTexture("_Ctrl" + i, LoadPng(Path.Combine(dir, (string)ctrl[i]), false, TextureWrapMode.Clamp, keys));
                yield return null;
            }
            var layers = MiniJson.A(meta, "layers");
            float sx = F(MiniJson.A(meta, "scale")[0]);
            // A missing or non-positive scale falls back to 128, keeping the tiling division
            // finite.
            if (sx <= 0) sx = 128f;
            var tile = new float[12];
            int n = Math.Min(layers.Count, 10);
            for (int i = 0; i < n; i++)
            {
                var L = (Dictionary<string, object>)layers[i];
                string path = Path.Combine(layerDir, MiniJson.S(L, "texture"));
                // Checked before loading: only a texture read from disk costs a frame, cached ones
                // do not.
                bool fresh = !Render.SharedTex.Has(path);
                mat.SetTexture("_L" + i, LoadPng(path, true, TextureWrapMode.Repeat, keys));
                if (fresh) yield return null;
                var sz = MiniJson.A(L, "size");
                float uk = F(L.TryGetValue("uScale", out var us) ? us : null); if (uk <= 0) uk = 1;
                // Repeats of the layer over the block; with scale 128, size 256 and uScale 1 this
                // is 256 * 128 / 256 = 128.
                tile[i] = 256f * sx / (F(sz[0]) * uk);
            }
            mat.SetVector("_TileA", new Vector4(tile[0], tile[1], tile[2], tile[3]));
            mat.SetVector("_TileB", new Vector4(tile[4], tile[5], tile[6], tile[7]));
            mat.SetVector("_TileC", new Vector4(tile[8], tile[9], 0, 0));
            mat.SetFloat("_LayerCount", n);
            // layers past the tenth go on a second material, blended over the first
            if (overlay != null && layers.Count > 10 && ctrl != null && ctrl.Count >= 5)
            {
                var ov = new Material(sh) { name = "地形叠加（第 11～20 层）" };
                // Queue 2001 draws it right after the base terrain in the default geometry queue.
                ov.renderQueue = 2001;
                ov.SetFloat("_Overlay", 1f);
                // One / OneMinusSrcAlpha blending with no depth writes lays the overlay over the
                // base without hiding it.
                ov.SetFloat("_SrcB", (float)BlendMode.One);
                ov.SetFloat("_DstB", (float)BlendMode.OneMinusSrcAlpha);
                ov.SetFloat("_ZW", 0f);
                for (int i = 0; i < 3; i++)
                    ov.SetTexture("_Ctrl" + i, LoadPng(Path.Combine(dir, (string)ctrl[i + 2]), false, TextureWrapMode.Clamp, keys));
                var ot = new float[12];
                int o = Math.Min(layers.Count - 10, 10);
                for (int i = 0; i < o; i++)
                {
                    var L = (Dictionary<string, object>)layers[i + 10];
                    ov.SetTexture("_L" + i, LoadPng(Path.Combine(layerDir, MiniJson.S(L, "texture")), true, TextureWrapMode.Repeat, keys));
                    var sz = MiniJson.A(L, "size");
                    float uk = F(L.TryGetValue("uScale", out var us) ? us : null); if (uk <= 0) uk = 1;
                    ot[i] = 256f * sx / (F(sz[0]) * uk);
                    yield return null;
                }
                ov.SetVector("_TileA", new Vector4(ot[0], ot[1], ot[2], ot[3]));
                ov.SetVector("_TileB", new Vector4(ot[4], ot[5], ot[6], ot[7]));
                ov.SetVector("_TileC", new Vector4(ot[8], ot[9], 0, 0));
                ov.SetFloat("_LayerCount", o);
                overlay(ov);
            }
            done(mat);
        }

        // textures through the shared cache: RGBA32, with a mip chain for the layers
        // and linear data for the control maps; a missing file is logged
        static Texture2D LoadPng(string path, bool mips, TextureWrapMode wrap, List<string> keys)
        {
            var tex = Render.SharedTex.Acquire(path, () =>
            {
                // The last argument marks control maps as linear data, while layer textures with
                // mips are treated as colour.
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, mips, !mips)
                    { wrapMode = wrap, filterMode = FilterMode.Trilinear, anisoLevel = mips ? 4 : 1 };
                if (File.Exists(path)) t.LoadImage(File.ReadAllBytes(path));
                else Debug.LogError("[地形] 找不到 " + path);
                t.wrapMode = wrap;
                return t;
            });
            // One key per successful Acquire, duplicates included, so Dispose releases each
            // acquisition once.
            if (tex != null) keys?.Add(path);
            return tex;
        }
    }
}
