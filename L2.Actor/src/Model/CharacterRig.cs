/*
 * Builds a skinned character from glTF binary data. Node entries become a transform hierarchy, the
 * first skin's joints become the bone list, and each node with a mesh gets a SkinnedMeshRenderer
 * built from its first primitive. Animation clips are assembled only when first played. Positions,
 * normals and translation keys are mirrored on x, rotations on y and z, and triangle winding is
 * reversed to match. Clone copies a built rig, shares its ClipLibrary, and counts itself in the
 * source's Uses until it is destroyed. ReleaseProto frees what a built rig owns, including the
 * library only when that rig created it.
 */
using System;
using System.Collections.Generic;
using L2.Data.Common;
using L2.World.Render;
using UnityEngine;

namespace L2.Actor.Model
{
    /// <summary>一个可换骨骼的角色身体：真骨架 + 蒙皮部件 + 按骨名查的动作。
    /// 装备 / 坐骑 / 光效都挂到这上面——按「骨名」挂，对新旧所有角色通用。</summary>
    public sealed class CharacterRig : MonoBehaviour
    {
        /// <summary>模型朝向和父节点前方之间差的偏航角。</summary>
        public const float ModelYawOffset = -90f;

        /// <summary>
        /// Keyed by transform name, so when two bones share a name only the last one is reachable.
        /// Build fills it with skin joints only; Clone fills it with every transform.
        /// </summary>
        public readonly Dictionary<string, Transform> Bones = new Dictionary<string, Transform>();
        public readonly Dictionary<string, SkinnedMeshRenderer> Parts = new Dictionary<string, SkinnedMeshRenderer>();
        public readonly List<string> ClipNames = new List<string>();
        public readonly List<Renderer> Attached = new List<Renderer>();
        /// <summary>模型自带的放缩，挂到身体器官上的道具也要跟着这样缩。</summary>
        public Vector3 ModelScale = Vector3.one;

        Animation _anim;
        ClipLibrary _lib;         // 动作库，通常由大家共享
        public ClipLibrary Clips => _lib;
        public CharacterRig Source { get; private set; }   // 复制出来的从这儿借动作
        public int Uses => _uses;               // 还有几个复制件在用
        /// <summary>
        /// Raised by Clone and lowered by a clone's OnDestroy; ReleaseProto does not read it.
        /// </summary>
        int _uses;
        /// <summary>
        /// Only a rig made by Build fills these three lists. Clones leave them null, so
        /// ReleaseProto on a clone destroys nothing shared.
        /// </summary>
        List<Mesh> _ownMeshes;
        List<Material> _ownMats;
        List<string> _texKeys;
        /// <summary>
        /// True only when Build created its own ClipLibrary; decides whether ReleaseProto disposes
        /// it.
        /// </summary>
        bool _ownsLib;
        /// <summary>替身挂在还没激活的宠物槽下：挂着换不了装，
        /// 等到被点开时再换。</summary>
        public object PendingDress;
        /// <summary>替身第一次被点开时：把攥着的装备换上去。</summary>
        public static Action<CharacterRig> OnFirstShow;
        /// <summary>
        /// Fires the static handler every time the rig is enabled while PendingDress is non-null.
        /// </summary>
        void OnEnable(){ if (PendingDress != null) OnFirstShow?.Invoke(this); }

        /// <summary>让模型正面朝向父节点的前方。</summary>
        public void FaceParentForward()
        {
            transform.localRotation = Quaternion.Euler(0f, ModelYawOffset, 0f);
        }

        /// <summary>把当前动作直接跳到结尾。</summary>
        public void SkipToEnd()
        {
            // For a clip played with loop false (ClampForever), this leaves it holding its final
            // pose.
            if (_anim != null && _current != null && Ensure(_current))
                _anim[_current].time = _anim[_current].length;
        }

        /// <summary>某个动作的时长；没有这个动作时为 0。</summary>
        public float ClipLength(string clip)
        {
            // Ensure may build and add the clip as a side effect. This also returns 0 when the rig
            // has no Animation.
            if (!Ensure(clip)) return 0f;
            return _anim[clip].length;
        }

        public event Action<CharacterRig> Disposed;
        void OnDestroy()
        {
            // Keeps the source's count equal to the number of clones still alive.
            if (Source != null) Source._uses--;     // 替身走了，原件少一个用的人
            Source = null;
            // Handlers are detached before they run, so the event fires once and holds no
            // references afterwards.
            var d = Disposed; Disposed = null;
            d?.Invoke(this);
        }

        /// <summary>造模板用的——造完销毁。
        /// 毁它的调用方保证没有复制件还在用它，所以这里不做计数。</summary>
        public static void ReleaseProto(CharacterRig r)
        {
            if (r == null) return;
            if (r._ownMeshes != null) foreach (var m in r._ownMeshes) if (m != null) UnityEngine.Object.Destroy(m);
            // The shared fallback material is skipped, since every rig without a material uses
            // that same instance.
            if (r._ownMats != null) foreach (var mt in r._ownMats) if (mt != null && mt != _fallback) UnityEngine.Object.Destroy(mt);
            if (r._texKeys != null) foreach (var k in r._texKeys) SharedTex.Release(k);
            // 只有自建的动作库才毁；传来共享库的话毁掉会连累所有用它的角色。
            if (r._ownsLib) r._lib?.Dispose();
            // Nulling the lists makes a second call skip the destruction loops.
            r._ownMeshes = null; r._ownMats = null; r._texKeys = null; r._lib = null;
            UnityEngine.Object.Destroy(r.gameObject);
        }

        /// <summary>某个动作在这个角色身上有没有（动作没先加进模型，
        /// 用到时从动作库里拿）。</summary>
        bool Ensure(string clip)
        {
            // Clips are added to the Animation on first use, pulled from the library by name.
            // Returns false when there is no Animation, no library, or no clip of that name.
            if (_anim == null) return false;
            if (_anim.GetClip(clip) != null) return true;
            var c = _lib?.Get(clip);
            if (c == null) return false;
            _anim.AddClip(c, clip);
            return true;
        }
        /// <summary>
        /// Reads vertex i from a flat xyz array and flips x, so (1, 2, 3) becomes (-1, 2, 3). JSON
        /// numbers arrive boxed as double, hence the double casts in the list overloads.
        /// </summary>
        static Vector3 V(float[] a, int i) => new Vector3(-a[i*3], a[i*3+1], a[i*3+2]);
        static Vector3 V(List<object> a) => new Vector3(-(float)(double)a[0], (float)(double)a[1], (float)(double)a[2]);
        /// <summary>
        /// Mirroring across the x plane negates a quaternion's y and z components, matching the x
        /// flip applied to positions.
        /// </summary>
        static Quaternion Q(List<object> a) => new Quaternion((float)(double)a[0], -(float)(double)a[1], -(float)(double)a[2], (float)(double)a[3]);

        static Material _fallback;
        static Material Fallback()
        {
            // Created once and shared by every rig; prefers the project shader and falls back to
            // Standard.
            if (_fallback == null)
                _fallback = new Material(Shader.Find("L2/CharacterLit") ?? Shader.Find("Standard"))
                    { name = "无贴图底材质", color = new Color(0.62f, 0.6f, 0.56f) };
            return _fallback;
        }

        /// <param name="shareClips">传入共享的动作库时直接用它；不传则按文件自建一份。</param>
        public static CharacterRig Build(byte[] glbBytes, string name, Material baseMaterial = null,
            ClipLibrary shareClips = null)
            => Build(new GlbFile(glbBytes), name, baseMaterial, shareClips);

        public static CharacterRig Build(GlbFile glb, string name, Material baseMaterial = null,
            ClipLibrary shareClips = null)
        {
            // Node 0 is treated as the model root and reuses this GameObject rather than getting
            // its own.
            var root = new GameObject(name);
            var rig = root.AddComponent<CharacterRig>();
            var nodeList = glb.List("nodes");
            // 骨架
            var nodes = new Transform[nodeList.Count];
            // All transforms are created first, so the second pass can parent children by index
            // regardless of node order.
            for (int i = 0; i < nodeList.Count; i++)
            {
                var nn = nodeList[i];
                var t = i == 0 ? root.transform : new GameObject(MiniJson.S(nn, "name") ?? "node" + i).transform;
                nodes[i] = t;
            }
            for (int i = 0; i < nodeList.Count; i++)
            {
                var nn = nodeList[i];
                var kids = MiniJson.A(nn, "children");
                // worldPositionStays is false, so local values already set on a child before it is
                // parented are kept.
                if (kids != null) foreach (double k in kids) nodes[(int)k].SetParent(nodes[i], false);
                var tr = MiniJson.A(nn, "translation"); var rot = MiniJson.A(nn, "rotation");
                if (i != 0)   // 根节点的坐标/朝向不烤进去
                {
                    if (tr != null) nodes[i].localPosition = V(tr);
                    if (rot != null) nodes[i].localRotation = Q(rot);
                }
                else
                {
                    var sc = MiniJson.A(nn, "scale");     // 模型自带的放缩：整个角色就这么大
                    if (sc != null && sc.Count == 3)
                        rig.ModelScale = new Vector3((float)(double)sc[0], (float)(double)sc[1], (float)(double)sc[2]);
                }
            }
            // 蒙皮部件
            var skin = MiniJson.A(glb.List("skins")[0], "joints");
            var bones = new Transform[skin.Count];
            for (int i = 0; i < skin.Count; i++) { bones[i] = nodes[(int)(double)skin[i]]; rig.Bones[bones[i].name] = bones[i]; }

            rig._texKeys = new List<string>(); rig._ownMeshes = new List<Mesh>(); rig._ownMats = new List<Material>();
            // Texture keys are collected here so ReleaseProto can release them later.
            var mats = ModelMaterials.Build(glb, true, rig._texKeys);
            foreach (var m in mats) if (m != null) rig._ownMats.Add(m);

            var meshes = glb.List("meshes");
            for (int ni = 0; ni < nodeList.Count; ni++)
            {
                int meshIdx = MiniJson.I(nodeList[ni], "mesh");
                // A negative index means the node has no mesh. Only the first primitive of each
                // mesh is used.
                if (meshIdx < 0) continue;
                var prim = (Dictionary<string, object>)MiniJson.A(meshes[meshIdx], "primitives")[0];
                var attrs = MiniJson.O(prim, "attributes");
                // The code fixes each attribute's stride itself: 3 floats for position and normal,
                // 2 for UV, and 4 for joints and weights. comps is not consulted.
                int comps = 0;
                var pos = glb.ReadFloats(MiniJson.I(attrs, "POSITION"), ref comps);
                var nrm = glb.ReadFloats(MiniJson.I(attrs, "NORMAL"), ref comps);
                var uv = glb.ReadFloats(MiniJson.I(attrs, "TEXCOORD_0"), ref comps);
                var bi = glb.ReadFloats(MiniJson.I(attrs, "JOINTS_0"), ref comps);
                var bw = glb.ReadFloats(MiniJson.I(attrs, "WEIGHTS_0"), ref comps);
                var idx = glb.ReadFloats(MiniJson.I(prim, "indices"), ref comps);
                // Vertex count comes from the positions; the other arrays are indexed as if they
                // hold the same count.
                int n = pos.Length / 3;
                var mesh = new Mesh { name = MiniJson.S(meshes[meshIdx], "name") };
                rig._ownMeshes.Add(mesh);
                var vs = new Vector3[n]; var ns = new Vector3[n]; var us = new Vector2[n];
                var ws = new BoneWeight[n];
                for (int v = 0; v < n; v++)
                {
                    // UV v is flipped to 1 - v, so a glTF v of 0.25 becomes 0.75.
                    vs[v] = V(pos, v); ns[v] = V(nrm, v); us[v] = new Vector2(uv[v * 2], 1f - uv[v * 2 + 1]);
                    ws[v] = new BoneWeight
                    {
                        boneIndex0 = (int)bi[v * 4], weight0 = bw[v * 4], boneIndex1 = (int)bi[v * 4 + 1], weight1 = bw[v * 4 + 1],
                        boneIndex2 = (int)bi[v * 4 + 2], weight2 = bw[v * 4 + 2], boneIndex3 = (int)bi[v * 4 + 3], weight3 = bw[v * 4 + 3] };
                }
                var tri = new int[idx.Length];
                // The second and third indices are swapped to reverse winding, which the x mirror
                // requires: (0, 1, 2) is stored as (0, 2, 1).
                for (int i = 0; i < idx.Length; i += 3) { tri[i] = (int)idx[i]; tri[i + 1] = (int)idx[i + 2]; tri[i + 2] = (int)idx[i + 1]; }
                mesh.vertices = vs; mesh.normals = ns; mesh.uv = us; mesh.boneWeights = ws; mesh.triangles = tri;
                // 绑定逆矩阵：骨骼的世界逆矩阵乘上部件节点的世界矩阵。
                var poses = new Matrix4x4[bones.Length];
                // Both matrices are read before ModelScale is applied to the root. When bone and
                // mesh node both hang under the root, that later scale cancels out of this
                // product.
                for (int b = 0; b < bones.Length; b++) poses[b] = bones[b].worldToLocalMatrix * nodes[ni].localToWorldMatrix;
                mesh.bindposes = poses; mesh.RecalculateBounds();

                var smr = nodes[ni].gameObject.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones[0];
                int matIdx = MiniJson.I(prim, "material");
                // Order of choice: the file's material at a valid index, else a copy of
                // baseMaterial, else the shared fallback.
                smr.sharedMaterial = (matIdx >= 0 && matIdx < mats.Length && mats[matIdx] != null) ? mats[matIdx]
                                   : baseMaterial != null ? new Material(baseMaterial) : Fallback();
                // Copies and file materials are each recorded once so ReleaseProto destroys them;
                // the fallback is never recorded.
                if (smr.sharedMaterial != _fallback && !rig._ownMats.Contains(smr.sharedMaterial)) rig._ownMats.Add(smr.sharedMaterial);
                // The prototype always skins off-screen; Clone turns this off and widens the
                // bounds instead.
                smr.updateWhenOffscreen = true;
                rig.Parts[mesh.name] = smr;
            }

            // 动作：shareClips 传进来就用它的，没传才自建——
            // 记下是不是自建的，别去毁人家的动作库
            rig._anim = root.AddComponent<Animation>();
            // A shared library binds curves by the node paths recorded when it was created, so it
            // only animates rigs with the same bone paths.
            rig._lib = shareClips ?? new ClipLibrary(glb, nodes, root.transform);
            rig._ownsLib = shareClips == null;
            rig.ClipNames.AddRange(rig._lib.Names);
            // 模型自带的放缩——从根节点的 scale 读来。
            if (rig.ModelScale != Vector3.one) root.transform.localScale = rig.ModelScale;
            return rig;
        }

        static string PathFrom(Transform root, Transform t)
        {
            var parts = new List<string>();
            // Walks upward until root, excluding root itself: a bone at root/Hips/Spine yields
            // "Hips/Spine".
            while (t != null && t != root) { parts.Insert(0, t.name); t = t.parent; }
            return string.Join("/", parts);
        }
        public string Current => _current;
        /// <summary>当前动作的进度。</summary>
        public float ClipTime => _anim != null && _current != null ? _anim[_current].time : 0f;

        public void Play(string clip, bool loop = true, bool restart = false, float fade = 0.15f)
        {
            // An unknown clip leaves the current state untouched, so Current keeps the previous
            // name.
            if (!Ensure(clip)) return;
            var s = _anim[clip];
            // Non-looping clips clamp and hold their last frame instead of stopping.
            s.wrapMode = loop ? WrapMode.Loop : WrapMode.ClampForever;
            // Speed is reset here, so any SetSpeed call must come after Play.
            s.speed = 1f;
            if (restart) s.time = 0f;
            // CrossFade blends from whatever was playing over fade seconds.
            _anim.CrossFade(clip, fade);
            _current = clip;
        }

        string _current;

        /// <summary>播放速度（按移动速度缩放跑步）。</summary>
        public void SetSpeed(float s){ if (_anim != null && _current != null && Ensure(_current)) _anim[_current].speed = s; }

        /// <summary>在表里找以关键字开头的动作名（先区分大小写，再不区分）。</summary>
        public string FindClip(params string[] keys)
        {
            // Key order wins over clip order, and the case-insensitive pass runs only if no key
            // matched exactly. With keys ("Run", "Walk") and clips ["walk01", "Run02"], the first
            // pass returns "Run02". With only "walk01" present, the second pass returns it.
            foreach (var k in keys) foreach (var c in ClipNames) if (c.StartsWith(k)) return c;
            foreach (var k in keys) foreach (var c in ClipNames) if (c.StartsWith(k, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }
        /// <summary>和另一个角色播同一个动作时，把进度对齐到它。</summary>
        public void SyncTime(CharacterRig other)
        {
            // Does nothing unless both rigs are on the same clip and this one is actually playing
            // it.
            if (other == null || other._current == null || _current != other._current
                || !_anim.IsPlaying(_current)) return;
            var s = _anim[_current];
            float t = other.ClipTime;
            // Differences within 0.03 s are left alone, so small drift does not cause a jump on
            // every call.
            if (Mathf.Abs(s.time - t) > 0.03f) s.time = t;
        }

        public void MatchFrom(CharacterRig other)
        {
            if (other == null || other._current == null) return;
            if (!Ensure(other._current)) return;
            // Copies the other rig's wrap mode and plays at once with no crossfade, then jumps to
            // its time so both show the same pose.
            var s = _anim[other._current]; s.wrapMode = other._anim[other._current].wrapMode;
            _anim.Play(other._current);
            s.time = other.ClipTime; _current = other._current;
        }

        /// <summary>复制一个角色：和源共用动作库，各自跑各自的动画。</summary>
        public static CharacterRig Clone(CharacterRig src, Transform parent)
        {
            // Instantiate copies the GameObject tree and serialized data; the private references
            // below are assigned by hand.
            var go = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            go.name = src.gameObject.name;
            var r = go.GetComponent<CharacterRig>();
            r._anim = go.GetComponent<Animation>();
            // 复制件的表是空的，这里重新登记
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) r.Bones[t.name] = t;
            foreach (var s in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                r.Parts[s.sharedMesh != null ? s.sharedMesh.name : s.name] = s;
                // 关掉屏外更新，裁剪用的本地包围盒给大一点
                s.updateWhenOffscreen = false;
                // The cube edge is twice the mesh's bounds diagonal, with a floor of 160: a
                // 50-unit diagonal gives 160, and a 100-unit one gives 200.
                float d = s.sharedMesh != null ? s.sharedMesh.bounds.size.magnitude * 2f : 0f;
                s.localBounds = new Bounds(Vector3.zero, Vector3.one * Mathf.Max(160f, d));
            }
            // 动作库是共用的：同一只角色再造一份不用再拼一遍
            r._lib = src._lib;
            r.Source = src;
            src._uses++;    // 复制件还在用它的动作库，它不能被毁
            // ReleaseProto 会毁掉给它登记的东西——复制件没有，不能继承
            r._ownMeshes = null; r._ownMats = null; r._texKeys = null;
            // A clone never disposes the shared library.
            r._ownsLib = false;
            r.ModelScale = src.ModelScale;
            if (r._lib != null) r.ClipNames.AddRange(r._lib.Names);
            return r;
        }

        // 按骨骼路径用到时才拼的动作库，可在同一体格的角色间共用
        public sealed class ClipLibrary
        {
            /// <summary>
            /// _paths holds one binding path per node index, computed once from the hierarchy given
            /// at construction.
            /// </summary>
            GlbFile _glb; readonly string[] _paths;
            readonly Dictionary<string, GlbFile.Animation> _src = new Dictionary<string, GlbFile.Animation>();
            readonly Dictionary<string, AnimationClip> _built = new Dictionary<string, AnimationClip>();
            public readonly List<string> Names = new List<string>();
            public int Built => _built.Count;

            public ClipLibrary(GlbFile glb, Transform[] nodes, Transform root)
            {
                _glb = glb;
                _paths = new string[nodes.Length];
                for (int i = 0; i < nodes.Length; i++) _paths[i] = PathFrom(root, nodes[i]);
                foreach (var a in glb.Animations)
                {
                    string n = a.Name;
                    // Nameless animations are skipped, and the first animation with a given name
                    // wins. Names keeps file order.
                    if (n == null || _src.ContainsKey(n)) continue;
                    _src[n] = a; Names.Add(n);
                }
            }

            public void Dispose()
            {
                // Destroys every clip built so far. Any later Get returns null because _glb is
                // cleared.
                foreach (var c in _built.Values) if (c != null) UnityEngine.Object.Destroy(c);
                _built.Clear(); _src.Clear();
                _glb = null;      // 字节数组就此让垃圾回收，别再捏着
            }

            public AnimationClip Get(string name)
            {
                if (_glb == null) return null;   // 已经毁掉的库不再往里塞东西
                // Each clip is built once and cached; later calls return the same instance.
                if (_built.TryGetValue(name, out var c)) return c;
                if (!_src.TryGetValue(name, out var a)) return null;
                // legacy must be set for clips played through the Animation component.
                var clip = new AnimationClip { legacy = true, name = name, wrapMode = WrapMode.Loop };
                // 休息动作（Wait 开头）总长不到 1 秒且不超过 12 格的，
                // 是转档时速度错了：时间轴拉长 10 倍。
                float _timeScale = 1f;
                int comps = 0;
                if (name.StartsWith("Wait"))
                {
                    // len is the latest key time and frames the largest key count across all
                    // channels.
                    float len = 0f; int frames = 0;
                    for (int i = 0; i < a.Node.Length; i++)
                    {
                        var t = _glb.ReadFloats(a.In[i], ref comps);
                        if (t.Length == 0) continue;
                        len = Mathf.Max(len, t[t.Length - 1]);
                        frames = Mathf.Max(frames, t.Length);
                    }
                    // Example: a Wait clip ending at 0.5 s with 6 keys is stretched to 5 s, while
                    // one ending at 1.2 s or with 20 keys is left as is.
                    if (len > 0f && len < 1 && frames <= 12)
                    {
                        _timeScale = 10f;
                        Debug.Log($"[动作] {name} 只有 {len:F2} 秒（{frames} 格），转档速度错了，拉长成 {len * 10f:F1} 秒");
                    }
                }

                for (int i = 0; i < a.Node.Length; i++)
                {
                    // The node index selects the precomputed path, so the curve binds to the
                    // same-named chain under whichever root plays it.
                    string path = _paths[a.Node[i]];
                    var times = _glb.ReadFloats(a.In[i], ref comps);
                    if (_timeScale != 1f) { var ts = new float[times.Length]; for (int k = 0; k < times.Length; k++) ts[k] = times[k] * _timeScale; times = ts; }
                    var vals = _glb.ReadFloats(a.Out[i], ref comps);
                    bool rot = a.Rot[i];
                    // Any channel whose Rot flag is false is written as localPosition.
                    string[] props = rot ? new[] { "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w" }
                                         : new[] { "localPosition.x", "localPosition.y", "localPosition.z" };
                    // 右手系 → Unity 左手系：镜像 x
                    float[] sign = rot ? new[] { 1f, -1f, -1f, 1f } : new[] { -1f, 1f, 1f };
                    for (int k = 0; k < props.Length; k++)
                    {
                        var kf = new Keyframe[times.Length];
                        // Output values are interleaved per key: component k of key j sits at j *
                        // props.Length + k.
                        for (int j = 0; j < times.Length; j++) kf[j] = new Keyframe(times[j], vals[j * props.Length + k] * sign[k]);
                        for (int j = 0; j < kf.Length; j++)
                        {
                            // Tangents are the straight-line slopes to the neighbouring keys,
                            // giving piecewise-linear motion; a value rising from 0 to 1 over 0.5
                            // s gets slope 2. The 1e-5 floor avoids division by zero for keys at
                            // equal times, and the end keys get a flat outer tangent.
                            kf[j].inTangent = j > 0 ? (kf[j].value - kf[j - 1].value) / Mathf.Max(1e-5f, kf[j].time - kf[j - 1].time) : 0f;
                            kf[j].outTangent = j < kf.Length - 1 ? (kf[j + 1].value - kf[j].value) / Mathf.Max(1e-5f, kf[j + 1].time - kf[j].time) : 0f;
                        }
                        clip.SetCurve(path, typeof(Transform), props[k], new AnimationCurve(kf));
                    }
                }
                // Adjusts the sign of rotation keys so interpolation does not take the long way
                // between neighbouring quaternions.
                clip.EnsureQuaternionContinuity();
                _built[name] = clip;
                return clip;
            }
        }
    }
}
