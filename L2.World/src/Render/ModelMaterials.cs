/*
 * Turns glb materials, images and meshes into Unity textures, materials, meshes and GameObjects.
 * ModelMaterials.Build does material and texture creation in one pass on the calling thread.
 * ModelPrep splits the model path in two. Prepare (queued through PrepareAsync) reads the file,
 * material settings, PNG bytes or cached raw texture data, and mirrored mesh arrays into a
 * PreparedModel. Finish then builds the Unity objects under one root and records them so Release
 * can destroy them. Named textures go through SharedTex, a reference-counted pool where equal keys
 * share one Texture2D.
 */
using System;
using System.Collections.Generic;
using L2.Data.Common;
using UnityEngine;

namespace L2.World.Render
{
    /// <summary>把 glb 里的材质做成 Unity 材质（同一张图只建一份，材质共用）。</summary>
    public static class ModelMaterials
    {
        /// <summary>
        /// Used by Build and MakeMaterial to find the lit shader; when it is missing both drop to
        /// the Standard shader.
        /// </summary>
        public const string ShaderName = "L2/CharacterLit";

        /// <param name="share">true = 贴图进共享贴图池（按图名共享）。</param>
        /// <param name="keys">share 时登记用过的贴图 key，丢的时候还。</param>
        public static Material[] Build(GlbFile glb, bool share = false, List<string> keys = null)
        {
            var mats = glb.List("materials");
            var outs = new Material[mats.Count];
            var textures = glb.List("textures");
            var imgList = glb.List("images");
            // Keyed by glTF image source, not texture index, so two texture entries that point at
            // the same image still yield one Texture2D within a single Build call.
            var done = new Dictionary<int, Texture2D>(); // 图源 → 已建好的 Texture2D
            Shader shader = Shader.Find(ShaderName);
            for (int i = 0; i < mats.Count; i++)
            {
                var m = (Dictionary<string, object>)mats[i];
                var pbr = MiniJson.O(m, "pbrMetallicRoughness");
                var baseTex = pbr != null ? MiniJson.O(pbr, "baseColorTexture") : null;
                // A material without a base-colour texture leaves outs[i] null; outs keeps one
                // slot per glTF material so mesh material indices still line up.
                if (baseTex == null) continue;
                int tex = MiniJson.I(baseTex, "index");
                // Two hops: material → textures[index] → images[source], the image that actually
                // holds the PNG bytes.
                int src = MiniJson.I(textures[tex], "source");
                var imgName = MiniJson.S(imgList[src], "name");
                if (!done.TryGetValue(src, out var t))
                {
                    if (share && !string.IsNullOrEmpty(imgName))
                    {
                        // The prefix keeps these keys apart from the plain image-name keys Finish
                        // uses, so the two paths never hit the same pool entry.
                        string key = "人物:" + imgName;
                        // The factory runs only when the pool has no live texture for this key; on
                        // a hit the pool just counts one more reference.
                        t = SharedTex.Acquire(key, () => CharTexCache.Load("人物", imgName,
                            glb.ReadBufferView(MiniJson.I(imgList[src], "bufferView")), 4));
                        // One key is added per successful Acquire, so releasing every listed key
                        // undoes exactly the references taken here.
                        if (t != null) keys?.Add(key);
                    }
                    else
                    {
                        // Unshared path: this texture belongs to this call alone and is not
                        // registered with SharedTex.
                        var png = glb.ReadBufferView(MiniJson.I(imgList[src], "bufferView"));
                        // The 2×2 size is a placeholder; LoadImage replaces it with the PNG's real
                        // size.
                        t = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = imgName };
                        t.LoadImage(png);
                        t.wrapMode = TextureWrapMode.Repeat;
                        t.filterMode = FilterMode.Trilinear;
                        t.anisoLevel = 4;
                    }
                    // A null result is cached too, so later materials using the same image don't
                    // retry the load.
                    done[src] = t;
                }
                // Only a JSON boolean true counts; a missing or non-boolean value means
                // single-sided.
                bool doubleSided = m.TryGetValue("doubleSided", out var ds) && ds is bool b && b;
                bool mask = MiniJson.S(m, "alphaMode") == "MASK";
                // MASK with alphaCutoff 0.3 gives 0.3, MASK without it gives 0.5, and any other
                // alphaMode gives 0.
                float cutoff = mask && m.TryGetValue("alphaCutoff", out var co) && co is double d ? (float)d
                             : mask ? 0.5f : 0f;
                // extras（L2 自定义）：blend=add → Additive 一遍过；uv_anim 见下
                var extras = MiniJson.O(m, "extras");
                // Additive is used only when extras.blend is "add" and the L2/Additive shader
                // exists; otherwise the material falls through to the lit shader.
                var addShader = extras != null && MiniJson.S(extras, "blend") == "add" ? Shader.Find("L2/Additive") : null;
                Material mat;
                if (addShader != null)
                {
                    mat = new Material(addShader);
                    // Cull 0 turns culling off for double-sided faces, and 2 culls back faces.
                    mat.SetFloat("_Cull", doubleSided ? 0f : 2f);
                    // 3000 is Unity's Transparent queue, 2450 is AlphaTest and 2000 is Geometry.
                    mat.renderQueue = 3000;
                }
                else if (shader != null)
                {
                    mat = new Material(shader);
                    // A masked material never gets a cutoff below 0.02, so alphaCutoff 0 becomes
                    // 0.02; unmasked materials get 0.
                    mat.SetFloat("_Cutoff", mask ? Mathf.Max(cutoff, 0.02f) : 0f);
                    mat.SetFloat("_Cull", doubleSided ? 0f : 2f);
                    mat.renderQueue = mask ? 2450 : 2000;
                }
                else
                {
                    // The Standard fallback ignores doubleSided, since _Cull is not set here.
                    mat = new Material(Shader.Find("Standard"));
                    if (mask)
                    {
                        // On the Standard shader, _Mode 1 is Cutout, and it needs the
                        // _ALPHATEST_ON keyword to take effect.
                        mat.SetFloat("_Mode", 1f);
                        mat.SetFloat("_Cutoff", cutoff);
                        mat.EnableKeyword("_ALPHATEST_ON");
                        mat.renderQueue = 2450;
                    }
                }
                mat.name = MiniJson.S(m, "name");
                // L2 扩展：uv_anim 贴图坐标随时间平移/缩放/震荡/旋转，由着色器算，不用每帧重建网格
                if (shader != null || addShader != null)
                    ApplyUvAnim(mat, MiniJson.O(MiniJson.O(m, "extras"), "uv_anim"));
                // t may be null here, which leaves the material without a main texture.
                mat.mainTexture = t;
                outs[i] = mat;
            }
            return outs;
        }

        /// <summary>
        /// Returns a[i] as a float only when the list exists, the index is in range and the element
        /// is a double, which is how JSON numbers arrive here; otherwise it returns def. For pan =
        /// [0.2], F(pan, 1, 0f) returns 0.
        /// </summary>
        static float F(List<object> a, int i, float def) { return a != null && i < a.Count && a[i] is double d ? (float)d : def; }

        /// <summary>uv_anim 写进材质：平移 pan、缩放 scale、震荡 osc（幅度 + 相位）、旋转 rot；
        /// Y 平移、Y 震荡和旋转在这里预先取反</summary>
        internal static void ApplyUvAnim(Material mat, Dictionary<string, object> ua)
        {
            // Without uv_anim the shader's own property defaults stay in effect.
            if (ua == null) return;
            var pan = MiniJson.A(ua, "pan");
            var scale = MiniJson.A(ua, "scale");
            var osc = MiniJson.A(ua, "osc");
            // Packs pan and scale into one vector; scale defaults to 1. For pan [0.2, 0.5] with no
            // scale this gives (0.2, -0.5, 1, 1). The V mirroring applied to mesh UVs reverses Y
            // motion, hence the sign.
            mat.SetVector("_UVPan", new Vector4(F(pan, 0, 0f), -F(pan, 1, 0f), F(scale, 0, 1f), F(scale, 1, 1f)));
            if (osc != null)
            {
                // osc entries 0–3 fill _UVOsc with entry 1 negated, and entries 4–5 fill _UVOscPh;
                // missing entries become 0.
                mat.SetVector("_UVOsc", new Vector4(F(osc, 0, 0f), -F(osc, 1, 0f), F(osc, 2, 0f), F(osc, 3, 0f)));
                mat.SetVector("_UVOscPh", new Vector4(F(osc, 4, 0f), F(osc, 5, 0f), 0f, 0f));
            }
            // Rotation is set only when rot is a number; it is negated because mirroring V
            // reverses the sense of rotation.
            if (ua.TryGetValue("rot", out var r) && r is double rd)
                mat.SetVector("_UVRot", new Vector4(-(float)rd, 0f, 0f, 0f));
        }
    }

    /// <summary>异步加载用的结果（后台只做「读盘 + 解析」那可以并发的部分，不碰 Unity API：
    /// 贴图 / Mesh / Material / GameObject 全在 Finish 里回主线程做）。</summary>
    public sealed class PreparedModel
    {
        public string File;
        public string Name;
        /// <summary>
        /// Set when Prepare stops early; the lists then hold whatever was parsed before the
        /// failure.
        /// </summary>
        public string Error;
        public long SrcLen;   // 贴图缓存的源校验用：glb 尺寸
        public long SrcTicks; // 同：最后写入时间
        public readonly List<Section> Sections = new List<Section>();
        public readonly List<Mat> Mats = new List<Mat>();
        public readonly List<Tex> Texs = new List<Tex>();

        /// <summary>
        /// V, N and U are parallel arrays with one entry per distinct vertex, and T holds index
        /// triples into them.
        /// </summary>
        public sealed class Section
        {
            public string Name;
            public Vector3[] V, N;
            public Vector2[] U;
            public int[] T;
            /// <summary>
            /// A glTF material index; Finish uses the shared fallback material when it is out of
            /// range or its material was not built.
            /// </summary>
            public int Material;
        }
        /// <summary>
        /// Plain-data copy of the settings Build reads, filled off the main thread. Untextured
        /// materials keep Tex = -1, so MakeMaterial skips them.
        /// </summary>
        public sealed class Mat
        {
            public string Name;
            public bool TwoSided, Mask, Add;   // Add：Shader L2/Additive
            public float Cutoff;
            public Dictionary<string, object> UvAnim; // L2 扩展「贴图自己动」；建材质时写进去
            public int Tex = -1; // Texs 里的序号；-1 = 没图
        }
        public sealed class Tex
        {
            public string Name;      // 图名 → 真实 Texture 名
            public string CachePath; // 缓存文件
            /// <summary>
            /// Png stays null when the cache was read.
            /// </summary>
            public byte[] Png;       // 缓存没有 / 读不了时用
            /// <summary>
            /// When this is non-null, Prepare leaves Png unread.
            /// </summary>
            public TexCache.Entry Cached; // 后台读到的缓存条
        }
    }

    public static class ModelPrep
    {
        /// <summary>
        /// Created lazily by Finish and shared by every model; Release never destroys it.
        /// </summary>
        static Material _fallback;

        /// <summary>
        /// TexCache.Tag is read on the calling thread before the work moves to the thread pool.
        /// </summary>
        public static System.Threading.Tasks.Task<PreparedModel> PrepareAsync(string clientData, string file)
        {
            string tag = TexCache.Tag;
            return System.Threading.Tasks.Task.Run(async () =>
            {
                // Gate allows max(2, cores − 2) concurrent Prepare calls: 6 on an 8-core machine,
                // 2 on a 2-core one.
                await Gate.WaitAsync().ConfigureAwait(false);
                try { return Prepare(clientData, file, tag); }
                finally { Gate.Release(); }
            });
        }

        /// <summary>
        /// Reads the glb and fills a PreparedModel. Any exception is caught and stored in Error
        /// instead of thrown, so callers must check Error rather than rely on try/catch.
        /// </summary>
        public static PreparedModel Prepare(string clientData, string file, string tag)
        {
            var p = new PreparedModel { File = file, Name = System.IO.Path.GetFileNameWithoutExtension(file) };
            string path = System.IO.Path.Combine(clientData, file);
            try
            {
                // A missing file is reported through Error without throwing.
                if (!System.IO.File.Exists(path)) { p.Error = "找不到 " + file; return p; }
                var fi = new System.IO.FileInfo(path);
                p.SrcLen = fi.Length;
                // Length and write time are handed to TexCache so a cache entry for a changed glb
                // can be rejected.
                p.SrcTicks = fi.LastWriteTimeUtc.Ticks;
                var glb = new GlbFile(System.IO.File.ReadAllBytes(path));
                var mats = glb.List("materials");
                var textures = glb.List("textures");
                var imgList = glb.List("images");
                // Maps a glTF image source to its slot in p.Texs, so each image appears once no
                // matter how many materials use it.
                var texOf = new Dictionary<int, int>(); // 图源 → p.Texs 里的序号
                foreach (var mm in mats)
                {
                    var m = (Dictionary<string, object>)mm;
                    var mat = new PreparedModel.Mat { Name = MiniJson.S(m, "name") };
                    var pbr = MiniJson.O(m, "pbrMetallicRoughness");
                    var baseTex = pbr != null ? MiniJson.O(pbr, "baseColorTexture") : null;
                    if (baseTex != null)
                    {
                        int src = MiniJson.I(textures[MiniJson.I(baseTex, "index")], "source");
                        if (!texOf.TryGetValue(src, out int ti))
                        {
                            var t = new PreparedModel.Tex
                            {
                                Name = MiniJson.S(imgList[src], "name"),
                                CachePath = TexCache.PathFor(clientData, file, src, tag),
                            };
                            // 共享池里已有这张图 → 不读缓存（Finish 时直接共享）；PNG 照取，以防那时池里已放掉、又没缓存
                            if (!SharedTex.Live(t.Name))
                                t.Cached = TexCache.TryRead(t.CachePath, p.SrcLen, p.SrcTicks);
                            // PNG bytes are kept whenever no cache entry was read, including when
                            // the read was skipped because the pool already held the image.
                            if (t.Cached == null) t.Png = glb.ReadBufferView(MiniJson.I(imgList[src], "bufferView"));
                            ti = p.Texs.Count;
                            p.Texs.Add(t);
                            texOf[src] = ti;
                        }
                        mat.Tex = ti;
                        // These settings are parsed only for textured materials; untextured ones
                        // keep their defaults and only their name.
                        mat.TwoSided = m.TryGetValue("doubleSided", out var ds) && ds is bool b && b;
                        mat.Mask = MiniJson.S(m, "alphaMode") == "MASK";
                        mat.Cutoff = mat.Mask && m.TryGetValue("alphaCutoff", out var co) && co is double d ? (float)d
                                   : mat.Mask ? 0.5f : 0f;
                        var extras = MiniJson.O(m, "extras");
                        mat.Add = extras != null && MiniJson.S(extras, "blend") == "add";
                        mat.UvAnim = MiniJson.O(extras, "uv_anim");
                    }
                    p.Mats.Add(mat);
                }
                // Passed by reference to every ReadFloats call; its value is not used afterwards
                // here.
                int comps = 0;
                foreach (var mm in glb.List("meshes"))
                {
                    int si = 0;
                    foreach (Dictionary<string, object> pr in MiniJson.A(mm, "primitives"))
                    {
                        var attrs = MiniJson.O(pr, "attributes");
                        var posA = glb.ReadFloats(MiniJson.I(attrs, "POSITION"), ref comps);
                        var nrmA = glb.ReadFloats(MiniJson.I(attrs, "NORMAL"), ref comps);
                        var uvA = glb.ReadFloats(MiniJson.I(attrs, "TEXCOORD_0"), ref comps);
                        // Indices come back as floats and are cast to int below.
                        var idx = glb.ReadFloats(MiniJson.I(pr, "indices"), ref comps);
                        // Remaps glTF vertex indices to compact per-primitive ones, copying only
                        // referenced vertices. For indices [5, 9, 5], V gets 2 entries and tris
                        // becomes [0, 1, 0].
                        var map = new Dictionary<int, int>();
                        var V = new List<Vector3>(); var N = new List<Vector3>(); var U = new List<Vector2>();
                        var tris = new int[idx.Length];
                        for (int k = 0; k < idx.Length; k++)
                        {
                            int iv = (int)idx[k];
                            if (!map.TryGetValue(iv, out int ni))
                            {
                                ni = V.Count;
                                map[iv] = ni;
                                // X is negated in positions and normals to turn glTF's
                                // right-handed space into Unity's left-handed one.
                                V.Add(new Vector3(-posA[iv * 3], posA[iv * 3 + 1], posA[iv * 3 + 2]));
                                N.Add(new Vector3(-nrmA[iv * 3], nrmA[iv * 3 + 1], nrmA[iv * 3 + 2]));
                                // V is flipped (1 − v) because glTF's texture origin is at the top
                                // and Unity's is at the bottom.
                                U.Add(new Vector2(uvA[iv * 2], 1f - uvA[iv * 2 + 1]));
                            }
                            tris[k] = ni;
                        }
                        // Mirroring X reverses triangle winding, so the second and third index of
                        // each triangle are swapped: (0, 1, 2) becomes (0, 2, 1).
                        for (int k = 0; k < tris.Length; k += 3) { int z = tris[k + 1]; tris[k + 1] = tris[k + 2]; tris[k + 2] = z; }
                        // Named mesh name, '#', primitive index, for example "body#0".
                        p.Sections.Add(new PreparedModel.Section { Name = MiniJson.S(mm, "name") + "#" + si,
                            V = V.ToArray(), N = N.ToArray(), U = U.ToArray(), T = tris,
                            Material = MiniJson.I(pr, "material") });
                        si++;
                    }
                }
            }
            catch (Exception e) { p.Error = file + "：" + e.Message; }
            return p;
        }

        // ---- 主线程上完成 ----

        static readonly System.Threading.SemaphoreSlim Gate =
            new System.Threading.SemaphoreSlim(Math.Max(2, Environment.ProcessorCount - 2));

        /// <summary>
        /// Must run on the main thread because it creates Unity objects. Textures come first, then
        /// materials that reference them, then one child GameObject per section.
        /// </summary>
        public static GameObject Finish(PreparedModel p)
        {
            var root = new GameObject(p.Name);
            // 建出来的网格/材质/贴图都记在这个模板名下，Release 时一起丢。
            // 有名的贴图走 SharedTex：同图不同模板 = 共享一份。
            var owned = new Owned();
            var texs = new Texture2D[p.Texs.Count];
            for (int i = 0; i < texs.Length; i++)
            {
                var t = p.Texs[i];
                // An empty name bypasses pooling: the texture goes into owned.Texs and is
                // destroyed on Release. A named texture goes into TexKeys and is handed back to
                // SharedTex on Release.
                texs[i] = SharedTex.Acquire(t.Name, () => MakeTexture(p, t));
                // A texture that couldn't be built takes no pool reference, and materials using it
                // get no main texture.
                if (texs[i] == null) continue; // 建不出 → 不登记
                if (string.IsNullOrEmpty(t.Name)) owned.Texs.Add(texs[i]); else owned.TexKeys.Add(t.Name);
            }
            var mats = new Material[p.Mats.Count];
            for (int i = 0; i < mats.Length; i++)
            {
                // MakeMaterial returns null for untextured materials, whose sections then use the
                // fallback.
                mats[i] = MakeMaterial(p.Mats[i], texs);
                if (mats[i] != null) owned.Mats.Add(mats[i]);
            }
            // 没材质的段用这份共享的兜底材质
            if (_fallback == null) _fallback = new Material(Shader.Find("L2/CharacterLit") ?? Shader.Find("Standard"));
            // Registering the root before building meshes lets Release find everything by root.
            _owned[root] = owned;
            foreach (var s in p.Sections)
            {
                var m = new Mesh { name = s.Name };
                owned.Meshes.Add(m);
                // Above 65000 vertices, 16-bit indices (max 65535) no longer fit, so the mesh
                // switches to 32-bit.
                if (s.V.Length > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(s.V);
                m.SetNormals(s.N);
                m.SetUVs(0, s.U);
                m.SetTriangles(s.T, 0);
                m.RecalculateBounds();
                var go = new GameObject(m.name);
                go.transform.SetParent(root.transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                int mi = s.Material;
                // The material is chosen by index, with the fallback used for out-of-range indices
                // and for materials that weren't built.
                go.AddComponent<MeshRenderer>().sharedMaterial = mi >= 0 && mi < mats.Length && mats[mi] != null ? mats[mi] : _fallback;
            }
            return root;
        }

        /// <summary>
        /// Tries the raw cache entry first, then decodes the PNG and queues a cache write.
        /// </summary>
        static Texture2D MakeTexture(PreparedModel p, PreparedModel.Tex t)
        {
            Texture2D tex = null;
            // 后台准备时图还在共享池里、就没读；现在池里没了 → 补读一次缓存
            if (t.Cached == null && !string.IsNullOrEmpty(t.CachePath))
                t.Cached = TexCache.TryRead(t.CachePath, p.SrcLen, p.SrcTicks);
            var ch = t.Cached;
            // Raw data is loaded only if this device supports the stored format; otherwise it
            // falls through to the PNG.
            if (ch != null && SystemInfo.SupportsTextureFormat((TextureFormat)ch.Format))
            {
                // On failure the half-built texture is destroyed and tex is reset to null, so the
                // PNG path runs.
                try
                {
                    tex = new Texture2D(ch.W, ch.H, (TextureFormat)ch.Format, ch.Mips, false) { name = t.Name };
                    tex.LoadRawTextureData(ch.Data);
                    tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[贴图缓存] " + t.CachePath + " 读不了，改解 PNG：" + e.Message); if (tex != null) UnityEngine.Object.Destroy(tex); tex = null; }
            }
            if (tex == null)
            {
                var png = t.Png;
                // Png is null when a cache entry was read but could not be used, because Prepare
                // skips the PNG in that case.
                if (png == null) return null; // 读不到 → 建不出贴图
                tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = t.Name };
                tex.LoadImage(png);
                // 写缓存：下一次就不用再解 PNG。
                if (TexCache.WriteAtRuntime)
                {
                    // Compression is applied only when both sides are multiples of 4, matching 4×4
                    // block formats.
                    if (TexCache.CompressBeforeWrite && tex.width % 4 == 0 && tex.height % 4 == 0) tex.Compress(false);
                    // Raw bytes and sizes are read here, before Apply makes the texture
                    // unreadable, and copied into locals so the background write never touches the
                    // Texture2D.
                    byte[] raw = tex.GetRawTextureData();
                    int w = tex.width, h = tex.height, fmt = (int)tex.format, mips = tex.mipmapCount;
                    string path = t.CachePath; long slen = p.SrcLen, sticks = p.SrcTicks;
                    // 后台写盘
                    System.Threading.Tasks.Task.Run(() => TexCache.Write(path, slen, sticks, w, h, fmt, mips, raw));
                }
                tex.Apply(false, true); // 传上显卡后丢掉 CPU 那份
            }
            // The same sampling settings as Build, applied to both cache-loaded and PNG-decoded
            // textures.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        /// <summary>
        /// Applies the same three shader branches as Build, but from the prepared settings.
        /// </summary>
        static Material MakeMaterial(PreparedModel.Mat m, Texture2D[] texs)
        {
            // No texture means no material, so the caller uses the fallback.
            if (m.Tex < 0) return null;
            var shader = Shader.Find(ModelMaterials.ShaderName);
            var addShader = m.Add ? Shader.Find("L2/Additive") : null;
            Material mat;
            if (addShader != null)
            {
                mat = new Material(addShader);
                mat.SetFloat("_Cull", m.TwoSided ? 0f : 2f);
                mat.renderQueue = 3000;
            }
            else if (shader != null)
            {
                mat = new Material(shader);
                mat.SetFloat("_Cutoff", m.Mask ? Mathf.Max(m.Cutoff, 0.02f) : 0f);
                mat.SetFloat("_Cull", m.TwoSided ? 0f : 2f);
                mat.renderQueue = m.Mask ? 2450 : 2000;
            }
            else
            {
                mat = new Material(Shader.Find("Standard"));
                if (m.Mask)
                {
                    mat.SetFloat("_Mode", 1f);
                    mat.SetFloat("_Cutoff", m.Cutoff);
                    mat.EnableKeyword("_ALPHATEST_ON");
                    mat.renderQueue = 2450;
                }
            }
            mat.name = m.Name;
            if (shader != null || addShader != null) ModelMaterials.ApplyUvAnim(mat, m.UvAnim);
            mat.mainTexture = texs[m.Tex];
            return mat;
        }

        // 现存（Finish 建了、还没 Release）的模板数
        public static int LiveProtos => _owned.Count;

        // 模板 → 它建的网格/材质/贴图
        static readonly Dictionary<GameObject, Owned> _owned = new Dictionary<GameObject, Owned>();

        /// <summary>
        /// Records everything one Finish call created, so Release can undo it.
        /// </summary>
        sealed class Owned
        {
            public readonly List<Mesh> Meshes = new List<Mesh>();
            public readonly List<Material> Mats = new List<Material>();
            public readonly List<string> TexKeys = new List<string>();   // 共享贴图 key
            public readonly List<Texture2D> Texs = new List<Texture2D>(); // 未命名贴图（只本模板用）
        }

        /// <summary>
        /// Destroys the meshes, materials and unnamed textures that Finish created, returns pooled
        /// texture references, then destroys the root. A root Finish didn't build is simply
        /// destroyed.
        /// </summary>
        public static void Release(GameObject proto)
        {
            if (proto == null) return;
            if (_owned.TryGetValue(proto, out var o))
            {
                _owned.Remove(proto);
                foreach (var m in o.Meshes) if (m != null) UnityEngine.Object.Destroy(m);
                foreach (var mt in o.Mats) if (mt != null && mt != _fallback) UnityEngine.Object.Destroy(mt); // fallback 是共享的
                // Each name was acquired once in Finish, so one release per name balances the
                // count.
                foreach (var k in o.TexKeys) SharedTex.Release(k);
                foreach (var t in o.Texs) if (t != null) UnityEngine.Object.Destroy(t);
            }
            UnityEngine.Object.Destroy(proto);
        }
    }

    /// <summary>共享贴图池（一份贴图一份显存）。
    /// Acquire 命中就共享；引用全退完才真放。key 由调用方起（如「人物:图名」）。</summary>
    public static class SharedTex
    {
        /// <summary>
        /// Refs counts outstanding Acquire calls for the key.
        /// </summary>
        sealed class Entry { public Texture2D Tex; public int Refs; }
        /// <summary>
        /// _all is used without a lock; _live mirrors its keys under a lock so Live can be called
        /// from Prepare on worker threads.
        /// </summary>
        static readonly Dictionary<string, Entry> _all = new Dictionary<string, Entry>();
        static readonly HashSet<string> _live = new HashSet<string>(); // 池里现有的 key（后台线程也会查）
        public static int Count => _all.Count;
        /// <summary>
        /// Running totals of pooled textures created and destroyed.
        /// </summary>
        public static long Created, Freed;

        /// <summary>
        /// Two Acquire("a") calls share one texture with Refs 2; the first Release drops it to 1,
        /// and the second removes the entry and destroys the texture.
        /// </summary>
        public static Texture2D Acquire(string key, Func<Texture2D> make)
        {
            if (string.IsNullOrEmpty(key)) return make(); // 没名 = 不参与共享
            // A destroyed Texture2D compares equal to null in Unity, so such an entry is rebuilt
            // and overwritten with Refs 1.
            if (_all.TryGetValue(key, out var e) && e.Tex != null) { e.Refs++; return e.Tex; }
            var t = make();                                // 失败返 null 就不占位，让调用方走兜底
            if (t == null) return null;
            _all[key] = new Entry { Tex = t, Refs = 1 };
            lock (_live) _live.Add(key);
            Created++;
            return t;
        }
        public static void Release(string key)
        {
            if (string.IsNullOrEmpty(key) || !_all.TryGetValue(key, out var e)) return;
            // The entry stays until the last reference is returned.
            if (--e.Refs > 0) return;
            _all.Remove(key);
            lock (_live) _live.Remove(key);
            if (e.Tex != null) UnityEngine.Object.Destroy(e.Tex);
            Freed++;
        }
        /// <summary>池里现在有没有这个 key（Acquire 建过、还没全退）；可在后台线程调用。</summary>
        public static bool Live(string key)
        {
            // Reads only _live, under its lock, so it never touches _all from another thread.
            if (string.IsNullOrEmpty(key)) return false;
            lock (_live) return _live.Contains(key);
        }
        /// <summary>池里有没有这张图，且贴图还没被毁。</summary>
        public static bool Has(string key)
        {
            // Unlike Live, this also rejects entries whose texture has been destroyed; it reads
            // _all without a lock.
            return !string.IsNullOrEmpty(key) && _all.TryGetValue(key, out var e) && e.Tex != null;
        }
    }
}
