/*
 * Shows or hides placed static map objects by camera distance and adds mesh colliders near the
 * player. AttachSteps records one Inst per placed object; Attach simply runs it to completion in
 * one call. Each Inst shares a Proto of bounds and materials cached per prefab. ApplyTier then
 * writes the fade envelope into those prefab materials and runs again whenever
 * DisplayTiers.Changed fires. Update runs every 0.15 s to toggle renderers and to add or remove
 * colliders with hysteresis. StartStreaming is independent: it stamps a start time onto renderers
 * through a property block.
 */
using System.Collections.Generic;
using L2.World.Render;
using UnityEngine;
using UnityEngine.Rendering;

namespace L2.World.Map {
    /// <summary>
    /// 摆放出来的静态物件按距离显隐：>= SmallR 的大件跟着雾的远端走，小件按自身大小的视距。
    /// 材质里写 _Fade / _FadeCenter 淡出包络；玩家附近的物件补挂 MeshCollider。
    /// </summary>
    public sealed class StaticLod : MonoBehaviour {
        public Camera Cam;
        public const int GroundLayer = 30;        // 挂碰撞体的摆放物件放这层
        public const float ColliderNear = 700f;   // 近于此距离补挂碰撞体
        public const float ColliderFar = 1100f;   // 远于此距离摘掉碰撞体（与 ColliderNear 之间留滞回）
        /// <summary>
        /// Static, so it is shared by every StaticLod; each Update resets it to 4 before its own
        /// loop.
        /// </summary>
        private static int _colBudget;            // 每次 Update 新挂碰撞体的实例数上限

        private static readonly int FadeId = Shader.PropertyToID("_Fade");
        private static readonly int CenterId = Shader.PropertyToID("_FadeCenter");
        private static readonly int StartupStartId = Shader.PropertyToID("_L2StartupStart");
        private static readonly int StreamStartId = Shader.PropertyToID("_StreamStart");
        /// <summary>
        /// Reused scratch list, cleared after each call so it holds no renderers between calls.
        /// </summary>
        private static readonly List<Renderer> _streamRenderers = new List<Renderer>(32);
        private static MaterialPropertyBlock _streamBlock;
        private sealed class Proto {
            public Vector3 Center; public float R, H;     // H：包围盒高度
            public List<Material> Mats = new List<Material>();
        }
        /// <summary>
        /// R3 includes inactive children, so toggling covers the whole object; C is the bounds
        /// center in world space.
        /// </summary>
        private sealed class Inst { public Proto P; public Renderer[] R3; public Vector3 C; public float RW; public List<MeshCollider> Col; }  // P.R 未缩放；RW=R×最大XZ缩放
        // 草 / 植物：按网格名或物体名认出来，这些不挂碰撞体。
        private static readonly string[] _foliage = { "grass", "flower", "bush", "fol", "weed", "leaf", "leaves", "plant", "reed", "fern", "shrub", "ivy", "vine" };

        // 按实例化的 prefab 缓存包围盒与材质：几千份摆放通常指向三百来个 prefab，
        // 逐件去遍历 mesh 会把进图的同步时间顶飞（白屏等黑屏）。
        private static readonly Dictionary<GameObject, Proto> _protos = new Dictionary<GameObject, Proto>();
        /// <summary>
        /// Each renderer gets _StreamStart = Time.time and, when given, _L2StartupStart.
        /// SetPropertyBlock replaces any block the renderer already had.
        /// </summary>
        public static void StartStreaming(GameObject root, float? transitionStart = null) {
            if (root == null) return;
            if (_streamBlock == null) _streamBlock = new MaterialPropertyBlock();
            root.GetComponentsInChildren(true, _streamRenderers);
            foreach (Renderer r in _streamRenderers) {
                // Cleared for each renderer so that a value set for one renderer cannot leak into
                // the next.
                _streamBlock.Clear();
                _streamBlock.SetFloat(StreamStartId, Time.time);
                if (transitionStart.HasValue)
                    _streamBlock.SetFloat(StartupStartId, transitionStart.Value);
                r.SetPropertyBlock(_streamBlock);
            }
            _streamRenderers.Clear();
        }

        /// <summary>
        /// Drops a prefab's cached Proto so the next placement measures it again.
        /// </summary>
        public static void Forget(GameObject proto) { if (proto != null) _protos.Remove(proto); }

        private static Proto GetProto(GameObject proto) {
            if (_protos.TryGetValue(proto, out Proto p)) return p;
            p = Measure(proto);
            _protos[proto] = p;
            return p;
        }

        /// <summary>
        /// With an unlimited budget the elapsed-time check never passes and the enumerator never
        /// yields, so draining it does all the work in this call.
        /// </summary>
        public static StaticLod Attach(MapPlacer placer, Camera cam, Light sun) {
            StaticLod lod = null;
            var it = AttachSteps(placer, cam, sun, float.MaxValue, l => lod = l);
            while (it.MoveNext()) { }
            return lod;
        }

        // placer.Instances 有几千份——逐份 GetComponentsInChildren 会一口气占几百毫秒~秒。
        // 按 budgetMs 分片成协程；全部处理完后调一次 done。
        public static System.Collections.IEnumerator AttachSteps(MapPlacer placer, Camera cam, Light sun, float budgetMs, System.Action<StaticLod> done) {
            var lod = placer.Root.AddComponent<StaticLod>();
            lod.Cam = cam;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var total = System.Diagnostics.Stopwatch.StartNew();        // 累计耗时 = SetupMs
            // Each instance gets the Proto of the prefab it came from, so thousands of instances
            // share a few hundred measurements.
            foreach ((GameObject go, GameObject proto) in placer.Instances) {
                var p = GetProto(proto);
                lod._mine.Add(p);
                var inst = new Inst { P = p, R3 = go.GetComponentsInChildren<Renderer>(true) };
                inst.C = go.transform.TransformPoint(p.Center);
                var s = go.transform.lossyScale;
                // Uses the larger horizontal scale; y is left out because R is a horizontal
                // radius. Example: R=5 and scale (2,1,-3) gives RW=15.
                inst.RW = p.R * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
                lod._inst.Add(inst);
                // Yields once a slice reaches budgetMs; MaxSliceMs records the longest slice,
                // which can exceed the budget by the time one instance takes.
                if (sw.ElapsedMilliseconds >= budgetMs) {
                    lod.MaxSliceMs = System.Math.Max(lod.MaxSliceMs, sw.ElapsedMilliseconds);
                    yield return null;
                    sw.Restart();
                }
            }
            lod.MaxSliceMs = System.Math.Max(lod.MaxSliceMs, sw.ElapsedMilliseconds);
            lod.SetupMs = total.ElapsedMilliseconds;
            // 包络覆盖的是同一批材质实例（prefab 间共用的那种）：给每个原型的材质都设一遍
            lod.ApplyTier();
            // OnDestroy unsubscribes this handler.
            DisplayTiers.Changed += lod.ApplyTier;
            done?.Invoke(lod);
        }

        public int On3D, Hidden; public long SetupMs, MaxSliceMs;  // 统计：显示 / 隐藏数，建立总耗时 / 最长分片
        private readonly List<Inst> _inst = new List<Inst>();
        private readonly HashSet<Proto> _mine = new HashSet<Proto>();          // 仅摆放物件的原型，装饰用的绝不连带改
        public static int ColliderCount;                                       // 累计挂上的 MeshCollider 数

        private void OnDestroy() { DisplayTiers.Changed -= ApplyTier; }

        /// <summary>
        /// Matches by substring after lowercasing, so "FolTree01" or "BigLeafA" both count as
        /// foliage.
        /// </summary>
        private static bool IsFoliage(string n) {
            if (string.IsNullOrEmpty(n)) return false;
            n = n.ToLowerInvariant();
            foreach (string s in _foliage) if (n.Contains(s)) return true;
            return false;
        }

        /// <summary>
        /// Merges each sharedMesh.bounds as stored in that mesh, and collects every non-null
        /// material from the renderers beside each mesh, once each.
        /// </summary>
        private static Proto Measure(GameObject proto) {
            var p = new Proto();
            bool any = false;
            Bounds b = default;
            foreach (var mf in proto.GetComponentsInChildren<MeshFilter>(true)) {
                if (mf.sharedMesh == null) continue;
                var mb = mf.sharedMesh.bounds;
                if (!any) { b = mb; any = true; } else b.Encapsulate(mb);
                foreach (var rd in mf.GetComponents<Renderer>())
                    foreach (var m in rd.sharedMaterials)
                        if (m != null && !p.Mats.Contains(m)) p.Mats.Add(m);
            }
            p.Center = b.center;
            // Horizontal half-diagonal of the box. Example: extents x=3, z=4 gives R=5. A prefab
            // without meshes gets a zero-sized box at the origin.
            p.R = Mathf.Sqrt(b.extents.x * b.extents.x + b.extents.z * b.extents.z);
            p.H = b.size.y;
            return p;
        }

        private void ApplyTier() {
            TierSet t = DisplayTiers.Current;
            foreach (Proto p in _mine) {
                float end = Static3DEnd(p, t);
                // Small objects fade over a band proportional to their end distance; objects at or
                // above SmallR instead use a fixed share of the fog distance.
                float fo = end * t.Band * 1.75f;
                if (p.R >= t.SmallR) fo = t.FogEnd * 0.06f;   // 大件跟着雾一起消失
                foreach (Material m in p.Mats) {
                    // The w component carries 1 + R, so the shader gets the object radius together
                    // with the center in the prefab's local space.
                    m.SetVector(CenterId, new Vector4(p.Center.x, p.Center.y, p.Center.z, 1f + p.R));
                    m.SetVector(FadeId, DisplayTiers.FadeOut(end, fo));
                }
            }
            // Forces the next Update to run at once, so visibility follows the new tier without
            // waiting for the 0.15 s tick.
            _next = 0f;
        }

        private float _next;
        void Update() {
            if (Cam == null || Time.time < _next) return;
            _next = Time.time + 0.15f;
            TierSet t = DisplayTiers.Current;
            Vector3 eye = DisplayTiers.EyeOr(Cam);
            On3D = Hidden = 0;
            _colBudget = 4;   // 每次最多给 4 份实例新挂 MeshCollider
            foreach (Inst inst in _inst) {
                // Distance to the nearest point of the horizontal radius, clamped at 0 when the
                // camera is inside it.
                float d = Mathf.Max(0f, Vector3.Distance(eye, inst.C) - inst.RW);
                float end = Static3DEnd(inst.P, t);
                // Takes half the material fade band plus 120 as margin, so a renderer turns off
                // only after the shader has faded it. Example: end 1000 and Band 0.2 give 350 →
                // 175 + 120 = 295, so the object is visible while d < 1295.
                float fadeOut = (inst.P.R >= t.SmallR ? t.FogEnd * 0.06f : end * t.Band * 1.75f) * 0.5f + 120f;
                bool on = d < end + fadeOut;
                foreach (Renderer r in inst.R3)
                    if (r.enabled != on) r.enabled = on;
                if (on) On3D++; else Hidden++;
                // 碰撞：玩家靠近时补挂 MeshCollider，走远了摘掉
                if (inst.Col == null && d < ColliderNear && _colBudget > 0) {
                    _colBudget--;
                    // An instance whose meshes are all foliage keeps an empty, non-null list, so
                    // it is not scanned again until it has passed ColliderFar.
                    inst.Col = new List<MeshCollider>();
                    foreach (Renderer r in inst.R3) {
                        if (!(r is MeshRenderer)) continue;
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        if (mf == null || mf.sharedMesh == null || IsFoliage(mf.sharedMesh.name) || IsFoliage(r.gameObject.name)) continue;
                        ColliderCount++;
                        MeshCollider mc = r.gameObject.AddComponent<MeshCollider>();
                        mc.sharedMesh = mf.sharedMesh;
                        // Moves the renderer's object onto GroundLayer so that queries using that
                        // layer hit these colliders.
                        r.gameObject.layer = GroundLayer;
                        inst.Col.Add(mc);
                    }
                } else if (inst.Col != null && d > ColliderFar) {
                    foreach (MeshCollider m in inst.Col) if (m != null) Destroy(m);
                    inst.Col = null;
                }
            }
        }

        // 只接管摆放来的静态物件（装饰器件有自己的包络，两份包络覆盖会互相打架）。
        private static float Static3DEnd(Proto p, TierSet t)
            => p.R < t.SmallR ? t.Static3DEnd(p.R) : t.FogEnd * 1.05f;
    }
}
